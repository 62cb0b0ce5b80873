using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dratazo.Common;

namespace Dratazo.Motion
{
    /// <summary>
    /// Motion does no encoding of its own. MP4, WebM and GIF are produced by the free ffmpeg
    /// command-line tool when it is installed. Finding it:
    /// the user's own choice first, then anything already published on the PATH, then a few
    /// places the common installers drop it.
    /// </summary>
    public static class FFmpeg
    {
        public const string InstallHint =
            "Dratazo Motion uses the free ffmpeg encoder to write MP4, WebM and GIF files.\n\n" +
            "To install it, open a terminal (Windows key, type \"cmd\") and run:\n\n" +
            "    winget install Gyan.FFmpeg\n\n" +
            "then restart Dratazo Motion. You can also point Motion at an ffmpeg.exe you already have.\n" +
            "PNG sequence export works without ffmpeg.";

        static string ConfigFile => Path.Combine(Theme.DataDir("Motion"), "ffmpeg.txt");

        /// <summary>Null when ffmpeg is not available.</summary>
        public static string Find()
        {
            // A saved custom path wins only while that file still exists. Read errors fall through
            // to the search.
            try { if (File.Exists(ConfigFile)) { var c = File.ReadAllText(ConfigFile).Trim(); if (c.Length > 0 && File.Exists(c)) return c; } }
            catch { }
            // every directory on the search path
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH is split on ';', and the quotes some entries carry are stripped. An entry that
            // is malformed is skipped and does not stop the search.
            foreach (var dir in path.Split(';'))
            {
                try
                {
                    var d = dir.Trim().Trim('"');
                    if (d.Length == 0) continue;
                    var exe = Path.Combine(d, "ffmpeg.exe");
                    if (File.Exists(exe)) return exe;
                }
                catch { }
            }
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            try
            {
                // `winget install` may leave a link here.
                var link = Path.Combine(local, @"Microsoft\WinGet\Links\ffmpeg.exe");
                if (File.Exists(link)) return link;
                // ...otherwise it is in the package folder, buried under the version.
                var pkgs = Path.Combine(local, @"Microsoft\WinGet\Packages");
                if (Directory.Exists(pkgs))
                {
                    var found = new List<string>();
                    foreach (var d in Directory.GetDirectories(pkgs, "*FFmpeg*"))
                        found.AddRange(Directory.GetFiles(d, "ffmpeg.exe", SearchOption.AllDirectories));
                    // Of several installed package versions, the last in ordinal-ignore-case order
                    // is taken.
                    found.Sort(StringComparer.OrdinalIgnoreCase); // newest version name sorts last
                    if (found.Count > 0) return found[found.Count - 1];
                }
            }
            catch { }
            // the common download-and-unzip spots
            var spots = new[]
            {
                @"C:\ffmpeg\bin\ffmpeg.exe", @"C:\Program Files\ffmpeg\bin\ffmpeg.exe"
            };
            foreach (var s in spots) if (File.Exists(s)) return s;
            return null;
        }

        /// <summary>The ffprobe that sits beside a found ffmpeg.exe, or null.</summary>
        public static string Probe(string ffmpeg)
        {
            if (ffmpeg == null) return null;
            var p = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");
            return File.Exists(p) ? p : null;
        }

        public static void SaveCustom(string path)
        {
            // A null path writes an empty file, which Find treats as no choice.
            try { File.WriteAllText(ConfigFile, path ?? ""); } catch { }
        }

        /// <summary>Runs ffmpeg and returns what it printed (its log goes to stderr).</summary>
        public static string Run(string exe, string args, int timeoutMs)
        {
            var psi = new ProcessStartInfo(exe, args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // stderr and stdout are both read asynchronously. Reading both one
                // after the other can deadlock once either pipe buffer fills.
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                // A process still running at the timeout is killed, and the output
                // gathered so far is returned.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                return outp.Result + err.Result;
            }
        }
    }
}
