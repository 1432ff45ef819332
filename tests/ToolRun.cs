/*
 * Runs an update tool's Main on an STA thread by reflection and scripts its message boxes. A
 * WinForms timer on that same thread polls the open forms and answers each new box from a queue,
 * recording its caption and text. Environment variables point adb at a fresh device folder and the
 * release URLs at an HttpListener on a free loopback port. These variables, and the process-wide
 * state they feed, are why the assembly turns off parallel test runs. Dispose closes the listener
 * and deletes the device folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateTools.Tests
{
    /// <summary>
    /// Runs one update tool as its Program.Main does, on a thread of its own, against the adb
    /// stand-in and a release served on 127.0.0.1, and answers its message boxes in turn.
    /// </summary>
    public sealed class ToolRun : IDisposable
    {
        /// <summary>
        /// The tool's main form type: used to find its Program class and to tell the main window
        /// apart from message boxes.
        /// </summary>
        readonly Type mainForm;
        /// <summary>
        /// Scripted answers in the order the boxes appear. Each answer carries an optional action
        /// run just before the box is closed.
        /// </summary>
        readonly Queue<(DialogResult answer, Action before)> answers = new Queue<(DialogResult, Action)>();
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Release files keyed by URL path without its leading slash.
        /// </summary>
        readonly Dictionary<string, object> release = new Dictionary<string, object>();

        /// <summary>Each message box seen: its caption, then its text.</summary>
        internal List<(string caption, string text)> Dialogs { get; } = new List<(string, string)>();
        internal string Title { get; private set; }
        /// <summary>
        /// A random folder for each run, so device state and the call log never leak between tests.
        /// </summary>
        internal string DeviceDir { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        internal string ServerUrl { get; }
        internal string DocumentsPath { get; }

        internal ToolRun(Type mainForm)
        {
            this.mainForm = mainForm;
            string title = mainForm.Assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
            DocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Zalrano AV\" + title;   // as the tool spells it
            Directory.CreateDirectory(DeviceDir);
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android"));

            // Binding port 0 makes the system choose a free port. The probe is stopped again so
            // the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ServerUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(ServerUrl);
            listener.Start();
            // Background, so a serving thread still waiting in GetContext cannot keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            // adb reads its device folder from ADB_DEVICE_DIR, so every adb call of this run uses
            // the run's own state and call log.
            Environment.SetEnvironmentVariable("ADB_DEVICE_DIR", DeviceDir);
            Environment.SetEnvironmentVariable("PING_URL", "127.0.0.1");
            Environment.SetEnvironmentVariable("IMMUTABLE_URL", ServerUrl);
            Environment.SetEnvironmentVariable("IMMUTABLE_FIRMWARE_URL", ServerUrl + "Firmware.html");
        }

        /// <summary>Serves a file: a string, or a length in bytes of zeros.</summary>
        internal ToolRun Serve(string path, object content)
        {
            // A later call for the same path replaces the earlier content. Returning this lets
            // calls be chained.
            release[path] = content;
            return this;
        }

        /// <summary>The next message box gets this answer, after the action runs.</summary>
        internal ToolRun Answer(DialogResult answer, Action before = null)
        {
            answers.Enqueue((answer, before));
            return this;
        }

        internal void SetDeviceState(string state) => File.WriteAllText(Path.Combine(DeviceDir, "state"), state);

        /// <summary>The adb calls made, a run of repeated calls counted once.</summary>
        internal List<string> AdbCalls()
        {
            var lines = File.ReadAllLines(Path.Combine(DeviceDir, "calls.log"));
            // Keeps a line only when it differs from the one before it: devices, devices, push,
            // devices becomes devices, push, devices.
            return lines.Where((line, i) => i == 0 || line != lines[i - 1]).ToList();
        }

        internal void Run(int seconds = 60)
        {
            var thread = new Thread(() =>
            {
                // Created on the tool's own thread, so its ticks run in that thread's message
                // loop, including while a modal box is pumping messages.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) => AnswerDialog();
                timer.Start();
                // Main is looked up as a non-public static method with no parameters, named Main
                // in the tool's namespace's Program class.
                mainForm.Assembly.GetType(mainForm.Namespace + ".Program")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The failure message lists every dialog seen, which shows where the script went off
            // track.
            Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "the tool did not close; dialogs: " + string.Join(" | ", Dialogs));
        }

        void AnswerDialog()
        {
            Form main = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() == mainForm);
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() != mainForm && f.Visible);
            // A box that already has a result is closing, so it is skipped. This keeps a later
            // tick from answering it a second time.
            if (box == null || box.DialogResult != DialogResult.None)
                return;
            Title = main?.Text;
            // The text is read from a private field by reflection. If the field is absent, the
            // text is recorded as null.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
            Dialogs.Add((box.Text, text));
            // Past the script, any box is answered Cancel, which closes the tool.
            var (answer, before) = answers.Count > 0 ? answers.Dequeue() : (DialogResult.Cancel, null);
            before?.Invoke();
            // Setting DialogResult on a modal form closes it and returns that result to the tool's
            // code.
            box.DialogResult = answer;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                using (var response = context.Response)
                {
                    // The request path is matched without its leading slash, as stored by
                    // Serve(path, content). The using block disposes the response even on the 404
                    // continue.
                    if (!release.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out object content))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    // An int stands for a body of that many zero bytes.
                    byte[] body = content is string text ? System.Text.Encoding.UTF8.GetBytes(text) : new byte[(int)content];
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the serving loop through its
            // catch.
            listener.Close();
            Directory.Delete(DeviceDir, true);
        }
    }
}
