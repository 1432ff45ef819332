/*
 * Drives the WF-R2 tool end to end against served version files and APKs and a simulated device.
 * NewRun serves two JSON version descriptors whose path_to_apk entries point at the receiver and
 * admin APKs, with the receiver size adjustable per test. The tests cover a full update and its
 * exact adb command order, a receiver install made to fail by deleting the pushed file mid-run,
 * and a download rejected for being one byte short. Answers are queued in dialog order before the
 * form runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace UpdateTools.Tests
{
    /// <summary>The WF-R2 Update Tool (src/WELMETIX), run through its own Program and MainForm.</summary>
    public class WfR2UpdateToolTests : UpdateToolTests
    {
        const int RECEIVER_SIZE = 40_000_000;
        /// <summary>
        /// adb keeps its key pair in the .android folder under the user profile, so files there are
        /// listed alongside the run's own files.
        /// </summary>
        static readonly string AndroidFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android");

        protected override string Title => "WF-R2 Update Tool";
        protected override string[] ExtractedFiles => new[] { "adb.exe", "adbkey", "adbkey.pub", "AdbWinApi.dll", "AdbWinUsbApi.dll" };
        /// <summary>
        /// The base file listing is extended with any adbkey files in that folder, and the combined
        /// names are sorted so their order does not depend on the directory enumeration.
        /// </summary>
        protected override string[] FilesNow(ToolRun run) =>
            base.FilesNow(run).Concat(Directory.GetFiles(AndroidFolder, "adbkey*").Select(Path.GetFileName)).OrderBy(f => f).ToArray();
        protected override ToolRun NewRun() => NewRun(RECEIVER_SIZE);

        /// <summary>
        /// The receiverSize parameter lets a test serve a receiver APK of any length; the admin APK
        /// is always 5,000 bytes.
        /// </summary>
        static ToolRun NewRun(int receiverSize) =>
            new ToolRun(typeof(WELMETIX.MainForm))
                .Serve("wavecast-receiver-app-current-version.json", "{\"version\": \"2.0.1\", \"path_to_apk\": \"apk/receiver.apk\"}")
                .Serve("wavecast-device-admin-app-android-current-version.json", "{\"version\": \"1.4.0\", \"path_to_apk\": \"apk/admin.apk\"}")
                .Serve("apk/receiver.apk", receiverSize)
                .Serve("apk/admin.apk", 5_000);

        [Fact]
        public void UpdatesTheDeviceFromTheDownloadedApks_ThenOffersAnother()
        {
            using (var run = NewRun())
            {
                long[] downloaded = null;
                // Sizes of both downloaded APKs are captured when the Update Device question is
                // answered, before the push commands run.
                run.Answer(DialogResult.OK)
                    .Answer(DialogResult.Yes, () => downloaded = new[] { "updateReceiver.apk", "updateAdmin.apk" }
                        .Select(f => new FileInfo(Path.Combine(run.DocumentsPath, f)).Length).ToArray())
                    .Answer(DialogResult.Yes)
                    .Answer(DialogResult.Cancel);
                run.Run();

                Assert.Equal(new[] { "NOTE", "Update Device", "Success", "NOTE" }, Captions(run));
                Assert.StartsWith("Device update successful.", run.Dialogs[2].text);
                Assert.Equal(new long[] { RECEIVER_SIZE, 5_000 }, downloaded);
                Assert.Equal(new[]
                    {
                    "devices",
                    $"push {run.DocumentsPath}\\updateReceiver.apk /data/local/tmp/WaveCAST_Receiver.apk",
                    $"push {run.DocumentsPath}\\updateAdmin.apk /data/local/tmp/WaveCAST_admin.apk",
                    "shell pm uninstall com.zalranoav.wavecast_receiver.prod.wf_r2",
                    "shell pm install -i com.android.vending -g /data/local/tmp/WaveCAST_Receiver.apk",
                    "shell pm install -i com.android.vending -g /data/local/tmp/WaveCAST_admin.apk",
                    "shell dpm set-device-owner com.zalranoav.wavecast_admin_app/.DeviceOwnerReceiver",
                    "shell am start -n com.zalranoav.wavecast_admin_app/.MainActivity",
                    "kill-server",
                    }, run.AdbCalls());
                // The pushed receiver is left in the simulated device's temp folder at full
                // length, because the expected calls install it from there and never delete it.
                Assert.Equal(RECEIVER_SIZE, new FileInfo(Path.Combine(run.DeviceDir, "data/local/tmp/WaveCAST_Receiver.apk")).Length);
            }
        }

        [Fact]
        public void ReportsAFailedUpdate_WhenOnlyTheReceiverInstallFails()
        {
            using (var run = NewRun())
            {
                // The simulated device appends each adb call to this log, which the watcher below
                // polls for the uninstall command.
                string log = Path.Combine(run.DeviceDir, "calls.log");
                // Once the previous receiver is being uninstalled, the pushed receiver goes, so that its install fails.
                Task.Run(() =>
                {
                    // Polls at most 6000 times at 10 ms, so the wait gives up after about 60
                    // seconds and deletes the file regardless.
                    for (int i = 0; i < 6000 && !(File.Exists(log) && File.ReadAllText(log).Contains("pm uninstall")); i++)
                        Thread.Sleep(10);
                    // Removing the pushed receiver after the uninstall has started makes the
                    // receiver install fail while the admin APK stays in place.
                    File.Delete(Path.Combine(run.DeviceDir, "data/local/tmp/WaveCAST_Receiver.apk"));
                });
                // Three answers for the three expected dialogs: OK on the note, Yes to update, and
                // No on the failure dialog.
                run.Answer(DialogResult.OK).Answer(DialogResult.Yes).Answer(DialogResult.No);
                run.Run();

                Assert.Equal(new[] { "NOTE", "Update Device", "ERROR:  Update Failed" }, Captions(run));
                // The failure dialog has to name this step and tag, which tells this failure apart
                // from other error paths.
                Assert.Contains("Reboot prep failed. [T2]", run.Dialogs[2].text);
            }
        }

        [Fact]
        public void ReportsAFailedDownload_WhenTheReceiverApkIsTooSmall()
        {
            // Serving 39,999,999 bytes instead of 40,000,000 makes the tool report a failed
            // download before any device step, so only the error dialog appears.
            using (var run = NewRun(RECEIVER_SIZE - 1))
            {
                run.Answer(DialogResult.No);
                run.Run();

                Assert.Equal(new[] { "ERROR:  File Download" }, Captions(run));
            }
        }
    }
}
