using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TelvoVex;
using Xunit;

// One pet window at a time, one settings folder: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The HOME that test.runsettings gives this process and the programs it starts, cleared of
    /// what earlier runs left there before the pet's code first reads it.
    /// </summary>
    static class Home
    {
        internal static readonly string Folder = Environment.GetEnvironmentVariable("HOME");
        internal static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static Home()
        {
            Assert.EndsWith("telvovex-test-home", Folder);
            foreach (string left in new[] { ".local/share/TelvoVex", ".local/share/Programs", ".mono/registry" })
                if (Directory.Exists(Path.Combine(Folder, left))) Directory.Delete(Path.Combine(Folder, left), true);
            Directory.CreateDirectory(Folder);
            foreach (string snapshot in Directory.GetFiles(Folder, "*.json")) File.Delete(snapshot);
        }
        internal static void Send(string argument) { using (Process sender = Start("TelvoVex.exe", argument)) Assert.True(sender.WaitForExit(20000)); }
        internal static string Settings { get { return Path.Combine(Preferences.Folder, "settings.json"); } }
        internal static void Reset() { if (File.Exists(Settings)) File.Delete(Settings); }
        internal static void Write(Action<Preferences> settings)
        {
            Reset(); if (settings == null) return;
            Preferences written = new Preferences(); settings(written); written.Save();
        }
        internal static bool Saved(string member, string value) { return File.Exists(Settings) && File.ReadAllText(Settings).Contains("\"" + member + "\":" + value); }

        /// <summary>
        /// Starts one of the built programs under Mono with this HOME.
        /// </summary>
        internal static Process Start(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, program) + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Output };
            start.EnvironmentVariables["HOME"] = Folder;
            return Process.Start(start);
        }
    }

    /// <summary>
    /// Reads the numbers, flags and names of a pet's snapshot file.
    /// </summary>
    static class Snapshot
    {
        internal static string Value(string json, string name)
        {
            Match m = Regex.Match(json ?? "", "\"" + name + "\":\"?([^,\"}]*)");
            return m.Success ? m.Groups[1].Value : null;
        }
        /// <summary>
        /// The sprite row of the frame last shown.
        /// </summary>
        internal static int Row(string json) { return (int)Number(json, "sprite") / 8; }
        internal static double Number(string json, string name) { return double.Parse(Value(json, name), System.Globalization.CultureInfo.InvariantCulture); }
        internal static string Read(string path) { try { return File.ReadAllText(path); } catch (IOException) { return null; } }

        /// <summary>
        /// Polls the snapshot until the condition holds; returns the snapshot that met it or null.
        /// </summary>
        internal static string WaitFor(string path, Func<string, bool> condition, double seconds)
        {
            Stopwatch wait = Stopwatch.StartNew();
            do
            {
                string json = Read(path);
                if (json != null && Value(json, "visible") != null && condition(json)) return json;
                Thread.Sleep(40);
            } while (wait.Elapsed.TotalSeconds < seconds);
            return null;
        }
    }

    /// <summary>
    /// A real Pet in this process, on a UI thread of its own that runs its message loop, writing
    /// its snapshots to a file as with --diagnostics.
    /// </summary>
    sealed class LivePet : IDisposable
    {
        internal readonly string SnapshotPath = Path.Combine(Home.Folder, "snapshot-" + Guid.NewGuid().ToString("N") + ".json");
        internal Pet Pet;
        readonly Thread ui;

        /// <summary>
        /// Starts from the settings that the test writes, or from none; keepSettings starts from
        /// what the last pet saved.
        /// </summary>
        internal LivePet(Action<Preferences> settings = null, bool keepSettings = false, bool inspectable = false)
        {
            if (!keepSettings) Home.Write(settings);
            ManualResetEvent shown = new ManualResetEvent(false);
            Exception failed = null;
            ui = new Thread(() =>
            {
                try { Pet = new Pet(SnapshotPath, inspectable); Pet.Shown += delegate { shown.Set(); }; Application.Run(Pet); }
                catch (Exception error) { failed = error; shown.Set(); }
            });
            ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true; ui.Start();
            Assert.True(shown.WaitOne(20000) && failed == null, "the pet did not show: " + failed);
            // A new pet drops the few pixels onto its floor first.
            Assert.NotNull(WaitFor(json => Snapshot.Value(json, "falling") == "false", 10));
        }

        internal T Do<T>(Func<T> action) { return (T)Pet.Invoke(action); }
        internal void Do(Action action) { Pet.Invoke(action); }
        internal object Field(string name) { return Do(() => typeof(Pet).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Pet)); }
        internal T Field<T>(string name) { return (T)Field(name); }
        internal void Call(string method, params object[] arguments) { Do(() => typeof(Pet).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Pet, arguments)); }

        /// <summary>
        /// Clicks the menu item made with this (Georgian) text, in the menu or a drop-down.
        /// </summary>
        internal void Click(string text) { Do(() => Item(text).PerformClick()); }
        internal ToolStripMenuItem Item(string text)
        {
            return Do(() => All(Field<ContextMenuStrip>("menu").Items).First(item => (item.Tag as string ?? item.Text) == text));
        }
        static System.Collections.Generic.IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (ToolStripMenuItem inner in All(item.DropDownItems)) yield return inner;
            }
        }

        internal string Json { get { return Snapshot.Read(SnapshotPath); } }
        /// <summary>
        /// Polls a condition on the pet's own thread until it holds.
        /// </summary>
        internal bool Until(Func<bool> condition, double seconds)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (!Do(condition)) { if (wait.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(10); }
            return true;
        }
        internal int Row { get { return Field<int>("lastSprite") / 8; } }
        /// <summary>
        /// Starts an action and waits until the pet shows its row and then, within the action's
        /// seconds and 3 more, leaves it; returns the seconds that took.
        /// </summary>
        internal double Plays(int row, Action start, double seconds = 0)
        {
            Stopwatch clock = Stopwatch.StartNew(); Do(start);
            Assert.True(Until(() => Row == row, 2), "row " + row + " not shown");
            Assert.True(Until(() => Field<int>("actionRow") == -1, seconds + 3), "row " + row + " did not end");
            return clock.Elapsed.TotalSeconds;
        }
        internal string WaitFor(Func<string, bool> condition, double seconds) { return Snapshot.WaitFor(SnapshotPath, condition, seconds); }

        /// <summary>
        /// Mono's X11 driver buffers its requests; a round trip to the display sends a closed
        /// window's destruction now, so that other programs no longer see it.
        /// </summary>
        internal static void Flush() { Point unused = Cursor.Position; }

        public void Dispose()
        {
            try { if (!Pet.IsDisposed) Do(() => Pet.Close()); } catch (InvalidOperationException) { }
            ui.Join(10000); Flush();
        }
    }

    /// <summary>
    /// A plain window of this process, another program than a pet started from TelvoVex.exe.
    /// </summary>
    sealed class OtherWindow : IDisposable
    {
        readonly Form form; readonly Thread ui;
        internal OtherWindow(Rectangle bounds)
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            Form made = null;
            ui = new Thread(() =>
            {
                made = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = bounds, Text = "Another program" };
                made.Shown += delegate { shown.Set(); }; Application.Run(made);
            });
            ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true; ui.Start();
            Assert.True(shown.WaitOne(20000)); form = made;
        }
        public void Dispose()
        {
            if (!form.IsDisposed) form.Invoke(new MethodInvoker(form.Close));
            ui.Join(10000); LivePet.Flush();
        }
    }
}
