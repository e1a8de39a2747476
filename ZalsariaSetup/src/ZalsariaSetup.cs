/*
 * Installs Zalsaria for the current user. It checks that any TelvoVex.exe already in the per-user
 * Programs folder is the same assembly, then asks a running TelvoVex window to close. It then
 * writes three embedded resources into the folder, adds Desktop and Start menu shortcuts and
 * starts the program. Any exception lands in one catch, which logs it and sets exit code 1.
 * --quiet hides both dialogs but not the launch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ZalsariaSetup {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string c, string title);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    [STAThread]
    private static void Main(string[] args) {
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        // Any UI language but Georgian gets the English texts below.
        bool english = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ka";
        Application.EnableVisualStyles();
        try {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TelvoVex");
            string executable = Path.Combine(folder, "TelvoVex.exe");
            // Stops the installer from overwriting an unrelated file of the same name. A file that
            // is not a .NET assembly makes GetAssemblyName throw, which also ends in the catch
            // block.
            if (File.Exists(executable) && AssemblyName.GetAssemblyName(executable).Name != "TelvoVex") {
                throw new IOException("Zalsaria-ს საქაღალდეში სხვა პროგრამაა. არსებული ფაილი არ შეცვლილა.");
            }
            // If the window's process has the TelvoVex assembly as its main module, the code posts
            // WM_CLOSE (0x0010) to that window. This must finish before Extract, because the
            // running executable could not be replaced.
            IntPtr existing = FindWindow(null, "TelvoVex");
            if (existing != IntPtr.Zero) {
                uint pid;
                GetWindowThreadProcessId(existing, out pid);
                using (Process process = Process.GetProcessById((int)pid)) {
                    if (AssemblyName.GetAssemblyName(process.MainModule.FileName).Name == "TelvoVex") {
                        PostMessage(existing, 0x0010, IntPtr.Zero, IntPtr.Zero);
                        // Gives up after 10000 ms with an error rather than write over a file that
                        // is still in use.
                        if (!process.WaitForExit(10000)) {
                            throw new IOException("დახურე Zalsaria და თავიდან გაუშვი საინსტალაციო ფაილი.");
                        }
                    }
                }
            }
            Directory.CreateDirectory(folder);
            Extract("Zalsaria.application", executable);
            Extract("Zalsaria.readme", Path.Combine(folder, "წამიკითხე.md"));
            Extract("Zalsaria.credits", Path.Combine(folder, "CREDITS.md"));
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zalsaria.lnk");
            string startShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Zalsaria.lnk");
            Shortcut(desktopShortcut, executable, folder);
            Shortcut(startShortcut, executable, folder);
            ProcessStartInfo start = new ProcessStartInfo(executable);
            start.WorkingDirectory = folder;
            start.UseShellExecute = true;
            Process.Start(start);
            if (!quiet) {
                MessageBox.Show(english ? "Zalsaria is ready!\n\nOpen Zalsaria from your Desktop or Start menu.\nRight-click Zalsaria to choose Language / ენა and launch at Windows sign-in."
                    : "Zalsaria მზადაა!\n\nგაუშვი დესკტოპიდან ან Start მენიუდან.\nმარჯვენა კლიკით აირჩიე ენა და Windows-ის ჩატვირთვისას გაშვება.",
                    "TelvoVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        } catch (Exception ex) {
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelvoVex");
            // Errors while logging are swallowed so that the dialog and the exit code still
            // follow. The log goes under LocalApplicationData\TelvoVex, not the install folder.
            try { Directory.CreateDirectory(logFolder); File.WriteAllText(Path.Combine(logFolder, "setup-error.txt"), ex.ToString()); }
            catch { }
            if (!quiet) MessageBox.Show((english ? "Installation failed: " : "დაყენება ვერ დასრულდა: ") + ex.Message, "TelvoVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
    private static void Extract(string resource, string target) {
        // Writes to target plus ".installing" first and only then swaps it in, so target is never
        // left half written. File.Create truncates any leftover temp file. File.Replace keeps no
        // backup.
        string temp = target + ".installing";
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream output = File.Create(temp)) source.CopyTo(output);
        if (File.Exists(target)) File.Replace(temp, target, null);
        else File.Move(temp, target);
    }
    private static void Shortcut(string path, string executable, string folder) {
        // The Start menu Programs folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // WScript.Shell is reached through late binding, so no interop assembly is needed. Nothing
        // is written to disk until Save.
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        try {
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { executable });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { folder });
            // ",0" picks the first icon inside the executable, and WindowStyle 1 opens a normal
            // window.
            link.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { executable + ",0" });
            link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Zalsaria — შენი დესკტოპის მეგობარი" });
            link.GetType().InvokeMember("WindowStyle", BindingFlags.SetProperty, null, link, new object[] { 1 });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        } finally {
            // Releases both COM objects even when a property set or Save throws.
            Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
        }
    }
}
