/*
 * Drives the WF-R1 tool end to end against a served download page and a simulated device, then
 * checks the dialogs it showed, the adb commands it issued in order, and the files left on the
 * device. Each test builds a run with NewRun, queues one answer per expected dialog, runs the form
 * and asserts on what the run recorded. The served page holds no plain link, only a redirect to
 * the file path, so pointing it at a non-APK file exercises the download error path.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateTools.Tests
{
    /// <summary>The WF-R1 Update Tool (src/SCW_U01), run through its own Program and MainForm.</summary>
    public class WfR1UpdateToolTests : UpdateToolTests
    {
        /// <summary>
        /// Length of the served APK; both the file downloaded to Documents and the copy that lands
        /// in the device's system app folder must have exactly this length.
        /// </summary>
        const int APK_SIZE = 40_000_000;
        const string RECEIVER = "com.zalranoav.wavecast_receiver_t50";

        protected override string Title => "WF-R1 Update Tool";
        protected override string[] ExtractedFiles => new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" };
        protected override ToolRun NewRun() => NewRun("firmware/WaveCAST_Receiver.apk");

        static ToolRun NewRun(string apkPath)
        {
            var run = new ToolRun(typeof(SCW_U01.MainForm));
            // The page's only pointer to the download is a zero-delay meta refresh whose URL is
            // the server address plus apkPath, and the same apkPath is then served as a file of
            // APK_SIZE bytes.
            return run.Serve("Firmware.html", $"<html><head><meta http-equiv=\"refresh\" content=\"0; url={run.ServerUrl}{apkPath}\" /></head></html>")
                .Serve(apkPath, APK_SIZE);
        }

        [Fact]
        public void UpdatesTheSystemAppThroughTwoReboots_ThenOffersAnother()
        {
            using (var run = NewRun())
            {
                long downloaded = 0;
                // Answers are consumed in dialog order, matching the four captions asserted below:
                // OK on the first note, Yes to start, Yes on the success dialog, which leads back
                // to a second note, then Cancel.
                run.Answer(DialogResult.OK)
                    .Answer(DialogResult.Yes, () => downloaded = new FileInfo(run.DocumentsPath + @"\update.apk").Length)
                    .Answer(DialogResult.Yes)
                    .Answer(DialogResult.Cancel);
                run.Run(150);

                Assert.Equal(new[] { "NOTE", "Update Device", "Success", "NOTE" }, Captions(run));
                Assert.StartsWith("Device update successful.", run.Dialogs[2].text);
                Assert.Equal(APK_SIZE, downloaded);
                // This home key, set-home-activity, home key sequence appears twice in the
                // expected calls: once after the pm install and again after the second reboot and
                // devices check.
                string[] homeActivity =
                    {
                    "shell input keyevent KEYCODE_HOME",
                    $"shell cmd package set-home-activity {RECEIVER}/.LoadActivity",
                    "shell input keyevent KEYCODE_HOME",
                    };
                Assert.Equal(new[]
                    {
                    "devices",
                    $"push {run.DocumentsPath}\\update.apk /data/local/tmp/WaveCAST_Receiver.apk",
                    "root",
                    "remount",
                    "shell mv /system/priv-app/WaveCAST_Receiver/oat /system/priv-app/WaveCAST_Receiver/.goat",
                    "shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk",
                    $"shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /data/app/{RECEIVER}*==/base.apk",
                    $"shell cmd package install-existing {RECEIVER}",
                    "reboot",
                    "devices",
                    $"shell cmd package install-existing {RECEIVER}",
                    "shell pm install -r -t -d -g /system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk",
                    }.Concat(homeActivity).Concat(new[] { "reboot", "devices" }).Concat(homeActivity).Concat(new[] { "kill-server" }),
                    run.AdbCalls());
                // Confirms that the cp into the system app folder on the simulated device carried
                // the full downloaded file.
                Assert.Equal(APK_SIZE, new FileInfo(Path.Combine(run.DeviceDir, "system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk")).Length);
            }
        }

        [Fact]
        public void ReportsAFailedDownload_WhenTheLinkIsNoApk()
        {
            using (var run = NewRun("firmware/WaveCAST_Receiver.zip"))
            {
                // Only the download error dialog is expected, so one answer is enough to let the
                // run end.
                run.Answer(DialogResult.No);
                run.Run();

                Assert.Equal(new[] { "ERROR:  File Download" }, Captions(run));
            }
        }
    }
}
