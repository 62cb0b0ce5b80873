/*
 * Timeline editing rules that act on a Project's tracks and clips: placing media and titles,
 * splitting, lifting and ripple deletes, closing gaps, transitions, fades, speed changes and
 * linking. Times are put on the frame grid through Q, and clip edges count as touching within half
 * a frame (Eps). Placing calls ClearRange first, so new clips overwrite whatever lies under them.
 * Many edits end with Normalize, which re-sorts tracks and clamps durations, fades and transition
 * lengths. Clips that share a LinkId are found through p.Linked and edited together.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dratazo.Cut {

	/// <summary>The timeline rules, separated from the window so they could be tested on their own.</summary>
	public static class Edits {

		/// <summary>
		/// Split adds the Id of every tail clip it creates to this list, and it keeps growing
		/// across calls because nothing in this class clears it.
		/// </summary>
		public static readonly System.Collections.Generic.List<string> JustSplit = new System.Collections.Generic.List<string>();

		/// <summary>Moving against another clip's edge snaps flush to it – this many seconds either side.</summary>
		static double Eps(Project p) { return 0.5 / p.Fps; }

		/// <summary>
		/// Starts and durations set in this class go through Q, which passes the time and the
		/// project's frame rate to U.Snap.
		/// </summary>
		public static double Q(Project p, double t) { return U.Snap(t, p.Fps); }

		/// <summary>Anything already there between 's' and 'e' gets out of the way – overlapping clips always mean a mistake.
		/// 'except' keeps a clip's own linked partner safe.</summary>
		public static void ClearRange(Project p, Track t, double s, double e, System.Collections.Generic.ICollection<Clip> except) {
			// Eps is half a frame, so at 25 fps it is 0.02 s, and a clip that reaches within 0.02
			// s of the range counts as outside it.
			double eps = Eps(p);
			// The loop walks a copy because it removes clips from t.Clips and adds new ones.
			System.Collections.Generic.List<Clip> copy = t.Clips.ToList();
			foreach (Clip c in copy) {
				if (except != null && except.Contains(c)) continue;
				// No real overlap: the clip ends at or before s, or starts at or after e, allowing
				// half a frame of slack.
				if (c.End <= s + eps || c.Start >= e - eps) continue;
				// The clip lies wholly inside the range (with slack) and is removed.
				if (c.Start >= s - eps && c.End <= e + eps) { t.Clips.Remove(c); continue; }
				// The clip spans the whole range, so it becomes a head that ends at s and a new
				// tail that starts at e. For example, Start 2, End 12, In 0, Speed 2 with a range
				// of 5..8 gives a head of 3 s and a tail at 8 lasting 4 s with In = 0 + 6·2 = 12.
				if (c.Start < s && c.End > e) {
					Clip nn = c.CloneWithNewId();
					double k = e - c.Start;
					nn.Start = e; nn.Duration = c.End - e; nn.In = c.In + k * c.Speed;
					// The tail is a fresh piece, so it carries no transition, fade-in or link, and
					// the head loses its fade-out.
					nn.Trans = null; nn.FadeIn = 0; nn.LinkId = null;
					c.Duration = s - c.Start; c.FadeOut = 0;
					t.Clips.Add(nn);
					continue;
				}
				// The clip only overlaps the start of the range, so it is trimmed to end at s and
				// its fade-out is capped to the new length.
				if (c.Start < s)
				{ c.Duration = s - c.Start; c.FadeOut = System.Math.Min(c.FadeOut, c.Duration); }
				else
				{
					// The clip only overlaps the end of the range: its start moves to e, In
					// advances by the source time skipped (k·Speed), and the transition is dropped
					// because the clip's left neighbour has changed.
					double k = e - c.Start;
					c.In += k * c.Speed; c.Start = e; c.Duration -= k;
					c.Trans = null; c.FadeIn = System.Math.Min(c.FadeIn, c.Duration);
				}
			}
			// Sorting restores the track's order after tails are appended.
			t.Sort();
		}

		/// <summary>The audio track paired with a video track: video N always goes with audio N,
		/// and missing audio tracks are added until that one exists.</summary>
		public static Track PairedAudio(Project p, Track video) {
			System.Collections.Generic.List<Track> videos = p.VideoBottomUp;
			// A video track missing from the list gives -1, which is clamped to slot 0, the first
			// audio track.
			int slot = System.Math.Max(0, videos.IndexOf(video));
			System.Collections.Generic.List<Track> auds = p.AudioTracks.ToList();
			// Audio tracks are added one at a time, re-reading p.AudioTracks after each, until
			// index 'slot' exists. A video at index 2 with one audio track therefore adds two
			// audio tracks.
			for (; auds.Count <= slot; auds = p.AudioTracks.ToList()) p.AddTrack(TrackKind.Audio);
			return auds[slot];
		}

		/// <summary>
		/// Creates the clips for one media item at 'start' and returns them. Sound-only media gives
		/// one audio clip; video or image media gives one picture clip, plus a linked audio clip on
		/// the paired audio track when the video also has sound.
		/// </summary>
		public static System.Collections.Generic.List<Clip> Place(Project p, MediaItem m, Track target, double start) {
			System.Collections.Generic.List<Clip> res = new System.Collections.Generic.List<Clip>();
			start = System.Math.Max(0, Q(p, start));
			// A video file without a picture stream is placed as audio.
			bool isAudio = m.Kind == MediaKind.Audio || (m.Kind == MediaKind.Video && !m.HasVideo);
			if (isAudio) {
				// The target track is used only when its kind matches; otherwise the first audio
				// track is used.
				Track t = (target != null && target.Kind == TrackKind.Audio) ? target : p.AudioTracks.First();
				Clip c = new Clip { Kind = ClipKind.Audio, MediaId = m.Id, Start = start,
					Duration = Q(p, System.Math.Max(p.FrameDur, m.Duration)) };
				ClearRange(p, t, c.Start, c.End, null);
				t.Clips.Add(c); t.Sort(); res.Add(c); return res;
			}
			Track tv = (target != null && target.Kind == TrackKind.Video) ? target : p.VideoBottomUp.First();
			Clip v = new Clip { Kind = m.Kind == MediaKind.Image ? ClipKind.Image : ClipKind.Video,
				MediaId = m.Id, Start = start };
			// Images get the fixed ImageDefault of 5 s. Other media take the media length, at
			// least one frame, quantized.
			v.Duration = m.Kind == MediaKind.Image ? Edits.ImageDefault : Q(p, System.Math.Max(p.FrameDur, m.Duration));
			ClearRange(p, tv, v.Start, v.End, null);
			tv.Clips.Add(v); tv.Sort(); res.Add(v);
			if (m.Kind == MediaKind.Video && m.HasAudio) {
				Track ta = PairedAudio(p, tv);
				Clip a = new Clip { Kind = ClipKind.Audio, MediaId = m.Id, Start = v.Start, Duration = v.Duration };
				// The shared fresh LinkId makes splits, speed changes and transitions apply to
				// picture and sound together.
				v.LinkId = a.LinkId = U.NewId();
				ClearRange(p, ta, a.Start, a.End, null);
				ta.Clips.Add(a); ta.Sort(); res.Add(a);
			}
			return res;
		}

		public const double ImageDefault = 5;

		/// <summary>
		/// The start is clamped to zero or later and the duration is quantized, a null spec becomes
		/// a new TitleSpec, and whatever lies under the title is cleared.
		/// </summary>
		public static Clip AddTitle(Project p, Track t, double start, double dur, TitleSpec spec) {
			Clip c = new Clip { Kind = ClipKind.Title, Start = Q(p, System.Math.Max(0, start)),
				Duration = Q(p, dur), Title = spec ?? new TitleSpec() };
			ClearRange(p, t, c.Start, c.End, null);
			t.Clips.Add(c); t.Sort();
			return c;
		}

		public const double TitleDefault = 4.0;

		/// <summary>The first unlocked video track whose own clips don't overlap this span;
		/// with 'aboveBase' the first track in the list is skipped. If every one is taken, a new one is added.</summary>
		public static Track FreeVideoTrack(Project p, double s, double e, bool aboveBase) {
			System.Collections.Generic.List<Track> vids = p.VideoBottomUp;
			// With aboveBase, index 0 (the bottom video track) is never chosen.
			int from = aboveBase ? 1 : 0;
			for (int i = from; i < vids.Count; i++) {
				Track t = vids[i];
				if (t.Lock) continue;
				// The 1e-6 tolerance means clips that only touch the span don't count. A clip at
				// 0..5 against a span of 5..8 fails End > 5.000001, so the track is free.
				if (!t.Clips.Any(c => c.Start < e - 1e-6 && c.End > s + 1e-6)) return t;
			}
			// When every track is locked or occupied, a new video track is added and returned.
			Track added = p.AddTrack(TrackKind.Video);
			return added;
		}

		/// <summary>
		/// Cuts c and each clip linked to it at t. Each original keeps the head and a cloned tail
		/// is added; the tails are returned. A clip is skipped when t falls within half a frame of
		/// its edges or when its track is missing or locked.
		/// </summary>
		public static System.Collections.Generic.List<Clip> Split(Project p, Clip c, double t) {
			System.Collections.Generic.List<Clip> res = new System.Collections.Generic.List<Clip>();
			t = Q(p, t);
			System.Collections.Generic.List<Clip> targets = new System.Collections.Generic.List<Clip> { c }; targets.AddRange(p.Linked(c));
			// All tails share one new LinkId, so they stay linked to each other and apart from the
			// heads, which keep the old id. This only happens when c was linked.
			string newLink = c.LinkId != null ? U.NewId() : null;
			foreach (Clip x in targets) {
				if (t <= x.Start + Eps(p) || t >= x.End - Eps(p)) continue;
				Track tr = p.TrackOf(x); if (tr == null || tr.Lock) continue;
				Clip tail = x.CloneWithNewId();
				double k = t - x.Start;
				// For example, Start 10, Duration 6, In 3, Speed 1 and t = 12 give k = 2, a tail
				// at 12 lasting 4 s with In 5, and a head of 2 s.
				tail.Start = t; tail.Duration = x.Duration - k; tail.In = x.In + k * x.Speed;
				// The tail keeps the fade-out (capped to its length) but not the fade-in or
				// transition; the head gives up its fade-out.
				tail.Trans = null; tail.FadeIn = 0; tail.FadeOut = System.Math.Min(x.FadeOut, tail.Duration);
				tail.LinkId = newLink;
				x.Duration = k; x.FadeOut = 0; x.FadeIn = System.Math.Min(x.FadeIn, x.Duration);
				tr.Clips.Add(tail); tr.Sort();
				res.Add(tail);
				JustSplit.Add(tail.Id);
			}
			return res;
		}

		/// <summary>
		/// Splits every clip under t on unlocked tracks, or only the clips in 'only' when that
		/// collection is non-empty, and returns how many Split calls produced at least one tail.
		/// </summary>
		public static int SplitAt(Project p, double t, System.Collections.Generic.ICollection<Clip> only) {
			int n = 0;
			// A clip and its linked partners go into 'done', so Split, which already cuts the
			// partners, runs once per linked group and the group counts once.
			System.Collections.Generic.HashSet<Clip> done = new System.Collections.Generic.HashSet<Clip>();
			foreach (Track tr in p.Tracks.ToList()) {
				if (tr.Lock) continue;
				// A copy is walked because Split adds tails to the track.
				foreach (Clip c in tr.Clips.ToList()) {
					if (done.Contains(c)) continue;
					if (only != null && only.Count > 0 && !only.Contains(c)) continue;
					if (t <= c.Start + Eps(p) || t >= c.End - Eps(p)) continue;
					done.Add(c);
					foreach (Clip x in p.Linked(c)) done.Add(x);
					n += Split(p, c, t).Count > 0 ? 1 : 0;
				}
			}
			return n;
		}

		/// <summary>A selection means the set plus where they're linked to.</summary>
		public static System.Collections.Generic.HashSet<Clip> WithLinks(Project p, System.Collections.Generic.IEnumerable<Clip> clips) {
			// The set removes duplicates when several selected clips share partners.
			System.Collections.Generic.HashSet<Clip> set = new System.Collections.Generic.HashSet<Clip>();
			foreach (Clip c in clips) { set.Add(c); foreach (Clip x in p.Linked(c)) set.Add(x); }
			return set;
		}

		/// <summary>Lift – the gap stays.</summary>
		public static void Delete(Project p, System.Collections.Generic.IEnumerable<Clip> clips) {
			// Clips on locked tracks or on no track are left in place; Normalize then drops
			// transitions whose left neighbour was removed.
			foreach (Clip c in clips.ToList()) { Track t = p.TrackOf(c); if (t != null && !t.Lock) t.Clips.Remove(c); }
			Normalize(p);
		}

		/// <summary>
		/// Removes the clips, records their time spans per track, then pulls the remaining clips on
		/// those tracks left by the total length of the spans that end before them. Other tracks do
		/// not move.
		/// </summary>
		public static void RippleDelete(Project p, System.Collections.Generic.IEnumerable<Clip> clips) {
			System.Collections.Generic.Dictionary<Track, System.Collections.Generic.List<double[]>> byTrack = new System.Collections.Generic.Dictionary<Track, System.Collections.Generic.List<double[]>>();
			foreach (Clip c in clips.ToList()) {
				Track t = p.TrackOf(c); if (t == null || t.Lock) continue;
				t.Clips.Remove(c);
				if (!byTrack.ContainsKey(t)) byTrack[t] = new System.Collections.Generic.List<double[]>();
				byTrack[t].Add(new double[] { c.Start, c.End });
			}
			foreach (System.Collections.Generic.KeyValuePair<Track, System.Collections.Generic.List<double[]>> kv in byTrack) {
				System.Collections.Generic.List<double[]> ranges = kv.Value.OrderBy(x => x[0]).ToList();
				// merge overlapping ranges
				System.Collections.Generic.List<double[]> merged = new System.Collections.Generic.List<double[]>();
				// Spans that overlap or touch within 1e-6 are joined so shared time isn't
				// subtracted twice: 2..5 and 4..7 become 2..7, a width of 5 rather than 6.
				foreach (double[] r in ranges)
					if (merged.Count > 0 && r[0] <= merged[merged.Count - 1][1] + 1e-6)
						merged[merged.Count - 1][1] = System.Math.Max(merged[merged.Count - 1][1], r[1]);
					else merged.Add(new double[] { r[0], r[1] });
				foreach (Clip c in kv.Key.Clips) {
					double shift = 0;
					// With merged spans 2..7 and 10..12, a clip at 15 shifts by 7 to 8, and a clip
					// at 8 shifts by 5 to 3.
					foreach (double[] r in merged) if (r[1] <= c.Start + 1e-6) shift += r[1] - r[0];
					c.Start = Q(p, c.Start - shift);
				}
				kv.Key.Sort();
			}
			Normalize(p);
		}

		/// <summary>Close the hole at 'at' on one track – only when there's something after it.
		/// Only that track moves.</summary>
		public static bool CloseGap(Project p, Track t, double at) {
			if (t.Lock) return false;
			// gapS starts at 0, so a hole before the first clip runs from time 0.
			double gapS = 0, gapE = double.MaxValue;
			foreach (Clip c in t.Clips) {
				if (c.Start <= at && c.End > at) return false; // not a gap
				if (c.End <= at) gapS = System.Math.Max(gapS, c.End);
				if (c.Start > at) gapE = System.Math.Min(gapE, c.Start);
			}
			// Nothing starts after 'at', so there is nothing to pull in.
			if (gapE == double.MaxValue) return false;
			double w = gapE - gapS;
			// Every clip from the gap's end onward moves left by its width. Clips ending at 4 and
			// starting at 9 with at = 6 give w = 5, so the clip at 9 moves to 4.
			foreach (Clip c in t.Clips) if (c.Start >= gapE - 1e-6) c.Start = Q(p, c.Start - w);
			Normalize(p);
			return true;
		}

		public static Clip PrevAdjacent(Project p, Track t, Clip c) {
			double eps = Eps(p);
			// The first clip, in track order, whose end lies within half a frame of c's start is
			// returned.
			foreach (Clip o in t.Clips) if (o != c && System.Math.Abs(o.End - c.Start) < eps) return o;
			return null;
		}

		public static Clip NextAdjacent(Project p, Track t, Clip c) {
			double eps = Eps(p);
			foreach (Clip o in t.Clips) if (o != c && System.Math.Abs(o.Start - c.End) < eps) return o;
			return null;
		}

		/// <summary>How long a transition really is – capped by the length of the two clips it joins.</summary>
		public static double TransLength(Project p, Track t, Clip b) {
			// Zero without a transition or a left neighbour. Otherwise TransDur is capped by both
			// clips' durations with a floor of two frames: at 25 fps, TransDur 1 with clips of 0.6
			// s and 3 s gives 0.6.
			if (b.Trans == null) return 0;
			Clip a = PrevAdjacent(p, t, b);
			if (a == null) return 0;
			return System.Math.Max(2 * p.FrameDur, System.Math.Min(b.TransDur, System.Math.Min(a.Duration, b.Duration)));
		}

		/// <summary>
		/// Returns a label for what was applied, or null when the clip's track is missing or
		/// locked. With no clip directly before b, a fade-in is applied instead of a transition.
		/// </summary>
		public static string ApplyTransition(Project p, Clip b, string type, double dur) {
			Track t = p.TrackOf(b); if (t == null || t.Lock) return null;
			Clip a = PrevAdjacent(p, t, b);
			if (a == null) {
				b.FadeIn = System.Math.Min(dur, b.Duration);
				// An audio clip fades alone; a picture clip also fades in its linked clips.
				if (b.Kind == ClipKind.Audio) return "Fade in";
				foreach (Clip x in p.Linked(b)) x.FadeIn = System.Math.Min(dur, x.Duration);
				return "Fade from black"; // picture and sound start together
			}
			b.Trans = type; b.TransDur = dur;
			// A linked clip gets a dissolve only if it has its own left neighbour, whatever type b
			// received.
			foreach (Clip link in p.Linked(b)) { // both halves dissolve together
				Track lt = p.TrackOf(link); Clip lp = lt != null ? PrevAdjacent(p, lt, link) : null;
				if (lp != null) { link.Trans = "dissolve"; link.TransDur = dur; }
			}
			// Normalize clamps the new TransDur to between two frames and the shorter of the two
			// clips.
			Normalize(p);
			return Trans.Label(type);
		}

		public static void ApplyFadeOut(Project p, Clip a, double dur) {
			a.FadeOut = System.Math.Min(dur, a.Duration);
			// Each linked clip's fade-out is capped to its own duration.
			foreach (Clip link in p.Linked(a)) link.FadeOut = System.Math.Min(dur, link.Duration);
		}

		public static void RemoveTransition(Project p, Clip b) {
			b.Trans = null;
			foreach (Clip link in p.Linked(b)) link.Trans = null;
		}

		/// <summary>
		/// For each track: sort, keep every duration at least one frame, and keep FadeIn + FadeOut
		/// within the duration. For example, Duration 2 with FadeIn 1.5 and FadeOut 1 leaves
		/// FadeOut at 0.5.
		/// </summary>
		public static void Normalize(Project p) {
			foreach (Track t in p.Tracks) {
				t.Sort();
				foreach (Clip c in t.Clips) {
					c.Duration = System.Math.Max(p.FrameDur, c.Duration);
					c.FadeIn = U.Clamp(c.FadeIn, 0, c.Duration); // fades only work from the ends, never past them
					c.FadeOut = U.Clamp(c.FadeOut, 0, c.Duration - c.FadeIn);
					// The transition length is clamped to between two frames and the shorter of
					// this clip and the one before it.
					if (c.Trans != null) {
						Clip a = PrevAdjacent(p, t, c);
						if (a == null) c.Trans = null; // a transition with nothing behind it isn't one
						else c.TransDur = U.Clamp(c.TransDur, 2 * p.FrameDur, System.Math.Min(a.Duration, c.Duration));
					}
				}
			}
		}

		/// <summary>How far a clip's start could move left – limited by the source before its in point
		/// and by the clip before it.</summary>
		public static double RoomLeft(Project p, Track t, Clip c, System.Collections.Generic.ICollection<Clip> ignore) {
			double s = c.Start;
			// The source time before the in point, in timeline seconds, is In / Speed: In 4 at
			// Speed 2 allows 2 s.
			if (c.Kind == ClipKind.Video || c.Kind == ClipKind.Audio) s = System.Math.Min(s, c.In / c.Speed);
			// Each earlier clip not in 'ignore' limits the room to the gap behind c; the nearest
			// one gives the smallest value.
			foreach (Clip o in t.Clips)
				if (o != c && (ignore == null || !ignore.Contains(o)) && o.End <= c.Start + 1e-6)
					s = System.Math.Min(s, c.Start - o.End);
			return System.Math.Max(0, s);
		}

		public static double RoomRight(Project p, Track t, Clip c, System.Collections.Generic.ICollection<Clip> ignore) {
			double e = double.MaxValue;
			MediaItem m = p.FindMedia(c.MediaId);
			// Source left after SourceOut is counted only when the media is found with a positive
			// length. Titles and images are limited only by the next clip, and with no next clip
			// the result stays at double.MaxValue.
			if ((c.Kind == ClipKind.Video || c.Kind == ClipKind.Audio) && m != null && m.Duration > 0) e = System.Math.Min(e, (m.Duration - c.SourceOut) / c.Speed);
			foreach (Clip o in t.Clips)
				if (o != c && (ignore == null || !ignore.Contains(o)) && o.Start >= c.End - 1e-6)
					e = System.Math.Min(e, o.Start - c.End);
			return System.Math.Max(0, e);
		}

		public static void SetSpeed(Project p, Clip c, double speed) {
			// Speed is held between 0.25 and 4.
			speed = U.Clamp(speed, 0.25, 4);
			List<Clip> targets = new List<Clip>{ c }; targets.AddRange(p.Linked(c));
			foreach (Clip x in targets) {
				Track t = p.TrackOf(x); if (t == null || t.Lock) continue;
				// The source seconds covered stay the same, so the new duration is source / speed.
				// A 4 s clip at Speed 1 set to 2 becomes 2 s, so grow is -2.
				double source = x.Duration * x.Speed;
				double nd = Q(p, System.Math.Max(p.FrameDur, source / speed));
				double grow = nd - x.Duration;
				// Clips at or after x's old end shift by 'grow' before x.Duration changes, because
				// x.End still gives the old end here.
				foreach (Clip o in t.Clips) if (o != x && o.Start >= x.End - 1e-6) o.Start = Q(p, o.Start + grow); // nudge, never overlap
				x.Speed = speed; x.Duration = nd;
			}
			Normalize(p);
		}

		public static void Link(Project p, System.Collections.Generic.IEnumerable<Clip> clips) {
			// Every given clip gets one fresh id, replacing any earlier link.
			string id = U.NewId(); foreach (Clip c in clips) c.LinkId = id;
		}
		public static void Unlink(Project p, System.Collections.Generic.IEnumerable<Clip> clips) {
			// Partners outside the selection are unlinked too, through WithLinks.
			foreach (Clip c in WithLinks(p, clips)) c.LinkId = null;
		}

		/// <summary>Every place somebody might want to cut to – each edit of each clip.</summary>
		public static List<double> EditPoints(Project p) {
			// Time 0 is always included. Rounding to 6 decimals merges nearly equal float times in
			// the sorted set, and the list comes back ascending.
			SortedSet<double> s = new SortedSet<double> { 0 };
			foreach (Clip c in p.AllClips) { s.Add(System.Math.Round(c.Start, 6)); s.Add(System.Math.Round(c.End, 6)); }
			return s.ToList();
		}
	}
}
