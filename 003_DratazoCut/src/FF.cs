/*
 * Finds the ffmpeg and ffprobe executables, keeps their paths in static fields, and runs them as
 * hidden processes with captured output. It also turns ffprobe's report into a MediaItem and
 * handles a small key=value settings file, the temp and frame-cache folders, and loading bitmaps.
 * Locate, or TryDir, must set the paths before Probe, Run or Major use them; Probe checks
 * Available first. Major caches the version read from ffmpeg's banner, TryDir resets that cache
 * whenever it picks a build, and GraphOption depends on it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dratazo.Cut {

	public class ProcResult {
		/// <summary>
		/// Code is the exit code, or -1 when the process was killed; Out and Err hold the collected
		/// text.
		/// </summary>
		public int Code; public string Out = "", Err = ""; public bool TimedOut;
	}

	/// <summary>Finds FFmpeg and runs it. If it can't be found, locating reports that
	/// rather than failing.</summary>
	public static class FF {

		public static string Ffmpeg, Ffprobe;

		static string SettingsFile { get { return System.IO.Path.Combine(Dratazo.Common.Theme.DataDir("Cut"), "settings.txt"); } }

		/// <summary>
		/// Lines have the form key=value and the first match wins; the value is everything after
		/// that key's '='. Returns null when the file or key is missing or reading fails.
		/// </summary>
		public static string ReadSetting(string key) {
			try {
				if (!System.IO.File.Exists(SettingsFile)) return null;
				string[] ls = System.IO.File.ReadAllLines(SettingsFile);
				foreach (string l in ls) if (l.StartsWith(key + "=")) return l.Substring(key.Length + 1);
			} catch { }
			return null;
		}

		/// <summary>
		/// Removes every line for the key and appends the new one at the end; a null value only
		/// removes. Any IO error leaves the file as it was, without reporting.
		/// </summary>
		public static void WriteSetting(string key, string value) {
			try {
				List<string> ls = System.IO.File.Exists(SettingsFile) ? System.IO.File.ReadAllLines(SettingsFile).ToList() : new List<string>();
				ls.RemoveAll(l => l.StartsWith(key + "="));
				if (value != null) ls.Add(key + "=" + value);
				System.IO.File.WriteAllLines(SettingsFile, ls.ToArray());
			} catch { }
		}

		/// <summary>
		/// Succeeds only when both executables are in the same folder. Surrounding spaces and
		/// quotes are trimmed because PATH entries may be quoted. Success sets both paths and
		/// resets _major, so the version is read again for this build.
		/// </summary>
		static bool TryDir(string dir) {
			try {
				if (string.IsNullOrEmpty(dir)) return false;
				string a = System.IO.Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe");
				string b = System.IO.Path.Combine(dir.Trim().Trim('"'), "ffprobe.exe");
				if (System.IO.File.Exists(a) && System.IO.File.Exists(b)) { Ffmpeg = a; Ffprobe = b; _major = -1; return true; }
			} catch { }
			return false;
		}

		/// <summary>
		/// Tries, in order, the saved path's folder, each PATH entry, winget folders, then fixed
		/// install folders; the first folder holding both tools wins. If none does, both paths are
		/// cleared and false is returned.
		/// </summary>
		public static bool Locate() {
			string saved = ReadSetting("ffmpeg");
			if (!string.IsNullOrEmpty(saved) && TryDir(System.IO.Path.GetDirectoryName(saved))) return true;
			foreach (string d in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
				if (TryDir(d)) return true;
			string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			if (TryDir(System.IO.Path.Combine(local, @"Microsoft\WinGet\Links"))) return true; // winget's shims folder
																							   // winget also leaves the real builds in a versioned folder of the package
			try {
				string pkgs = System.IO.Path.Combine(local, @"Microsoft\WinGet\Packages");
				// Only package folders whose name contains FFmpeg are searched, recursively. An IO
				// error ends this step but not the rest of Locate.
				if (System.IO.Directory.Exists(pkgs))
					foreach (string pd in System.IO.Directory.GetDirectories(pkgs, "*FFmpeg*"))
						foreach (string f in System.IO.Directory.GetFiles(pd, "ffmpeg.exe", System.IO.SearchOption.AllDirectories))
							if (TryDir(System.IO.Path.GetDirectoryName(f))) return true;
			} catch { }
			string pf = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
			string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
			foreach (string d in new[] { @"C:\ffmpeg\bin", System.IO.Path.Combine(pf, @"ffmpeg\bin"),
				@"C:\ProgramData\chocolatey\bin", System.IO.Path.Combine(home, @"scoop\shims") })
				if (TryDir(d)) return true;
			Ffprobe = null; Ffmpeg = null; return false;
		}

		/// <summary>
		/// Only ffmpeg is checked here, not ffprobe.
		/// </summary>
		public static bool Available { get { return Ffmpeg != null && System.IO.File.Exists(Ffmpeg); } }

		static int _major = -1;

		/// <summary>ffmpeg 7 renamed -filter_complex_script to -/filter_complex (graph via file),
		/// so asking for the rename on a 6.x build just yells at every export until it's fixed.
		/// Read the build's version off its banner once per run and use the matching knob.</summary>
		public static int Major {
			get {
				if (_major >= 0) return _major;
				// Setting 7 before running means a failed read keeps 7 and isn't retried in this
				// run.
				_major = 7; // a build whose banner we can't read is recent
				try {
					ProcResult r = Run(Ffmpeg, "-hide_banner -version", 8000, null);
					string o = r.Out;
					// A banner such as "ffmpeg version 6.1.1" yields 6. A version string with no
					// leading digits leaves k at 0 and the default stays.
					int i = o.IndexOf("version ");
					if (i >= 0) {
						string rest = o.Substring(i + 8);
						int n = 0, k = 0;
						while (k < rest.Length && char.IsDigit(rest[k])) { n = n * 10 + (rest[k] - '0'); k++; }
						if (k > 0) _major = n;
					}
				} catch { }
				return _major;
			}
		}

		/// <summary>The graph-from-a-file option the installed build actually has.</summary>
		public static string GraphOption(string scriptPath) {
			// A build with Major 6 gets "-filter_complex_script " followed by the quoted path.
			return (Major >= 7 ? "-/filter_complex " : "-filter_complex_script ") + U.Q(scriptPath);
		}

		/// <summary>
		/// Runs without a shell or window, redirects all three streams, and decodes output as
		/// UTF-8.
		/// </summary>
		public static System.Diagnostics.Process Start(string exe, string args) {
			return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) {
				UseShellExecute = false, CreateNoWindow = true,
				RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
				StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
			});
		}

		/// <summary>
		/// Reads both output streams asynchronously, line by line, and polls for exit every 50 ms.
		/// It kills the process when timeoutMs (if positive) has passed or 'cancelled' returns
		/// true.
		/// </summary>
		public static ProcResult Run(string exe, string args, int timeoutMs, System.Func<bool> cancelled = null) {
			ProcResult r = new ProcResult();
			using (System.Diagnostics.Process p = Start(exe, args)) {
				System.Text.StringBuilder so = new System.Text.StringBuilder(), se = new System.Text.StringBuilder();
				// The handlers run on other threads, so each builder is locked while lines are
				// appended and when it is read.
				p.OutputDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs e) { if (e.Data != null) lock (so) so.AppendLine(e.Data); };
				p.ErrorDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs e) { if (e.Data != null) lock (se) se.AppendLine(e.Data); };
				p.BeginOutputReadLine(); p.BeginErrorReadLine();
				System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
				while (!p.WaitForExit(50)) {
					if ((timeoutMs > 0 && sw.ElapsedMilliseconds > timeoutMs) || (cancelled != null && cancelled())) {
						try { p.Kill(); } catch { }
						r.TimedOut = true; break;
					}
				}
				// The untimed wait lets the asynchronous readers finish, so the collected output
				// is complete.
				p.WaitForExit();
				r.Code = r.TimedOut ? -1 : p.ExitCode;
				lock (so) r.Out = so.ToString(); lock (se) r.Err = se.ToString();
			}
			return r;
		}

		public static string LastLines(string s, int n) {
			// Carriage returns and blank lines are dropped, a null input gives "", and the last n
			// lines are kept.
			string[] l = (s ?? "").Replace("\r", "").Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			return string.Join("\n", l.Skip(System.Math.Max(0, l.Length - n)).ToArray());
		}

		/// <summary>
		/// Throws when ffmpeg isn't available, when ffprobe fails, or when the file has neither
		/// usable picture nor sound.
		/// </summary>
		public static MediaItem Probe(string path) {
			if (!Available) throw new System.InvalidOperationException("FFmpeg is not installed.");
			// The default writer prints [STREAM] sections of key=value lines, with the container
			// duration outside any section.
			ProcResult r = Run(Ffprobe, "-v error -show_entries format=duration:stream=codec_type,width,height,avg_frame_rate,r_frame_rate,duration:stream_disposition=attached_pic -of default " + U.Q(path), 20000, null);
			if (r.Code != 0) throw new System.IO.InvalidDataException("Couldn't read " + System.IO.Path.GetFileName(path) + ".\n" + LastLines(r.Err, 3));
			MediaItem m = new MediaItem { Path = path };
			string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
			double fmtDur = 0, vDur = 0;
			System.Collections.Generic.Dictionary<string, string> cur = null;
			foreach (string ln in r.Out.Replace("\r", "").Split('\n')) {
				string L = ln.Trim();
				if (L == "[STREAM]") { cur = new System.Collections.Generic.Dictionary<string, string>(); continue; }
				if (L == "[/STREAM]") {
					if (cur != null) {
						string type, pic;
						cur.TryGetValue("codec_type", out type);
						cur.TryGetValue("DISPOSITION:attached_pic", out pic);
						if (type == "audio") m.HasAudio = true;
						// Only the first video stream that isn't attached artwork supplies size,
						// frame rate and duration; any audio stream sets HasAudio.
						if (type == "video" && pic != "1" && !m.HasVideo) {
							m.HasVideo = true;
							string v;
							if (cur.TryGetValue("width", out v)) m.Width = (int)U.D(v, 0);
							if (cur.TryGetValue("height", out v)) m.Height = (int)U.D(v, 0);
							m.Fps = Rate(cur.ContainsKey("avg_frame_rate") ? cur["avg_frame_rate"] : null);
							// An average rate outside (0, 240] falls back to r_frame_rate.
							if (m.Fps <= 0 || m.Fps > 240) m.Fps = Rate(cur.ContainsKey("r_frame_rate") ? cur["r_frame_rate"] : null);
							if (cur.TryGetValue("duration", out v)) vDur = U.D(v, 0);
						}
					}
					cur = null; continue;
				}
				int eq = L.IndexOf('=');
				if (eq <= 0) continue;
				string k = L.Substring(0, eq), val = L.Substring(eq + 1);
				// Outside a stream section, only the container's duration is kept.
				if (cur != null) cur[k] = val;
				else if (k == "duration") fmtDur = U.D(val, 0);
			}
			// The container duration is preferred and the video stream's duration is the fallback.
			m.Duration = fmtDur > 0 ? fmtDur : vDur;
			// An image extension decides the kind whatever streams were found, with duration 0 and
			// no sound.
			if (MediaItem.ImageExts.Contains(ext)) { m.Kind = MediaKind.Image; m.Duration = 0; m.HasAudio = false; }
			else if (!m.HasVideo && m.HasAudio) m.Kind = MediaKind.Audio;
			else if (m.HasVideo) m.Kind = MediaKind.Video;
			else throw new System.IO.InvalidDataException(System.IO.Path.GetFileName(path) + " has no picture or sound that Dratazo Cut can use.");
			if (m.Kind != MediaKind.Image && m.Duration <= 0) throw new System.IO.InvalidDataException("Couldn't find the length of " + System.IO.Path.GetFileName(path) + ".");
			// Files without a usable rate, such as audio, default to 30 fps.
			if (m.Fps <= 0) m.Fps = 30;
			return m;
		}

		/// <summary>
		/// "30000/1001" gives about 29.97, a plain number is parsed directly, and a zero or missing
		/// denominator gives 0.
		/// </summary>
		static double Rate(string s) {
			if (string.IsNullOrEmpty(s)) return 0;
			int sl = s.IndexOf('/');
			if (sl < 0) return U.D(s, 0);
			double n = U.D(s.Substring(0, sl), 0), d = U.D(s.Substring(sl + 1), 0);
			return d > 0 ? n / d : 0;
		}

		public static string TempRoot {
			get {
				// The folder is created on every access.
				string d = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DratazoCut");
				System.IO.Directory.CreateDirectory(d); return d;
			}
		}

		/// <summary>Folder for one file's cached frames – the name carries the file's own size and date,
		/// so re-scanning a file never shows the old one's frames.</summary>
		public static string CacheFolder(string mediaPath) {
			// The key is the lower-cased path plus size and write time; when the file can't be
			// read, the path alone is used.
			string key = mediaPath.ToLowerInvariant();
			try {
				System.IO.FileInfo fi = new System.IO.FileInfo(mediaPath);
				key += "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
			} catch { }
			// FNV-1a-style hash over the key's characters.
			uint h = 2166136261u;
			foreach (char c in key) { h ^= c; h *= 16777619u; }
			// The name is 8 hex digits plus up to 16 characters of the file name, with spaces
			// turned into underscores.
			string d = System.IO.Path.Combine(TempRoot, "cache", h.ToString("x8") + "-" +
				System.IO.Path.GetFileNameWithoutExtension(mediaPath).Replace(" ", "_").Substring(0, System.Math.Min(16, System.IO.Path.GetFileNameWithoutExtension(mediaPath).Length)));
			System.IO.Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>A bitmap on disk, unlocked, so deleting the folder never trips over it.</summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadBitmap(string file) {
			if (!System.IO.File.Exists(file)) return null;
			// Reading all bytes first closes the file. OnLoad decodes during EndInit, and Freeze
			// makes the bitmap usable from other threads.
			byte[] bytes = System.IO.File.ReadAllBytes(file);
			System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
			bi.BeginInit();
			bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			bi.StreamSource = new System.IO.MemoryStream(bytes);
			bi.EndInit(); bi.Freeze();
			return bi;
		}
	}
}
