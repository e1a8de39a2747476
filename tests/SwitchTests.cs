/*
 * Starts the pet's executable as its own process with a diagnostics file, steers it through
 * Home.Send and watches the file with WaitFor. One test sends each switch and checks the state it
 * must reach. The other puts an OtherWindow under the pet and checks that the pet lands on it and
 * falls on once it closes. Each test deletes its diagnostics file first and ends by sending the
 * quit switch.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Tests.Snapshot;

namespace Tests
{
    /// <summary>
    /// TelvoVex.exe started as a user would, steered by a second launch with a switch.
    /// </summary>
    public class SwitchTests
    {
        [Fact]
        public void SwitchesSteerTheRunningPetAndQuitEndsIt()
        {
            Home.Write(p => p.Wander = false);
            string path = Path.Combine(Home.Folder, "switches.json"); File.Delete(path);
            using (Process pet = Home.Start("TelvoVex.exe", "--diagnostics \"" + path + "\""))
            {
                // Up to 30 s is allowed for the pet to show after the process starts.
                Assert.NotNull(WaitFor(path, json => Value(json, "visible") == "true", 30));
                Home.Send("--bark"); Assert.NotNull(WaitFor(path, json => Number(json, "barks") == 1, 5));
                // Roll and sit are checked by the sprite rows they play, 13 and 14.
                Home.Send("--roll"); Assert.NotNull(WaitFor(path, json => Row(json) == 13, 5));
                Home.Send("--sit"); Assert.NotNull(WaitFor(path, json => Row(json) == 14, 5));
                Home.Send("--zoomies"); Assert.NotNull(WaitFor(path, json => Value(json, "antic") == "Zoomies", 5));
                Home.Send("--bush"); Assert.NotNull(WaitFor(path, json => Value(json, "antic") == "Bush" && Number(json, "bushVisits") == 1, 5));
                // peekSide is -1 for left and 1 for right; the second peek brings the count to
                // two.
                Home.Send("--peek-left"); Assert.NotNull(WaitFor(path, json => Value(json, "peekSide") == "-1", 5));
                Home.Send("--peek-right"); Assert.NotNull(WaitFor(path, json => Value(json, "peekSide") == "1" && Number(json, "peeks") == 2, 5));
                Home.Send("--quit"); Assert.True(pet.WaitForExit(15000));
            }
        }

        [Fact]
        public void PetLandsOnAnotherWindowAndFallsOnWhenItCloses()
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Rectangle window = new Rectangle(work.Left + 300, work.Top + 300, 500, 200);
            // The pet starts above the window, whose top lies well above the floor.
            Home.Write(p => { p.Wander = false; p.X = window.Left + 100; p.Y = work.Top; });
            // This is not in a using block because the test closes the window midway; the finally
            // disposes it again in case an assert fails first.
            OtherWindow other = new OtherWindow(window);
            string path = Path.Combine(Home.Folder, "landing.json"); File.Delete(path);
            using (Process pet = Home.Start("TelvoVex.exe", "--diagnostics \"" + path + "\""))
                try
                {
                    string landed = WaitFor(path, json => Value(json, "onWindow") == "true" && Value(json, "falling") == "false", 20);
                    Assert.NotNull(landed);
                    // The pet's bottom stands 4 px below the window's top; e.g. with the window
                    // top at 300 and a height of 208, y is 96.
                    Assert.Equal(window.Top, (int)(Number(landed, "y") + Number(landed, "height") - 4));
                    other.Dispose();
                    // Once the window is gone the pet must fall: a second landing, off any window,
                    // lower than the window's top was.
                    Assert.NotNull(WaitFor(path, json => Value(json, "onWindow") == "false" && Number(json, "landings") == 2 && Number(json, "y") > window.Top, 20));
                }
                finally { Home.Send("--quit"); pet.WaitForExit(15000); other.Dispose(); }
        }
    }
}
