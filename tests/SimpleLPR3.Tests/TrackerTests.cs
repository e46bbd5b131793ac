/*
 * Tests the plate tracker, which groups per-frame candidates into tracks. It publishes a track as
 * new once it qualifies, and reports it closed when it goes idle or on flush. Analyse caches each
 * image's candidates per test instance, so repeated frames feed the same list, and Text reads a
 * track's representative first match. Frames are given as an id and timestamp with a candidate
 * list, as a video frame, or as a raw pixel buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleLPR3;
using Xunit;

namespace SimpleLPR3.Tests
{
    public class TrackerTests : IDisposable
    {
        readonly ISimpleLPR _lpr = EngineTests.Setup();
        readonly IProcessor _proc;
        readonly Dictionary<string, List<Candidate>> _analysed = new Dictionary<string, List<Candidate>>();

        public TrackerTests() { _proc = _lpr.createProcessor(); }
        public void Dispose() { _proc.Dispose(); _lpr.Dispose(); }

        List<Candidate> Analyse(string image) =>
            _analysed.TryGetValue(image, out var c) ? c : _analysed[image] = _proc.analyze(ProcessorTests.Data(image));

        static string Text(ITrackedPlateCandidate t) => t.representativeCandidate.matches[0].text;

        [Fact]
        public void APlateIsPublishedAfterItsWindowAndCountThenClosedWhenIdle()
        {
            // The setup parameters are passed by position: two float windows, a count of 3 and a
            // size of 128 by 32, which matches the thumbnails checked in
            // ThumbnailsAreCutFromTheFramesPixels.
            using var tracker = _lpr.createPlateCandidateTracker(new PlateCandidateTrackerSetupParms(1.0f, 1.0f, 3, 128, 32));
            // Frame id i is shown at i * 0.5 s: AB123CD and XY7890 in frames 0-3, 1234BCD in frames 0-1 only.
            var shown = new[] { "two_plates.png", "two_plates.png", "two_plates.png", "two_plates.png", "no_plate.png", "no_plate.png", "no_plate.png" };
            var published = new List<(uint frame, string text)>();
            var closed = new List<ITrackedPlateCandidate>();
            for (uint i = 0; i < shown.Length; i++)
            {
                // For frames 0 and 1 the light plate is fed first under the same frame id and
                // timestamp, and that call must publish nothing.
                if (i < 2)
                    Assert.Empty(tracker.processFrameCandidates(i, i * 0.5, Analyse("plate_light.png")).NewTracks);
                var result = tracker.processFrameCandidates(i, i * 0.5, Analyse(shown[i]));
                published.AddRange(result.NewTracks.Select(t => (i, Text(t))));
                closed.AddRange(result.ClosedTracks);
            }
            // Both plates seen in frames 0-3 are published at frame 2, their third detection;
            // 1234BCD, seen only twice, is never published.
            Assert.Equal(new[] { (2u, "AB123CD"), (2u, "XY7890") }, published.OrderBy(p => p.text));
            Assert.Equal(new[] { "AB123CD", "XY7890" }, closed.Select(Text).OrderBy(t => t));
            foreach (var t in closed)
            {
                // Each closed track runs from frame 0 at 0 s to frame 3 at 1.5 s.
                Assert.Equal((0u, 0.0, 3u, 1.5), (t.firstDetectionFrameId, t.firstDetectionTimestamp, t.newestDetectionFrameId, t.newestDetectionTimestamp));
                Assert.InRange(t.representativeFrameId, 0u, 3u);
                Assert.Equal(t.representativeFrameId * 0.5, t.representativeTimestamp);
                // There is no thumbnail, since only candidate lists were given and no pixels.
                Assert.Null(t.representativeThumbnail);
            }
            // Everything was closed during the loop, so flush has nothing new to publish.
            Assert.Empty(tracker.flush().NewTracks);
        }

        [Fact]
        public void FlushPublishesWhatQualifiesAndClosesEverything()
        {
            // Three detections 0.1 s apart within windows of 5 still publish nothing during the
            // loop; frame 3 holds only the light plate.
            using var tracker = _lpr.createPlateCandidateTracker(new PlateCandidateTrackerSetupParms(5f, 5f, 3, 0, 0));
            for (uint i = 0; i < 3; i++)
                Assert.Empty(tracker.processFrameCandidates(i, i * 0.1, Analyse("plate_dark.png")).NewTracks);
            tracker.processFrameCandidates(3, 0.3, Analyse("plate_light.png"));
            // Flush publishes the qualifying track and closes it; the light plate seen once
            // appears in neither list, and a second flush finds nothing.
            var result = tracker.flush();
            Assert.Equal("AB12CDE", Text(Assert.Single(result.NewTracks)));
            Assert.Equal("AB12CDE", Text(Assert.Single(result.ClosedTracks)));
            Assert.Empty(tracker.flush().ClosedTracks);
        }

        [Fact]
        public void ThumbnailsAreCutFromTheFramesPixels()
        {
            using var tracker = _lpr.createPlateCandidateTracker(new PlateCandidateTrackerSetupParms(0.5f, 1f, 3, 128, 32));
            using var source = _lpr.openVideoSource(VideoTests.VideoPath, FrameFormat.FRAME_FORMAT_BGR24, 0, 0);
            ITrackedPlateCandidate track = null;
            for (int i = 0; i < 3; i++)
                using (var frame = source.nextFrame())
                {
                    // Giving the frame lets the tracker take the id and timestamp from it and cut
                    // a thumbnail; the track is published at the third frame, i == 2.
                    var news = tracker.processFrameCandidates(_proc.analyze(frame), frame).NewTracks;
                    Assert.Equal(i == 2 ? 1 : 0, news.Count);
                    track = news.FirstOrDefault() ?? track;
                }
            // Video frames are 0.25 s apart, so frame 2 is at 0.5 s.
            Assert.Equal((0u, 0.0, 2u, 0.5), (track.firstDetectionFrameId, track.firstDetectionTimestamp, track.newestDetectionFrameId, track.newestDetectionTimestamp));
            using (var thumb = track.representativeThumbnail)
            {
                Assert.Equal((FrameFormat.FRAME_FORMAT_BGR24, 128u, 32u), (thumb.format, thumb.width, thumb.height));
                // The thumbnail keeps the frame format and carries the representative frame's
                // number and timestamp.
                Assert.Equal((track.representativeFrameId, track.representativeTimestamp), (thumb.sequenceNumber, thumb.timestamp));
            }

            var (bgr, w, h) = ProcessorTests.ReadBmp(ProcessorTests.Data("plate_dark.bmp"));
            var gray = ProcessorTests.Gray(bgr);
            // Frames 10-12, at 5, 5.25 and 5.5 s, are fed as a pinned GRAY8 buffer, with ids apart
            // from the video frames.
            for (uint i = 0; i < 3; i++)
                ProcessorTests.Pinned(gray, p => tracker.processFrameCandidates(10 + i, 5 + i * 0.25, Analyse("plate_dark.png"), FrameFormat.FRAME_FORMAT_GRAY8, p, (uint)w, (uint)w, (uint)h));
            // The track that starts at frame 10 is told apart from the video track by its first
            // frame id.
            var flushed = tracker.flush().ClosedTracks.Single(t => Text(t) == "AB12CDE" && t.firstDetectionFrameId == 10);
            using (var thumb = flushed.representativeThumbnail)
                Assert.Equal((FrameFormat.FRAME_FORMAT_GRAY8, 128u, 32u), (thumb.format, thumb.width, thumb.height));
        }

        [Fact]
        public void APlainListIsRefused()
        {
            using var tracker = _lpr.createPlateCandidateTracker(PlateCandidateTrackerSetupParms.Default);
            var copy = new List<Candidate>(Analyse("plate_dark.png"));
            // A List copy of the analysed candidates is refused with NotSupportedException,
            // whereas the list returned by the processor is accepted elsewhere.
            Assert.Throws<NotSupportedException>(() => tracker.processFrameCandidates(0, 0, copy));
        }
    }
}
