/*
 * Drives a real Pet through its menu items, its protected mouse handlers and window messages. It
 * checks placement, settings saved through Home, tricks, walking, falling, resizing, barking and
 * hiding. Most tests build a LivePet with wandering off, then poll its JSON snapshot with WaitFor
 * or Until, each with a timeout in seconds, and read window state through Do. The window-edge test
 * starts the executable as its own process with a diagnostics file and another window on screen,
 * and sends the quit switch in finally.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TelvoVex;
using Xunit;
using static Tests.Snapshot;

namespace Tests
{
    /// <summary>
    /// What the pet does, through a real Pet: its menu items clicked, its mouse handlers called with
    /// the pointer where a user's would be.
    /// </summary>
    public class PetTests
    {
        /// <summary>
        /// The primary screen's working area, read once; positions are checked against its edges.
        /// </summary>
        static readonly Rectangle Work = Screen.PrimaryScreen.WorkingArea;

        [Fact]
        public void StartsBottomRightAndExitKeepsItsPlaceForTheNextStart()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                string json = pet.Json;
                // A first start puts the window's right side 60 px in from the working area's
                // right and its bottom on the floor.
                Assert.Equal(Work.Right - 60, (int)(Number(json, "x") + Number(json, "width")));
                Assert.Equal(Work.Bottom, (int)(Number(json, "y") + Number(json, "height")));
                // This position must outlast the exit click: the pet has to dispose within 5 s and
                // save X, and a second pet started with the settings kept must begin there.
                pet.Call("SetPosition", new Point(Work.Left + 200, (int)Number(json, "y")));
                pet.Click("გამოსვლა");
                Assert.True(System.Threading.SpinWait.SpinUntil(() => pet.Pet.IsDisposed, 5000));
            }
            Assert.True(Home.Saved("X", (Work.Left + 200).ToString()));
            using (LivePet again = new LivePet(keepSettings: true)) Assert.Equal(Work.Left + 200, (int)Number(again.Json, "x"));
        }

        [Fact]
        public void InspectablePetIsListedAndCanBeActivated()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false, inspectable: true))
            {
                Assert.True(pet.Do(() => pet.Pet.ShowInTaskbar));
                // Index -20 is the extended style, and bit 0x80 is WS_EX_TOOLWINDOW; it must be
                // clear, along with ShowInTaskbar set, for the window to be listed.
                Assert.Equal(0, pet.Do(() => Native.GetWindowLong(pet.Pet.Handle, -20) & 0x80));
                // WM_MOUSEACTIVATE is not answered with MA_NOACTIVATE (3) as it is for a plain pet.
                Message activate = pet.Do(() => Message.Create(pet.Pet.Handle, 0x21, IntPtr.Zero, IntPtr.Zero));
                object[] message = { activate };
                // WndProc is protected, so it is invoked through reflection; the array is passed
                // so the handled Message, with its Result, can be read back from it.
                pet.Do(() => typeof(Pet).GetMethod("WndProc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(pet.Pet, message));
                Assert.NotEqual(new IntPtr(3), ((Message)message[0]).Result);
                Assert.Equal("true", Value(pet.Json, "visible"));
            }
        }

        [Fact]
        public void WanderingSwitchesAndAWalkNowEndsInsideTheWorkingArea()
        {
            using (LivePet pet = new LivePet())
            {
                // Each click flips wandering, and the saved setting follows it.
                pet.Click("თავისით სიარული"); Assert.True(Home.Saved("Wander", "false"));
                pet.Click("თავისით სიარული"); Assert.True(Home.Saved("Wander", "true"));
                pet.Click("ახლავე გაისეირნე");
                // The walk must begin within 2 s as the first counted walk, then end within 10 s
                // with the window wholly inside the working area, having covered over 50 px.
                Assert.NotNull(pet.WaitFor(json => Value(json, "walking") == "true" && Number(json, "walkCount") == 1, 2));
                string done = pet.WaitFor(json => Value(json, "walking") == "false", 10);
                Assert.NotNull(done);
                Assert.InRange(Number(done, "x"), Work.Left, Work.Right - Number(done, "width"));
                Assert.True(Number(done, "distance") > 50);
            }
        }

        /// <summary>
        /// A single left-button press at a point in window coordinates, as the handlers receive it.
        /// </summary>
        static MouseEventArgs Left(Point at) { return new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0); }

        [Fact]
        public void TricksAndClicksPlayTheirRowsAndReturnToIdle()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                // Plays takes the sprite row expected while the action runs; each trick or click
                // must return to idle before the next one starts.
                pet.Plays(3, () => pet.Item("თათი დამიქნიე").PerformClick());
                pet.Plays(4, () => pet.Item("ახტი").PerformClick());
                Point grab = new Point(80, 100);
                // A press and release plays row 3; adding a double click between them plays row 4
                // instead.
                pet.Plays(3, () => { pet.Call("OnMouseDown", Left(grab)); pet.Call("OnMouseUp", Left(grab)); });
                pet.Plays(4, () => { pet.Call("OnMouseDown", Left(grab)); pet.Call("OnMouseDoubleClick", Left(grab)); pet.Call("OnMouseUp", Left(grab)); });
                // Of the two press-and-release pairs, only one is counted as a click.
                Assert.Equal(1, Number(pet.Json, "clickCount"));
            }
        }

        [Fact]
        public void BallGameChasesAndKicksAndEndsAfterEighteenSeconds()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                Ball ball = pet.Field<Ball>("ball");
                // Timed from the menu click, the game must end between 17.5 and 20 s later.
                Stopwatch clock = Stopwatch.StartNew();
                pet.Click("ბურთით თამაში");
                Assert.True(pet.Do(() => ball.Visible));
                // nextKick rising above zero is taken as the first kick.
                Assert.True(pet.Until(() => pet.Field<double>("nextKick") > 0, 10), "the pet never kicked the ball");
                Assert.True(pet.Until(() => !pet.Field<bool>("playing"), 20));
                Assert.InRange(clock.Elapsed.TotalSeconds, 17.5, 20);
                Assert.False(pet.Do(() => ball.Visible));
                // The snapshot must also show one finished ball game.
                Assert.Equal(1, Number(pet.WaitFor(json => Value(json, "playing") == "false", 2), "ballGames"));
            }
        }

        [Fact]
        public void DraggedIntoTheAirItFallsBackToTheFloor()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                Point grab = new Point(80, 100), start = pet.Do(() => pet.Pet.Location);
                // The cursor is put where the grab point is on screen and then moved 300 px left
                // and 250 px up; OnMouseMove must shift the window by exactly that offset.
                Cursor.Position = new Point(start.X + grab.X, start.Y + grab.Y);
                pet.Call("OnMouseDown", Left(grab));
                Cursor.Position = new Point(start.X - 300 + grab.X, start.Y - 250 + grab.Y);
                pet.Call("OnMouseMove", Left(grab));
                Assert.Equal(new Point(start.X - 300, start.Y - 250), pet.Do(() => pet.Pet.Location));
                pet.Call("OnMouseUp", Left(grab));
                // Waits until landings reach 2 and falling has stopped; x must keep the dragged
                // offset while y comes back to the floor.
                string landed = pet.WaitFor(json => Number(json, "landings") == 2 && Value(json, "falling") == "false", 5);
                Assert.NotNull(landed);
                Assert.Equal(1, Number(landed, "dragCount"));
                Assert.Equal(start.X - 300, (int)Number(landed, "x"));
                Assert.Equal(Work.Bottom, (int)(Number(landed, "y") + Number(landed, "height")));
            }
        }

        [Fact]
        public void SizesResizeAboutTheFeetAndAreSaved()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                pet.Call("SetPosition", new Point(Work.Left + Work.Width / 2, pet.Do(() => pet.Pet.Top)));
                Rectangle before = pet.Do(() => pet.Pet.Bounds);
                foreach (var size in new[] { Tuple.Create("პატარა", .65), Tuple.Create("XXL", 1.6) })
                {
                    pet.Click(size.Item1);
                    Rectangle now = pet.Do(() => pet.Pet.Bounds);
                    // Each size keeps the bottom and, within 1 px, the centre of the bounds taken
                    // before; e.g. at 1.6 the window is round(307.2) by round(332.8), which is 307
                    // by 333.
                    Assert.Equal(new Size((int)Math.Round(192 * size.Item2), (int)Math.Round(208 * size.Item2)), now.Size);
                    Assert.Equal(before.Bottom, now.Bottom);
                    Assert.InRange(now.Left + now.Width / 2, before.Left + before.Width / 2 - 1, before.Left + before.Width / 2 + 1);
                    // The scale is saved in the invariant culture, so .65 is written with a dot.
                    Assert.True(Home.Saved("Scale", size.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
        }

        [Fact]
        public void BarkPlaysAndSoundAndDeviceChoicesAreKept()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                pet.Click("დაიყეფე");
                // Waits for the bark to be counted and for its audio to report completed.
                Assert.NotNull(pet.WaitFor(json => Number(json, "barks") == 1 && Value(json, "audio") == "completed", 5));
                pet.Click("ყეფის ხმა");
                Assert.True(Home.Saved("Sound", "false"));
                // The automatic bark falls due at once, and is skipped.
                pet.Do(() => typeof(Pet).GetField("nextBark", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(pet.Pet, 0d));
                Assert.Null(pet.WaitFor(json => Number(json, "barks") > 1, 2));
                // Choosing the first listed output device saves it as a quoted string and plays a
                // bark through it, which is counted as the second.
                string device = WaveBark.Devices()[0];
                pet.Click(device);
                Assert.True(Home.Saved("OutputDevice", "\"" + device + "\""));
                Assert.NotNull(pet.WaitFor(json => Number(json, "barks") == 2 && Value(json, "audio") == "completed", 5));
            }
        }

        [Fact]
        public void AnticAndWindowEdgeOptionsAreSavedAndEdgesOffIgnoresWindows()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                // Each click turns its option off and saves it.
                pet.Click("შიბას სიგიჟეები თავისით"); Assert.True(Home.Saved("ShibaAntics", "false"));
                pet.Click("ფანჯრების კიდეებზე სიარული"); Assert.True(Home.Saved("WindowEdges", "false"));
            }
            // A pet started with window edges off, above another program's window, falls past it.
            Rectangle window = new Rectangle(Work.Left + 300, Work.Top + 300, 500, 200);
            // The settings are written before launch: wandering and window edges off, and the pet
            // placed 100 px into the other window's span, at the top of the working area.
            Home.Write(p => { p.Wander = false; p.WindowEdges = false; p.X = window.Left + 100; p.Y = Work.Top; });
            // The diagnostics file is deleted first so WaitFor cannot read an old snapshot.
            string path = Path.Combine(Home.Folder, "edges.json"); File.Delete(path);
            using (OtherWindow other = new OtherWindow(window))
            using (Process pet = Home.Start("TelvoVex.exe", "--diagnostics \"" + path + "\""))
                try
                {
                    // With edges off, the first landing must be on the floor, not on the window's
                    // top.
                    string landed = WaitFor(path, json => Number(json, "landings") == 1, 20);
                    Assert.NotNull(landed);
                    Assert.Equal("false", Value(landed, "onWindow"));
                    Assert.Equal(Work.Bottom, (int)(Number(landed, "y") + Number(landed, "height")));
                }
                finally { Home.Send("--quit"); pet.WaitForExit(15000); }
        }

        [Fact]
        public void HiddenPetReturnsToTheBottomEdgeFromTheMenuOrASecondLaunch()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                // The pet is moved off the floor first, so each restore has to bring it back.
                pet.Call("SetPosition", new Point(Work.Left + 100, Work.Top + 100));
                // After each hide, both the menu item and a posted RestoreMessage are tried in
                // turn.
                foreach (Action restore in new Action[] {
                    () => pet.Click("ეკრანის ქვედა კიდეზე დაბრუნება"),
                    () => Native.PostMessage(pet.Do(() => pet.Pet.Handle), Pet.RestoreMessage, IntPtr.Zero, IntPtr.Zero) })
                {
                    pet.Click("დამალვა");
                    Assert.False(pet.Do(() => pet.Pet.Visible));
                    restore();
                    Assert.True(pet.Until(() => pet.Pet.Visible, 5));
                    // Restoring puts the window's bottom on the working area's bottom.
                    Assert.Equal(Work.Bottom, pet.Do(() => pet.Pet.Bottom));
                }
            }
        }
    }
}
