using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelvoVex
{
    /// <summary>
    /// A borderless, click-through, non-activating layered window drawn like Ball: the bush scene
    /// and the ground shadow.
    /// </summary>
    internal abstract class Overlay : Form
    {
        protected Overlay(string title)
        {
            Text = title; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.Manual;
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // The same styles as Ball: layered (0x80000), click-through (0x20), out of the task
            // switcher (0x80) and never focused (0x08000000).
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00080000 | 0x00000020; return p; }
        }
        /// <summary>
        /// Shows the bitmap with its top-left corner at place and frees it. The band is set only
        /// before showing; while visible, ApplyWindowLayer keeps it and the order.
        /// </summary>
        protected void Draw(Bitmap bitmap, Point place, bool above)
        {
            using (Frame frame = new Frame(bitmap))
            {
                Size size = frame.Bitmap.Size; if (Size != size) Size = size;
                if (!Visible) { TopMost = above; Show(); }
                IntPtr screen = Native.GetDC(IntPtr.Zero), memory = Native.CreateCompatibleDC(screen), old = Native.SelectObject(memory, frame.Handle);
                try
                {
                    Native.Point target = new Native.Point(place.X, place.Y), source = new Native.Point(0, 0);
                    Native.Size extent = new Native.Size(size.Width, size.Height); Native.Blend blend = new Native.Blend { Alpha = 255, Format = 1 };
                    // Flag 2 (ULW_ALPHA) with Format 1 (AC_SRC_ALPHA) blends using the bitmap's own
                    // alpha channel.
                    if (!Native.UpdateLayeredWindow(Handle, screen, ref target, ref extent, memory, ref source, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally { Native.SelectObject(memory, old); Native.DeleteDC(memory); Native.ReleaseDC(IntPtr.Zero, screen); }
            }
        }
    }

    internal sealed class Bush : Overlay
    {
        internal Bush() : base("Zalsaria Bush") { }
        internal static Bitmap Render(double scale, double age, double intensity, bool water)
        {
            // 170 by 150 at scale 1: the 90 px gap left of the pet plus 80 px over its hind legs,
            // and the 150 px from 58 px below the top of its 208 px frame down to the bottom.
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, (int)(170 * scale)), Math.Max(1, (int)(150 * scale)));
            Bitmap image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);
            using (Bitmap scene = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(scene))
                {
                    // Everything below is in scale-1 pixels; the pet's feet stand on y 145 (row 203
                    // of its frame, 58 px higher).
                    g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform((float)scale, (float)scale);
                    if (water)
                    {
                        // The stream leaves the belly by the lifted hind leg (frame x 52, y 150)
                        // and arcs into the bush, ending behind the foliage drawn after it. Its
                        // bend wobbles about 2 px at 11 and 7 radians per second.
                        PointF[] arc = { new PointF(142, 92), new PointF(128, 76 + 2 * (float)Math.Sin(age * 11)),
                            new PointF(108, 80), new PointF(94, 114 + 1.5f * (float)Math.Sin(age * 7)) };
                        using (Pen glow = new Pen(Color.FromArgb(80, 130, 195, 255), 6) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawBezier(glow, arc[0], arc[1], arc[2], arc[3]);
                        using (Pen core = new Pen(Color.FromArgb(180, 70, 150, 235), 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawBezier(core, arc[0], arc[1], arc[2], arc[3]);
                        // Four droplets a quarter of the way apart run down the stream 1.8 times a
                        // second.
                        using (SolidBrush drop = new SolidBrush(Color.FromArgb(220, 215, 240, 255)))
                            for (int i = 0; i < 4; i++)
                            {
                                double t = (age * 1.8 + i * .25) % 1, u = 1 - t;
                                double x = u * u * u * arc[0].X + 3 * u * u * t * arc[1].X + 3 * u * t * t * arc[2].X + t * t * t * arc[3].X;
                                double y = u * u * u * arc[0].Y + 3 * u * u * t * arc[1].Y + 3 * u * t * t * arc[2].Y + t * t * t * arc[3].Y;
                                g.FillEllipse(drop, (float)x - 1.5f, (float)y - 1.5f, 3, 3);
                            }
                    }
                    using (Pen stem = new Pen(Color.FromArgb(96, 66, 40), 3)) { g.DrawLine(stem, 52, 147, 42, 112); g.DrawLine(stem, 58, 147, 70, 108); }
                    // Left, top, width and height of each clump: six dark ones, then five lighter
                    // ones on top. The top stays 38 px below the corners, which must stay
                    // transparent.
                    float[,] clumps = { { 8, 100, 50, 46 }, { 52, 98, 56, 48 }, { 10, 78, 40, 40 }, { 66, 74, 40, 40 }, { 22, 60, 64, 58 }, { 36, 38, 40, 36 },
                        { 18, 70, 34, 28 }, { 44, 48, 26, 20 }, { 64, 84, 30, 24 }, { 20, 104, 28, 22 }, { 58, 106, 30, 24 } };
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(46, 104, 48)), light = new SolidBrush(Color.FromArgb(92, 160, 70)))
                        for (int i = 0; i < clumps.GetLength(0); i++)
                        {
                            // Each clump sways out of step with the others, up to 2 px at the top
                            // and less towards the ground.
                            float sway = 2 * (float)Math.Sin(age * 2.4 + i * 1.7) * (1 - clumps[i, 1] / 150);
                            g.FillEllipse(i < 6 ? dark : light, clumps[i, 0] + sway, clumps[i, 1], clumps[i, 2], clumps[i, 3]);
                        }
                }
                // The scene is drawn at full strength and copied with its alpha scaled, so
                // overlapping clumps fade evenly. TickShiba's fade-out passes a negative intensity
                // on its last tick, hence the clamp.
                using (Graphics g = Graphics.FromImage(image))
                using (ImageAttributes fade = new ImageAttributes())
                {
                    fade.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Math.Max(0, Math.Min(1, intensity)) });
                    g.DrawImage(scene, bounds, 0, 0, bounds.Width, bounds.Height, GraphicsUnit.Pixel, fade);
                }
            }
            return image;
        }
        internal void DrawScene(Point pet, Size petSize, double scale, double age, double intensity, bool water, bool above)
        {
            // The scene's origin is 90 px (scaled) left of the pet and 58 px below its top, as in
            // SelfTest.ScenePreview.
            Draw(Render(scale, age, intensity, water), new Point(pet.X - (int)Math.Round(90 * scale), pet.Y + (int)Math.Round(58 * scale)), above);
        }
    }

    internal sealed class GroundShadow : Overlay
    {
        internal GroundShadow() : base("Zalsaria Shadow") { }
        internal static Bitmap Render(double scale, bool moving, double contact)
        {
            // 150 by 16 at scale 1. Centred on the feet, which stand 5 px (scaled) above the pet's
            // bottom edge, it pokes only 3 px below that edge, so on the floor the clamp lifts it
            // by no more than that.
            Bitmap image = new Bitmap(Math.Max(1, (int)(150 * scale)), Math.Max(1, (int)(16 * scale)), PixelFormat.Format32bppPArgb);
            // Near is 1 on the floor and halves at 60 px (scaled) of lift. Standing, the shadow
            // spans 78% of the bitmap's width, moving all of it, and 90% of its height; high up it
            // shrinks towards 45% of the width and 50% of the height and fades towards 30% of its
            // strength.
            double near = 1 / (1 + Math.Max(0, contact) / scale / 60);
            float width = (float)(image.Width * (moving ? 1 : .78) * (.45 + .55 * near)), height = (float)(image.Height * (.5 + .4 * near));
            using (Graphics g = Graphics.FromImage(image))
            // Eight nested ellipses, each 8% smaller than the last and of alpha 18, pile up to
            // about 110 in the middle and leave a soft rim.
            using (SolidBrush layer = new SolidBrush(Color.FromArgb((int)(18 * (.3 + .7 * near)), 24, 20, 16)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int i = 0; i < 8; i++)
                {
                    float w = width * (1 - i * .08f), h = height * (1 - i * .08f);
                    g.FillEllipse(layer, (image.Width - w) / 2, (image.Height - h) / 2, w, h);
                }
            }
            return image;
        }
        internal void Follow(Form pet, Point feet, Rectangle work, double scale, bool moving, double lift, bool above)
        {
            Bitmap image = Render(scale, moving, lift);
            Draw(image, Motion.Clamp(new Point(feet.X - image.Width / 2, feet.Y - image.Height / 2), image.Size, work), above);
        }
    }
}
