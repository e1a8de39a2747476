/*
 * Holds the desktop pet's saved preferences, its horizontal walking motion, the Win32 interop it
 * needs, and drawing support for its layered windows. Preferences reads and writes a JSON file
 * under local application data and falls back to defaults on read errors. Platforms lists visible
 * top-level windows in Z order so that Below can pick an uncovered window top for the pet to stand
 * on. Ball draws into a premultiplied bitmap, wraps it in a Frame to get a GDI handle, and pushes
 * it to the screen with UpdateLayeredWindow. SpriteBank builds Frames the same way from embedded
 * sheets and caches them per size, so Resize must set a size before Get is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace TelvoVex
{
    /// <summary>
    /// DataContractJsonSerializer runs no constructors or field initializers when reading, so the
    /// initial values below apply only to instances created with new.
    /// </summary>
    [DataContract]
    public sealed class Preferences
    {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelvoVex");
        /// <summary>
        /// A fresh instance has int.MinValue for X and Y; a saved position replaces it.
        /// </summary>
        [DataMember] public int X = int.MinValue;
        [DataMember] public int Y = int.MinValue;
        /// <summary>
        /// Load keeps only scales from .5 to 1.6 and resets anything else, including NaN, to this
        /// default.
        /// </summary>
        [DataMember] public double Scale = 0.85;
        [DataMember] public bool Wander = true;
        [DataMember] public bool AboveWindows = true;
        [DataMember] public bool Sound = true;
        [DataMember] public bool WindowEdges = true;
        [DataMember] public string Language = "ka";
        [DataMember] public bool ShibaAntics = true;
        [DataMember] public bool Shadow = true;
        [DataMember] public bool RelaxedSit = true;
        [DataMember] public bool EdgePeek = true;
        [DataMember] public string OutputDevice;
        /// <summary>
        /// Runs before member values are read and stands in for the skipped initializers of these
        /// five members, so they keep these values when the file lacks them. Other absent members
        /// stay at their type default; Scale, for example, reads as 0, and Load then resets it to
        /// .85.
        /// </summary>
        [OnDeserializing]
        void NewDefaults(StreamingContext context)
        {
            // Older settings files may lack these options, so they start out enabled.
            ShibaAntics = true;
            Shadow = true;
            RelaxedSit = true;
            EdgePeek = true;
            Language = "ka";
        }

        /// <summary>
        /// Reads settings.json from Folder and clamps the values the rest of the app relies on. A
        /// missing folder or file raises an IOException subclass, so a first run gets a fresh
        /// instance with defaults; malformed JSON raises SerializationException and gets the same
        /// result.
        /// </summary>
        public static Preferences Load()
        {
            try
            {
                using (FileStream input = File.OpenRead(Path.Combine(Folder, "settings.json")))
                {
                    Preferences settings = (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(input);
                    // NaN fails every comparison, so it needs its own test; values such as 2.0 or
                    // 0.3 are also replaced by .85.
                    if (settings.Scale < .5 || settings.Scale > 1.6 || double.IsNaN(settings.Scale)) settings.Scale = .85;
                    // Only "en" and "ka" are kept; any other code, null included, becomes "ka".
                    if (settings.Language != "en") settings.Language = "ka";
                    return settings;
                }
            }
            catch (Exception ex)
            {
                // Only file access and format errors fall back to defaults; any other exception is
                // rethrown.
                if (!(ex is IOException || ex is SerializationException || ex is UnauthorizedAccessException)) throw;
                return new Preferences();
            }
        }

        /// <summary>
        /// Writes the whole object to a temporary file first and swaps it in only afterwards, so an
        /// interrupted write leaves the previous settings.json intact.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "settings.json"), temp = path + ".tmp";
                using (FileStream output = File.Create(temp))
                    new DataContractJsonSerializer(typeof(Preferences)).WriteObject(output, this);
                // File.Replace needs an existing destination and File.Move fails if one exists,
                // hence the branch; passing null keeps no backup copy.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (IOException)
            {
                // Failing to store settings is not worth interrupting the app.
            }
            catch (UnauthorizedAccessException)
            {
                // Same policy for read-only or policy-restricted machines.
            }
        }
    }

    /// <summary>
    /// Tracks a horizontal walk toward a target in pixels: Begin sets the target, and Tick moves X
    /// on each frame. Y is stored here, but these methods never change it.
    /// </summary>
    public sealed class Motion
    {
        public double X, Y;
        public double TargetX;
        public int Direction = 1;
        public bool Walking;
        public double DistanceTravelled;
        /// <summary>
        /// Keeps a pet of the given size wholly inside the work area. With an area from 0 to 1920
        /// and a 200-pixel-wide pet, X 1800 becomes 1720 and X -50 becomes 0. If the pet is wider
        /// than the area, the outer Max pins it to the left or top edge.
        /// </summary>
        public static Point Clamp(Point p, Size pet, Rectangle work)
        {
            return new Point(Math.Max(work.Left, Math.Min(p.X, Math.Max(work.Left, work.Right - pet.Width))),
                             Math.Max(work.Top, Math.Min(p.Y, Math.Max(work.Top, work.Bottom - pet.Height))));
        }
        /// <summary>
        /// Direction is -1 for a target left of X and 1 otherwise, which includes a target equal to
        /// X.
        /// </summary>
        public void Begin(double target)
        {
            TargetX = target;
            Direction = target < X ? -1 : 1;
            // A target within one pixel starts no walk, so Walking stays false and Tick leaves X
            // unchanged.
            Walking = Math.Abs(target - X) > 1;
        }
        public void Tick(double dt, double speed)
        {
            if (!Walking) return;
            // The step is capped at the remaining distance, so X never passes the target, and a
            // negative dt counts as zero. With X 0, target 10, speed 100 and dt .05, two ticks of
            // 5 each reach 10.
            double step = Math.Min(Math.Abs(TargetX - X), Math.Max(0, dt) * speed);
            X += step * Direction;
            DistanceTravelled += step;
            // The snap to TargetX clears any floating-point remainder and ends the walk;
            // DistanceTravelled keeps growing across walks and is not reset here.
            if (Math.Abs(TargetX - X) < .1) { X = TargetX; Walking = false; }
        }
    }
    /// <summary>
    /// The structs mirror the native POINT, SIZE, BLENDFUNCTION and RECT layouts, so their field
    /// order must not change.
    /// </summary>
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; public Point(int x, int y) { X = x; Y = y; } }
        [StructLayout(LayoutKind.Sequential)] internal struct Size { public int W, H; public Size(int w, int h) { W = w; H = h; } }
        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, as BLENDFUNCTION needs: operation, flags,
        /// constant alpha and alpha format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct Blend { public byte Op, Flags, Alpha, Format; }
        [StructLayout(LayoutKind.Sequential)] internal struct Rect
        {
            public int Left, Top, Right, Bottom;
            public System.Drawing.Rectangle Rectangle { get { return System.Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
        }
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screen, ref Point destination, ref Size size,
            IntPtr source, ref Point origin, uint key, ref Blend blend, uint flags);
        [DllImport("user32.dll")] internal static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] internal static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] internal static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] internal static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] internal static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] internal static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr window, int message, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string className, string title);
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumProc callback, IntPtr data);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] internal static extern int GetWindowLong(IntPtr window, int index);
        /// <summary>
        /// Two overloads of the same export, one filling a RECT and one an int; size is the byte
        /// count of the out value.
        /// </summary>
        [DllImport("dwmapi.dll")] internal static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out Rect rect, int size);
        [DllImport("dwmapi.dll")] internal static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
        internal delegate bool EnumProc(IntPtr window, IntPtr parameter);
    }

    internal sealed class Surface { internal IntPtr Window; internal Rectangle Bounds; }
    internal static class Platforms
    {
        /// <summary>
        /// Collects the windows the pet could stand on. EnumWindows visits top-level windows in Z
        /// order, top first, and the list keeps that order, which Below relies on to judge
        /// occlusion.
        /// </summary>
        internal static List<Surface> Read()
        {
            uint own = (uint)System.Diagnostics.Process.GetCurrentProcess().Id; var result = new List<Surface>();
            Native.EnumWindows((IntPtr hwnd, IntPtr unused) => {
                uint processId; Native.GetWindowThreadProcessId(hwnd, out processId);
                // Skips the app's own windows, hidden or minimized ones, and tool windows (the
                // GWL_EXSTYLE value, -20, tested for WS_EX_TOOLWINDOW, 0x80). Returning true
                // continues the enumeration.
                if (processId == own || !Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd) ||
                    (Native.GetWindowLong(hwnd, -20) & 0x80) != 0) return true;
                int cloaked;
                // Attribute 14 is DWMWA_CLOAKED: cloaked windows exist but are not shown, so they
                // are skipped. A failed query does not skip the window.
                if (Native.DwmGetWindowAttribute(hwnd, 14, out cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                Native.Rect b;
                // Attribute 9 is DWMWA_EXTENDED_FRAME_BOUNDS, the visible frame without the
                // invisible resize borders. GetWindowRect is used only if that query fails, and
                // the window is dropped if both fail.
                if (Native.DwmGetWindowAttribute(hwnd, 9, out b, Marshal.SizeOf(typeof(Native.Rect))) != 0 && !Native.GetWindowRect(hwnd, out b)) return true;
                if (b.Right - b.Left >= 220 && b.Bottom - b.Top >= 120) result.Add(new Surface { Window = hwnd, Bounds = b.Rectangle });
                return true;
            }, IntPtr.Zero);
            return result;
        }
        /// <summary>
        /// Returns the highest uncovered window top under the pet's horizontal center that lies
        /// near or below its feet and within minimumTop (inclusive) and floor (exclusive), or null
        /// if there is none.
        /// </summary>
        internal static Surface Below(List<Surface> surfaces, int center, double feet, int minimumTop, int floor)
        {
            Surface best = null;
            for (int i = 0; i < surfaces.Count; i++)
            {
                Surface candidateSurface = surfaces[i]; Rectangle r = candidateSurface.Bounds;
                // The center must sit at least 12 pixels inside both side edges, and the top may
                // be at most 7 pixels above the feet: with feet at 500, a top of 493 qualifies and
                // 492 does not.
                if (center < r.Left + 12 || center > r.Right - 12 || r.Top < feet - 7) continue;
                if (r.Top < minimumTop || r.Top >= floor) continue;
                bool covered = false;
                // Only surfaces earlier in the list, which are higher in Z order, can hide this
                // one; the test point is at the center, 2 pixels below the top edge.
                for (int occluder = 0; occluder < i; occluder++) if (surfaces[occluder].Bounds.Contains(center, r.Top + 2)) { covered = true; break; }
                // Only a strictly smaller Top replaces best, so on a tie the surface higher in Z
                // order wins.
                if (!covered && (best == null || r.Top < best.Bounds.Top)) best = candidateSurface;
            }
            return best;
        }
    }

    /// <summary>
    /// A separate window that shows a ball at screen position X, Y. Its content comes only from
    /// UpdateLayeredWindow in DrawBall, not from normal painting.
    /// </summary>
    internal sealed class Ball : Form
    {
        Frame frame;
        internal double X, Y, VX, VY;
        internal Ball()
        {
            Text = "Zalsaria Ball"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual; ResizeBall(0.85);
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // Adds WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW, WS_EX_LAYERED and WS_EX_TRANSPARENT: the
            // window takes no focus, has no taskbar or Alt+Tab entry, uses per-pixel alpha, and
            // lets mouse input pass through.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00080000 | 0x00000020; return p; }
        }
        /// <summary>
        /// Rebuilds the ball bitmap at 30 pixels times scale; the default .85 gives 25 by 25 after
        /// truncation. The old Frame is disposed first, so the next DrawBall uses the new image.
        /// </summary>
        internal void ResizeBall(double scale)
        {
            if (frame != null) frame.Dispose();
            Size = new Size((int)(30 * scale), (int)(30 * scale));
            // Premultiplied alpha matches what UpdateLayeredWindow expects with the per-pixel
            // alpha format set in DrawBall.
            Bitmap image = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var fill = new LinearGradientBrush(new Rectangle(1, 1, Width - 2, Height - 2), Color.FromArgb(255, 249, 124, 66),
                    Color.FromArgb(255, 207, 60, 48), 45)) g.FillEllipse(fill, 1, 1, Width - 2, Height - 2);
                // The seam width scales with the ball but never drops below 1.5 pixels; at 25
                // pixels wide it is 2.5.
                using (var seam = new Pen(Color.FromArgb(230, 255, 232, 177), Math.Max(1.5f, Width / 10f)))
                    g.DrawArc(seam, Width * .2f, Height * .04f, Width * .5f, Height * .9f, 70, 195);
                using (var shine = new SolidBrush(Color.FromArgb(170, 255, 255, 240)))
                    g.FillEllipse(shine, Width * .22f, Height * .16f, Width * .21f, Height * .13f);
            }
            frame = new Frame(image);
        }
        internal void DrawBall()
        {
            if (!Visible) Show();
            // The frame's GDI bitmap must be selected into a memory DC compatible with the screen
            // to act as the source. The finally block restores the previous object before deleting
            // that DC and releases the screen DC even if the update throws.
            IntPtr screenDc = Native.GetDC(IntPtr.Zero), memoryDc = Native.CreateCompatibleDC(screenDc), old = Native.SelectObject(memoryDc, frame.Handle);
            try
            {
                var destination = new Native.Point((int)X, (int)Y); var size = new Native.Size(Width, Height); var origin = new Native.Point(0, 0);
                // Format 1 is AC_SRC_ALPHA and the flag 2 passed below is ULW_ALPHA, so blending
                // uses each pixel's own alpha at full constant alpha 255.
                var blend = new Native.Blend { Alpha = 255, Format = 1 };
                if (!Native.UpdateLayeredWindow(Handle, screenDc, ref destination, ref size, memoryDc, ref origin, 0, ref blend, 2))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Native.SelectObject(memoryDc, old); Native.DeleteDC(memoryDc); Native.ReleaseDC(IntPtr.Zero, screenDc); }
        }
        protected override void Dispose(bool disposing) { if (disposing && frame != null) { frame.Dispose(); frame = null; } base.Dispose(disposing); }
    }
    /// <summary>
    /// Pairs a bitmap with a GDI HBITMAP copy and the height down to its lowest fairly opaque row;
    /// Dispose frees both.
    /// </summary>
    internal sealed class Frame : IDisposable
    {
        public readonly Bitmap Bitmap; public readonly IntPtr Handle; public readonly int OpaqueBottom;
        /// <summary>
        /// GetHbitmap creates a separate GDI bitmap, with fully transparent Color.FromArgb(0) as
        /// background; Handle must be freed with DeleteObject.
        /// </summary>
        public Frame(Bitmap bitmap) { Bitmap = bitmap; Handle = bitmap.GetHbitmap(Color.FromArgb(0));
            // Scans rows from the bottom for the first pixel with alpha above 100 and stores that
            // row plus one: if row 190 is the lowest such row, OpaqueBottom is 191. A bitmap
            // without such a pixel leaves it at 0.
            for (int y = bitmap.Height - 1; y >= 0; y--) { for (int x = 0; x < bitmap.Width; x++) if (bitmap.GetPixel(x, y).A > 100) { OpaqueBottom = y + 1; return; } } }
        public void Dispose() { Native.DeleteObject(Handle); Bitmap.Dispose(); }
    }
    /// <summary>
    /// Loads the embedded sheets and hands out frames scaled from 192 by 208 source cells, cached
    /// for the current target size.
    /// </summary>
    internal sealed class SpriteBank : IDisposable
    {
        // Frame counts per row. Rows 1 and 2 both come from the walking sheet;
        // row 2 is row 1 flipped horizontally.
        internal const int BarkRow = 11;
        internal const int LegLiftRow = 12;
        internal const int RollRow = 13;
        internal const int SitRow = 14;
        /// <summary>
        /// Rows 0 to 10 are cells of the 1536 by 2288 atlas, eight 192-pixel columns by eleven
        /// 208-pixel rows. Rows 11 to 14 each map to a one-row strip whose width is its count times
        /// 192, for example 768 for the four bark frames.
        /// </summary>
        internal static readonly int[] Counts = { 6,8,8,4,5,8,6,6,6,8,8,4,6,8,6 };
        readonly Bitmap atlas;
        readonly Bitmap barking;
        readonly Bitmap legLift;
        readonly Bitmap walking;
        readonly Bitmap rolling;
        readonly Bitmap sitting;
        Size size;
        /// <summary>
        /// Keyed by row * 8 + column, which is unique because no row has more than eight frames.
        /// </summary>
        readonly Dictionary<int, Frame> cache = new Dictionary<int, Frame>();
        internal SpriteBank() {
            // Each sheet is copied into a new Bitmap so the resource stream can be closed, because
            // a GDI+ bitmap loaded from a stream needs that stream to stay open.
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.atlas.png"))
            using (var loaded = new Bitmap(stream)) atlas = new Bitmap(loaded);
            // The size checks protect the fixed 192 by 208 cell arithmetic in Get; a mismatched
            // resource throws during construction.
            if (atlas.Size != new Size(1536, 2288)) throw new InvalidDataException("Unexpected Zalsaria sprite dimensions.");
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.bark.png"))
            using (var loaded = new Bitmap(stream)) barking = new Bitmap(loaded);
            if (barking.Size != new Size(768, 208)) throw new InvalidDataException("Unexpected Zalsaria bark dimensions.");
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.leg-lift.png"))
            using (var loaded = new Bitmap(stream)) legLift = new Bitmap(loaded);
            if (legLift.Size != new Size(1152, 208)) throw new InvalidDataException("Unexpected Zalsaria leg-lift dimensions.");
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.walk.png"))
            using (var loaded = new Bitmap(stream)) walking = new Bitmap(loaded);
            if (walking.Size != new Size(1536, 208)) throw new InvalidDataException("Unexpected Zalsaria walking dimensions.");
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.roll.png"))
            using (var loaded = new Bitmap(stream)) rolling = new Bitmap(loaded);
            if (rolling.Size != new Size(1536, 208)) throw new InvalidDataException("Unexpected Zalsaria rolling dimensions.");
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalsaria.sit.png"))
            using (var loaded = new Bitmap(stream)) sitting = new Bitmap(loaded);
            if (sitting.Size != new Size(1152, 208)) throw new InvalidDataException("Unexpected Zalsaria sitting dimensions.");
        }
        /// <summary>
        /// A new size disposes every cached Frame, so frames obtained earlier must not be used
        /// afterwards; setting the same size again keeps the cache.
        /// </summary>
        internal void Resize(Size value) { if (value == size) return; foreach (Frame f in cache.Values) f.Dispose(); cache.Clear(); size = value; }
        /// <summary>
        /// Returns the cached frame for a cell and renders it at the current size on first use. The
        /// bank owns the Frame, so callers must not dispose it. Resize must set a non-empty size
        /// before the first call, because a zero-sized Bitmap cannot be created.
        /// </summary>
        internal Frame Get(int row, int column)
        {
            if (row < 0 || row >= Counts.Length || column < 0 || column >= Counts[row]) throw new ArgumentOutOfRangeException();
            // Row 14, column 5 gives key 117.
            int key = row * 8 + column; Frame found; if (cache.TryGetValue(key, out found)) return found;
            Bitmap image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                // SourceCopy writes transparent source pixels straight into the target instead of
                // blending them.
                g.CompositingMode = CompositingMode.SourceCopy; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Rows 1 and 2 both read from the walking strip. Other rows pick their sheet by
                // row constant, using source y 0 on the one-row strips and row * 208 on the atlas,
                // so row 3 starts at y 624.
                if (row == 1 || row == 2)
                    using (var rendered = walking.Clone(new Rectangle(column * 192, 0, 192, 208), PixelFormat.Format32bppArgb))
                        g.DrawImage(rendered, new Rectangle(Point.Empty, size), new Rectangle(0, 0, 192, 208), GraphicsUnit.Pixel);
                else
                    g.DrawImage(row == SitRow ? sitting : row == RollRow ? rolling : row == LegLiftRow ? legLift : row == BarkRow ? barking : atlas,
                        new Rectangle(Point.Empty, size), new Rectangle(column * 192, row >= BarkRow ? 0 : row * 208, 192, 208), GraphicsUnit.Pixel);
            }
            // Row 2 is mirrored after scaling, so it faces the opposite way from row 1.
            if (row == 2) image.RotateFlip(RotateFlipType.RotateNoneFlipX);
            found = new Frame(image); cache.Add(key, found); return found;
        }
        /// <summary>
        /// Disposes the cached frames and all six sheets; the bank cannot be used afterwards.
        /// </summary>
        public void Dispose() { foreach (Frame f in cache.Values) f.Dispose(); atlas.Dispose(); barking.Dispose(); legLift.Dispose(); walking.Dispose(); rolling.Dispose(); sitting.Dispose(); }
    }
}
