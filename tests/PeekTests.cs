/*
 * Checks the peek, where the pet walks past an edge of the working area and leans back in. The
 * live test clicks the right and then the left peek items, and waits on the JSON snapshot for the
 * Walk and Peek phases and the finished counts. The offline test steps a PeekPath by fixed ticks
 * and renders each frame with PeekRenderer from solid bitmaps, so the pixels show which part is
 * clipped at the edge.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TelvoVex;
using Xunit;
using static Tests.Snapshot;

namespace Tests
{
    public class PeekTests
    {
        [Fact]
        public void PeeksFromBothEdgesEndInsideTheWorkingArea()
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                pet.Click("მარჯვნიდან");
                // During the Walk phase the window's left must reach the right edge, so the pet
                // has gone wholly off screen.
                Assert.NotNull(pet.WaitFor(json => Value(json, "peek") == "Walk" && Number(json, "x") >= work.Right, 10));
                Assert.NotNull(pet.WaitFor(json => Value(json, "peek") == "Peek", 3));
                string right = pet.WaitFor(json => Number(json, "finishedPeeks") == 1, 12);
                Assert.NotNull(right);
                // A finished right peek leaves the window's right side flush with the working
                // area's right.
                Assert.Equal(work.Right, (int)(Number(right, "x") + Number(right, "width")));
                pet.Click("მარცხნიდან");
                // The longer 45 s limit gives the pet time to cross the screen before the left
                // peek ends.
                string left = pet.WaitFor(json => Number(json, "finishedPeeks") == 2, 45);
                Assert.NotNull(left);
                Assert.Equal(work.Left, (int)Number(left, "x"));
                Assert.Equal("None", Value(left, "peek"));
            }
        }

        [Fact]
        public void PathGoesPastTheEdgeAndRendererDrawsOnlyInside()
        {
            Rectangle area = new Rectangle(0, 0, 1000, 600);
            Size size = new Size(163, 177);
            PeekPath path = new PeekPath(new Point(700, 420), size, area, .85, 1);
            int furthest = 0;
            using (Bitmap moving = Solid(size, Color.Red), idle = Solid(size, Color.Blue))
            {
                // Clearing the idle bitmap's top-right pixel marks its orientation, which is
                // checked below once the sprite has turned.
                idle.SetPixel(size.Width - 1, 0, Color.Transparent);
                while (path.Phase != PeekPhase.Done)
                {
                    path.Tick(.05); furthest = System.Math.Max(furthest, path.Host.X);
                    using (Bitmap frame = PeekRenderer.Render(path, moving, idle))
                    {
                        // edge is the number of window columns still inside the area; e.g. a host
                        // X of 900 gives 100, so column 100 must be clear and column 99 must be
                        // drawn.
                        int edge = area.Right - path.Host.X;
                        if (edge >= 1 && edge < size.Width) Assert.Equal(0, frame.GetPixel(edge, 100).A);
                        if (edge > 1 && edge <= size.Width) Assert.NotEqual(0, frame.GetPixel(edge - 1, 100).A);
                        // While peeking, the idle sprite is drawn on the inner side, so its blue
                        // shows at column 0.
                        if (path.Phase == PeekPhase.Peek && edge > 1) Assert.Equal(Color.Blue.ToArgb(), frame.GetPixel(0, 100).ToArgb());
                        // Peeking in from the right edge the idle frame turns around: its clear corner
                        // comes to the left.
                        if (path.Phase == PeekPhase.Peek && edge > 1) Assert.Equal(0, frame.GetPixel(0, 0).A);
                    }
                }
            }
            // The path must carry the window wholly past the edge before it ends flush with it, at
            // X = 1000 - 163 = 837.
            Assert.True(furthest >= area.Right);
            Assert.Equal(area.Right - size.Width, path.Host.X);
        }

        static Bitmap Solid(Size size, Color colour)
        {
            Bitmap image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(image)) g.Clear(colour);
            return image;
        }
    }
}
