/*
 * Unit tests that pin the behaviour of the shared helper library: the static Log writer, a
 * StateMachine subclass, drawing and colour extensions, WinForms control helpers, reflection
 * setters, and numeric, byte, string and object extensions. Each Fact builds small inputs, calls
 * the helpers and checks exact results, many of them worked values. Log.FileSpec, Console.Out and
 * the TZ variable are process-wide, so the tests that change them put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SytaRio.Utilities;
using Xunit;

namespace UpdateTools.Tests
{
    /// <summary>The shared helpers of src/SytaRio/Utilities, compiled in here as the tools do.</summary>
    public class LibraryTests
    {
        [Fact]
        public void Log_WritesColumnsOnlyWithAFileSpec_TrimsByAge_AndLogsExceptionsWhenMade()
        {
            // GetTempFileName creates the file empty, so every line read back afterwards came from
            // Log.
            string file = Path.GetTempFileName();
            try
            {
                // With an empty FileSpec the entry must be dropped: the file later holds only the
                // two entries made after the spec is set.
                Log.FileSpec = "";
                Log.Entry(eLogEntryType.INFO, "not written");
                Log.FileSpec = file;
                Log.Entry(eLogEntryType.WARNING, "careful");
                // Only constructing the exception, never throwing it, must still log it as an
                // ERROR entry.
                new LogException("went wrong");
                string[] lines = File.ReadAllLines(file);
                // Substring(24) drops the 24-character time stamp column, so the level column is
                // left padded to nine characters, as in "WARNING  " and "ERROR    ".
                Assert.Equal(new[] { "WARNING  careful", "ERROR    went wrong" }, lines.Select(l => l.Substring(24)));

                // Appends an entry three days old in the same 24-wide time stamp format, then a
                // blank line and a line with no time stamp.
                File.AppendAllText(file, $"{DateTime.Now.AddDays(-3),-24:G}INFO     old\n\nno time stamp\n");
                Log.Trim(2);
                // Trim(2) must remove the three-day-old entry and the line with no time stamp, but
                // keep the blank line, so the file ends as the two original lines plus "".
                Assert.Equal(lines.Concat(new[] { "" }), File.ReadAllLines(file));
            }
            finally
            {
                // Log is static, so the spec is cleared before the file goes away, which keeps
                // later tests from writing to a deleted path.
                Log.FileSpec = "";
                File.Delete(file);
            }
        }

        enum eStep { None, First, Second, Aborting, Done }

        /// <summary>
        /// A three-step machine driven only through StateProcessor: First waits out a timeout,
        /// Second suspends itself, and Aborting is reached when the machine is disposed.
        /// </summary>
        class Stepper : StateMachine<eStep>
        {
            internal readonly List<string> Seen = new List<string>();

            protected override void StateProcessor()
            {
                switch (State)
                {
                    case eStep.First:
                        // The timeout is set only on entry. Setting it on every pass would restart
                        // it, and First would never expire.
                        if (EnteringState)
                            Timeout = 50;
                        if (TimeoutExpired)
                            State = eStep.Second;
                        break;
                    case eStep.Second:
                        // Suspends once, on entry. The test waits for SuspendEvent and then
                        // resumes the machine.
                        if (EnteringState)
                            Suspend(this);
                        break;
                    case eStep.Aborting:
                        // LastState names the state left for Aborting. The test expects "Second",
                        // the state the machine was in when disposed.
                        Seen.Add("aborting from " + LastState);
                        State = eStep.Done;
                        break;
                }
            }
        }

        [Fact]
        public void StateMachine_TimesOutIntoTheNextState_SuspendsResumes_AndDisposesThroughTheAbortState()
        {
            var machine = new Stepper { AbortState = eStep.Aborting, ServiceInterval = 5 };
            var transitions = new List<eStep>();
            var timedOut = eStep.None;
            var disposing = eStep.None;
            var suspended = new ManualResetEventSlim();
            machine.StateTransitionEvent += (s, state) => transitions.Add(state);
            machine.StateTimeoutEvent += (s, state) => timedOut = state;
            machine.SuspendEvent += (s, state) => suspended.Set();
            machine.DisposingEvent += state => disposing = state;

            // Setting State before Run must throw.
            Assert.Throws<Exception>(() => machine.State = eStep.First);
            machine.Run(eStep.First);
            // Waits up to five seconds for the machine to reach Second and suspend itself.
            Assert.True(suspended.Wait(5000));
            Assert.True(machine.IsSupended);
            machine.Resume(5);
            Assert.True(machine.IsRunning);
            machine.Dispose();

            // Only First and Second are reported as transitions, so the change into Aborting and
            // then Done on disposal raises no StateTransitionEvent.
            Assert.Equal(new[] { eStep.First, eStep.Second }, transitions.ToArray());
            Assert.Equal(eStep.First, timedOut);
            Assert.Equal(eStep.Second, disposing);
            Assert.Equal(new[] { "aborting from Second" }, machine.Seen);
        }

        /// <summary>
        /// Reads the bitmap row by row: index i maps to x = i % width and y = i / width, so in an
        /// 80-wide bitmap i = 85 is pixel (5, 1).
        /// </summary>
        static IEnumerable<Color> Pixels(Bitmap bitmap) =>
            Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width));

        [Fact]
        public void OutlinedText_IsFilledInsideItsOutline()
        {
            using (var bitmap = new Bitmap(80, 40))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 20))
            using (var spec = new OutlineTextSpec(font, Color.Red, Color.Blue))
            {
                // With no width given, the outline pen is expected to be two pixels wide.
                Assert.Equal(2f, spec.OutlinePen.Width);
                g.Clear(Color.White);
                // Red is the outline colour and Blue the fill, so blue pixels prove the inside of
                // the letters was filled.
                g.DrawOutlinedText("HI", 2, 2, spec);

                Assert.Contains(Pixels(bitmap), c => c.IsSameAs(Color.Blue));
                Assert.Contains(Pixels(bitmap), c => c.R > 240 && c.G < 150 && c.B < 150);   // the outline, smoothed
            }
        }

        [Fact]
        public void Drawing_RoundedRectanglesStayInsideTheirRectangle_AndGeometryAndColourHelpers()
        {
            var r = new Rectangle(2, 2, 10, 10);
            using (var bitmap = new Bitmap(16, 16))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // Filled first and outlined after, so the red outline lies on top of the black
                // fill along the rectangle's edges.
                g.FillRoundedRectangle(Brushes.Black, r, 2, 2);
                g.DrawRoundedRectangle(Pens.Red, r, 2, 2);
                // Column 11 is the last one inside r (X 2 + Width 10 − 1), so the outline must
                // land on it, and column 12 must stay white.
                Assert.True(bitmap.GetPixel(11, 6).IsSameAs(Color.Red));
                Assert.True(bitmap.GetPixel(6, 11).IsSameAs(Color.Red));
                Assert.True(bitmap.GetPixel(6, 6).IsSameAs(Color.Black));
                Assert.True(bitmap.GetPixel(12, 6).IsSameAs(Color.White));
                Assert.True(bitmap.GetPixel(6, 12).IsSameAs(Color.White));
            }

            // X1 and Y1 give the last pixel inside the rectangle: 2 + 10 − 1 = 11.
            Assert.Equal((11, 11), (r.X1(), r.Y1()));
            // Center of (2, 2, 10, 10) is 2 + 10 / 2 = 7 on each axis. The float overload at the
            // next line keeps halves, giving 2.5.
            Assert.Equal(new Point(7, 7), r.Center());
            Assert.Equal(new PointF(2.5f, 5f), new RectangleF(0, 0, 5, 10).Center());
            // Centering a 5×4 rectangle on (10, 20) uses integer halves: X = 10 − 5 / 2 = 8 and Y
            // = 20 − 4 / 2 = 18.
            Assert.Equal(new Rectangle(8, 18, 5, 4), r.SetCentered(10, 20, 5, 4));
            // The point (2, 1) sits one unit right of the pivot (1, 1). A quarter turn moves it
            // one unit up the Y axis, to (1, 2), up to float rounding.
            PointF turned = new PointF(2, 1).Rotate(new PointF(1, 1), Math.PI / 2);
            Assert.True(turned.X.IsWithin(1e-5f, 1) && turned.Y.IsWithin(1e-5f, 2));

            // (10, 240, 20) is far closer to Lime (0, 255, 0) than to Red or Blue. An empty
            // candidate list gives Color.Empty.
            Assert.Equal(Color.Lime, Color.FromArgb(10, 240, 20).NearestColor(new[] { Color.Red, Color.Lime, Color.Blue }));
            Assert.Equal(Color.Empty, Color.Red.NearestColor(new Color[0]));
            // FromHSL takes hue as a fraction of a turn (1/3 is 120°, green). FromHdSL takes it in
            // degrees (240°, blue).
            Assert.True(Color.Empty.FromHSL(1.0 / 3, 1, 0.5).IsSameAs(Color.Lime));
            Assert.True(Color.Empty.FromHdSL(240, 1, 0.5).IsSameAs(Color.Blue));
            // System.Drawing's == also compares whether a Color is a named known colour, so Blue
            // and FromArgb(0, 0, 255) differ. IsSameAs compares only the colour values.
            Assert.True(Color.Blue != Color.FromArgb(0, 0, 255) && Color.Blue.IsSameAs(Color.FromArgb(0, 0, 255)));

            var rose = Color.FromArgb(200, 100, 100);   // lightness 0.59
            // The expectations show lightness being scaled by 1 + factor: 0.588 × 1.3 ≈ 0.765 and
            // 0.588 × 0.7 ≈ 0.412. A factor of 0 returns an equal colour.
            Assert.True(rose.ChangeLightness(0.3).GetBrightness().IsWithin(0.01f, 0.765f));
            Assert.True(rose.ChangeLightness(-0.3).GetBrightness().IsWithin(0.01f, 0.412f));
            Assert.Equal(rose, rose.ChangeLightness(0));
        }

        [Fact]
        public void ControlHelpers_InvokeOnTheUiThread_AppendColouredText_WalkThePropertyGrid_AndRestartTimers()
        {
            int uiThread = 0, actionThread = 0;
            // A separate thread owns the form and its message loop, so the thread that Invoke
            // targets is not the test thread.
            var ui = new Thread(() =>
            {
                uiThread = Thread.CurrentThread.ManagedThreadId;
                var form = new Form();
                // Once the form is shown, a pool thread calls the Invoke extension. The recorded
                // thread id must be the UI thread's, which proves the action was marshalled there.
                form.Shown += (s, e) => Task.Run(() =>
                {
                    form.Invoke(f => actionThread = Thread.CurrentThread.ManagedThreadId);
                    // Closing the form ends Application.Run, which lets the UI thread finish
                    // within the Join timeout.
                    form.Invoke(f => f.Close());
                });
                Application.Run(form);
            });
            ui.Start();
            Assert.True(ui.Join(10000));
            Assert.Equal(uiThread, actionThread);

            using (var box = new RichTextBox { ForeColor = Color.Black })
            {
                box.AppendText("hot", Color.Red);
                box.AppendLine(" cold", Color.Blue);
                // A null string must append nothing and not throw, so the text stays "hot cold\n".
                box.AppendText(null, Color.Red);
                Assert.Equal("hot cold\n", box.Text);
                box.Select(0, 3);
                // Compared by ToArgb because SelectionColor returns a plain ARGB colour, which ==
                // would not match to the named Red.
                Assert.Equal(Color.Red.ToArgb(), box.SelectionColor.ToArgb());
                // Offsets 5 to 7 are "old", inside the blue " cold".
                box.Select(5, 3);
                Assert.Equal(Color.Blue.ToArgb(), box.SelectionColor.ToArgb());
            }

            using (var grid = new PropertyGrid { SelectedObject = new Rectangle(1, 2, 3, 4) })
            {
                // EnumerateAllItems walks the grid's items, so a Rectangle's Width and Height
                // properties show up as labels.
                string[] labels = grid.EnumerateAllItems().Select(i => i.Label).ToArray();
                Assert.Contains("Width", labels);
                Assert.Contains("Height", labels);
                // A null grid yields an empty sequence instead of throwing.
                Assert.Empty(((PropertyGrid)null).EnumerateAllItems());
            }

            using (var timer = new System.Windows.Forms.Timer())
            using (var timersTimer = new System.Timers.Timer())
            {
                // Restart must leave each kind of timer both enabled and on the new interval.
                timer.Restart(250);
                timersTimer.Restart(125);
                Assert.True(timer.Enabled && timer.Interval == 250);
                Assert.True(timersTimer.Enabled && timersTimer.Interval == 125);
            }
        }

        enum eShade { Light = 1, Dark = 2 }

        class Settings
        {
            public int Count { get; set; }
            public byte Level { get; set; }
            public string Name { get; set; }
            public eShade Shade { get; set; }
        }

        [Fact]
        public void ValueSetters_SetNumbersAndEnumsByReflection_AndRejectWhatDoesNotFit()
        {
            var settings = new Settings();
            // 2.9 into an int property becomes 2, truncated and not rounded. 200 fits a byte
            // unchanged.
            typeof(Settings).GetProperty("Count").SetNumericValue(settings, 2.9);
            typeof(Settings).GetProperty("Level").SetNumericValue(settings, 200);
            // A number selects the enum member with that value (2 is Dark). A string selects it by
            // exact, case-sensitive name.
            typeof(Settings).GetProperty("Shade").SetEnumValue(settings, 2);
            Assert.Equal((2, (byte)200, eShade.Dark), (settings.Count, settings.Level, settings.Shade));
            typeof(Settings).GetProperty("Shade").SetEnumValue(settings, "Light");
            Assert.Equal(eShade.Light, settings.Shade);
            // Each of these must throw: a number into a string property, a value no member has
            // (3), a name in the wrong case, and an enum value into an int property.
            Assert.Throws<Exception>(() => typeof(Settings).GetProperty("Name").SetNumericValue(settings, 1));
            Assert.Throws<Exception>(() => typeof(Settings).GetProperty("Shade").SetEnumValue(settings, 3));
            Assert.Throws<Exception>(() => typeof(Settings).GetProperty("Shade").SetEnumValue(settings, "light"));
            Assert.Throws<Exception>(() => typeof(Settings).GetProperty("Count").SetEnumValue(settings, 1));

            var numbers = new short[] { 0, 0 };
            // The last argument is the element index. −7.5 into a short becomes −7, truncated
            // toward zero.
            numbers.SetNumericValue(-7.5, 1);
            var shades = new[] { eShade.Light, eShade.Light };
            shades.SetEnumValue(2, 0);
            shades.SetEnumValue("Dark", 1);
            Assert.Equal(new short[] { 0, -7 }, numbers);
            Assert.Equal(new[] { eShade.Dark, eShade.Dark }, shades);
            Assert.Throws<Exception>(() => shades.SetEnumValue("Grey", 0));
        }

        [Fact]
        public void Numbers_AnglesPolynomialsGaussianRangesAndDecibels()
        {
            // The third argument of Assert.Equal is the number of decimal places compared.
            Assert.Equal(Math.PI / 2, 90.0.ToRadians(), 12);
            Assert.Equal(90f, ((float)Math.PI / 2).ToDegrees(), 4);
            Assert.Equal(180.0, Math.PI.ToDegrees(), 12);
            // Negative angles wrap into the positive range: −90 + 360 = 270.
            Assert.Equal(270.0, (-90.0).PositiveAngle());
            Assert.Equal(45.0, 45.0.PositiveAngle());

            // Coefficients run from the highest power down: 10000 × 0.01² − 120 × 0.01 + 1 = 1 −
            // 1.2 + 1 = 0.8. The decimal version gives exactly 0.8.
            Assert.Equal(0.8, 0.01.Polynomial(10000, -120, 1), 9);
            Assert.Equal(0.8f, 0.01f.Polynomial(10000, -120, 1), 4);
            Assert.Equal(0.8m, 0.01m.Polynomial(10000, -120, 1));

            // A fixed seed makes the 4000 samples the same on every run, so the mean and spread
            // checks, each within 0.2, are repeatable.
            var rng = new Random(7);
            double[] samples = Enumerable.Range(0, 4000).Select(i => rng.NextGaussian(10, 2)).ToArray();
            double mean = samples.Average();
            Assert.True(mean.IsWithin(0.2, 10));
            Assert.True(Math.Sqrt(samples.Average(x => (x - mean) * (x - mean))).IsWithin(0.2, 2));

            // InRange includes its lower bound, so 5 is in [5, 6] and 7 is not.
            Assert.True(5.InRange(5, 6) && !7.InRange(5, 6));
            Assert.Equal((5, 6, 5), (1.Clamp(5, 6), 9.Clamp(5, 6), 5.Clamp(5, 6)));
            // The first argument is the tolerance and the second the target, with the bound
            // included: |1.0 − 1.5| = 0.5 passes at 0.5 but fails at 0.4.
            Assert.True(1.0.IsWithin(0.5, 1.5) && !1.0.IsWithin(0.4, 1.5));

            // Exactly −6 to nine places means a halving counts as exactly 6 dB, not 20·log10(0.5)
            // ≈ −6.02. Zero gives the floor −192 instead of −infinity, and ToDbfs turns −6 back
            // into 0.5.
            Assert.Equal(-6.0, 0.5.ToDb(), 9);
            Assert.Equal(-6f, 0.5f.ToDb(), 4);
            Assert.Equal(-192.0, 0.0.ToDb());
            Assert.Equal(0.5, (-6.0).ToDbfs(), 9);
            Assert.Equal(0.5f, (-6f).ToDbfs(), 4);
        }

        /// <summary>
        /// Pack = 1 removes padding, so Header marshals to 6 bytes: a 2-byte Id followed by a
        /// 4-byte Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        class Header
        {
            public ushort Id;
            public int Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        class Tagged
        {
            public string Name;
            public int Id;
        }

        [Fact]
        public void Bytes_ChecksumsWordsEndiansStructsAndStrings()
        {
            // 0x0403 is the Fletcher-16 of bytes 1 and 2: the running sums go 1, 1 then 3, 4, and
            // the second sum forms the high byte.
            Assert.Equal(0x0403, new byte[] { 9, 1, 2 }.Fletchers16(0, 2, 1));
            ((ushort)0x1234).GetBytes(out byte hi, out byte lo);
            // The first out value gets the most significant part. GetInts splits 0x123456789A into
            // 0x12 and 0x3456789A.
            Assert.Equal((0x12, 0x34), (hi, lo));
            0x123456789AL.GetInts(out int hiInt, out int loInt);
            Assert.Equal((0x12, 0x3456789A), (hiInt, loInt));
            (-1).GetWords(out int hiWord, out int loWord);
            // −1 is all ones, so both 16-bit halves come out as 0xFFFF.
            Assert.Equal((0xFFFF, 0xFFFF), (hiWord, loWord));
            0x12345678U.GetWords(out ushort uHi, out ushort uLo);
            Assert.Equal((0x1234, 0x5678), (uHi, uLo));
            Assert.Equal(0x3412, ((ushort)0x1234).EndianFlip16());
            Assert.Equal(0x78563412U, 0x12345678U.EndianFlip32());

            var bytes = new byte[8];
            bytes.Serialize(new Header { Id = 0x0102, Length = 7 }, 1);
            // Written from offset 1: byte 0 stays 0, Id 0x0102 follows as 2, 1 and Length 7 as 7,
            // 0, 0, 0 on a little-endian machine, and byte 7 is untouched.
            Assert.Equal(new byte[] { 0, 2, 1, 7, 0, 0, 0, 0 }, bytes);
            var back = new Header();
            bytes.Deserialize(back, 1);
            Assert.Equal((0x0102, 7), (back.Id, back.Length));
            // Five bytes cannot hold the 6-byte Header, so Serialize must throw.
            Assert.Throws<Exception>(() => new byte[5].Serialize(new Header()));
            // The buffer is sized by Marshal.SizeOf so the string field's marshalled form fits.
            // The round trip must bring back both the text and the Id.
            var tagged = new byte[Marshal.SizeOf(typeof(Tagged))];
            tagged.Serialize(new Tagged { Name = "lid", Id = 3 });
            var tag = new Tagged();
            tagged.Deserialize(tag);
            Assert.Equal(("lid", 3), (tag.Name, tag.Id));
            // Six bytes of unmanaged memory, the marshalled size of Header, freed in the finally
            // block.
            IntPtr buffer = Marshal.AllocHGlobal(6);
            try
            {
                var copy = new byte[6];
                copy.Serialize(buffer, back);
                var again = new Header();
                copy.Deserialize(buffer, again);
                Assert.Equal(7, again.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Bytes print in decimal by default, so 21 stays "21", and a single byte gets no
            // separator. With the hex flag each byte becomes two uppercase digits.
            Assert.Equal("21", new byte[] { 21 }.ToSepString('1'));
            Assert.Equal("01 AB", new byte[] { 1, 0xAB }.ToSepString(' ', true));
            Assert.Equal("", new byte[0].ToSepString(','));

            var text = new byte[4];
            // "hello" is cut to fit four bytes with the NUL in the last slot, giving "hel\0".
            text.FromStringAppendNul("hello");
            Assert.Equal(new byte[] { (byte)'h', (byte)'e', (byte)'l', 0 }, text);
            Assert.Equal("hel", text.AsStringObservingNul());
            // With no NUL the whole array is read, for bytes as for chars, which stop at the first
            // NUL.
            Assert.Equal("ab", new byte[] { 97, 98 }.AsStringObservingNul());
            Assert.Equal("ab", new[] { 'a', 'b', '\0', 'c' }.AsStringObservingNul());
            Assert.Throws<ArgumentOutOfRangeException>(() => new[] { 'a' }.AsStringObservingNul());
        }

        [Serializable]
        class Part : IDisposable
        {
            public string Name;
            public int[] Sizes;
            [NonSerialized] public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        [Fact]
        public void StringsAndObjects_ParseCloneHashDeduplicateAndDump()
        {
            // Empty entries are dropped, so "a,,b," yields only "a" and "b".
            Assert.Equal(new[] { "a", "b" }, SytaRioCSharpExtensions.Split("a,,b,", ','));
            Assert.True("-12".IsInt32() && !"1.5".IsInt32() && !"".IsInt32());
            Assert.True("12".IsUInt32() && !"-1".IsUInt32());
            Assert.True("1.5".IsNumeric() && !"x".IsNumeric() && !((string)null).IsNumeric());
            Assert.True(((string)null).IsNullOrEmpty() && "x".HasContent() && !"".HasContent());

            var part = new Part { Name = "lid", Sizes = new[] { 1, 2 } };
            // DeepClone copies through serialization, so the clone gets its own Sizes array with
            // equal contents.
            Part clone = part.DeepClone();
            Assert.NotSame(part.Sizes, clone.Sizes);
            Assert.Equal(part.Sizes, clone.Sizes);
            // DeepHashCode depends on contents, not identity: equal contents hash alike, and
            // changing one size changes the hash.
            Assert.Equal(part.DeepHashCode(), clone.DeepHashCode());
            clone.Sizes[1] = 3;
            Assert.NotEqual(part.DeepHashCode(), clone.DeepHashCode());

            // One day after the Unix epoch is 86 400 seconds.
            Assert.Equal(86_400U, new DateTime(1970, 1, 2).ToUnixTime());
            Assert.Equal(new DateTime(1970, 1, 2), DateTime.MinValue.FromUnixTime(86_400));
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");   // nine hours ahead of UTC
            // TimeZoneInfo caches the local zone, so the cache is cleared after TZ changes and
            // again after it is restored.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // 09:00 local in a zone nine hours ahead is the same instant as midnight UTC, so
                // ToUnixTime must turn Local times into UTC first.
                Assert.Equal(86_400U, new DateTime(1970, 1, 2, 9, 0, 0, DateTimeKind.Local).ToUnixTime());
                Assert.Equal(86_400U, DateTime.MinValue.FromUnixTime(86_400).ToUnixTime());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            var twin = new Part { Name = "lid" };
            // With the comparer matching on Name, twin and clone both equal part, so only the
            // first occurrence stays. The true flag has the dropped items disposed.
            List<Part> kept = new List<Part> { part, twin, clone }.RemoveDuplicates(true, (a, b) => string.Compare(a.Name, b.Name));
            Assert.Equal(new[] { part }, kept);
            Assert.True(twin.Disposed && clone.Disposed && !part.Disposed);
            // Without a comparer the first occurrences are kept in their original order.
            Assert.Equal(new[] { 1, 2 }, new List<int> { 1, 2, 1 }.RemoveDuplicates());

            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                "adb".Dump("run ");
                ((object)null).Dump();
                42.TDump("  OUTPUT:  ");
                ((object)null).TDump();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Dump and TDump each write one line, so the output splits into one line for each
            // call.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(new[] { "run adb", "Dump() Error: " }, lines.Take(2));
            // TDump puts an HH:mm:ss.fff time stamp, a space and the prefix in front of the value.
            // For null it writes its own error text instead.
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d{3}   OUTPUT:  42$"), lines[2]);
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d{3} TDump\(\) Error: $"), lines[3]);
        }
    }
}
