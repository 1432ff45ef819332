/*
 * Drives a USB device update as a state machine stepped by processTimer on the UI thread. The
 * constructor extracts the embedded adb files and keys into a per-user documents folder. Each tick
 * then runs the handler for the current eProcessState and schedules the next state through
 * NextProcessState. Long steps run on a background task that writes updateResults, and later ticks
 * poll that flag every 100 ms while advancing the progress bar. The adb commands go through
 * AdbCall, which refills the shared adbOutput and adbError lists that the device checks read.
 * Failures offer a Yes/No retry that jumps back to an earlier state or closes the form, and
 * closing deletes the extracted files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SytaRio.Utilities;

namespace WELMETIX
	{
	public partial class MainForm : Form
		{
		/// <summary>
		/// The last two values are control values rather than steps. RestartDelay counts down
		/// before moving to stateAfterRebootDelay, and ReenterCurrentState makes the next tick
		/// treat the current state as freshly entered, so firstTick is set again.
		/// </summary>
		enum eProcessState
			{
			/// <summary>
			/// Default value of processState, so the first tick sees Null differ from the requested
			/// Start and runs Start with firstTick set.
			/// </summary>
			Null,
			Start,
			CheckInternet,
			DownloadUpdate,
			ConnectDevice,
			CheckDevice,
			PushApk,
			UninstallPreviousVersion,
			FirstReboot,
			InstallA,
			SetHomeActivity,
			SetAdminApp,
			EnableAccessibilityService,
			SecondReboot,
			Finalize,

			RestartDelay,
			ReenterCurrentState,
			}

		/// <summary>
		/// Written by background tasks and read by later ticks; while it is Pending, the owning
		/// state keeps polling.
		/// </summary>
		enum eUpdateResults
			{
			Pending,
			Pass,
			Fail
			}



		/// <summary>
		/// Package removed in UninstallPreviousVersion and used to build the home activity and
		/// accessibility service names.
		/// </summary>
		const string APP_PACKAGE = "com.zalranoav.wavecast_receiver.prod.wf_r2";
		/// <summary>
		/// Host pinged by CheckInternet; the PING_URL environment variable replaces the default
		/// when it is set.
		/// </summary>
		readonly string PING_URL = Environment.GetEnvironmentVariable ("PING_URL") ?? "8.8.8.8";
		/// <summary>
		/// Version file names and path_to_apk values are appended directly to this base, so it must
		/// end with a slash.
		/// </summary>
		readonly string IMMUTABLE_URL = Environment.GetEnvironmentVariable ("IMMUTABLE_URL") ?? "https://update.vendor.example/LatestFirmware/WF_R2/";
		/// <summary>
		/// Reboot states use 1000 ms ticks, so the progress bar maximum equals this value
		/// (90*1000/1000 = 90), and a full bar means the device never reappeared.
		/// </summary>
		const int REBOOT_TIME_MAX_SECS = 90;
		/// <summary>
		/// Seconds to wait after a rebooted device is listed again, before the following state
		/// runs.
		/// </summary>
		const int REBOOT_POST_DELAY_SECS = 60;

		static MainForm instance;
		/// <summary>
		/// processState is the state whose handler runs, and nextProcessState is the requested one.
		/// A tick on which they differ copies the request over and marks firstTick.
		/// </summary>
		eProcessState processState;
		eProcessState nextProcessState = eProcessState.Start;
		/// <summary>
		/// Set by AdbCall's stream handlers once both stdout and stderr have delivered their
		/// end-of-stream null, so lines that arrive after exit are still captured.
		/// </summary>
		AutoResetEvent adbCallDoneEvent = new AutoResetEvent(false);
		/// <summary>
		/// Lowercased lines from the most recent AdbCall only; each call clears both lists, so read
		/// them right after the call that produced them.
		/// </summary>
		List<string> adbOutput = new List<string>();
		List<string> adbError = new List<string>();
		/// <summary>
		/// Set by the download task and read by PushApk; the files persist, so devices updated
		/// after Finalize reuse them.
		/// </summary>
		string receiverAppAPKFileSpec;
		string adminAppAPKFileSpec;
		eUpdateResults updateResults;
		int rebootDelay;
		eProcessState stateAfterRebootDelay;
		/// <summary>
		/// Message that a background task stores on failure for UpdateFailed to show.
		/// </summary>
		string faultDetails;
		/// <summary>
		/// Failed 'adb devices' calls still allowed during a reboot poll; reset to 10 each time a
		/// reboot is issued.
		/// </summary>
		int retryCount;

		internal static MainForm Instance { get { return instance; } }
		internal bool RunningAsAdmin { get; private set; }
		internal string UserName { get; private set; }
		internal string DocumentsPath { get; private set; }
		/// <summary>
		/// True only after all three adb files exist. AdbCall returns false whenever it is false,
		/// including after FormClosing clears it.
		/// </summary>
		internal bool AdbExtracted { get; private set; }
		#region INIT
		/// <summary>
		/// Sets logging and the title, creates the documents folder and extracts adb. On success it
		/// arms the timer so the state machine starts after 750 ms; otherwise it logs, shows an
		/// error and closes once the form loads.
		/// </summary>
		public MainForm ()
			{
			instance = this;

			InitializeComponent ();

			// Only versions whose ProductVersion does not end in .0 set a log file spec here.
			if (!ProductVersion.EndsWith (".0"))
				Log.FileSpec = "AppLog.txt";
			Log.Entry (eLogEntryType.INFO, $"App startup,  Version: {ProductVersion}");
			Text = Assembly.GetExecutingAssembly ().GetCustomAttribute<AssemblyTitleAttribute> ().Title;
			Text += $"      Ver: {ProductVersion}";

			var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent ();
			var windowsPrincipal = new System.Security.Principal.WindowsPrincipal (windowsIdentity);
			RunningAsAdmin = windowsPrincipal.IsInRole (System.Security.Principal.WindowsBuiltInRole.Administrator);
			UserName = windowsIdentity.Name;
			string userFolder = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			if (UserName.Contains (@"\"))
				UserName = UserName.Substring (UserName.LastIndexOf ('\\') + 1);
			// adb runs from this folder, and CleanUpResources deletes every file in it.
			DocumentsPath = Environment.GetFolderPath (Environment.SpecialFolder.Personal) + @"\" + Assembly.GetExecutingAssembly ().GetCustomAttribute<AssemblyCompanyAttribute> ().Company + @"\" + Assembly.GetExecutingAssembly ().GetCustomAttribute<AssemblyTitleAttribute> ().Title;
			if (!Directory.Exists (DocumentsPath))
				Directory.CreateDirectory (DocumentsPath);
			try
				{
				Log.Entry (eLogEntryType.INFO, "Extracting ADB Files");
				// Stops any adb server started from an earlier extraction and deletes old files
				// before writing new copies.
				CleanUpResources ();
				// Write errors are ignored here. The existence check below decides success, and it
				// does not cover the two key files written under .android.
				try
					{
					File.WriteAllBytes (DocumentsPath  + @"\adb.exe", Properties.Resources.adb);
					File.WriteAllBytes (DocumentsPath + @"\AdbWinApi.dll", Properties.Resources.AdbWinApi);
					File.WriteAllBytes (DocumentsPath + @"\AdbWinUsbApi.dll", Properties.Resources.AdbWinUsbApi);
					File.WriteAllBytes (userFolder + @"\.android\adbkey", Properties.Resources.Adbkey);
					File.WriteAllBytes (userFolder + @"\.android\adbkey.pub", Properties.Resources.AdbkeyPub);
					}
				catch { }
				if (!File.Exists (DocumentsPath + @"\adb.exe") || !File.Exists (DocumentsPath + @"\AdbWinApi.dll") || !File.Exists (DocumentsPath + @"\AdbWinUsbApi.dll"))
					throw new Exception ("Problem extracting resources.");
				AdbExtracted = true;
				// processState is still Null at this point, so the first tick enters Start.
				NextProcessState (eProcessState.Start, 750);
				}
			catch (Exception exc)
				{
				Log.Entry (eLogEntryType.ERROR, exc.Message, true);
				MessageBox.Show (@"Problem extracting resources.", @"ERROR");
				// The form cannot close itself before it is shown, so closing is deferred to the
				// Load event.
				Load += (sender, e) => Close ();
				}
			}
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
			{
			// AdbExtracted is cleared only afterwards, because the kill-server call inside
			// CleanUpResources goes through AdbCall, which refuses to run once the flag is false.
			CleanUpResources ();
			AdbExtracted = false;
			adbCallDoneEvent?.Dispose ();
			Log.Entry (eLogEntryType.INFO, "App closed");
			}

		/// <summary>
		/// A very basic JSON parser.  It uses string methods to extract key/value pairs
		/// from a JSON string.
		/// </summary>
		/// <param name="jsonString">The raw JSON string</param>
		/// <returns>A dictionary containing key/value pairs</returns>
		Dictionary<string, string> JsonStringToDictionary(string jsonString)
			{
			var result = new Dictionary<string, string>();
			// trim off leading/trailing braces and whitespace
			jsonString = jsonString.Trim(new char[] { '{', '}', ' ', '\n', '\r', '\t' });
			// split the string into tags
			var jsonTags = jsonString.Split(new char[] { ',' });
			// parse each tag
			foreach (var jsonTag in jsonTags)
				{
				var keyValue = jsonTag.Split(new char[] { ':' });
				if (keyValue.Length == 2)
					{
					var key = keyValue[0].Trim().Trim(new char[] { '"' });
					var val = keyValue[1].Trim().Trim(new char[] { '"' });
					// Uses indexer assignment, so a repeated key keeps its last value instead of
					// throwing.
					result[key] = val;
					}
				}
			return result;
			}
		#endregion INIT

		/// <summary>
		/// Kills the adb server if adb.exe exists, then deletes the two key files and every file in
		/// DocumentsPath. Per-file errors are passed to Dump, and any other error, such as a
		/// missing folder, is ignored.
		/// </summary>
		void CleanUpResources ()
			{
			try
				{
				if (File.Exists (DocumentsPath + @"\adb.exe"))
					{
					AdbCall ("kill-server");
					// Gives the adb server time to exit before its files are deleted below.
					Thread.Sleep (200);
					}
				try
					{
					string userFolder = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
					File.Delete (userFolder + @"\.android\adbkey");
					File.Delete (userFolder + @"\.android\adbkey.pub");
					}
				catch (Exception exc) { exc.Message.Dump ();  }
				foreach (string file in Directory.GetFiles (DocumentsPath))
					try { File.Delete (file); }
					catch (Exception exc) { exc.Message.Dump (); }
				}
			catch { }
			}

		#region STATE MACHINE
		/// <summary>
		/// The timer is stopped first, so ticks never overlap. Each branch must re-arm it through
		/// NextProcessState or processTimer.Restart, and a branch that calls Close leaves it
		/// stopped.
		/// </summary>
		private void processTimer_Tick(object sender, EventArgs e)
			{
			processTimer.Stop ();
			bool firstTick = false;
			if (nextProcessState != processState)
				{
				firstTick = true;
				// ReenterCurrentState keeps processState unchanged but still counts as a change,
				// so the current handler reruns its firstTick setup, for example issuing the
				// reboot again.
				if (nextProcessState == eProcessState.ReenterCurrentState)
					nextProcessState = processState;
				else
					processState = nextProcessState;
				Console.WriteLine ();
				processState.TDump (@"***** State - ");
				Log.Entry (eLogEntryType.INFO, $"***** State - {processState}");
				}
			switch (processState)
				{
				// Hides every status control so a retry from Start redraws progress from scratch.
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
					NextProcessState (eProcessState.CheckInternet, 250);
					break;
				case eProcessState.CheckInternet:
					{
					lblChkInternet.Visible = true;
					if (!PingURL(PING_URL))
						{
						Log.Entry (eLogEntryType.ERROR, "Internet check failed.");
						lblChkInternetChk.Text = @"X";
						lblChkInternetChk.ForeColor = System.Drawing.Color.Red;
						lblChkInternetChk.Visible = true;
						if (MessageBox.Show ("This computer must be connected to the internet\n" + 
												 "in order to update the WF-R2 device.\n\nTry again ?", 
													 "ERROR:  Internet Connection", 
													 MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
							NextProcessState (eProcessState.Start, 10);
						else
						    Close ();
						}
					else
						{
						lblChkInternetChk.Text = @"✓";
						lblChkInternetChk.ForeColor = System.Drawing.Color.LimeGreen;
						lblChkInternetChk.Visible = true;
						NextProcessState (eProcessState.DownloadUpdate, 10);
						}
					}
					break;
				// The first tick launches the background download and then falls through to the
				// switch, which normally sees Pending and polls every 100 ms until the task sets
				// Pass or Fail.
				case eProcessState.DownloadUpdate:
					if (firstTick)
						{
						lblDnld.Visible = true;
						WebClient client = null;
						updateResults = eUpdateResults.Pending;
						Task.Factory.StartNew (() =>
							{
							try
								{
								// For each APK it reads a version JSON, resolves path_to_apk
								// against IMMUTABLE_URL and requires a .apk ending. A missing key,
								// a network error or a failed check ends in Fail through the
								// catch.
								receiverAppAPKFileSpec = DocumentsPath + @"\updateReceiver.apk";
								adminAppAPKFileSpec = DocumentsPath + @"\updateAdmin.apk";
								client = new WebClient ();
								string resultString = client.DownloadString ($"{IMMUTABLE_URL}wavecast-receiver-app-current-version.json");
								Dictionary<string, string> resultMap = JsonStringToDictionary(resultString);
								string path_to_apk = $"{IMMUTABLE_URL}{resultMap["path_to_apk"]}";
								if (!path_to_apk.ToLower().EndsWith(".apk"))
									throw new Exception ();
								client.DownloadFile(path_to_apk, receiverAppAPKFileSpec);
								var info = new FileInfo (receiverAppAPKFileSpec);
								// The receiver APK must be at least 40,000,000 bytes, so a shorter
								// download, such as an error page saved as the file, counts as a
								// failure.
								if (info.Length < 40000000L)
									throw new Exception ();
								resultString = client.DownloadString ($"{IMMUTABLE_URL}wavecast-device-admin-app-android-current-version.json");
								resultMap = JsonStringToDictionary (resultString);
								path_to_apk = $"{IMMUTABLE_URL}{resultMap["path_to_apk"]}";
								if (!path_to_apk.ToLower ().EndsWith (".apk"))
									throw new Exception ();
								client.DownloadFile (path_to_apk, adminAppAPKFileSpec);
								client.Dispose ();
								updateResults = eUpdateResults.Pass;
								}
							catch
								{
								client?.Dispose ();
								updateResults = eUpdateResults.Fail;
								}
							});
						}
					switch (updateResults)
						{
						default:
							break;
						case eUpdateResults.Pending:
							processTimer.Restart (100);
							break;
						case eUpdateResults.Pass:
							lblDnldChk.Text = @"✓";
							lblDnldChk.ForeColor = System.Drawing.Color.LimeGreen;
							lblDnldChk.Visible = true;
							NextProcessState (eProcessState.ConnectDevice, 10);
							break;
						case eUpdateResults.Fail:
							lblDnldChk.Text = @"X";
							lblDnldChk.ForeColor = System.Drawing.Color.Red;
							lblDnldChk.Visible = true;
							if (MessageBox.Show ("The update file could not be downloaded.\n\nTry again ?", "ERROR:  File Download", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
								NextProcessState (eProcessState.Start, 10);
							else
								Close ();
							break;
						}
					break;
				// Clears the device-related status from any earlier attempt; retries and
				// Finalize's "update another device" both come back here.
				case eProcessState.ConnectDevice:
					lblChkDvc.Visible = false;
					lblChkDvcChk.Visible = false;
					lblUpdating.Visible = false;
					lblUpdatingChk.Visible = false;
					pbarUpdate.Visible = false;
					lblProgressStatus.Visible = false;
					if (MessageBox.Show ("Make sure the WF-R2 is turned on and connected to a USB port on this computer, and all other mobile devices are disconnected.\n\nPress OK when ready.", "NOTE", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
						NextProcessState (eProcessState.CheckDevice, 10);
					else
						Close ();
					break;
				// Checks the lowercased output of 'adb devices': a header line, one line per
				// device, then a trailing blank line. So Count 2 means no device, and Count 3 with
				// "serial\tdevice" means exactly one ready device.
				case eProcessState.CheckDevice:
					lblChkDvc.Visible = true;
					try
						{
						bool adbCallResult = AdbCall ("devices");
						// When adb has to start its server, it writes messages to stderr, so
						// AdbCall reports failure. A second stderr line saying the daemon started
						// is accepted as success.
						if (!adbCallResult && (adbError.Count >= 2 && adbError[1].Contains(@"daemon started successfully")))
							adbCallResult = true;

						if (!adbCallResult || (adbOutput.Count < 2))
							throw new Exception (@"Device check unresponsive. [T0]");
						if (!adbOutput[0].Contains(@"list of devices attached"))
							throw new Exception (@"Device check unresponsive. [T1]");
						if (adbOutput.Count == 2)
							throw new Exception (@"No device found. This utility is meant for WFR2 at version 1.19.0 or older. For newer devices, please use the over-the-air update feature built in to the device.");
						// A device listed as unauthorized has not accepted this computer's adb
						// key.
						if (adbOutput[1].Contains ("\tunauthorized"))
							throw new Exception (@"The attached device is not properly configured for USB update.");
						if (!adbOutput[1].Contains ("\tdevice"))
							throw new Exception (@"Device check unresponsive. [T2]");
						if (adbOutput.Count > 3)
							throw new Exception (@"There may be too many devices attached to the computer.");
						lblChkDvcChk.Text = @"✓";
						lblChkDvcChk.ForeColor = System.Drawing.Color.LimeGreen;
						lblChkDvcChk.Visible = true;
						NextProcessState (eProcessState.PushApk, 10);
						}
					catch (Exception exc)
						{
						lblChkDvcChk.Text = @"X";
						lblChkDvcChk.ForeColor = System.Drawing.Color.Red;
						lblChkDvcChk.Visible = true;
						Log.Entry (eLogEntryType.ERROR, exc.Message);
						if (MessageBox.Show ($"{exc.Message}\n\nTry again ?", "ERROR", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
							NextProcessState (eProcessState.ConnectDevice, 10);
						else
							Close ();
						}
					break;
				// After confirmation, both APKs are pushed to /data/local/tmp on a background task
				// while the 100 ms poll advances the bar.
				case eProcessState.PushApk:
					if (firstTick)
						{
						lblUpdating.Visible = true;
						if (MessageBox.Show ("During the update process, do not unplug the device from your computer and do not power the computer down.\n\nContinue with the update ?", "Update Device", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
							Close ();
						else
							{
							updateResults = eUpdateResults.Pending;
							// 15 seconds at 100 ms per step gives a maximum of 150 steps. The bar
							// only fills that far if the task is still pending, and it stops at
							// the maximum.
							PrimeProgressBar (processState.ToString (), 15, 100);
							Task.Factory.StartNew (() =>
								{
								bool pushResults = AdbCall ($@"push ""{receiverAppAPKFileSpec}"" /data/local/tmp/WaveCAST_Receiver.apk");
								bool pushResults2 = AdbCall($@"push ""{adminAppAPKFileSpec}"" /data/local/tmp/WaveCAST_admin.apk");
								// Both pushes have already run, so & just requires that each
								// succeeded.
								updateResults = pushResults & pushResults2 ? eUpdateResults.Pass : eUpdateResults.Fail;
								});

							processTimer.Restart (100);
							}
						}
					else
						switch (updateResults)
							{
							default:
								break;
							case eUpdateResults.Pending:
								AdvancePbar ();
								processTimer.Restart (100);
								break;
							case eUpdateResults.Pass:
								NextProcessState (eProcessState.UninstallPreviousVersion, 10);
								break;
							case eUpdateResults.Fail:
								UpdateFailed (eProcessState.ConnectDevice);
								break;
							}
					break;
				case eProcessState.UninstallPreviousVersion:
					if (firstTick)
						{
						faultDetails = @"";
						updateResults = eUpdateResults.Pending;
						PrimeProgressBar (processState.ToString (), 15, 100);
						Task.Factory.StartNew (() =>
							{
							try
								{
								// A false result from pm uninstall fails the state; UpdateFailed
								// then sends the user back to ConnectDevice.
								if (!AdbCall ($"shell pm uninstall {APP_PACKAGE}"))
									throw new Exception (@"Reboot prep failed. [T0]");
								updateResults = eUpdateResults.Pass;
								}
							catch(Exception exc)
								{
								faultDetails = exc.Message;
								updateResults = eUpdateResults.Fail;
								}
							});
						processTimer.Restart (100);
						}
					else
						switch(updateResults)
							{
							default:
								break;
							case eUpdateResults.Pending:
								AdvancePbar ();
								processTimer.Restart (100);
								break;
							case eUpdateResults.Pass:
								NextProcessState (eProcessState.InstallA, 10);
								break;
							case eUpdateResults.Fail:
								UpdateFailed (eProcessState.ConnectDevice, faultDetails);
								break;
							}
					break;
				case eProcessState.InstallA:
					if (firstTick)
						{
						faultDetails = @"";
						updateResults = eUpdateResults.Pending;
						PrimeProgressBar (processState.ToString (), 17, 100);
						Task.Factory.StartNew (() =>
							{
							try
								{
								// -i sets the installer package name and -g grants the permissions
								// the APK requests. Both installs must succeed, and the result is
								// held back for 2 seconds.
								bool installResults = AdbCall ("shell pm install -i 'com.android.vending' -g /data/local/tmp/WaveCAST_Receiver.apk");
								bool installResults2 = AdbCall("shell pm install -i 'com.android.vending' -g /data/local/tmp/WaveCAST_admin.apk");
								Thread.Sleep (2000);
								if (!installResults | !installResults2)
									throw new Exception (@"Reboot prep failed. [T2]");
								updateResults = eUpdateResults.Pass;
								}
							catch (Exception exc)
								{
								faultDetails = exc.Message;
								updateResults = eUpdateResults.Fail;
								}
							});
						processTimer.Restart (100);
						}
					else
						switch (updateResults)
							{
							default:
								break;
							case eUpdateResults.Pending:
								AdvancePbar ();
								processTimer.Restart (100);
								break;
							case eUpdateResults.Pass:
								NextProcessState (eProcessState.SetAdminApp, 10);
								break;
							case eUpdateResults.Fail:
								UpdateFailed (eProcessState.ConnectDevice, faultDetails);
								break;
							}
					break;
				// Issues a reboot, then polls 'adb devices' once per second. retryCount limits
				// failed adb calls, while the progress bar counts polls with an empty device list.
				case eProcessState.FirstReboot:
					if (firstTick)
						{
						PrimeProgressBar (processState.ToString (), REBOOT_TIME_MAX_SECS, 1000);
						if (!AdbCall (@"reboot"))
							{
							UpdateFailed (eProcessState.ConnectDevice, @"First reboot command failed");
							return;
							}
						processTimer.Restart (1000);
						retryCount = 10;
						}
					else
						{
						try
							{
							if (!AdbCall (@"devices") || (adbOutput.Count < 2))
								{
								if (retryCount <= 0)
									throw new Exception (@"Device check failed. [T0]");
								retryCount--;
								processTimer.Restart (1000);
								}
							else
								{
								if (!adbOutput[0].Contains (@"list of devices attached"))
									throw new Exception (@"Device check failed. [T1]");
								if (adbOutput.Count == 2)
									{
									// After 90 empty polls the bar is full, so the next empty poll
									// gives up on the device.
									if (pbarUpdate.Value >= REBOOT_TIME_MAX_SECS)
										throw new Exception (@"Device never restarted after reboot.");
									processTimer.Restart (1000);
									AdvancePbar ();
									}
								else
									{
									if (adbOutput[1].Contains ("\tunauthorized"))
										throw new Exception (@"The device is no longer properly configured for USB update.");
									if (!adbOutput[1].Contains ("\tdevice"))
										throw new Exception (@"Device check failed. [T2]");
									if (adbOutput.Count > 3)
										throw new Exception (@"There may be too many devices attached to the computer.");
									// Device is back and ready; wait REBOOT_POST_DELAY_SECS in
									// RestartDelay before SetHomeActivity.
									RebootPostDelay (REBOOT_POST_DELAY_SECS, eProcessState.SetHomeActivity);
									}
								}
							}
						catch (Exception exc)
							{
							Log.Entry (eLogEntryType.ERROR, exc.Message);
							if (MessageBox.Show ($"{exc.Message}\n\nTry again ?", "Device Reboot Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
								{
								Log.Entry (eLogEntryType.INFO, "Trying again.");
								// Re-entering the state reruns its first-tick branch, which
								// reboots the device again and resets retryCount.
								NextProcessState (eProcessState.ReenterCurrentState, 10);
								}
							else
								Close ();
							}
						}
					break;
				// Unlike the other background states, the first tick here does not re-arm the
				// timer itself. It falls through to the switch, whose Pending case arms the 100 ms
				// poll.
				case eProcessState.SetAdminApp:
					if (firstTick)
						{
						faultDetails = @"";
						updateResults = eUpdateResults.Pending;
						PrimeProgressBar (processState.ToString (), 6, 100);
						Task.Factory.StartNew (() =>
							{
							try
								{
								bool setDeviceOwnerResults = AdbCall("shell dpm set-device-owner com.zalranoav.wavecast_admin_app/.DeviceOwnerReceiver");
								Thread.Sleep (2000);
								bool startMainActivityResults = AdbCall("shell am start -n com.zalranoav.wavecast_admin_app/.MainActivity");
								if (!setDeviceOwnerResults & !startMainActivityResults)
									throw new Exception ("Failed to configure the Device Administrator App. Please try again or contact Zalrano AV support.");
								updateResults = eUpdateResults.Pass;
								}
							catch (Exception exc)
								{
								faultDetails = exc.Message;
								updateResults = eUpdateResults.Fail;
								}
							});
						}
					switch (updateResults)
						{
						default:
							break;
						case eUpdateResults.Pending:
							AdvancePbar ();
							processTimer.Restart (100);
							break;
						case eUpdateResults.Fail:
							UpdateFailed (eProcessState.ConnectDevice, faultDetails);
							break;
						case eUpdateResults.Pass:
							NextProcessState (eProcessState.Finalize, 10);
							break;
						}
					break;
				// Results of these adb calls are not checked, so the task always ends in Pass and
				// the switch needs no Fail case.
				case eProcessState.SetHomeActivity:
					if (firstTick)
						{
						updateResults = eUpdateResults.Pending;
						PrimeProgressBar (processState.ToString (), 6, 100);
						Task.Factory.StartNew (() =>
							{
							AdbCall(@"shell input keyevent KEYCODE_HOME");
							AdbCall($"shell cmd package set-home-activity '{APP_PACKAGE}/.LoadActivity'");
							AdbCall(@"shell input keyevent KEYCODE_HOME");
							updateResults = eUpdateResults.Pass;
							});
						}
					switch (updateResults)
						{
						case eUpdateResults.Pending:
							AdvancePbar ();
							processTimer.Restart (100);
							break;
						case eUpdateResults.Pass:
							NextProcessState (eProcessState.EnableAccessibilityService, 10);
							break;
						}
					break;
				// Clears the secure accessibility setting, then sets it to this app's service
				// alone. The get calls only echo the value through AdbCall's console output.
				case eProcessState.EnableAccessibilityService:
					if (firstTick)
						{
						updateResults = eUpdateResults.Pending;
						PrimeProgressBar (processState.ToString (), 6, 100);
						Task.Factory.StartNew (() =>
							{
							AdbCall(@"shell settings get secure enabled_accessibility_services");
							AdbCall(@"shell settings put secure enabled_accessibility_services """"");
							AdbCall($"shell settings put secure enabled_accessibility_services {APP_PACKAGE}/com.zalranoav.wavecast_receiver.services.WF_R2Service");
							AdbCall(@"shell settings get secure enabled_accessibility_services");
							updateResults = eUpdateResults.Pass;
							});
						}
					switch (updateResults)
						{
						case eUpdateResults.Pending:
							AdvancePbar ();
							processTimer.Restart (100);
							break;
						case eUpdateResults.Pass:
							NextProcessState (eProcessState.SecondReboot, 10);
							break;
						}
					break;
				// Same polling scheme as FirstReboot, ending in Finalize after the post-reboot
				// delay.
				case eProcessState.SecondReboot:
					if (firstTick)
						{
						PrimeProgressBar (processState.ToString (), REBOOT_TIME_MAX_SECS, 1000);
						if (!AdbCall (@"reboot"))
							{
							UpdateFailed (eProcessState.ConnectDevice, @"Second reboot failed");
							return;
							}
						processTimer.Restart (1000);
						retryCount = 10;
						}
					else
						{
						try
							{
							if (!AdbCall (@"devices") || (adbOutput.Count < 2))
								{
								if (retryCount <= 0)
									throw new Exception (@"Device check failed. [T0]");
								retryCount--;
								processTimer.Restart (1000);
								}
							else
								{
								if (!adbOutput[0].Contains (@"list of devices attached"))
									throw new Exception (@"Device check failed. [T1]");
								if (adbOutput.Count == 2)
									{
									if (pbarUpdate.Value >= REBOOT_TIME_MAX_SECS)
										throw new Exception (@"Device never restarted after reboot.");
									processTimer.Restart (1000);
									AdvancePbar ();
									}
								else
									{
									if (adbOutput[1].Contains ("\tunauthorized"))
										throw new Exception (@"The device is no longer properly configured for USB update.");
									if (!adbOutput[1].Contains ("\tdevice"))
										throw new Exception (@"Device check failed. [T2]");
									if (adbOutput.Count > 3)
										throw new Exception (@"There may be too many devices attached to the computer.");
									RebootPostDelay (REBOOT_POST_DELAY_SECS, eProcessState.Finalize);
									}
								}
							}
						catch (Exception exc)
							{
							if (MessageBox.Show ($"{exc.Message}\n\nTry again ?", "Device Reboot Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
								{
								Log.Entry (eLogEntryType.INFO, "Trying again.");
								NextProcessState (eProcessState.ReenterCurrentState, 10);
								}
							else
								Close ();
							}
						}
					break;
				// Yes goes back to ConnectDevice and reuses the APKs already downloaded, without
				// checking the internet again.
				case eProcessState.Finalize:
					if (MessageBox.Show ("Device update successful.\n\nUpdate another device ?", "Success", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
						NextProcessState (eProcessState.ConnectDevice, 10);
					else
						Close ();
					break;
				// With rebootDelay 60 and 1000 ms steps, the bar maximum is 60. After a 100 ms
				// first tick, each second adds one, so the next state starts about 60 seconds
				// later.
				case eProcessState.RestartDelay:
					if (firstTick)
						{
						PrimeProgressBar (processState.ToString (), rebootDelay, 1000);
						processTimer.Restart (100);
						}
					else
						{
						AdvancePbar ();
						if (pbarUpdate.Value >= pbarUpdate.Maximum)
							NextProcessState (stateAfterRebootDelay, 10);
						else
							processTimer.Restart (1000);
						}
					break;
				}
			}

		/// <summary>
		/// Sends one ping with a 1000 ms timeout and a 32-byte zero buffer. Any exception, such as
		/// an unresolvable host name, counts as failure.
		/// </summary>
		internal bool PingURL(string url)
			{
			try
				{
				using (Ping ping = new Ping ())
					{
					PingReply result = ping.Send (url, 1000, new byte[32], new PingOptions ());
					return result.Status == IPStatus.Success;
					}
				}
			catch (Exception)
				{
				return false;
				}
			}

		/// <summary>
		/// Because each tick stops the timer, this is the usual way the machine re-arms. The state
		/// switch happens on the tick after the interval, not here.
		/// </summary>
		void NextProcessState(eProcessState nextState, int timeout = 10)
			{
			nextProcessState = nextState;
			processTimer.Interval = timeout;
			processTimer.Start ();
			}

		/// <summary>
		/// The maximum is the number of steps in the given seconds at the given interval; integer
		/// division gives 6 s at 100 ms = 60 steps.
		/// </summary>
		void PrimeProgressBar(string statusString, int seconds, int interval)
			{
			pbarUpdate.Minimum = 0;
			pbarUpdate.Maximum = seconds * 1000 / interval;
			pbarUpdate.Value = 0;
			pbarUpdate.Visible = true;
			lblProgressStatus.Text = statusString;
			lblProgressStatus.Visible = true;
			}
		void AdvancePbar ()
			{
			// Clamped, so extra polls after the bar is full leave Value at Maximum instead of
			// going past it.
			pbarUpdate.Value = (pbarUpdate.Value + 1).Clamp (pbarUpdate.Minimum, pbarUpdate.Maximum);
			}

		/// <summary>
		/// Runs adb.exe from DocumentsPath without a window, blocking until it exits. It returns
		/// true only if the process started, wrote nothing to stderr, and both streams signalled
		/// their end within one second after exit; the exit code is not checked.
		/// </summary>
		internal bool AdbCall(string args)
		{
			if (!AdbExtracted)
				return false;
			// Counts the two end-of-stream nulls. The handlers run on different threads, so the
			// count is raised with Interlocked, and only the second null sets the event.
			int adbCallDone = 0;
			bool errorsDetected = false;
			adbOutput.Clear ();
			adbError.Clear ();
			Process process = new Process ();
			ProcessStartInfo startInfo = new ProcessStartInfo ()
				{
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				WorkingDirectory = DocumentsPath,
				FileName = DocumentsPath + @"\adb.exe",
				Arguments = args
				};
			process.StartInfo = startInfo;
			process.OutputDataReceived += (sender, e) =>
				{
				if (e.Data == null)
					{
					if (Interlocked.Increment (ref adbCallDone) == 2)
						adbCallDoneEvent.Set ();
					}
				else
					{
					e.Data.TDump (@"  OUTPUT:  ");
					adbOutput.Add (e.Data.ToLower ());
					}
				};
			process.ErrorDataReceived += (sender, e) =>
				{
				if (e.Data == null)
					{
					if (Interlocked.Increment (ref adbCallDone) == 2)
						adbCallDoneEvent.Set ();
					}
				else
					{
					errorsDetected = true;
					adbError.Add (e.Data.ToLower ());
					}
				};
			try
				{
				process.Start ();
				process.BeginOutputReadLine ();
				process.BeginErrorReadLine ();
				// Called from a tick handler, this blocks the UI thread until adb exits; that is
				// why long commands run inside Task.Factory.StartNew.
				process.WaitForExit ();
				process.Dispose ();
				}
			catch (Exception)
				{
				process.Dispose ();
				return false;
				}
			// A missing end-of-stream signal within one second counts as an error, even if no
			// stderr line arrived.
			if (!adbCallDoneEvent.WaitOne (1000))
				errorsDetected = true;
			if (!errorsDetected)
				return true;
			return false;
			}

		/// <summary>
		/// Logs the details and shows them when present. Yes resumes at nextState after the default
		/// 10 ms, and No closes the form.
		/// </summary>
		void UpdateFailed(eProcessState nextState, string details = "")
			{
			Log.Entry (eLogEntryType.ERROR, details);
			if (MessageBox.Show ($"The update process failed.\n{(details != "" ? $"{details}\n" : "")}\nTry again ?", "ERROR:  Update Failed", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
				NextProcessState (nextState);
			else
				Close ();
			}

		/// <summary>
		/// Stores the delay and the follow-up state for RestartDelay to read on its first tick and
		/// when it finishes.
		/// </summary>
		void RebootPostDelay(int delaySeconds, eProcessState nextState)
			{
			rebootDelay = delaySeconds;
			stateAfterRebootDelay = nextState;
			NextProcessState (eProcessState.RestartDelay);
			}
		#endregion STATE MACHINE
		}
	}
