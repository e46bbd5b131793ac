/*
 * Exercises the processor pool. Requests are launched on numbered streams, each with a request id
 * and a timestamp. The tests check the ongoing-request counts per stream and across all streams,
 * and poll results back by stream. The first test feeds every input kind the pool takes: path,
 * byte array, stream, raw gray, BGR and BGRA buffers, and video frames whole or within a region.
 * The others cover a failed request, polling an idle pool and an immediate launch refused on a
 * busy pool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SimpleLPR3;
using Xunit;
using static SimpleLPR3.IProcessorPoolConstants;

namespace SimpleLPR3.Tests
{
    public class PoolTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own engine, disposed by
        /// Dispose afterwards.
        /// </summary>
        readonly ISimpleLPR _lpr = EngineTests.Setup();

        public void Dispose() => _lpr.Dispose();

        /// <summary>
        /// Joins the first match text of every candidate in sorted order, so results compare
        /// whatever the candidate order; no candidates give an empty string.
        /// </summary>
        static string Read(IProcessorPoolResult r) => string.Join(",", r.candidates.Select(c => c.matches[0].text).OrderBy(t => t));

        [Fact]
        public void RequestsOfEveryKindOnTwoStreamsArePolledBackWithTheirIds()
        {
            using var pool = _lpr.createProcessorPool(2);
            // GBR is weighted above the others and realized on the pool, so request 10 expects GBR
            // as its top match.
            pool.set_countryWeight("GBR", 2f);
            pool.realizeCountryWeights();

            var (bgr, w, h) = ProcessorTests.ReadBmp(ProcessorTests.Data("plate_dark.bmp"));
            // Pins the gray, BGR and BGRA copies so their addresses stay fixed while the pool
            // reads them; the finally block frees them only after every result has been polled.
            var pins = new[] { ProcessorTests.Gray(bgr), bgr, ProcessorTests.Bgra(bgr) }.Select(b => GCHandle.Alloc(b, GCHandleType.Pinned)).ToArray();
            using var source = _lpr.openVideoSource(VideoTests.VideoPath, FrameFormat.FRAME_FORMAT_BGR24, 0, 0);
            // The first frame is read and discarded, so the requests below use the second frame.
            source.nextFrame().Dispose();
            using var frame = source.nextFrame();
            try
            {
                // The stream 1 requests carry timestamps 1.5, 2.5 and 3.5, which must come back
                // unchanged with their results.
                Assert.True(pool.launchAnalyze(1, 10, 1.5, TIMEOUT_INFINITE, ProcessorTests.Data("plate_dark.png")));
                Assert.True(pool.launchAnalyze(1, 11, 2.5, TIMEOUT_INFINITE, File.ReadAllBytes(ProcessorTests.Data("two_plates.png"))));
                using (var stream = File.OpenRead(ProcessorTests.Data("plate_light.png")))
                    Assert.True(pool.launchAnalyze(1, 12, 3.5, TIMEOUT_INFINITE, stream));
                // The gray stride is w bytes, BGR 3w and BGRA 4w; the three floats weigh the blue,
                // green and red channels in buffer order.
                Assert.True(pool.launchAnalyze(2, 20, 0, TIMEOUT_INFINITE, pins[0].AddrOfPinnedObject(), (uint)w, (uint)w, (uint)h));
                Assert.True(pool.launchAnalyze_C3(2, 21, 0, TIMEOUT_INFINITE, pins[1].AddrOfPinnedObject(), (uint)w * 3, (uint)w, (uint)h, 0.114f, 0.587f, 0.299f));
                Assert.True(pool.launchAnalyze_C4(2, 22, 0, TIMEOUT_INFINITE, pins[2].AddrOfPinnedObject(), (uint)w * 4, (uint)w, (uint)h, 0.114f, 0.587f, 0.299f));
                Assert.True(pool.launchAnalyze(2, 23, TIMEOUT_INFINITE, frame));
                // A 100 by 60 region in the top-left corner holds no plate, so request 24 reads as
                // an empty string.
                Assert.True(pool.launchAnalyze(2, 24, TIMEOUT_INFINITE, frame, new Rectangle(0, 0, 100, 60)));
                // Three requests on stream 1 and five on stream 2 make eight across STREAM_ID_ANY.
                Assert.Equal((3u, 5u, 8u), (pool.get_ongoingRequestCount(1), pool.get_ongoingRequestCount(2), pool.get_ongoingRequestCount(STREAM_ID_ANY)));

                var first = new Dictionary<uint, (double, string)>();
                // Polling stream 1 three times returns only its own results, in no fixed order, so
                // they are keyed by request id.
                for (int i = 0; i < 3; i++)
                    using (var r = pool.pollNextResult(1, TIMEOUT_INFINITE))
                    {
                        Assert.Equal(1, r.streamId);
                        Assert.Null(r.errorInfo);
                        first[r.requestId] = (r.timestamp, Read(r));
                        if (r.requestId == 10)
                            Assert.Equal("GBR", r.candidates[0].matches[0].countryISO);
                    }
                // Stream 1 is drained, while all five stream 2 results are still counted as
                // ongoing until polled.
                Assert.Equal((0u, 5u), (pool.get_ongoingRequestCount(1), pool.get_ongoingRequestCount(STREAM_ID_ANY)));
                Assert.Equal((1.5, "AB12CDE"), first[10]);
                Assert.Equal((2.5, "AB123CD,XY7890"), first[11]);
                Assert.Equal((3.5, "IZ34BCD"), first[12]);

                var second = new Dictionary<uint, string>();
                // Polls any stream until nothing is pending; only stream 2 remains, and frame
                // requests carry the frame's own timestamp since none is passed in.
                while (pool.get_ongoingRequestCount(STREAM_ID_ANY) > 0)
                    using (var r = pool.pollNextResult(STREAM_ID_ANY, TIMEOUT_INFINITE))
                    {
                        Assert.Equal(2, r.streamId);
                        second[r.requestId] = Read(r);
                        if (r.requestId >= 23)
                            Assert.Equal(frame.timestamp, r.timestamp);
                    }
                Assert.Equal(new[] { 20u, 21u, 22u, 23u, 24u }, second.Keys.OrderBy(k => k));
                Assert.All(second.Where(p => p.Key != 24), p => Assert.Equal("AB12CDE", p.Value));
                Assert.Equal("", second[24]);
            }
            finally
            {
                foreach (var pin in pins)
                    pin.Free();
            }
        }

        [Fact]
        public void AFailedRequestCarriesItsErrorAndAnIdlePoolGivesNothing()
        {
            using var pool = _lpr.createProcessorPool(1);
            // An idle pool gives null, both at once with TIMEOUT_IMMEDIATE and after a timeout of
            // 50 on a given stream.
            Assert.Null(pool.pollNextResult(STREAM_ID_ANY, TIMEOUT_IMMEDIATE));
            Assert.Null(pool.pollNextResult(3, 50));

            string missing = ProcessorTests.Data("missing.png");
            // The launch itself succeeds on a missing file; the failure shows only in the polled
            // result, as errorInfo naming the path with no candidates.
            Assert.True(pool.launchAnalyze(3, 7, 0, TIMEOUT_INFINITE, missing));
            using var r = pool.pollNextResult(3, TIMEOUT_INFINITE);
            Assert.Equal(7u, r.requestId);
            Assert.Contains(missing, r.errorInfo.Message);
            Assert.Empty(r.candidates);
        }

        [Fact]
        public void AnImmediateLaunchOnABusyPoolIsRefused()
        {
            using var pool = _lpr.createProcessorPool(1);
            string path = ProcessorTests.Data("two_plates.png");
            Assert.True(pool.launchAnalyze(0, 1, 0, TIMEOUT_INFINITE, path));
            // With the single processor busy on request 1, an immediate launch returns false
            // instead of waiting.
            Assert.False(pool.launchAnalyze(0, 2, 0, TIMEOUT_IMMEDIATE, path));
            using (var r = pool.pollNextResult(0, TIMEOUT_INFINITE))
                Assert.Equal(1u, r.requestId);
            // The refused request 2 was never counted, so polling request 1 leaves stream 0 empty.
            Assert.Equal(0u, pool.get_ongoingRequestCount(0));
        }
    }
}
