/*
 * Exercises the video-cut model through xUnit facts, each starting from a fresh "1080p30" project
 * and checking track contents, clip timing, links and fades after one or more Edits calls. The
 * helpers Media and Add put media and clips into the project directly, bypassing Edits, so a test
 * can set up an exact layout before the edit under test runs. Edits.Place is used wherever the
 * test needs placement behaviour itself, such as frame snapping, overwriting and linked audio. The
 * two round-trip facts check saving to a file and to a snapshot string, and how loading treats a
 * bad root and missing or misordered tracks.
 */
using System.IO;
using System.Linq;
using Dratazo.Cut;
using Xunit;

namespace Dratazo.Tests.Cut
{
    public class CutTests
    {
        /// <summary>
        /// The facts expect a new project to have two video and two audio tracks: they use
        /// VideoBottomUp[1] directly, and adding a third video track raises the audio count to
        /// three.
        /// </summary>
        static Project New() { return Project.Create(ProjectPreset.Find("1080p30")); }

        static MediaItem Media(Project p, MediaKind kind, double dur, bool audio)
        {
            // The path joins kind and duration so items of different length get different paths;
            // only Video items have a picture, while sound is set separately by the audio flag.
            var m = new MediaItem { Path = "/media/" + kind + dur + ".mp4", Kind = kind, Duration = dur, Width = 1280, Height = 720, Fps = 30,
                                    HasVideo = kind == MediaKind.Video, HasAudio = audio };
            p.Media.Add(m);
            return m;
        }

        static Clip Add(Project p, Track t, double start, double dur, MediaItem m)
        {
            // The clip kind follows the track's kind, and the clip uses its start and duration
            // exactly as given, with no frame snapping, overwrite or linked audio.
            var c = new Clip { Kind = t.Kind == TrackKind.Video ? ClipKind.Video : ClipKind.Audio, MediaId = m.Id, Start = start, Duration = dur };
            t.Clips.Add(c);
            // Sorting after the add keeps Clips in start order, which the facts rely on when they
            // read clips by index.
            t.Sort();
            return c;
        }

        [Fact]
        public void ProjectSurvivesFileAndSnapshotRoundTrips()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string media = Path.Combine(dir, "clip.mp4");
            // An empty file is enough, because only its existence matters for the Missing check
            // after loading.
            File.WriteAllText(media, "");
            var p = New();
            var m = Media(p, MediaKind.Video, 12, true);
            m.Path = media;
            var placed = Edits.Place(p, m, p.VideoBottomUp[0], 1);
            var v = placed[0];
            // Each field gets a value other than its default, so a field the save drops would show
            // up as a difference after reloading.
            v.Brightness = 0.2; v.BW = true; v.Scale = 0.5; v.PosX = 0.1; v.CropR = 0.25; v.Opacity = 0.8; v.FadeOut = 1.5;
            Edits.SetSpeed(p, v, 2);
            // Title text with a newline and Bold turned off check that multi-line text and a false
            // flag both survive.
            Edits.AddTitle(p, p.VideoBottomUp[1], 2, 3, new TitleSpec { Text = "Hello\nthere", Position = "Top", Anim = "Typewriter", Bold = false, Box = true });
            p.Tracks[0].Mute = true; p.AudioTracks.Last().Solo = true;
            p.Playhead = 2.5; p.MarkIn = 1; p.MarkOut = 4; p.Zoom = 80;

            string file = Path.Combine(dir, "edit.cwcut");
            p.Save(file);
            var back = Project.Load(file);
            // Matching XML from the original and the reloaded project covers every saved field;
            // the checks below pin a few values on their own.
            Assert.Equal(p.ToXml(file).ToString(), back.ToXml(file).ToString());
            Assert.False(back.Media[0].Missing);
            var bv = back.FindClip(v.Id);
            Assert.Equal(2, bv.Speed);
            Assert.True(bv.BW);
            Assert.Equal(v.LinkId, bv.LinkId);
            var title = back.AllClips.Single(c => c.Kind == ClipKind.Title).Title;
            Assert.Equal("Hello\nthere", title.Text);
            Assert.False(title.Bold);
            Assert.Equal(4, back.MarkOut);

