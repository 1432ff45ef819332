/*
 * Shared xUnit facts for both update tools. Each subclass supplies a ToolRun for its tool, the
 * expected window title and the files extracted at start-up. Every fact queues its dialog answers,
 * sometimes with device-state changes run just before an answer. It then runs the tool to
 * completion and checks the captions, texts, extracted files and adb calls recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateTools.Tests
{
    /// <summary>What both update tools do alike, each run through its own Program and MainForm.</summary>
    public abstract class UpdateToolTests
    {
        protected abstract ToolRun NewRun();
        protected abstract string Title { get; }
        protected abstract string[] ExtractedFiles { get; }

        /// <summary>The files extracted at start-up that are there now.</summary>
        protected virtual string[] FilesNow(ToolRun run) =>
            Directory.GetFiles(run.DocumentsPath).Select(Path.GetFileName).OrderBy(f => f).ToArray();

        protected static string[] Captions(ToolRun run) => run.Dialogs.Select(d => d.caption).ToArray();

        [Fact]
        public void StartsUpExtractsAdbAndCleansUpOnClose_WhenInternetCheckFails()
        {
            using (var run = NewRun())
            {
                // Set after NewRun so it overrides the loopback address the run's constructor set.
                Environment.SetEnvironmentVariable("PING_URL", "::1");   // Mono pings IPv4 only: fails with no network
                string[] extracted = null;
                // The snapshot is taken while the error box is still open, before the tool closes,
                // so it shows the files extracted at start-up.
                run.Answer(DialogResult.No, () => extracted = FilesNow(run));
                run.Run();

                Assert.Equal(Title + "      Ver: 1.0.0.0", run.Title);
                Assert.Equal(new[] { "ERROR:  Internet Connection" }, Captions(run));
                Assert.Equal(ExtractedFiles, extracted);
                // After close the extracted files must be gone, and adb must have been called only
                // to stop its server.
                Assert.Empty(FilesNow(run));
                Assert.Equal(new[] { "kill-server" }, run.AdbCalls());
            }
        }

        [Fact]
        public void DeviceCheck_ReportsEachBadDevice_AndTryAgainGoesBackToNote()
        {
            using (var run = NewRun())
            {
                run.SetDeviceState("unauthorized");
                // Each NOTE gets OK, and each ERROR gets Yes, which means try again, after the
                // device is switched to the next bad state. The final No ends the tool.
                run.Answer(DialogResult.OK)
                    .Answer(DialogResult.Yes, () => run.SetDeviceState("two"))
                    .Answer(DialogResult.OK)
                    .Answer(DialogResult.Yes, () => run.SetDeviceState("none"))
                    .Answer(DialogResult.OK)
                    .Answer(DialogResult.No);
                run.Run();

                Assert.Equal(new[] { "NOTE", "ERROR", "NOTE", "ERROR", "NOTE", "ERROR" }, Captions(run));
                Assert.StartsWith("The attached device is not properly configured for USB update.", run.Dialogs[1].text);
                Assert.StartsWith("There may be too many devices attached to the computer.", run.Dialogs[3].text);
                Assert.StartsWith("No device found.", run.Dialogs[5].text);
            }
        }

        [Fact]
        public void AFailingUpdateStep_ReportsItAndTryAgainGoesBackToNote()
        {
            using (var run = NewRun())
            {
                // Going offline just before answering the Update Device box makes adb report no
                // device during the update, so an update failure follows. Yes there must lead back
                // to NOTE, and Cancel ends the tool.
                run.Answer(DialogResult.OK)
                    .Answer(DialogResult.Yes, () => run.SetDeviceState("none"))
                    .Answer(DialogResult.Yes)
                    .Answer(DialogResult.Cancel);
                run.Run();

                Assert.Equal(new[] { "NOTE", "Update Device", "ERROR:  Update Failed", "NOTE" }, Captions(run));
            }
        }
    }
}
