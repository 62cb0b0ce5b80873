/*
 * Installs, uninstalls or test-extracts a suite of applications packed as a zip resource inside
 * this executable. Main picks a mode from the arguments. A plain --uninstall copies the running
 * exe to the temp folder and relaunches it with --uninstall-run and the install folder; any other
 * mode opens a setup window. Installer does the per-user work: it extracts the payload, creates
 * shortcuts through the scripting shell, and writes file associations and an uninstall entry under
 * HKCU, then reverses those steps. Install copies the installer into the target folder as
 * Uninstall.exe, whose registered uninstall string brings control back to Main with --uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Dratazo.Setup
{
    static class Program
    {
        public const string Version = "1.0.0";
        public const string Product = "DrabeBex";
        public const string Publisher = "Dratazo AI";
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DrabeBex";

        [STAThread]
        static int Main(string[] args)
        {
            // Later arguments override earlier ones, and a value-taking flag with nothing after it
            // is ignored and leaves the mode unchanged.
            string mode = "install";           // install | uninstall | uninstall-run
            string dir = null;
            for (int a = 0; a < args.Length; a++)
            {
                if (args[a] == "--uninstall") mode = "uninstall";
                else if (args[a] == "--uninstall-run" && a + 1 < args.Length) { mode = "uninstall-run"; dir = args[++a]; }
                else if (args[a] == "--silent-test" && a + 1 < args.Length) return Installer.SilentTest(args[++a]);
            }

            if (mode == "uninstall")
            {
                // Relaunch from %TEMP% so the real uninstaller can delete its own folder.
                string self = Environment.ProcessPath;
                // The name is fixed, so each uninstall overwrites the previous temp copy; a failed
                // copy is ignored and the start is still attempted on whatever file is already
                // there.
                string tmp = Path.Combine(Path.GetTempPath(), "DrabeBex-Uninstall.exe");
                try { File.Copy(self, tmp, true); } catch { }
                // The folder is quoted so a path with spaces arrives as one argument; this process
                // then exits, leaving nothing of the install folder in use.
                Process.Start(tmp, "--uninstall-run \"" + Path.GetDirectoryName(self) + "\"");
                return 0;
            }

            var accent = Dratazo.Common.Palette.Light("#C25E3A");
            // dir is the relauncher's folder in uninstall-run mode and null otherwise;
            // AppHost.Run's result becomes the exit code.
            return Dratazo.Common.AppHost.Run(accent, () => new SetupWindow(mode == "uninstall-run", dir));
        }
    }

    /// <summary>One application that ships in the payload.</summary>
    public class AppEntry
    {
        /// <summary>
        /// A null Extension makes Associate and Uninstall skip the entry.
        /// </summary>
        public string Exe, Name, Description, Extension;
        public AppEntry(string exe, string name, string desc, string ext)
        { Exe = exe; Name = name; Description = desc; Extension = ext; }
    }

    public static class Installer
    {
        /// <summary>
        /// An entry counts as present only when its Exe matches a payload entry name (PayloadApps)
        /// or exists in the install folder (shortcuts and associations).
        /// </summary>
        public static readonly AppEntry[] Known = new[]
        {
            new AppEntry("Write.exe",   "Dratazo Write",   "Documents",        ".cwdoc"),
            new AppEntry("Sheets.exe",  "Dratazo Sheets",  "Spreadsheets",     ".cwsheet"),
            new AppEntry("Present.exe", "Dratazo Present", "Presentations",    ".cwshow"),
            new AppEntry("Pixel.exe",   "Dratazo Pixel",   "Photo editing",    ".cwpx"),
            new AppEntry("Vector.exe",  "Dratazo Vector",  "Vector illustration", ".cwvec"),
            new AppEntry("Lens.exe",    "Dratazo Lens",    "Photo library",    ".cwlens"),
            new AppEntry("Layout.exe",  "Dratazo Layout",  "Page layout",      ".cwlay"),
            new AppEntry("Cut.exe",     "Dratazo Cut",     "Video editing",    ".cwcut"),
            new AppEntry("Motion.exe",  "Dratazo Motion",  "Motion graphics",  ".cwmo"),
            new AppEntry("PDF.exe",     "Dratazo PDF",     "PDF reader",       ".cwpdf")
        };

        // Shell change notification, used to refresh file icons.
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public static string DefaultDir
        {
            // A per-user location under local application data, for example
            // <LocalAppData>\Programs\DrabeBex, so writing it needs no elevation.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Program.Product); }
        }

        public static string StartMenuDir
        {
            // Uninstall deletes this whole folder, including any shortcut a user added to it.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Program.Product); }
        }

        static ZipArchive OpenPayload()
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            // PayloadFiles swallows this exception, Install lets it propagate, and SilentTest
            // writes it to its report.
            if (s == null) throw new InvalidOperationException("This installer is incomplete (no payload).");
            // The caller owns the archive, and disposing it closes the resource stream.
            return new ZipArchive(s, ZipArchiveMode.Read);
        }

        /// <summary>File names inside the payload.</summary>
        public static System.Collections.Generic.List<string> PayloadFiles()
        {
            var list = new System.Collections.Generic.List<string>();
            // Any failure yields an empty or partial list instead of an exception.
            try { using (var z = OpenPayload()) foreach (var e in z.Entries) list.Add(e.FullName); } catch { }
            return list;
        }

        public static System.Collections.Generic.List<AppEntry> PayloadApps()
        {
            var files = PayloadFiles();
            // Matching uses the full entry path, so an exe stored in a zip subfolder does not
            // count; the result keeps Known's order.
            return Known.Where(a => files.Any(f => string.Equals(f, a.Exe, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>Apps of ours currently running (from the install dir), so the user can close them.</summary>
        public static System.Collections.Generic.List<Process> RunningApps(string dir)
        {
            var found = new System.Collections.Generic.List<Process>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Skips the setup process itself, which may run from inside the install
                    // folder.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    // MainModule throws for processes this user cannot inspect, and the catch
                    // simply leaves them out.
                    string path = p.MainModule.FileName;
                    // The appended backslash stops a sibling folder that shares the prefix from
                    // matching: dir C:\Apps\DrabeBex does not match C:\Apps\DrabeBex2\a.exe.
                    // TrimEnd avoids a doubled slash.
                    if (path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) found.Add(p);
                }
                catch { }
            }
            return found;
        }

        public static void Install(string dir, bool desktop, bool associate, Action<double, string> progress)
        {
            Directory.CreateDirectory(dir);
            using (var z = OpenPayload())
            {
                int total = z.Entries.Count, done = 0;
                foreach (var entry in z.Entries)
                {
                    // Copying uses 0 to 0.80 of the bar and reports before each entry, so with 10
                    // entries the fifth (done = 4) reports 0.32.
                    progress(done / (double)Math.Max(1, total) * 0.80, "Copying " + entry.FullName);
                    string dest = Path.Combine(dir, entry.FullName);
                    // Entry paths keep the zip's folder structure, so each file's parent folder is
                    // created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var src = entry.Open())
                    using (var dst = File.Create(dest))
                        src.CopyTo(dst);
                    done++;
                }
            }

            // Keep a copy of the installer inside the folder as the uninstaller.
            File.Copy(Environment.ProcessPath,
                      Path.Combine(dir, "Uninstall.exe"), true);

            // Uninstall.exe now sits beside the apps, and the registry entry written below points
            // to it.
            progress(0.84, "Adding shortcuts");
            // The main shortcut is made whether or not DrabeBex.exe was extracted, unlike the
            // per-app shortcuts below, which need their exe on disk.
            string mainExe = Path.Combine(dir, "DrabeBex.exe");
            Directory.CreateDirectory(StartMenuDir);
            Shortcut(Path.Combine(StartMenuDir, Program.Product + ".lnk"), mainExe, dir);
            foreach (var a in Known)
            {
                string exe = Path.Combine(dir, a.Exe);
                if (File.Exists(exe)) Shortcut(Path.Combine(StartMenuDir, a.Name + ".lnk"), exe, dir);
            }
            string desktopLink = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Program.Product + ".lnk");
            // Clearing the desktop option removes a link left by an earlier install.
            if (desktop) Shortcut(desktopLink, mainExe, dir);
            else if (File.Exists(desktopLink)) File.Delete(desktopLink);

            progress(0.90, "Registering file types");
            if (associate) Associate(dir);

            progress(0.95, "Registering the uninstaller");
            // CreateSubKey opens an existing key, so a reinstall overwrites the values in place.
            using (var key = Registry.CurrentUser.CreateSubKey(Program.RegKey))
            {
                key.SetValue("DisplayName", Program.Product);
                key.SetValue("DisplayVersion", Program.Version);
                key.SetValue("Publisher", Program.Publisher);
                key.SetValue("DisplayIcon", mainExe + ",0");
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\" --uninstall");
                key.SetValue("URLInfoAbout", "https://vendor.example/suite");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in kilobytes and is measured after copying, so it includes
                // Uninstall.exe; for example, 52,428,800 bytes gives 51200.
                key.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
                // Records the desktop-shortcut choice in the uninstall entry.
                key.SetValue("DesktopShortcut", desktop ? 1 : 0, RegistryValueKind.DWord);
            }
            progress(1.0, "Done");
        }

        static long DirSize(string dir)
        {
            long total = 0;
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(f).Length; } catch { }
            return total;
        }

        static void Associate(string dir)
        {
            foreach (var a in Known)
            {
                string exe = Path.Combine(dir, a.Exe);
                if (!File.Exists(exe) || a.Extension == null) continue;
                // Each extension gets its own ProgID under HKCU\Software\Classes, so only the
                // current user is affected and no elevation is needed. For example, ".cwpdf" maps
                // to "DrabeBex.cwpdf".
                string progId = "DrabeBex" + a.Extension;
                // The extension key's default value names the ProgID, and the ProgID key holds the
                // display name, icon and open command.
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + a.Extension))
                    k.SetValue("", progId);
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
                {
                    k.SetValue("", a.Name + " file");
                    using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", exe + ",0");
                    // %1 is quoted so the shell passes a path with spaces as one argument.
                    using (var cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }
            // A single notification after all extensions lets Explorer refresh every icon at once.
            SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public static void Uninstall(string dir, Action<double, string> progress)
        {
            progress(0.10, "Removing shortcuts");
            // Each removal is wrapped separately, so one failure does not stop the remaining
            // steps.
            try { if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true); } catch { }
            string desktopLink = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Program.Product + ".lnk");
            try { if (File.Exists(desktopLink)) File.Delete(desktopLink); } catch { }

            progress(0.30, "Removing file types");
            foreach (var a in Known)
            {
                if (a.Extension == null) continue;
                string progId = "DrabeBex" + a.Extension;
                try
                {
                    // The extension key is deleted only while its default value still names this
                    // ProgID, so an extension since claimed by another program is left alone.
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + a.Extension))
                        if (k != null && progId.Equals(k.GetValue("") as string))
                        { k.Close(); Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + a.Extension, false); }
                    // The ProgID tree goes in every case; passing false means a missing key is not
                    // an error.
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, false);
                }
                catch { }
            }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            progress(0.50, "Removing program files");
            // The running uninstaller copy lives in %TEMP%, so the install folder deletes cleanly.
            for (int attempt = 0; attempt < 10 && Directory.Exists(dir); attempt++)
            {
                try { Directory.Delete(dir, true); }
                catch { Thread.Sleep(400); }
            }

            progress(0.90, "Removing the uninstall entry");
            // The uninstall entry goes last, so it stays listed while earlier steps run.
            try { Registry.CurrentUser.DeleteSubKeyTree(Program.RegKey, false); } catch { }
            progress(1.0, "Done");
        }

        /// <summary>Creates a .lnk without requiring a COM reference.</summary>
        static void Shortcut(string lnk, string target, string workDir)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // Late binding through the scripting shell's COM object avoids a compile-time interop
            // reference.
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
            // Index 0 takes the first icon embedded in the target exe.
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            // Save writes the .lnk file, replacing any file already at that path.
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>Verifiable install with no UI.</summary>
        public static int SilentTest(string outDir)
        {
            // Extracts like Install but makes no shortcuts or registry entries. It writes
            // payload.txt with one line per entry and returns 0; on any failure it writes the
            // exception text to that file instead and returns 1.
            try
            {
                Directory.CreateDirectory(outDir);
                var names = new System.Collections.Generic.List<string>();
                using (var z = OpenPayload())
                    foreach (var entry in z.Entries)
                    {
                        string dest = Path.Combine(outDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (var src = entry.Open())
                        using (var dst = File.Create(dest))
                            src.CopyTo(dst);
                        // Each line is the entry name, a tab, then its uncompressed length, for
                        // example Write.exe followed by its byte count.
                        names.Add(entry.FullName + "\t" + entry.Length);
                    }
                File.WriteAllLines(Path.Combine(outDir, "payload.txt"), names.ToArray());
                return 0;
            }
            catch (Exception ex)
            { File.WriteAllText(Path.Combine(outDir, "payload.txt"), ex.ToString()); return 1; }
        }
    }
}