            string snap = p.Snapshot();
            // Reading a snapshot back and snapshotting it again must give the same string.
            Assert.Equal(snap, Project.FromSnapshot(snap).Snapshot());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoadRejectsWhatIsNotAProjectAndRepairsMissingTracks()
        {
            // A root element other than cwcut is refused with InvalidDataException, not read as an
            // empty project.
            Assert.Throws<InvalidDataException>(() => Project.FromSnapshot("<cwvec/>"));
            // Audio written before video comes back below it, with its clips in time order.
            var p = Project.FromSnapshot("<cwcut><track kind='Audio'><clip kind='Audio' start='3' dur='2'/><clip kind='Audio' start='0' dur='1'/></track>"
                + "<track kind='Video'/><track kind='Video'/></cwcut>");
            // Track names run from the top video track down to the audio tracks, and the two video
            // tracks written after the audio still end up above it.
            Assert.Equal(new[] { "V2", "V1", "A1" }, p.Tracks.Select(t => t.Name).ToArray());
            // The clips were written at 3 and then 0; after loading they are in start order.
            Assert.Equal(new double[] { 0, 3 }, p.Tracks[2].Clips.Select(c => c.Start).ToArray());
            // A file without tracks still gets one of each.
            Assert.Equal(new[] { "V1", "A1" }, Project.FromSnapshot("<cwcut/>").Tracks.Select(t => t.Name).ToArray());
        }

        [Fact]
        public void OverwritePlaceSplitsTheClipUnderIt()
        {
            // The example at Edits.ClearRange: clip 0–10 with In 2 and Speed 2, cleared 4–6.
            var p = New();
            var v1 = p.VideoBottomUp[0];
            var under = Add(p, v1, 0, 10, Media(p, MediaKind.Video, 30, false));
            under.In = 2; under.Speed = 2; under.LinkId = "L"; under.FadeOut = 1;
            string id = under.Id;
            // The placed media has no sound, so Place returns only the one video clip, which lands
            // 4–6 inside the clip underneath.
            var placed = Edits.Place(p, Media(p, MediaKind.Video, 2, false), v1, 4);

            Assert.Equal(3, v1.Clips.Count);
            var head = v1.Clips[0]; var mid = v1.Clips[1]; var tail = v1.Clips[2];
            Assert.Equal(id, head.Id);
            Assert.Equal(4, head.Duration, 6);
            Assert.Equal("L", head.LinkId);
            // The head ends where the new clip starts, so its fade-out is dropped, while the tail
            // below keeps it.
            Assert.Equal(0, head.FadeOut);
            Assert.Same(placed[0], mid);
            Assert.Equal(6, tail.Start, 6);
            Assert.Equal(4, tail.Duration, 6);
            // The tail starts 6 timeline seconds into the original clip, which at Speed 2 is 12
            // source seconds, so its In is 2 + 12 = 14.
            Assert.Equal(14, tail.In, 6);
            Assert.NotEqual(id, tail.Id);
            // The tail is a new clip with a new Id and no link; only the head keeps link "L".
            Assert.Null(tail.LinkId);
            Assert.Equal(1, tail.FadeOut);
        }

