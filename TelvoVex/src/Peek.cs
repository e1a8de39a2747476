using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TelvoVex
{
    /// <summary>
    /// The stages of a peek in order. Out walks to the edge and past it; Walk is the time spent
    /// out of sight behind the edge; Peek shows only the pet's front from that edge while it
    /// looks about; Return walks back in.
    /// </summary>
    internal enum PeekPhase { Out, Walk, Peek, Return, Done }

    internal sealed class PeekPath
    {
        // The pet stays hidden 1 s, then peeks for 3.5 s, the first 0.5 s of which slide its
        // front in from the edge.
        const double Hidden = 1, Peeking = 3.5, Slide = 0.5;
        internal readonly int Side;
        internal readonly Rectangle Area;
        readonly int startX, hiddenX, peekX, insideX, y;
        readonly double speed, outTime, peekStart, returnStart, end;
        double age;
        internal PeekPhase Phase { get; private set; }
        internal Point Host { get; private set; }
        internal double Distance { get; private set; }

        internal PeekPath(Point location, Size size, Rectangle area, double scale, int side)
        {
            Side = side; Area = area; startX = location.X; y = location.Y;
            // Hidden, the window lies wholly beyond the edge. Peeking, 40% of its width stays
            // inside, the front half of a sprite facing in: 65 px of 163 at scale 0.85. Back
            // inside, the window is flush with the edge.
            int show = (int)Math.Round(size.Width * 0.4);
            hiddenX = side > 0 ? area.Right : area.Left - size.Width;
            peekX = side > 0 ? area.Right - show : area.Left - size.Width + show;
            insideX = side > 0 ? area.Right - size.Width : area.Left;
            // 63 px/s times scale is the pace TickPet walks at. At scale 0.85 the default start,
            // 60 px left of the right edge, is 223 px from hiding behind it: about 4.2 s.
            speed = 63 * scale;
            outTime = Math.Abs(hiddenX - startX) / speed; peekStart = outTime + Hidden; returnStart = peekStart + Peeking;
            end = returnStart + Math.Abs(insideX - peekX) / speed;
            Tick(0);
        }

        internal void Tick(double dt)
        {
            age += Math.Max(0, dt);
            double x;
            if (age < outTime) { Phase = PeekPhase.Out; Distance = speed * age; x = startX + Side * Distance; }
            else if (age < peekStart) { Phase = PeekPhase.Walk; Distance = speed * outTime; x = hiddenX; }
            else if (age < returnStart) { Phase = PeekPhase.Peek; x = hiddenX + (peekX - hiddenX) * Math.Min(1, (age - peekStart) / Slide); }
            else if (age < end) { Phase = PeekPhase.Return; Distance = speed * (outTime + age - returnStart); x = peekX - Side * speed * (age - returnStart); }
            else { Phase = PeekPhase.Done; x = insideX; }
            Host = new Point((int)Math.Round(x), y);
        }
    }

    internal static class PeekRenderer
    {
        internal static Bitmap Render(PeekPath peek, Bitmap moving, Bitmap idle)
        {
            bool peeking = peek.Phase == PeekPhase.Peek;
            Bitmap image = (peeking ? idle : moving).Clone(new Rectangle(Point.Empty, moving.Size), PixelFormat.Format32bppPArgb);
            // The sprites face right, so peeking in from the right edge turns the idle frame
            // around, the same exact mirror that makes row 2 from row 1.
            if (peeking && peek.Side > 0) image.RotateFlip(RotateFlipType.RotateNoneFlipX);
            // Everything beyond the working area is cleared, so the pet never shows on a
            // neighbouring screen. The area is moved into window coordinates first.
            Rectangle inside = peek.Area; inside.Offset(-peek.Host.X, -peek.Host.Y);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.ExcludeClip(inside); g.Clear(Color.Transparent);
            }
            return image;
        }
    }
}
