/*
 * Runs a desktop pet. Main first checks the command line: four two-argument switches run a
 * SelfTest routine and exit, and one-argument switches send a window message to an already running
 * "TelvoVex" window and exit. Otherwise a session mutex keeps a single instance alive, and Main
 * runs the Pet form. SelfTest checks Motion, Platforms, ZoomiePath, Preferences, Bush and
 * SpriteBank, and writes a JSON report or PNG previews. WaveBark parses a 16-bit PCM WAV,
 * precomputes loudness levels that drive the mouth frames, and plays the sound on a thread-pool
 * thread through winmm, sharing a lock with Stop and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TelvoVex
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The test and preview switches never take the mutex, so they run even while a pet is
            // already on screen.
            if (args.Length == 2 && args[0] == "--self-test") { SelfTest.Run(args[1]); return; }
            if (args.Length == 2 && args[0] == "--audio-probe") { SelfTest.Audio(args[1]); return; }
            if (args.Length == 2 && args[0] == "--scene-preview") { SelfTest.ScenePreview(args[1]); return; }
            if (args.Length == 2 && args[0] == "--shadow-preview") { SelfTest.ShadowPreview(args[1]); return; }
            if (args.Length == 1 && args[0] == "--quit")
            {
                // Control switches find the running pet by its exact window title; if none is
                // found they do nothing and exit.
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                // 0x0010 is WM_CLOSE, so the running window closes as if the user closed it.
                if (existing != IntPtr.Zero) Native.PostMessage(existing, 0x0010, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (args.Length == 1 && args[0] == "--bark")
            {
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                // The custom message ids come from Pet, so sender and receiver agree on the
                // numbers.
                if (existing != IntPtr.Zero) Native.PostMessage(existing, Pet.BarkMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (args.Length == 1 && args[0] == "--roll")
            {
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                if (existing != IntPtr.Zero) Native.PostMessage(existing, Pet.RollMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (args.Length == 1 && args[0] == "--sit")
            {
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                if (existing != IntPtr.Zero) Native.PostMessage(existing, Pet.SitMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (args.Length == 1 && (args[0] == "--peek-left" || args[0] == "--peek-right"))
            {
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                if (existing != IntPtr.Zero)
                    Native.PostMessage(existing, args[0] == "--peek-left" ? Pet.PeekLeftMessage : Pet.PeekRightMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (args.Length == 1 && (args[0] == "--zoomies" || args[0] == "--bush"))
            {
                IntPtr existing = Native.FindWindow(null, "TelvoVex");
                if (existing != IntPtr.Zero)
                    Native.PostMessage(existing, args[0] == "--zoomies" ? Pet.ZoomiesMessage : Pet.BushMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            bool created;
            // The Local\ name limits the mutex to this session. A second launch only posts
            // RestoreMessage to the running window and exits.
            using (Mutex singleton = new Mutex(true, @"Local\TelvoVex.v1", out created))
            {
                if (!created)
                {
                    IntPtr existing = Native.FindWindow(null, "TelvoVex");
                    if (existing != IntPtr.Zero) Native.PostMessage(existing, Pet.RestoreMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                try
                {
                    // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2; when user32 lacks that
                    // export, the older system-wide SetProcessDPIAware is used instead.
                    try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); }
                    catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // ThrowException lets UI-thread exceptions leave Application.Run and reach the
                    // catch below, instead of showing the WinForms error dialog.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                    // The second argument is read as a path only with --diagnostics or
                    // --inspectable, and the flag is true only for --inspectable; any other
                    // arguments give null and false.
                    Application.Run(new Pet(args.Length == 2 && (args[0] == "--diagnostics" || args[0] == "--inspectable")
                        ? Path.GetFullPath(args[1]) : null, args.Length == 2 && args[0] == "--inspectable"));
                }
                catch (Exception error)
                {
                    // Writing last-error.txt is best effort; its own failures are swallowed so the
                    // message box still appears.
                    try
                    {
                        Directory.CreateDirectory(Preferences.Folder);
                        File.WriteAllText(Path.Combine(Preferences.Folder, "last-error.txt"), error.ToString());
                    }
                    catch { }
                    // The message prefix is passed through Words.Get with the saved language, and
                    // the exception text is appended after it.
                    MessageBox.Show(Words.Get("Zalsaria ვერ გაეშვა. შეცდომა: ", Preferences.Load().Language) + error.Message, "TelvoVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    internal static class SelfTest
    {
        internal static void Run(string reportPath)
        {
            // Holds the labels of the checks that passed so far; they are written into the success
            // report in order.
            List<string> checks = new List<string>();
            try
            {
                // 200 ticks of 0.025 give 5 simulated seconds, so the walk has to finish within
                // that time and land exactly on 260.
                Motion motion = new Motion { X = 100, Y = 30 };
                motion.Begin(260);
                for (int i = 0; i < 200; i++) motion.Tick(0.025, 63);
                Require(!motion.Walking && motion.X == 260 && motion.Y == 30, "right motion stops exactly at destination", checks);

                // Walking from 260 to -150 gets 400 ticks, or 10 simulated seconds, and must leave
                // Direction at -1.
                motion.Begin(-150);
                for (int i = 0; i < 400; i++) motion.Tick(0.025, 63);
                Require(!motion.Walking && motion.X == -150 && motion.Direction == -1, "left motion works across negative desktop coordinates", checks);

                // The pet already stands at -150, so Begin with the same target must not start a
                // walk.
                motion.Begin(-150);
                Require(!motion.Walking, "zero-distance motion stays idle", checks);
                // Worked clamp: x -2500 is pulled to the area's left edge -1920, and y 900 is
                // pulled to 1040 - 208 = 832 so the pet's bottom sits on the area's bottom.
                Require(Motion.Clamp(new Point(-2500, 900), new Size(192, 208), new Rectangle(-1920, 0, 1920, 1040)) == new Point(-1920, 832), "monitor and taskbar bounds", checks);
                // The 50x50 area is smaller than the pet, so the expected result is the area's
                // top-left corner rather than a value that swings between edges.
                Require(Motion.Clamp(new Point(100, 100), new Size(192, 208), new Rectangle(10, 20, 50, 50)) == new Point(10, 20), "oversized pet has a stable boundary", checks);

                // Window 2's top edge at y 500 lies inside window 1 (300 to 750), which is what
                // makes it count as covered.
                List<Surface> surfaces = new List<Surface> {
                    new Surface { Window = new IntPtr(1), Bounds = new Rectangle(0, 300, 800, 450) },
                    new Surface { Window = new IntPtr(2), Bounds = new Rectangle(0, 500, 900, 450) }
                };
                Require(Platforms.Below(surfaces, 400, 220, 208, 1000).Window == new IntPtr(1), "fall lands on the first visible window edge", checks);
                Require(Platforms.Below(surfaces, 400, 350, 208, 1000) == null, "covered window edge cannot catch pet", checks);
                Require(Platforms.Below(surfaces, 400, 700, 208, 1000) == null, "pet never teleports upward through a window", checks);
                // The third area (240x250) is smaller than the pet at scale 1.6, and the second
                // has negative coordinates; each area is tried with corner, opposite-corner and
                // bottom-middle starts.
                Rectangle[] zoomieAreas = { new Rectangle(0, 0, 1280, 720), new Rectangle(-1920, -120, 1920, 1040), new Rectangle(10, 20, 240, 250) };
                foreach (Rectangle area in zoomieAreas)
                    foreach (double scale in new[] { .65, .85, 1.15, 1.6 })
                    {
                        Size size = new Size((int)(192 * scale), (int)(208 * scale));
                        Point[] starts = { area.Location, new Point(area.Right - size.Width, area.Bottom - size.Height), new Point(area.Left + area.Width / 2, area.Bottom - size.Height) };
                        foreach (Point start in starts)
                        {
                            ZoomiePath path = new ZoomiePath(start, size, area, scale);
                            for (int tick = 0; tick <= 600; tick++)
                            {
                                // Samples the path every 0.01 s from 0 to 6 s; a position that
                                // Clamp would change means the path left the area.
                                Point position = path.Position(tick / 100d);
                                if (Motion.Clamp(position, size, area) != position) throw new Exception("Zoomies escaped the available desktop surface");
                            }
                            // Compares with path.Start, the clamped start, because the raw start
                            // may lie outside a small area.
                            if (path.Position(ZoomiePath.Duration).Y != path.Start.Y) throw new Exception("Zoomies did not finish at their original ground level");
                        }
                    }
                // Require(true) only records the label, since any failure in the loops above has
                // already thrown.
                Require(true, "all three zoomie laps stay within small and negative-coordinate surfaces at every size and finish on the ground", checks);

                // The JSON leaves out ShibaAntics, so the check requires that a missing field
                // comes out true while the stored fields keep their values.
                using (MemoryStream oldPreferences = new MemoryStream(Encoding.UTF8.GetBytes("{\"Scale\":1.15,\"Wander\":false,\"Sound\":false}")))
                {
                    Preferences loaded = (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(oldPreferences);
                    Require(loaded.ShibaAntics && !loaded.Wander && !loaded.Sound && loaded.Scale == 1.15,
                        "existing preferences keep user settings while enabling the new optional antics", checks);
                }
                // Only the two top corners are checked for zero alpha.
                using (Bitmap streamPreview = Bush.Render(1.15, 3, 1, true))
                    Require(streamPreview.GetPixel(0, 0).A == 0 &&
                        streamPreview.GetPixel(streamPreview.Width - 1, 0).A == 0,
                        "bush and stream overlay preserves transparent corners", checks);
                using (SpriteBank bank = new SpriteBank())
                {
                    int frames = 0;
                    foreach (double scale in new[] { .65, .85, 1.15, 1.6 })
                    {
                        // Sizes are rounded here, while the zoomie test above truncates, so the
                        // two tests can use pet sizes one pixel apart.
                        bank.Resize(new Size((int)Math.Round(192 * scale), (int)Math.Round(208 * scale)));
                        for (int set = 0; set < SpriteBank.Counts.Length; set++)
                            for (int i = 0; i < SpriteBank.Counts[set]; i++, frames++)
                            {
                                Frame frame = bank.Get(set, i);
                                bool visible = false;
                                // Samples every fourth pixel in both directions and stops at the
                                // first pixel with alpha above 200.
                                for (int y = 0; y < frame.Bitmap.Height && !visible; y += 4)
                                    for (int x = 0; x < frame.Bitmap.Width; x += 4)
                                        if (frame.Bitmap.GetPixel(x, y).A > 200) { visible = true; break; }
                                if (!visible || frame.Bitmap.GetPixel(0, 0).A != 0 || frame.Handle == IntPtr.Zero) throw new Exception("Invalid visible frame or transparent corner");
                            }
                    }
                    // 388 = 97 frames × 4 scales, so SpriteBank.Counts must add up to 97 for this
                    // check to pass.
                    Require(frames == 388, "97 animation and gaze frames render at all four sizes including XXL, rolling and relaxed sitting", checks);
                }

                // The labels contain no quotes or backslashes, so they are joined into the JSON
                // array without escaping.
                File.WriteAllText(reportPath, "{\"ok\":true,\"checks\":[\"" + string.Join("\",\"", checks) + "\"]}");
            }
            catch (Exception error)
            {
                // Backslashes are doubled before quotes are escaped; the other order would double
                // the backslashes just added for the quotes.
                string safe = error.Message.Replace("\\", "\\\\").Replace("\"", "\\\"");
                File.WriteAllText(reportPath, "{\"ok\":false,\"error\":\"" + safe + "\"}");
                // A nonzero exit code lets a calling script detect failure without parsing the
                // report.
                Environment.ExitCode = 1;
            }
        }

        private static void Require(bool condition, string label, List<string> checks)
        {
            // Throwing with the label makes the first failing check the report's error, and the
            // checks after it do not run.
            if (!condition) throw new Exception(label);
            checks.Add(label);
        }

        /// <summary>
        /// Draws three 240-pixel panels side by side. 120 is the panel centre, and sprites placed
        /// at x 24 are centred because 24 + 192 / 2 = 120. A sprite drawn at y 21 has row 203 on y
        /// 224, the shadow's centre line.
        /// </summary>
        internal static void ShadowPreview(string path)
        {
            using (SpriteBank bank = new SpriteBank())
            using (Bitmap image = new Bitmap(720, 250, PixelFormat.Format32bppPArgb))
            using (Graphics graphics = Graphics.FromImage(image))
            {
                bank.Resize(new Size(192, 208));
                graphics.Clear(Color.FromArgb(233, 230, 223));
                int[] states = { 0, 1, 4 };
                int[] frames = { 0, 5, 2 };
                for (int i = 0; i < states.Length; i++)
                {
                    Frame frame = bank.Get(states[i], frames[i]);
                    // Gap between the frame's lowest opaque row and row 203, clamped at zero; for
                    // example an OpaqueBottom of 190 gives a contact of 13.
                    double contact = Math.Max(0, 203 - frame.OpaqueBottom);
                    // The shadow is drawn before the sprite so that it lies behind the pet.
                    using (Bitmap shadow = GroundShadow.Render(1, states[i] == 1, contact))
                        graphics.DrawImageUnscaled(shadow,
                            i * 240 + 120 - shadow.Width / 2,
                            224 - shadow.Height / 2);
                    graphics.DrawImageUnscaled(frame.Bitmap, i * 240 + 24, 21);
                }
                image.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Four 282-pixel panels fill the 1128-pixel width; each leg-lift frame is drawn 90 pixels
        /// into its panel.
        /// </summary>
        internal static void ScenePreview(string path)
        {
            using (SpriteBank bank = new SpriteBank())
            using (Bitmap image = new Bitmap(1128, 208, PixelFormat.Format32bppPArgb))
            using (Graphics graphics = Graphics.FromImage(image))
            {
                bank.Resize(new Size(192, 208));
                graphics.Clear(Color.FromArgb(237, 234, 225));
                int[] frames = { 0, 2, 3, 5 };
                for (int i = 0; i < frames.Length; i++)
                {
                    graphics.DrawImageUnscaled(bank.Get(SpriteBank.LegLiftRow, frames[i]).Bitmap, 282 * i + 90, 0);
                    // The bush is drawn after the sprite so it covers the pet. Its second argument
                    // grows 2.7, 2.9, 3.1, 3.3 across the panels, and the last argument is true
                    // only for the middle two.
                    using (Bitmap preview = Bush.Render(1, 2.7 + i * .2, 1, i == 1 || i == 2))
                        graphics.DrawImageUnscaled(preview, 282 * i, 58);
                }
                image.Save(path, ImageFormat.Png);
            }
        }

        internal static void Audio(string reportPath)
        {
            using (WaveBark bark = new WaveBark(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Zalsaria.bark.wav")))
            {
                string device = Preferences.Load().OutputDevice;
                // Play returns at once; LastResult moves from "queued" to "playing" and then to
                // "completed" or an error text on a pool thread.
                bark.Play(device, null);
                Stopwatch wait = Stopwatch.StartNew();
                // Polls every 20 ms for at most 5 s; a bark still queued or playing after that is
                // reported with whatever state it has reached.
                while ((bark.LastResult == "queued" || bark.LastResult == "playing") &&
                       wait.Elapsed.TotalSeconds < 5) Thread.Sleep(20);
                Dictionary<string, object> values = new Dictionary<string, object>();
                values["ok"] = bark.LastResult == "completed";
                values["result"] = bark.LastResult;
                values["seconds"] = bark.Duration;
                values["selectedDevice"] = device ?? "Windows default";
                values["availableDevices"] = WaveBark.Devices().ToArray();
                using (FileStream report = File.Create(reportPath))
                    new DataContractJsonSerializer(typeof(Dictionary<string, object>), new[] { typeof(string[]) }).WriteObject(report, values);
                if (bark.LastResult != "completed") Environment.ExitCode = 1;
            }
        }
    }

    internal sealed class WaveBark : IDisposable
    {
        /// <summary>
        /// Raw bytes of the WAV data chunk, little-endian 16-bit samples with channels interleaved.
        /// </summary>
        private readonly byte[] pcm;
        /// <summary>
        /// Normalized RMS loudness for each 1/25 s slice of pcm, so the loudest slice is 1.
        /// </summary>
        private readonly double[] mouthLevels;
        private Format format;
        /// <summary>
        /// Guards active and disposed between the playback thread and Stop or Dispose, so a handle
        /// is never reset after it has been closed.
        /// </summary>
        private readonly object gate = new object();
        private IntPtr active;
        /// <summary>
        /// 0 when idle and 1 while playing, switched with Interlocked so only one playback runs at
        /// a time.
        /// </summary>
        private int busy;
        private bool disposed;
        /// <summary>
        /// Volatile because the pool thread writes it and other threads poll it.
        /// </summary>
        internal volatile string LastResult = "not played";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Caps
        {
            public UInt16 Manufacturer; public UInt16 Product; public UInt32 Driver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public UInt32 Formats; public UInt16 Channels; public UInt16 Reserved; public UInt32 Support;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            public UInt16 Tag; public UInt16 Channels; public UInt32 Rate;
            public UInt32 BytesPerSecond; public UInt16 Alignment; public UInt16 Bits; public UInt16 Extra;
        }
        private struct Header
        {
            public IntPtr Data; public UInt32 Length; public UInt32 Recorded; public UIntPtr User;
            public UInt32 Flags; public UInt32 Loops; public IntPtr Next; public UIntPtr Reserved;
        }

        [DllImport("winmm.dll")] private static extern UInt32 waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 waveOutGetDevCaps(UIntPtr id, out Caps caps, UInt32 size);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutOpen(out IntPtr handle, UInt32 id,
            ref Format format, IntPtr callback, IntPtr instance, UInt32 flags);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutPrepareHeader(IntPtr handle, IntPtr header, UInt32 size);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutWrite(IntPtr handle, IntPtr header, UInt32 size);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutUnprepareHeader(IntPtr handle, IntPtr header, UInt32 size);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern UInt32 waveOutClose(IntPtr handle);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 waveOutGetErrorText(UInt32 code, StringBuilder text, UInt32 length);

        /// <summary>
        /// For example, 88200 data bytes at 44100 bytes per second give 2 seconds.
        /// </summary>
        internal double Duration { get { return pcm.Length / (double)format.BytesPerSecond; } }

        internal WaveBark(Stream stream)
        {
            using (BinaryReader r = new BinaryReader(stream))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Invalid bark WAV.");
                // Skips the RIFF size; the loop relies on the stream length instead.
                r.ReadUInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid bark WAV.");
                // A chunk header needs 8 bytes, so trailing bytes shorter than that end the walk.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    uint size = r.ReadUInt32();
                    // RIFF chunks are padded to an even length, so a 17-byte chunk moves the
                    // reader 18 bytes; unknown chunks are skipped by this seek.
                    long next = r.BaseStream.Position + size + (size % 2);
                    if (id == "fmt ")
                    {
                        // Only the first 16 bytes of fmt are read; any extension bytes are skipped
                        // by the seek.
                        format.Tag = r.ReadUInt16(); format.Channels = r.ReadUInt16(); format.Rate = r.ReadUInt32();
                        format.BytesPerSecond = r.ReadUInt32(); format.Alignment = r.ReadUInt16(); format.Bits = r.ReadUInt16();
                    }
                    else if (id == "data") pcm = r.ReadBytes(checked((int)size));
                    r.BaseStream.Position = next;
                }
            }
            // Only uncompressed PCM (tag 1) at 16 bits is accepted, since the level analysis and
            // playback both assume that layout.
            if (pcm == null || pcm.Length == 0 || format.Tag != 1 || format.Bits != 16 || format.BytesPerSecond == 0)
                throw new InvalidDataException("Bark must contain 16-bit PCM audio.");
            // Bytes per 1/25 s: samples per slice times 2 bytes. For example, 44100 Hz mono gives
            // 1764 samples, a window of 3528 bytes; the minimum is 2.
            int window = Math.Max(2, (int)(format.Rate * format.Channels / 25) * 2);
            // Rounds up so a partial final slice still gets a level.
            mouthLevels = new double[(pcm.Length + window - 1) / window];
            double loudest = 0;
            for (int frame = 0; frame < mouthLevels.Length; frame++)
            {
                int start = frame * window;
                int end = Math.Min(pcm.Length, start + window);
                int samples = 0;
                double sum = 0;
                for (int i = start; i + 1 < end; i += 2)
                {
                    // Builds a signed little-endian sample and scales it to -1..1; samples from
                    // all channels go into the same RMS sum.
                    double value = (short)(pcm[i] | (pcm[i + 1] << 8)) / 32768.0;
                    sum += value * value; samples++;
                }
                mouthLevels[frame] = samples == 0 ? 0 : Math.Sqrt(sum / samples);
                loudest = Math.Max(loudest, mouthLevels[frame]);
            }
            // A file of pure silence keeps every level at 0 and skips the division.
            if (loudest > 0)
                for (int i = 0; i < mouthLevels.Length; i++) mouthLevels[i] /= loudest;
        }

        internal int MouthFrame(double seconds)
        {
            // Before the start and from the end of the sound onward, the mouth uses frame 0.
            if (seconds < 0 || seconds >= Duration) return 0;
            // Uses 25 slices per second to match the 1/25 s windows from the constructor.
            int index = Math.Min(mouthLevels.Length - 1, (int)(seconds * 25));
            double level = 0;
            // Takes the loudest of the neighbouring slices so the mouth does not flicker between
            // single slices.
            for (int i = Math.Max(0, index - 1); i <= Math.Min(mouthLevels.Length - 1, index + 1); i++)
                level = Math.Max(level, mouthLevels[i]);
            // Worked: a level of 0.5 gives frame 2, 0.3 gives 1, and 0.03 gives 0 before 0.3 s or
            // 3 after it.
            return level < .06 ? (seconds < .3 ? 0 : 3) : level < .45 ? 1 : 2;
        }

        internal static List<string> Devices()
        {
            List<string> names = new List<string>();
            // Devices whose capabilities cannot be read are skipped, so a name's position in the
            // list can differ from its device id.
            for (uint i = 0; i < waveOutGetNumDevs(); i++)
            {
                Caps caps;
                if (waveOutGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(Caps))) == 0) names.Add(caps.Name);
            }
            return names;
        }

        private static uint DeviceId(string name)
        {
            // 0xFFFFFFFF is WAVE_MAPPER, the system default output; it is used for a null or empty
            // name and for any name that matches no device.
            if (String.IsNullOrEmpty(name)) return 0xFFFFFFFF;
            for (uint i = 0; i < waveOutGetNumDevs(); i++)
            {
                Caps caps;
                if (waveOutGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(Caps))) == 0 && caps.Name == name)
                    return i;
            }
            return 0xFFFFFFFF;
        }

        private static void Check(uint result)
        {
            // Any nonzero MMRESULT becomes an IOException carrying winmm's own error text.
            if (result != 0)
            {
                StringBuilder message = new StringBuilder(256);
                waveOutGetErrorText(result, message, 256);
                throw new IOException(message.ToString());
            }
        }

        internal bool Play(string device, Action<string> failure)
        {
            // Returns false without queuing if disposed or if another bark is still playing.
            if (disposed || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return false;
            LastResult = "queued";
            ThreadPool.QueueUserWorkItem(delegate
            {
                IntPtr data = IntPtr.Zero, header = IntPtr.Zero, wave = IntPtr.Zero;
                bool prepared = false;
                uint size = (uint)Marshal.SizeOf(typeof(Header));
                try
                {
                    // The samples are copied to unmanaged memory because the device reads the
                    // buffer asynchronously, and managed arrays can move.
                    data = Marshal.AllocHGlobal(pcm.Length);
                    Marshal.Copy(pcm, 0, data, pcm.Length);
                    header = Marshal.AllocHGlobal((int)size);
                    Marshal.StructureToPtr(new Header { Data = data, Length = (uint)pcm.Length }, header, false);
                    // Disposed is checked again under the lock, so an open cannot slip in after
                    // Dispose; returning here still runs the finally cleanup.
                    lock (gate)
                    {
                        if (disposed) return;
                        // Opened with no callback, so completion is found by polling the header
                        // flags below.
                        Check(waveOutOpen(out wave, DeviceId(device), ref format, IntPtr.Zero, IntPtr.Zero, 0));
                        active = wave;
                    }
                    Check(waveOutPrepareHeader(wave, header, size)); prepared = true;
                    Check(waveOutWrite(wave, header, size));
                    LastResult = "playing";
                    // Waits for the sound's length plus 3 seconds before giving up.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(Duration + 3);
                    // Stop or Dispose reset the device, which marks the buffer done and also ends
                    // this loop.
                    while ((((Header)Marshal.PtrToStructure(header, typeof(Header))).Flags & 1) == 0)
                    {
                        if (DateTime.UtcNow > deadline) throw new IOException("Audio output timed out.");
                        Thread.Sleep(10);
                    }
                    LastResult = "completed";
                }
                catch (Exception error) { LastResult = error.Message; if (failure != null) failure(error.Message); }
                finally
                {
                    lock (gate)
                    {
                        // Reset, unprepare and close run under the lock so Stop and Dispose never
                        // touch a handle that is being closed.
                        if (wave != IntPtr.Zero) { waveOutReset(wave); if (prepared) waveOutUnprepareHeader(wave, header, size); waveOutClose(wave); }
                        active = IntPtr.Zero;
                    }
                    // The memory is freed only after the header is unprepared and the device
                    // closed, when winmm no longer uses it.
                    if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
                    if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                    // Busy is cleared last, so a new Play cannot start before cleanup ends.
                    Interlocked.Exchange(ref busy, 0);
                }
            });
            return true;
        }

        internal void Stop()
        {
            lock (gate) if (active != IntPtr.Zero) waveOutReset(active);
        }

        public void Dispose()
        {
            // After this, a bark that is still queued returns before opening a device, and one
            // that is playing is reset.
            lock (gate) { disposed = true; if (active != IntPtr.Zero) waveOutReset(active); }
        }
    }

    /// <summary>
    /// Plans a six-second run of three full loops that starts and ends on the pet's ground line,
    /// kept inside the given area.
    /// </summary>
    internal sealed class ZoomiePath
    {
        internal const double Duration = 6;
        internal readonly Point Start;
        internal readonly Rectangle Area;
        internal readonly Size PetSize;
        internal readonly double RadiusX;
        internal readonly double RadiusY;
        internal readonly double CenterX;
        internal readonly double BaseY;

        internal ZoomiePath(Point start, Size size, Rectangle area, double scale)
        {
            Area = area; PetSize = size; Start = Motion.Clamp(start, size, area);
            // Worked: a 1280-wide area with a 192-wide pet at scale 1 gives (1280 - 192) / 2 - 8 =
            // 536 of spare room, so RadiusX is 135.
            RadiusX = Math.Min(135 * scale, Math.Max(0d, (area.Width - size.Width) / 2d - 8));
            // The pet rises up to twice RadiusY above its start, so the radius is capped at half
            // the room above it.
            RadiusY = Math.Min(35 * scale, Math.Max(0d, (Start.Y - area.Top) / 2d));
            // Keeps the whole horizontal swing inside the area; with the numbers above and a start
            // at x 0, CenterX = max(135, min(0, 953)) = 135.
            CenterX = Math.Max(area.Left + RadiusX, Math.Min(Start.X, area.Right - size.Width - RadiusX));
            BaseY = Start.Y;
        }

        internal Point Position(double seconds)
        {
            double t = Math.Max(0, Math.Min(1, seconds / Duration));
            // Smoothstep easing, so the loops speed up from rest and slow down again at the end.
            double eased = t * t * (3 - 2 * t);
            // Starts at -π/2 and turns 6π, three full laps; at both ends sin is -1, so y equals
            // BaseY.
            double angle = -Math.PI / 2 + 3 * Math.PI * 2 * eased;
            // The centre of the loop glides from Start.X to CenterX over the first 0.45 s, so the
            // path starts exactly at Start.
            double enter = Math.Min(1, seconds / .45);
            double x = Start.X + (CenterX - Start.X) * enter + RadiusX * Math.Cos(angle);
            double y = BaseY - RadiusY * (1 + Math.Sin(angle));
            // The final clamp keeps rounded positions inside the area even when a radius has
            // collapsed to 0.
            return Motion.Clamp(new Point((int)Math.Round(x), (int)Math.Round(y)), PetSize, Area);
        }
    }
}