        [Fact]
        public void PlacingVideoWithSoundAddsLinkedAudioOnThePairedTrack()
        {
            var p = New();
            var m = Media(p, MediaKind.Video, 6, true);
            // The media is a video with sound, so Place returns the video clip first and its
            // linked audio clip second.
            var first = Edits.Place(p, m, p.VideoBottomUp[0], 1.01);
            Assert.Equal(2, first.Count);
            Assert.Equal(ClipKind.Audio, first[1].Kind);
            // The audio goes on the audio track paired with the first video track.
            Assert.Same(p.AudioTracks.First(), p.TrackOf(first[1]));
            Assert.NotNull(first[0].LinkId);
            Assert.Equal(first[0].LinkId, first[1].LinkId);
            // Snapped to the frame: 1.01 s at 30 fps is frame 30.
            Assert.Equal(1, first[1].Start, 6);
            Assert.Equal(6, first[1].Duration, 6);

            // Video track 3 needs audio track 3, which does not exist yet.
            var v3 = p.AddTrack(TrackKind.Video);
            // Placing on the third video track creates the third audio track that it pairs with.
            var third = Edits.Place(p, m, v3, 0);
            Assert.Equal(3, p.AudioTracks.Count());
            Assert.Same(p.AudioTracks.Last(), p.TrackOf(third[1]));
            // Each placement gets its own link id, even when the same media is placed twice.
            Assert.NotEqual(first[0].LinkId, third[0].LinkId);
        }

        [Fact]
        public void SplitAtCutsLinkedClipsAndSkipsLockedTracks()
        {
            var p = New();
            var placed = Edits.Place(p, Media(p, MediaKind.Video, 6, true), p.VideoBottomUp[0], 0);
            placed[0].FadeIn = 1; placed[0].FadeOut = 1;
            // This second clip on the upper track is outside the selection, so the first split
            // leaves it whole.
            var other = Add(p, p.VideoBottomUp[1], 0, 6, p.Media[0]);
            string oldLink = placed[0].LinkId;

            // The split returns 1, although both the selected video and its linked audio are cut
            // in two.
            Assert.Equal(1, Edits.SplitAt(p, 2, new[] { placed[0] }));
            var v = p.VideoBottomUp[0].Clips; var a = p.AudioTracks.First().Clips;
            Assert.Equal(2, v.Count);
            Assert.Equal(2, a.Count);
            Assert.Single(p.VideoBottomUp[1].Clips);
            Assert.Equal(2, v[1].In, 6);
            // The left pieces keep the old link and the right pieces share a new one, so each half
            // stays paired with its own sound.
            Assert.Equal(oldLink, v[0].LinkId);
            Assert.NotEqual(oldLink, v[1].LinkId);
            Assert.Equal(v[1].LinkId, a[1].LinkId);
            Assert.Equal(1, v[0].FadeIn);
            Assert.Equal(0, v[0].FadeOut);
            Assert.Equal(0, v[1].FadeIn);
            // The fade-in stays on the left piece and the fade-out moves to the right piece,
            // because each fade belongs to an outer edge of the original clip.
            Assert.Equal(1, v[1].FadeOut);

            // With no selection every unlocked track is cut.
            p.VideoBottomUp[0].Lock = true;
            // With the bottom video track locked, the clips cut at 4 are the upper video clip and
            // the audio piece from 2 to 6; that audio is still cut although its linked video sits
            // on the locked track.
            Assert.Equal(2, Edits.SplitAt(p, 4, null));
            Assert.Equal(2, p.VideoBottomUp[0].Clips.Count);
            Assert.Equal(2, p.VideoBottomUp[1].Clips.Count);
            Assert.Equal(3, p.AudioTracks.First().Clips.Count);
        }

        [Fact]
        public void RippleDeleteClosesTheGapOnItsOwnTracks()
        {
            var p = New();
            var v1 = p.VideoBottomUp[0];
            var m = Media(p, MediaKind.Video, 10, false);
            // Clips a 0–2, b 2–5, c 5–8 and d 10–11 on the bottom track, with a gap from 8 to 10.
            var a = Add(p, v1, 0, 2, m); var b = Add(p, v1, 2, 3, m); var c = Add(p, v1, 5, 3, m); var d = Add(p, v1, 10, 1, m);
            var above = Add(p, p.VideoBottomUp[1], 6, 2, m);

            // b and c touch, so their ranges merge and d moves back by both.
            Edits.RippleDelete(p, new[] { b, c });
            Assert.Equal(new[] { a, d }, v1.Clips.ToArray());
            // b and c together span 2–8, which is 6 seconds, so d moves from 10 back to 4.
            Assert.Equal(4, d.Start, 6);
            // The clip on the upper track does not move, because the ripple only shifts the tracks
            // of the deleted clips.
            Assert.Equal(6, above.Start, 6);

            Edits.Delete(p, new[] { a });
            // A plain Delete leaves a gap and moves nothing.
            Assert.Equal(4, d.Start, 6);
            // CloseGap at time 1 finds the gap from 0 to 4 left by a and moves d back to 0.
            Assert.True(Edits.CloseGap(p, v1, 1));
            Assert.Equal(0, d.Start, 6);
        }

