/*
 * Tests video sources opened from a file. The tests read every frame to end of file in a chosen
 * format, check size caps that keep the aspect ratio, reconnect, analyse whole frames or a region,
 * save a frame as JPEG, and open a missing source. ManagedFrame implements IVideoFrame over a
 * pinned managed gray buffer, so analyze can be given a frame the library did not produce.
 * VideoPath is shared with the pool and tracker tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SimpleLPR3;
using Xunit;

namespace SimpleLPR3.Tests
{
    public class VideoTests : IDisposable
    {
        readonly ISimpleLPR _lpr = EngineTests.Setup();
        readonly IProcessor _proc;
        internal static readonly string VideoPath = ProcessorTests.Data("plate.mp4");

        public VideoTests() { _proc = _lpr.createProcessor(); }
        public void Dispose() { _proc.Dispose(); _lpr.Dispose(); }

        /// <summary>A frame of the test's own over a managed GRAY8 buffer.</summary>
        sealed class ManagedFrame : IVideoFrame
        {
            /// <summary>
            /// The buffer stays pinned for the frame's whole life and Dispose frees it, so data is
            /// valid only until then.
            /// </summary>
            GCHandle _pin;
            /// <summary>
            /// The width step equals the width, since GRAY8 has one byte per pixel and the rows are
            /// packed.
            /// </summary>
            public ManagedFrame(byte[] gray, uint w, uint h) { _pin = GCHandle.Alloc(gray, GCHandleType.Pinned); width = widthStep = w; height = h; }
            public uint sequenceNumber => 7;
            public double timestamp => 0.5;
            public FrameFormat format => FrameFormat.FRAME_FORMAT_GRAY8;
            public uint width { get; }
            public uint height { get; }
            public uint widthStep { get; }
            public IntPtr data => _pin.AddrOfPinnedObject();
            /// <summary>
            /// Saving this frame is not supported.
            /// </summary>
            public void saveAsJPEG(string imgPath, int quality) => throw new NotSupportedException();
            public void Dispose() => _pin.Free();
        }

        [Fact]
        public void ReadingTheWholeFileGivesEveryFrameThenEof()
        {
            // Caps of 0 and 0 keep the native 480 by 240 size.
            using var source = _lpr.openVideoSource(VideoPath, FrameFormat.FRAME_FORMAT_GRAY8, 0, 0);
            Assert.False(source.isLiveSource);
            Assert.Equal(VideoSourceState.VIDEO_SOURCE_STATE_OPEN, source.state);
            var seen = new List<(uint seq, double ts)>();
            IVideoFrame frame;
            // nextFrame returns null at end of file, after which the state is EOF.
            while ((frame = source.nextFrame()) != null)
                using (frame)
                {
                    Assert.Equal((FrameFormat.FRAME_FORMAT_GRAY8, 480u, 240u), (frame.format, frame.width, frame.height));
                    Assert.True(frame.widthStep >= 480 && frame.data != IntPtr.Zero);
                    seen.Add((frame.sequenceNumber, frame.timestamp));
                }
            Assert.Equal(VideoSourceState.VIDEO_SOURCE_STATE_EOF, source.state);
            // Twelve frames numbered 0 to 11, starting at 0 s and 0.25 s apart at the start, with
            // strictly rising timestamps.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => (uint)i), seen.Select(s => s.seq));
            Assert.Equal(0.0, seen[0].ts, 3);
            Assert.Equal(0.25, seen[1].ts, 3);
            Assert.True(seen.Zip(seen.Skip(1)).All(p => p.Second.ts > p.First.ts));
        }

        [Fact]
        public void CapsScaleDownKeepingTheAspectAndReconnectStartsOver()
        {
            // Caps of 240 wide and 200 high scale 480 by 240 to 240 by 120: the width binds and
            // the height follows the aspect ratio; a BGR24 stride is at least 3 * 240 = 720.
            using var source = _lpr.openVideoSource(VideoPath, FrameFormat.FRAME_FORMAT_BGR24, 240, 200);
            double first;
            using (var frame = source.nextFrame())
            {
                Assert.Equal((FrameFormat.FRAME_FORMAT_BGR24, 240u, 120u), (frame.format, frame.width, frame.height));
                Assert.True(frame.widthStep >= 720);
                first = frame.timestamp;
            }
            source.nextFrame().Dispose();
            // After two frames are read, reconnect starts the file over, so the next frame has the
            // first frame's timestamp.
            source.reconnect();
            Assert.Equal(VideoSourceState.VIDEO_SOURCE_STATE_OPEN, source.state);
            using (var frame = source.nextFrame())
                Assert.Equal(first, frame.timestamp);
        }

        [Fact]
        public void FramesAreReadWholeOrWithinARegion()
        {
            using var source = _lpr.openVideoSource(VideoPath, FrameFormat.FRAME_FORMAT_BGR24, 0, 0);
            using var frame = source.nextFrame();
            var whole = Assert.Single(_proc.analyze(frame));
            Assert.Equal("AB12CDE", whole.matches[0].text);

            var around = whole.bbox;
            // Grows the box by 30 pixels on every side.
            around.Inflate(30, 30);
            var inRoi = Assert.Single(_proc.analyze(frame, around));
            Assert.Equal("AB12CDE", inRoi.matches[0].text);
            // Frame coordinates, not the region's; the threshold of a region may move an edge by a pixel.
            Assert.All(new[] { (whole.bbox.Left, inRoi.bbox.Left), (whole.bbox.Top, inRoi.bbox.Top),
                               (whole.bbox.Right, inRoi.bbox.Right), (whole.bbox.Bottom, inRoi.bbox.Bottom) },
                       p => Assert.InRange(p.Item2, p.Item1 - 2, p.Item1 + 2));

            // A region without the plate gives nothing, while a region past the 480 by 240 frame,
            // e.g. x 400 + 100 = 500, throws.
            Assert.Empty(_proc.analyze(frame, new Rectangle(0, 0, 100, 60)));
            Assert.Contains("does not lie inside", Assert.Throws<Exception>(() => _proc.analyze(frame, new Rectangle(400, 200, 100, 60))).Message);
        }

        [Fact]
        public void AFrameIsSavedAsJpegOfItsSize()
        {
            // A width cap of 320 with height 0 scales the frame to 320 by 160.
            using var source = _lpr.openVideoSource(VideoPath, FrameFormat.FRAME_FORMAT_BGR24, 320, 0);
            using var frame = source.nextFrame();
            string jpeg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            frame.saveAsJPEG(jpeg, 90);
            // The JPEG is reopened as a video source to read its size back.
            using (var saved = _lpr.openVideoSource(jpeg, FrameFormat.FRAME_FORMAT_GRAY8, 0, 0))
            using (var back = saved.nextFrame())
                Assert.Equal((320u, 160u), (back.width, back.height));

            string unwritable = "/no-such-folder/frame.jpg";
            // A save that fails throws with the path in the message.
            Assert.Contains(unwritable, Assert.Throws<Exception>(() => frame.saveAsJPEG(unwritable, 90)).Message);
        }

        [Fact]
        public void AMissingSourceIsAnError()
        {
            string missing = ProcessorTests.Data("missing.mp4");
            // Opening a missing file throws at once, naming the path.
            Assert.Contains(missing, Assert.Throws<Exception>(() => _lpr.openVideoSource(missing, FrameFormat.FRAME_FORMAT_GRAY8, 0, 0)).Message);
        }

        [Fact]
        public void AFrameOfTheCallersOwnGoesThroughTheBufferFallback()
        {
            var (bgr, w, h) = ProcessorTests.ReadBmp(ProcessorTests.Data("plate_dark.bmp"));
            var gray = ProcessorTests.Gray(bgr);
            using var frame = new ManagedFrame(gray, (uint)w, (uint)h);
            // The processor must read the plate from a frame the library did not produce.
            Assert.Equal("AB12CDE", ProcessorTests.Text(_proc.analyze(frame)));
        }
    }
}
