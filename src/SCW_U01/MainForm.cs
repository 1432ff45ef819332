/*
 * Drives a single-window device update tool as a timer-driven state machine. The constructor
 * extracts adb.exe and its two DLLs from embedded resources into a per-user documents folder and
 * schedules the Start state; each processTimer tick then runs one step of the current state. The
 * steps ping for internet access, download an APK whose link is scraped from a web page, and check
 * that one authorized device is attached. They then push, copy and install the APK through adb
 * commands across two device reboots. Long adb commands run on background tasks that report
 * through the shared updateResults field, which later ticks poll while advancing the progress bar.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using SCW_U01.Properties;
using SytaRio.Utilities;
using System.Collections.Generic;

namespace SCW_U01
    {
    public partial class MainForm : Form
        {
        /// <summary>
        /// Host pinged by the CheckInternet state. The PING_URL environment variable overrides the
        /// built-in default, and the value is read once when the form is created.
        /// </summary>
        private readonly string PING_URL = Environment.GetEnvironmentVariable("PING_URL") ?? "8.8.8.8";
        /// <summary>
        /// Page that DownloadUpdate scans for the APK link. It can be replaced through the
        /// IMMUTABLE_FIRMWARE_URL environment variable.
        /// </summary>
        private readonly string IMMUTABLE_FIRMWARE_URL = Environment.GetEnvironmentVariable("IMMUTABLE_FIRMWARE_URL") ?? "https://update.vendor.example/LatestFirmware/WF_R1/Firmware.html";
        /// <summary>
        /// Length of the reboot wait in seconds. With a 1,000 ms tick it becomes the progress bar
        /// maximum, so a device that is still absent when the bar reaches 25 is reported as never
        /// restarted.
        /// </summary>
        private const Int32 REBOOT_TIME_MAX_SECS = 25;
        /// <summary>
        /// Seconds that RestartDelay waits after a rebooted device reappears, before the next
        /// install step runs.
        /// </summary>
        private const Int32 REBOOT_POST_DELAY_SECS = 30;

        /// <summary>
        /// Assigned in the constructor before InitializeComponent, so the static Instance accessor
        /// returns this form from then on.
        /// </summary>
        static private MainForm instance = default;
        static internal MainForm Instance
            {
            get { return instance; }
            }
        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role, as
        /// determined once in the constructor.
        /// </summary>
        internal bool RunningAsAdmin { get; private set; }
        internal String UserName { get; private set; }
        /// <summary>
        /// Folder under My Documents named after the assembly company and title. The adb files and
        /// the downloaded APK live here, and CleanUpResources deletes every file in it.
        /// </summary>
        internal String DocumentsPath { get; private set; }
        /// <summary>
        /// Gates AdbCall. It stays false until all three adb files are confirmed on disk, and it is
        /// cleared on closing only after the adb server has been told to stop.
        /// </summary>
        internal bool AdbExtracted { get; private set; }


        /// <summary>
        /// States of the update sequence. Null is the default of processState, so the first tick
        /// sees it differ from the scheduled Start and treats Start as a first pass.
        /// ReenterCurrentState is never stored in processState; it only asks the tick to run the
        /// current state's first pass again.
        /// </summary>
        private enum eProcessState
            {
            Null,
            Start,
            CheckInternet,
            DownloadUpdate,
            ConnectDevice,
            CheckDevice,
            PushApk,
            RootAndRemount,
            FirstRebootPrepA,
            FirstRebootPrepB,
            FirstReboot,
            InstallA,
            InstallB,
            SecondRebootPrep,
            SecondReboot,
            Finalize,
            RestartDelay,
            ReenterCurrentState,
            }
        /// <summary>
        /// Outcome of a background adb task: Pending while it runs, then set to Pass or Fail by the
        /// task when it ends.
        /// </summary>
        private enum eUpdateResults
            {
            Pending,
            Pass,
            Fail,
            }

        /// <summary>
        /// State requested through NextProcessState. Each tick compares it with processState to
        /// decide whether this tick is a state's first pass.
        /// </summary>
        private eProcessState nextProcessState = eProcessState.Start;
        /// <summary>
        /// State whose case the tick runs. It is only changed at the top of processTimer_Tick.
        /// </summary>
        private eProcessState processState;
        /// <summary>
        /// Path of the downloaded APK. It stays set after a successful run, so Finalize can loop
        /// back to ConnectDevice and push the same file to another device without downloading
        /// again.
        /// </summary>
        private String sourceApkFileSpec;
        /// <summary>
        /// Written by the background tasks and read by later ticks on the UI thread. Each task
        /// state resets it to Pending before starting its task, so a stale Pass or Fail from the
        /// previous state is not seen.
        /// </summary>
        private eUpdateResults updateResults;
        /// <summary>
        /// Seconds for RestartDelay, set by RebootPostDelay.
        /// </summary>
        private int rebootDelay;
        /// <summary>
        /// State that RestartDelay switches to once its bar is full.
        /// </summary>
        private eProcessState stateAfterRebootDelay;
        /// <summary>
        /// Message from a failed prep task. It is assigned before updateResults becomes Fail, so
        /// the tick that sees Fail can pass the message to UpdateFailed.
        /// </summary>
        private String faultDetails;
        /// <summary>
        /// Remaining polls in a reboot state whose adb devices call fails or returns fewer than two
        /// lines. It is set to 10 when the reboot command is sent.
        /// </summary>
        private int retryCount;

        /// <summary>
        /// Signalled by AdbCall's stream handlers once both redirected streams have closed. Being
        /// auto-reset, each successful wait consumes one signal.
        /// </summary>
        private AutoResetEvent adbCallDoneEvent = new AutoResetEvent(false);      // AKA Semaphore    
        /// <summary>
        /// Lines from the most recent AdbCall, lowercased. The list is cleared at the start of
        /// every call, so callers read it right after their own call and before issuing another
        /// command.
        /// </summary>
        private List<String> adbOutput = new List<String>();
        private List<String> adbError = new List<String>();


        /// <summary>
        /// Sets up the identity, folder and adb files, then starts the state machine. If extraction
        /// fails, the form closes itself as soon as it loads.
        /// </summary>
        public MainForm()
            {
            instance = this;
            InitializeComponent();

            if (!ProductVersion.EndsWith(".0"))
                Log.FileSpec = "AppLog.txt";

            // Records the startup and version before any other work, so a failure later in the
            // constructor still follows this entry in the log.
            Log.Entry(eLogEntryType.INFO, $"App startup,  Version: {ProductVersion}");

            // The window caption becomes the assembly title followed by the version.
            Text = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
            Text += $"      Ver: {ProductVersion}";

            // determine if app was run with administrator privileges
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            RunningAsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

            // get user name from identity
            UserName = identity.Name;
            // Drops a domain or machine prefix, so DOMAIN\name becomes name. A name without a
            // backslash is kept whole.
            if (UserName.Contains(@"\"))
                UserName = UserName.Substring(UserName.LastIndexOf('\\') + 1);

            // get my documents folder path
            DocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" +
                 Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>().Company + @"\" +
                 Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
            // The folder must exist before the adb files can be written into it.
            if (!Directory.Exists(DocumentsPath))
                Directory.CreateDirectory(DocumentsPath);

            // Extract ADB resources to specified folder
            try
                {
                // Extraction runs inside a try, so any failure, including the explicit check
                // below, ends in the catch that closes the app.
                Log.Entry(eLogEntryType.INFO, "Extracting ADB Files");

                // remove any previously created files
                CleanUpResources();

                // create new resource files
                try
                    {
                    // Write errors are swallowed here; the existence check below decides success.
                    // That check reflects this run's writes because CleanUpResources has just
                    // removed the folder's files.
                    File.WriteAllBytes($@"{DocumentsPath}\adb.exe", Resources.adb);
                    File.WriteAllBytes($@"{DocumentsPath}\AdbWinApi.dll", Resources.AdbWinApi);
                    File.WriteAllBytes($@"{DocumentsPath}\AdbWinUsbApi.dll", Resources.AdbWinUsbApi);
                    }
                catch { }

                // validate successful creation
                if (!File.Exists($@"{DocumentsPath}\adb.exe") || !File.Exists($@"{DocumentsPath}\AdbWinApi.dll") || !File.Exists($@"{DocumentsPath}\AdbWinUsbApi.dll"))
                    throw new Exception("Problem extracting resources.");

                // Set only after all three files exist, which enables AdbCall. The first tick
                // comes about 750 ms later and runs Start.
                AdbExtracted = true;

                // begin process execution
                NextProcessState(eProcessState.Start, 750);
                }

            // error adb extraction
            catch (Exception e)
                {
                // The error is logged and shown, and no state is scheduled, so the timer never
                // starts.
                Log.Entry(eLogEntryType.ERROR, e.Message, true);
                MessageBox.Show("Problem extracting resources.", "ERROR");
                // The close is deferred to the Load event, so the form shuts down as soon as it is
                // first shown.
                Load += (sender, args) => Close();
                }
            }

        /// <summary>
        /// Runs CleanUpResources while AdbExtracted is still true, so its kill-server call can get
        /// through AdbCall. It then clears the flag so no further adb call starts.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
            {
            CleanUpResources();
            AdbExtracted = false;

            // Released here because AdbCall waits on this event and no further calls are expected
            // once the form is closing.
            adbCallDoneEvent?.Dispose();

            Log.Entry(eLogEntryType.INFO, "App closed");
            }

        /// <summary>
        /// Stops the adb server when adb.exe is present, then deletes every file in DocumentsPath,
        /// including the downloaded APK. During construction AdbExtracted is still false, so
        /// AdbCall returns at once and only the deletion takes effect there.
        /// </summary>
        private void CleanUpResources()
            {
            // stop adb server
            try
                {
                if (File.Exists($@"{DocumentsPath}\adb.exe"))
                    {
                    AdbCall("kill-server");
                    // Short pause after kill-server, before the files in the folder are deleted.
                    Thread.Sleep(200);
                    }

                // delete all temp files
                foreach (var file in Directory.GetFiles(DocumentsPath))
                    {
                    // A file that cannot be deleted is dumped and skipped, so the remaining files
                    // are still removed. The outer catch covers a missing or unreadable folder.
                    try { File.Delete(file); }
                    catch (Exception e) { e.Message.Dump(""); }
                    }
                }
            catch { }
            }

        /// <summary>
        /// Runs one step of the state machine. The timer is stopped on entry, so no other tick runs
        /// until the step re-arms it through NextProcessState or Restart, or closes the form. Modal
        /// message boxes inside a step therefore pause the sequence.
        /// </summary>
        private void processTimer_Tick(object sender, EventArgs e)
            {
            processTimer.Stop();
            bool firstPass = false;

            // A changed request marks a state's first pass. ReenterCurrentState keeps processState
            // but still counts as a first pass. This lets a state restart itself, which a plain
            // NextProcessState to the same state could not do, because that request would not
            // differ from processState.
            if (nextProcessState != processState)
                {
                firstPass = true;

                if (nextProcessState == eProcessState.ReenterCurrentState)
                    nextProcessState = processState;
                else
                    processState = nextProcessState;

                Console.WriteLine();
                processState.TDump("***** State - ");
                Log.Entry(eLogEntryType.INFO, $"***** State - {processState}");
                }

            switch (processState)
                {
                #region eProcessState.Start
                // Hides every status label and the progress bar, giving a clean screen before the
                // checks start over.
                case eProcessState.Start:
                    lblChkInternet.Visible = false;
                    lblChkInternetChk.Visible = false;
                    lblDnld.Visible = false;
                    lblDnldChk.Visible = false;
                    lblChkDvc.Visible = false;
                    lblChkDvcChk.Visible = false;
                    lblUpdating.Visible = false;
                    lblUpdatingChk.Visible = false;

                    pbarUpdate.Visible = false;
                    lblProgressStatus.Visible = false;

                    // Start only resets the view and moves on to the internet check after 250 ms.
                    NextProcessState(eProcessState.CheckInternet, 250);
                    break;
                #endregion

                #region eProcessState.CheckInternet
                // A failed ping shows a red X and offers a retry from Start. That retry redoes the
                // whole sequence, including the download.
                case eProcessState.CheckInternet:
                    lblChkInternet.Visible = true;

                    if (!PingURL(PING_URL))
                        {
                        Log.Entry(eLogEntryType.ERROR, "Internet check failed.");

                        lblChkInternetChk.Text = "X";
                        lblChkInternetChk.ForeColor = Color.Red;
                        lblChkInternetChk.Visible = true;

                        if (MessageBox.Show("This computer must be connected to the internet\nin order to update the WF-R1 device.\n\nTry again ?", "ERROR:  Internet Connection", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            NextProcessState(eProcessState.Start, 10);
                        else
                            Close();
                        }
                    else
                        {
                        lblChkInternetChk.Text = "\x2713";
                        lblChkInternetChk.ForeColor = Color.LimeGreen;
                        lblChkInternetChk.Visible = true;

                        // A successful ping shows a green check and moves on to the download.
                        NextProcessState(eProcessState.DownloadUpdate, 10);
                        }
                    break;
                #endregion

                #region eProcessState.DownloadUpdate
                // Downloads the page at IMMUTABLE_FIRMWARE_URL, takes the link after the page's
                // first occurrence of url, and saves the APK as update.apk in DocumentsPath. Any
                // exception, including the bare ones thrown for a wrong extension or a short file,
                // lands in the catch that offers a retry from Start.
                case eProcessState.DownloadUpdate:
                    lblDnld.Visible = true;

                    WebClient wc = null;
                    try
                        {
                        sourceApkFileSpec = $@"{DocumentsPath}\update.apk";
                        wc = new WebClient();

                        // locate latest apk file url
                        var htmlstr = wc.DownloadString(IMMUTABLE_FIRMWARE_URL);
                        // The text after the first url has spaces and equals signs trimmed from
                        // its ends and is cut at the next double quote, so url=X.apk" yields
                        // X.apk. If no quote follows, IndexOf gives -1 and Substring throws, which
                        // the catch treats as a failed download.
                        var ndx = htmlstr.IndexOf("url");
                        var url = htmlstr.Substring(ndx + 3).Trim(" =".ToCharArray());
                        ndx = url.IndexOf('"');
                        url = url.Substring(0, ndx);
                        // The comparison is lowercased, so an .APK extension is accepted too.
                        if (!url.ToLower().EndsWith(".apk")) throw new Exception();

                        // download latest apk file
                        wc.DownloadFile(url, sourceApkFileSpec);
                        var fi = new FileInfo(sourceApkFileSpec);
                        // A file under 40,000,000 bytes is rejected and takes the same retry path
                        // as a failed download.
                        if (fi.Length < 40_000_000) throw new Exception();

                        wc.Dispose();
                        lblDnldChk.Text = "\x2713";
                        lblDnldChk.ForeColor = Color.LimeGreen;
                        lblDnldChk.Visible = true;

                        // Only a successful download moves on to device setup. The WebClient has
                        // already been disposed on this path, and the catch disposes it on the
                        // failure path.
                        NextProcessState(eProcessState.ConnectDevice, 10);
                        }
                    catch
                        {
                        wc?.Dispose();

                        lblDnldChk.Text = "X";
                        lblDnldChk.ForeColor = Color.Red;
                        lblDnldChk.Visible = true;

                        if (MessageBox.Show("The update file could not be downloaded.\n\nTry again ?", "ERROR:  File Download", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            NextProcessState(eProcessState.Start, 10);
                        else
                            Close();
                        }
                    break;
                #endregion

                #region eProcessState.ConnectDevice
                // Hides the device and update indicators, so a retry or a second device starts
                // from a blank lower half. It then waits for the user to confirm the device is
                // attached; Cancel closes the app.
                case eProcessState.ConnectDevice:
                    lblChkDvc.Visible = false;
                    lblChkDvcChk.Visible = false;
                    lblUpdating.Visible = false;
                    lblUpdatingChk.Visible = false;

                    pbarUpdate.Visible = false;
                    lblProgressStatus.Visible = false;

                    if (MessageBox.Show("Make sure the WF-R1 is turned on and connected to a USB port on this computer, and all other mobile devices are disconnected.\n\nPress OK when ready.", "NOTE", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                        NextProcessState(eProcessState.CheckDevice, 10);
                    else
                        Close();
                    break;
                #endregion

                #region eProcessState.CheckDevice
                // Runs adb devices on the UI thread and validates the lowercased listing. A
                // single-device reply is the header, one serial\tdevice line and a blank line,
                // which makes three entries. Two entries means no device, and more than three
                // means more than one device line.
                case eProcessState.CheckDevice:
                    lblChkDvc.Visible = true;
                    try
                        {
                        var retVal = AdbCall("devices");

                        // on error, accept the result if it only came from the adb.exe daemon start-up sequence
                        if (!retVal && adbError.Count >= 2 && adbError[1].Contains("daemon started successfully"))
                            retVal = true;

                        if (!retVal || adbOutput.Count < 2)
                            throw new Exception("Device check unresponsive. [T0]");

                        // AdbCall lowercases every line, hence the lowercase header text.
                        if (!adbOutput[0].Contains("list of devices attached"))
                            throw new Exception("Device check unresponsive. [T1]");

                        if (adbOutput.Count == 2)
                            throw new Exception("No device found.");

                        // A device that has not accepted this computer for USB debugging is listed
                        // as unauthorized and gets its own message.
                        if (adbOutput[1].Contains("\tunauthorized"))
                            throw new Exception("The attached device is not properly configured for USB update.");

                        if (!adbOutput[1].Contains("\tdevice"))
                            throw new Exception("Device check unresponsive. [T2]");

                        // if more than one device found
                        if (adbOutput.Count > 3)
                            throw new Exception("There may be too many devices attached to the computer.");

                        lblChkDvcChk.Text = "\x2713";
                        lblChkDvcChk.ForeColor = Color.LimeGreen;
                        lblChkDvcChk.Visible = true;

                        // All checks passed, so the update proper begins.
                        NextProcessState(eProcessState.PushApk, 10);
                        }
                    catch (Exception ex)
                        {
                        lblChkDvcChk.Text = "X";
                        lblChkDvcChk.ForeColor = Color.Red;
                        lblChkDvcChk.Visible = true;

                        Log.Entry(eLogEntryType.ERROR, ex.Message);

                        // A retry goes back to ConnectDevice, which asks the user to check the
                        // connection before the device is listed again.
                        if (MessageBox.Show(ex.Message + "\n\nTry again ?", "ERROR", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            NextProcessState(eProcessState.ConnectDevice, 10);
                        else
                            Close();
                        }
                    break;
                #endregion

                #region eProcessState.PushApk
                // The first pass confirms with the user and starts the push on a background task.
                // Later ticks, every 100 ms, advance the bar and wait for the task. The bar has
                // 150 steps, about 15 s, and stays full if the push takes longer; the state keeps
                // polling until the task reports.
                case eProcessState.PushApk:
                    if (firstPass)
                        {
                        lblUpdating.Visible = true;

                        if (MessageBox.Show("During the update process, do not unplug the device from your computer and do not power the computer down.\n\nContinue with the update ?", "Update Device", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                            {
                            Close();
                            // This break leaves the outer switch, skipping the push after the form
                            // has been asked to close.
                            break;
                            }

                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 15, 100);

                        Task.Factory.StartNew(() =>
                            {
                            // The file pushed to /data/local/tmp is the source that
                            // FirstRebootPrepA copies from.
                            updateResults = AdbCall($"push \"{sourceApkFileSpec}\" /data/local/tmp/WaveCAST_Receiver.apk") ? eUpdateResults.Pass : eUpdateResults.Fail;
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                processTimer.Restart(100);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.RootAndRemount, 10);
                                break;
                            case eUpdateResults.Fail:
                                // A failed push returns to ConnectDevice, so the device is
                                // confirmed and listed again before the push is retried.
                                UpdateFailed(eProcessState.ConnectDevice);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.RootAndRemount
                // Runs adb root and then adb remount in one background task. Remount is attempted
                // only if root succeeded, and either failure sends the flow back to ConnectDevice.
                case eProcessState.RootAndRemount:
                    if (firstPass)
                        {
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 3, 100);

                        Task.Factory.StartNew(() =>
                            {
                            if (!AdbCall("root"))
                                updateResults = eUpdateResults.Fail;
                            else
                                updateResults = AdbCall("remount") ? eUpdateResults.Pass : eUpdateResults.Fail;
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                processTimer.Restart(100);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.FirstRebootPrepA, 10);
                                break;
                            case eUpdateResults.Fail:
                                UpdateFailed(eProcessState.ConnectDevice);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.FirstRebootPrepA
                // Copies the pushed APK into place on the device. The results of the first and
                // third shell commands are ignored, so only the copy into /system/priv-app aborts
                // the task, with the T0 message.
                case eProcessState.FirstRebootPrepA:
                    if (firstPass)
                        {
                        faultDetails = "";
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 15, 100);

                        Task.Factory.StartNew(() =>
                            {
                            try
                                {
                                // shell mv /system/priv-app/WaveCAST_Receiver/oat /system/priv-app/WaveCAST_Receiver/.goat
                                AdbCall("shell mv /system/priv-app/WaveCAST_Receiver/oat /system/priv-app/WaveCAST_Receiver/.goat");

                                // shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk
                                if (!AdbCall("shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk"))
                                    throw new Exception("Reboot prep failed. [T0]");

                                // shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /data/app/com.zalranoav.wavecast_receiver_t50*==/base.apk
                                AdbCall("shell cp -rf /data/local/tmp/WaveCAST_Receiver.apk /data/app/com.zalranoav.wavecast_receiver_t50*==/base.apk");

                                updateResults = eUpdateResults.Pass;
                                }
                            catch (Exception ex)
                                {
                                faultDetails = ex.Message;
                                updateResults = eUpdateResults.Fail;
                                }
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                processTimer.Restart(100);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.FirstRebootPrepB, 10);
                                break;
                            case eUpdateResults.Fail:
                                UpdateFailed(eProcessState.ConnectDevice, faultDetails);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.FirstRebootPrepB
                // Runs the package install-existing command. A failure retries from
                // FirstRebootPrepA, which redoes the copies before running this command again.
                case eProcessState.FirstRebootPrepB:
                    if (firstPass)
                        {
                        faultDetails = "";
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 17, 100);

                        Task.Factory.StartNew(() =>
                            {
                            try
                                {
                                // shell cmd package install-existing com.zalranoav.wavecast_receiver_t50
                                if (!AdbCall("shell cmd package install-existing com.zalranoav.wavecast_receiver_t50"))
                                    throw new Exception("Reboot prep failed. [T2]");

                                updateResults = eUpdateResults.Pass;
                                }
                            catch (Exception ex)
                                {
                                faultDetails = ex.Message;
                                updateResults = eUpdateResults.Fail;
                                }
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                processTimer.Restart(100);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.FirstReboot, 10);
                                break;
                            case eUpdateResults.Fail:
                                UpdateFailed(eProcessState.FirstRebootPrepA, faultDetails);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.FirstReboot
                // The first pass sends reboot synchronously and primes a 25-step bar that ticks
                // once a second. Later ticks poll adb devices: failed or short replies spend
                // retries without advancing the bar. A header-only listing means the device is
                // still away, so the bar advances. A single authorized device leads to
                // RestartDelay and then InstallA.
                case eProcessState.FirstReboot:
                    if (firstPass)
                        {
                        PrimeProgressBar(processState.ToString(), REBOOT_TIME_MAX_SECS, 1000);

                        if (!AdbCall("reboot"))
                            {
                            // This break leaves the switch without re-arming the timer;
                            // UpdateFailed has already scheduled ConnectDevice or closed the form.
                            UpdateFailed(eProcessState.ConnectDevice, "First reboot command failed");
                            break;
                            }
                        processTimer.Restart(1000);

                        retryCount = 10;
                        }
                    else
                        {
                        try
                            {
                            // check for device
                            if (!AdbCall("devices") || adbOutput.Count < 2)
                                {
                                // retryCount starts at 10 and is not reset between polls, so the
                                // eleventh failed poll since the reboot raises the T0 error.
                                if (retryCount <= 0)
                                    throw new Exception("Device check failed. [T0]");
                                else
                                    {
                                    --retryCount;
                                    processTimer.Restart(1000);
                                    break;
                                    }
                                }

                            if (!adbOutput[0].Contains("list of devices attached"))
                                throw new Exception("Device check failed. [T1]");

                            // device shutdown should have been successful
                            if (adbOutput.Count == 2)
                                {
                                // The bar value counts one-second polls that saw an empty device
                                // list. Once it reaches 25, the bar maximum, the device is
                                // declared lost.
                                if (pbarUpdate.Value >= REBOOT_TIME_MAX_SECS)
                                    throw new Exception("Device never restarted after reboot.");
                                else
                                    {
                                    processTimer.Restart(1000);
                                    AdvancePbar();
                                    break;
                                    }
                                }

                            if (adbOutput[1].Contains("\tunauthorized"))
                                throw new Exception("The device is no longer properly configured for USB update.");

                            if (!adbOutput[1].Contains("\tdevice"))
                                throw new Exception("Device check failed. [T2]");

                            // if more than one device found
                            if (adbOutput.Count > 3)
                                throw new Exception("There may be too many devices attached to the computer.");

                            // An authorized single device is back. RebootPostDelay waits 30 s
                            // before InstallA.
                            RebootPostDelay(REBOOT_POST_DELAY_SECS, eProcessState.InstallA);
                            }
                        catch (Exception ex)
                            {
                            Log.Entry(eLogEntryType.ERROR, ex.Message);
                            if (MessageBox.Show(ex.Message + "\n\nTry again ?", "Device Reboot Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                {
                                Log.Entry(eLogEntryType.INFO, "Trying again.");
                                // ReenterCurrentState reruns the first pass, which sends a fresh
                                // reboot command and resets retryCount and the bar.
                                NextProcessState(eProcessState.ReenterCurrentState, 10);
                                }
                            else
                                Close();
                            }
                        }
                    break;
                #endregion

                #region eProcessState.InstallA
                // Runs install-existing again after the reboot. A failure goes back to
                // FirstRebootPrepA.
                case eProcessState.InstallA:
                    if (firstPass)
                        {
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 15, 100);

                        Task.Factory.StartNew(() =>
                            {
                            // shell cmd package install-existing
                            updateResults = AdbCall("shell cmd package install-existing com.zalranoav.wavecast_receiver_t50") ? eUpdateResults.Pass : eUpdateResults.Fail;
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                processTimer.Restart(100);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.InstallB, 100);  // note: be sure to allow some processing time between commands, especially pm install types
                                break;
                            case eUpdateResults.Fail:
                                UpdateFailed(eProcessState.FirstRebootPrepA);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.InstallB
                // Runs pm install on the APK copied into /system/priv-app. The bar has 60 steps
                // polled once a second, about a minute.
                case eProcessState.InstallB:
                    if (firstPass)
                        {
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 60, 1_000);

                        Task.Factory.StartNew(() =>
                            {
                            updateResults = AdbCall("shell pm install -r -t -d -g /system/priv-app/WaveCAST_Receiver/WaveCAST_Receiver.apk") ? eUpdateResults.Pass : eUpdateResults.Fail;
                            });

                        processTimer.Restart(100);
                        }
                    else
                        switch (updateResults)
                            {
                            default:
                                break;
                            case eUpdateResults.Pending:
                                AdvancePbar();
                                // Polled every second here, matching the 1,000 ms interval the bar
                                // was primed with.
                                processTimer.Restart(1_000);
                                break;
                            case eUpdateResults.Pass:
                                NextProcessState(eProcessState.SecondRebootPrep, 10);
                                break;
                            case eUpdateResults.Fail:
                                // AdbCall reports failure on any stderr line. So a Fail whose
                                // first output line from the task's last call contains success is
                                // still treated as installed; otherwise the flow retries from
                                // FirstRebootPrepA.
                                if (adbOutput.Count > 0 && adbOutput[0].ToLower().Contains("success"))
                                    NextProcessState(eProcessState.SecondRebootPrep, 10);
                                else
                                    UpdateFailed(eProcessState.FirstRebootPrepA);
                                break;
                            }
                    break;
                #endregion

                #region eProcessState.SecondRebootPrep
                // Sends Home, sets the home activity, and sends Home again, ignoring each result,
                // so the task always ends in Pass. Unlike the other task states, the first pass
                // falls straight into the switch below. That switch arms the first poll, or moves
                // on if the task has already finished.
                case eProcessState.SecondRebootPrep:
                    if (firstPass)
                        {
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 6, 100);

                        Task.Factory.StartNew(() =>
                            {
                            // redirect input to main screen to be sure it doesn't revert to kiosk app
                            AdbCall("shell input keyevent KEYCODE_HOME");

                            // set home activity
                            AdbCall("shell cmd package set-home-activity 'com.zalranoav.wavecast_receiver_t50/.LoadActivity'");

                            // redirect input to main screen to be sure it doesn't revert to kiosk app
                            AdbCall("shell input keyevent KEYCODE_HOME");

                            updateResults = eUpdateResults.Pass;
                            });
                        }

                    switch (updateResults)
                        {
                        case eUpdateResults.Pending:
                            AdvancePbar();
                            processTimer.Restart(100);
                            break;
                        case eUpdateResults.Pass:
                            NextProcessState(eProcessState.SecondReboot, 10);
                            break;
                        }
                    break;
                #endregion

                #region eProcessState.SecondReboot
                // The same reboot-and-poll sequence as FirstReboot, ending in RestartDelay and
                // then Finalize.
                case eProcessState.SecondReboot:
                    if (firstPass)
                        {
                        PrimeProgressBar(processState.ToString(), REBOOT_TIME_MAX_SECS, 1_000);

                        if (!AdbCall("reboot"))
                            {
                            UpdateFailed(eProcessState.ConnectDevice, "Second reboot failed");
                            break;
                            }
                        processTimer.Restart(1_000);

                        retryCount = 10;
                        }
                    else
                        {
                        try
                            {
                            // check for device
                            if (!AdbCall("devices") || adbOutput.Count < 2)
                                {
                                if (retryCount <= 0)
                                    throw new Exception("Device check failed. [T0]");
                                else
                                    {
                                    --retryCount;
                                    processTimer.Restart(1_000);
                                    break;
                                    }
                                }

                            if (!adbOutput[0].Contains("list of devices attached"))
                                throw new Exception("Device check failed. [T1]");

                            // device shutdown should have been successful
                            if (adbOutput.Count == 2)
                                {
                                if (pbarUpdate.Value >= REBOOT_TIME_MAX_SECS)
                                    throw new Exception("Device never restarted after reboot.");
                                else
                                    {
                                    processTimer.Restart(1_000);
                                    AdvancePbar();
                                    break;
                                    }
                                }

                            if (adbOutput[1].Contains("\tunauthorized"))
                                throw new Exception("The device is no longer properly configured for USB update.");

                            if (!adbOutput[1].Contains("\tdevice"))
                                throw new Exception("Device check failed. [T2]");

                            // if more than one device found
                            if (adbOutput.Count > 3)
                                throw new Exception("There may be too many devices attached to the computer.");

                            // A single authorized device is listed again. After the 30 s delay,
                            // Finalize runs.
                            RebootPostDelay(REBOOT_POST_DELAY_SECS, eProcessState.Finalize);
                            }
                        catch (Exception ex)
                            {
                            if (MessageBox.Show(ex.Message + "\n\nTry again ?", "Device Reboot Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                {
                                Log.Entry(eLogEntryType.INFO, "Trying again.");
                                NextProcessState(eProcessState.ReenterCurrentState, 10);
                                }
                            else
                                Close();
                            }
                        }
                    break;

                #endregion

                #region eProcessState.Finalize
                // Repeats the home-screen commands from SecondRebootPrep after the second reboot,
                // then reports success. Choosing to update another device returns to ConnectDevice
                // and reuses the APK already downloaded.
                case eProcessState.Finalize:
                    if (firstPass)
                        {
                        updateResults = eUpdateResults.Pending;
                        PrimeProgressBar(processState.ToString(), 6, 100);

                        Task.Factory.StartNew(() =>
                            {
                            // redirect input to main screen to be sure it doesn't revert to kiosk app
                            AdbCall("shell input keyevent KEYCODE_HOME");

                            // set home activity
                            AdbCall("shell cmd package set-home-activity 'com.zalranoav.wavecast_receiver_t50/.LoadActivity'");

                            // redirect input to main screen to be sure it doesn't revert to kiosk app
                            AdbCall("shell input keyevent KEYCODE_HOME");

                            updateResults = eUpdateResults.Pass;
                            });
                        }

                    switch (updateResults)
                        {
                        case eUpdateResults.Pending:
                            AdvancePbar();
                            processTimer.Restart(100);
                            break;
                        case eUpdateResults.Pass:
                            if (MessageBox.Show("Device update successful.\n\nUpdate another device ?", "Success", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                                NextProcessState(eProcessState.ConnectDevice, 10);
                            else
                                Close();
                            break;
                        }
                    break;
                #endregion

                #region eProcessState.RestartDelay
                // Counts down rebootDelay seconds. The bar gets rebootDelay steps; the first poll
                // comes 100 ms after entry and each later one a second apart. The saved state is
                // entered once the bar is full, for example 30 steps, about 30 s, before InstallA
                // or Finalize.
                case eProcessState.RestartDelay:
                    if (firstPass)
                        {
                        PrimeProgressBar(processState.ToString(), rebootDelay, 1_000);
                        processTimer.Restart(100);
                        }
                    else
                        {
                        AdvancePbar();
                        if (pbarUpdate.Value < pbarUpdate.Maximum)
                            processTimer.Restart(1_000);
                        else
                            NextProcessState(stateAfterRebootDelay);
                        }
                    break;
                #endregion
                }
            }

        /// <summary>
        /// Sends one ICMP echo with a 32-byte payload and a one-second timeout. Any exception, such
        /// as an unresolvable host name, counts as unreachable.
        /// </summary>
        internal bool PingURL(String url)
            {
            try
                {
                using (Ping ping = new Ping())
                    {
                    byte[] buffer = new byte[32];
                    PingOptions pingOptions = new PingOptions();
                    PingReply reply = ping.Send(url, 1_000, buffer, pingOptions);
                    return reply.Status == IPStatus.Success;
                    }
                }
            catch (Exception) { return false; }
            }

        /// <summary>
        /// Requests a state change and arms the timer. The switch happens on the next tick, timeout
        /// ms later, not during this call; the default is 10 ms.
        /// </summary>
        private void NextProcessState(eProcessState nextState, Int32 timeout = 10)
            {
            nextProcessState = nextState;
            processTimer.Interval = timeout;
            processTimer.Start();
            }

        /// <summary>
        /// Sizes the bar so each tick of the given interval is one step: Maximum = seconds × 1000 /
        /// interval. For example, 15 s at 100 ms gives 150 steps, and 25 s at 1,000 ms gives 25.
        /// The status label shows the text passed in, which the callers set to the state name.
        /// </summary>
        private void PrimeProgressBar(String statusString, Int32 seconds, Int32 interval)
            {
            pbarUpdate.Minimum = 0;
            pbarUpdate.Maximum = ((seconds * 1_000) / interval);
            pbarUpdate.Value = 0;
            pbarUpdate.Visible = true;

            lblProgressStatus.Text = statusString;
            lblProgressStatus.Visible = true;
            }

        private void AdvancePbar()
            {
            // One step per call. Clamp keeps the value within Minimum and Maximum, so polling
            // beyond the planned time leaves the bar full instead of setting an out-of-range
            // Value.
            pbarUpdate.Value = (pbarUpdate.Value + 1).Clamp(pbarUpdate.Minimum, pbarUpdate.Maximum);
            }
 
        /// <summary>
        /// Runs adb.exe from DocumentsPath with the given arguments and blocks until it exits and
        /// both output streams have closed. Returns false when the adb files are not in place, the
        /// process cannot start, any stderr line arrives, or the streams do not report closed
        /// within a second after exit. It is called both from the UI thread and from background
        /// tasks.
        /// </summary>
        internal bool AdbCall(String args)
            {
            if (!AdbExtracted)
                return false;

            // Counts closed streams. Each handler receives null Data when its stream ends, and the
            // second increment sets the event.
            Int32 adbCallDone = 0;
            Boolean errorsDetected = false;

            // Cleared here so the lists hold only this call's lines.
            adbOutput.Clear();
            adbError.Clear();

            Process adb = new Process();                                    // Instantiate process
            ProcessStartInfo procInfo = new ProcessStartInfo();             // Instantiate process info
            procInfo.CreateNoWindow = true;                                 // No DOS window
            procInfo.RedirectStandardOutput = true;                         // Use streamed output so that we don't have to wait for process completion
            procInfo.RedirectStandardError = true;                          // Use streamed output so that we don't have to wait for process completion
            procInfo.UseShellExecute = false;                               // Required when redirecting output, keeps process from using windows process execution
            procInfo.WorkingDirectory = DocumentsPath;                      // Set working directory to the extraction folder
            procInfo.FileName = $@"{DocumentsPath}\adb.exe";               // Set program name                
            procInfo.Arguments = args;                                      // Select which adb command to execute
            adb.StartInfo = procInfo;                                       // Add process_process info to process


            // event for response handling
            adb.OutputDataReceived += (sender, e) =>
                {
                if (e.Data == null)
                    {
                    if (Interlocked.Increment(ref adbCallDone) == 2)
                        adbCallDoneEvent.Set();
                    }
                else
                    {
                    e.Data.TDump("  OUTPUT:  ");

                    // record data
                    adbOutput.Add(e.Data.ToLower());
                    }
                };

            // event for response handling
            adb.ErrorDataReceived += (sender, e) =>
                {
                if (e.Data == null)
                    {
                    if (Interlocked.Increment(ref adbCallDone) == 2)
                        adbCallDoneEvent.Set();
                    }
                else
                    {
                    // Any stderr line marks the call as failed. This is why CheckDevice tolerates
                    // the daemon start-up messages and InstallB rechecks stdout for success.
                    errorsDetected = true;

                    // record data
                    adbError.Add(e.Data.ToLower());
                    }
                };


            // open process for exe command
            try
                {
                adb.Start();                                                        // Start process
                adb.BeginOutputReadLine();
                adb.BeginErrorReadLine();
                adb.WaitForExit();                                                  // Wait until the process has exited
                adb.Dispose();                                                      // Dispose of process object
                }
            catch (Exception) { adb.Dispose(); return false; }

            // wait for completion events of both pipes                             // WaitOne waits for permission to continue execution
            if (!adbCallDoneEvent.WaitOne(1_000))
                errorsDetected = true;

            // Returns true only when no stderr line arrived and both streams closed in time.
            if (errorsDetected)
                return false;
            else
                return true;
            }

        /// <summary>
        /// Logs the details and shows them on their own line in the prompt when present; an empty
        /// string adds nothing to the message. Yes schedules nextState, and No closes the form.
        /// </summary>
        private void UpdateFailed(eProcessState nextState, String details = "")
            {
            Log.Entry(eLogEntryType.ERROR, details);

            details = details == "" ? "" : details + "\n";
            if (MessageBox.Show($"The update process failed.\n{details}\nTry again ?", "ERROR:  Update Failed", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                NextProcessState(nextState, 10);
            else
                Close();
            }

        /// <summary>
        /// Stores the delay and the state to follow, then enters RestartDelay, which reads both
        /// values on its ticks.
        /// </summary>
        private void RebootPostDelay(int delaySeconds, eProcessState nextState)
            {
            rebootDelay = delaySeconds;
            stateAfterRebootDelay = nextState;

            NextProcessState(eProcessState.RestartDelay);
            }
        }
    }