        [Fact]
        public void SetSpeedChangesTheDurationAndMovesWhatFollows()
        {
            var p = New();
            var placed = Edits.Place(p, Media(p, MediaKind.Video, 10, true), p.VideoBottomUp[0], 0);
            var next = Add(p, p.VideoBottomUp[0], 10, 2, p.Media[0]);

            Edits.SetSpeed(p, placed[0], 2);
            // At speed 2, 10 source seconds play in 5 seconds, and the linked audio gets the same
            // speed and duration.
            Assert.Equal(5, placed[0].Duration, 6);
            Assert.Equal(5, placed[1].Duration, 6);
            Assert.Equal(2, placed[1].Speed);
            // The clip at 10 moves back by the 5 seconds the sped-up clip gave up.
            Assert.Equal(5, next.Start, 6);
            Assert.Equal(10, placed[0].SourceOut, 6);

            // The speed is held to 0.25–4×; the source seconds used stay the same.
            Edits.SetSpeed(p, placed[0], 10);
            Assert.Equal(4, placed[0].Speed);
            // A request of 10 is held to 4, and the same 10 source seconds then last 10 / 4 = 2.5
            // seconds.
            Assert.Equal(2.5, placed[0].Duration, 6);
        }

        [Fact]
        public void TransitionAtACutAndFadeAtAFreeEdge()
        {
            var p = New();
            var m = Media(p, MediaKind.Video, 4, true);
            var first = Edits.Place(p, m, p.VideoBottomUp[0], 0);
            // Two 4-second clips with sound, placed end to end, meet in a cut at 4.
            var second = Edits.Place(p, m, p.VideoBottomUp[0], 4);

            // The call returns the transition's display name, while the clip stores the lowercase
            // id it was given.
            Assert.Equal("Wipe", Edits.ApplyTransition(p, second[0], "wipe", 10));
            Assert.Equal("wipe", second[0].Trans);
            Assert.Equal(4, second[0].TransDur, 6);   // capped by the clips it joins
            Assert.Equal("dissolve", second[1].Trans);   // the sound crossfades
            Assert.Equal(4, Edits.TransLength(p, p.VideoBottomUp[0], second[0]), 6);

            // The first clip has nothing before it at 0, so a dissolve becomes a fade from black,
            // set as FadeIn on both the video and its linked audio rather than as a transition.
            Assert.Equal("Fade from black", Edits.ApplyTransition(p, first[0], "dissolve", 0.5));
            Assert.Null(first[0].Trans);
            Assert.Equal(0.5, first[0].FadeIn, 6);
            Assert.Equal(0.5, first[1].FadeIn, 6);

            // A clip on an audio track with nothing before it gets a plain fade-in instead.
            var music = Edits.Place(p, Media(p, MediaKind.Audio, 8, true), p.AudioTracks.Last(), 0)[0];
            Assert.Equal("Fade in", Edits.ApplyTransition(p, music, "dissolve", 2));
            Assert.Equal(2, music.FadeIn, 6);

            // Moving the second clip away leaves its transition with nothing behind it.
            second[0].Start = 6;
            // Normalize removes the transition once the clip no longer meets another, here because
            // a gap is open from 4 to 6.
            Edits.Normalize(p);
            Assert.Null(second[0].Trans);
        }
    }
}
