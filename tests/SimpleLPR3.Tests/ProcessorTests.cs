/*
 * Tests one processor. It checks analyze over every input kind, country weights, look-alike
 * characters read by each country's layout, plate region corners, light characters on dark plates,
 * several plates at once, and errors raised as exceptions. Each test instance owns an engine and
 * one processor, both disposed after the test. The static helpers are shared with the pool,
 * tracker and video tests. Data builds paths under the data folder beside the assembly. ReadBmp,
 * Gray and Bgra turn a bitmap into raw pixel buffers, and Pinned lends a buffer's address to one
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SimpleLPR3;
using Xunit;

namespace SimpleLPR3.Tests
{
    public class ProcessorTests : IDisposable
    {
        readonly ISimpleLPR _lpr = EngineTests.Setup();
        readonly IProcessor _proc;

        public ProcessorTests() { _proc = _lpr.createProcessor(); }
        /// <summary>
        /// Disposes the processor before the engine that created it.
        /// </summary>
        public void Dispose() { _proc.Dispose(); _lpr.Dispose(); }

        internal static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>
        /// Asserts exactly one candidate and returns its first match text; zero or several
        /// candidates fail the assertion.
        /// </summary>
        internal static string Text(List<Candidate> cds) => Assert.Single(cds).matches[0].text;

        /// <summary>Reads a 24-bit BMP into top-down BGR rows of width * 3 bytes.</summary>
        internal static (byte[] bgr, int w, int h) ReadBmp(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            // Reads the pixel-data offset at byte 10 and the width and height at bytes 18 and 22
            // of the BMP header; the copy below assumes a positive height, i.e. rows stored
            // bottom-up.
            int off = BitConverter.ToInt32(f, 10), w = BitConverter.ToInt32(f, 18), h = BitConverter.ToInt32(f, 22);
            // Each stored row is padded to a multiple of 4 bytes, e.g. w = 5 gives 15 bytes
            // rounded up to 16.
            int stride = (w * 3 + 3) & ~3;
            var bgr = new byte[w * 3 * h];
            for (int y = 0; y < h; y++)
                Array.Copy(f, off + (h - 1 - y) * stride, bgr, y * w * 3, w * 3);
            return (bgr, w, h);
        }

        /// <summary>The picture is grey, so each BGR pixel's green byte is its grey value.</summary>
        internal static byte[] Gray(byte[] bgr) => Enumerable.Range(0, bgr.Length / 3).Select(i => bgr[i * 3 + 1]).ToArray();

        /// <summary>
        /// Output index i maps to pixel i / 4 and channel i % 4, with channel 3 set to 255; e.g. i
        /// = 6 reads bgr[1 * 3 + 2] = bgr[5], the third byte of pixel 1.
        /// </summary>
        internal static byte[] Bgra(byte[] bgr) =>
            Enumerable.Range(0, bgr.Length / 3 * 4).Select(i => i % 4 == 3 ? (byte)255 : bgr[i / 4 * 3 + i % 4]).ToArray();

        /// <summary>
        /// Pins data only while use runs and frees the handle even if use throws, so the result
        /// must not keep the pointer.
        /// </summary>
        internal static T Pinned<T>(byte[] data, Func<IntPtr, T> use)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { return use(handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
        }

        [Fact]
        public void EveryInputKindReadsThePlate()
        {
            string path = Data("plate_dark.png");
            // The same image given as bytes, as a stream and as a path must read the same text.
            Assert.Equal("AB12CDE", Text(_proc.analyze(File.ReadAllBytes(path))));
            using (var stream = File.OpenRead(path))
                Assert.Equal("AB12CDE", Text(_proc.analyze(stream)));
            Assert.Equal("AB12CDE", Text(_proc.analyze(path)));
            Assert.Equal("LK61XWN", Text(_proc.analyze(Data("lk61xwn.png"))));

            var (bgr, w, h) = ReadBmp(Data("plate_dark.bmp"));
            byte[] gray = Gray(bgr), bgra = Bgra(bgr);
            // The gray stride equals the width, and the BGR and BGRA strides are 3 and 4 times the
            // width, with weights for the blue, green and red channels.
            Assert.Equal("AB12CDE", Text(Pinned(gray, p => _proc.analyze(p, (uint)w, (uint)w, (uint)h))));
            Assert.Equal("AB12CDE", Text(Pinned(bgr, p => _proc.analyze_C3(p, (uint)w * 3, (uint)w, (uint)h, 0.114f, 0.587f, 0.299f))));
            Assert.Equal("AB12CDE", Text(Pinned(bgra, p => _proc.analyze_C4(p, (uint)w * 4, (uint)w, (uint)h, 0.114f, 0.587f, 0.299f))));
        }

        [Fact]
        public void MatchesFollowTheWeightsAndAZeroWeightDropsACountry()
        {
            // Dark characters on a light plate are reported with brightBackground true.
            var c = Assert.Single(_proc.analyze(Data("plate_dark.png")));
            Assert.True(c.brightBackground);
            // With default weights both USA and GBR read this plate, with USA first.
            Assert.Equal(new[] { "USA", "GBR" }, c.matches.Select(m => m.countryISO));
            var gbr = c.matches[1];
            Assert.Equal("United Kingdom", gbr.country);
            // Each match spans the candidate's box, and its text is its elements' glyphs in order;
            // its confidence is the mean of the element confidences to three places.
            Assert.Equal(c.bbox, gbr.bbox);
            Assert.Equal(gbr.text, new string(gbr.elements.Select(e => e.glyph).ToArray()));
            Assert.Equal(gbr.elements.Average(e => e.confidence), gbr.confidence, 3);
            // The centre of each element box must lie inside the candidate box.
            Assert.All(gbr.elements, e => Assert.True(c.bbox.Contains(e.bbox.X + e.bbox.Width / 2, e.bbox.Y + e.bbox.Height / 2)));

            _proc.set_countryWeight("GBR", 2f);
            _proc.set_countryWeight(0u, 0f);
            // Weights set on the processor change nothing until realizeCountryWeights; after that
            // call, weight 0 removes USA.
            Assert.Equal(new[] { "USA", "GBR" }, Assert.Single(_proc.analyze(Data("plate_dark.png"))).matches.Select(m => m.countryISO));
            _proc.realizeCountryWeights();
            Assert.Equal(new[] { "GBR" }, Assert.Single(_proc.analyze(Data("plate_dark.png"))).matches.Select(m => m.countryISO));

            _proc.set_countryWeight("GBR", 0f);
            _proc.realizeCountryWeights();
            // With both readers at weight zero the plate is still found but has no matches.
            Assert.Empty(Assert.Single(_proc.analyze(Data("plate_dark.png"))).matches);
        }

        [Fact]
        public void EachCountryReadsLookAlikesThroughItsLayout()
        {
            // The same glyph is read through each country layout: GBR takes it as the digit 0, USA
            // as the letter O.
            var c = Assert.Single(_proc.analyze(Data("mn07pqr.png")));
            var gbr = Assert.Single(c.matches, m => m.countryISO == "GBR");
            Assert.Equal("MN07PQR", gbr.text);
            Assert.Equal("MN07PQR", new string(gbr.elements.Select(e => e.glyph).ToArray()));
            Assert.Equal("MNO7PQR", Assert.Single(c.matches, m => m.countryISO == "USA").text);
        }

        [Fact]
        public void RegionDetectionGivesTheCornersOrZeros()
        {
            // Region detection is on by default.
            Assert.True(_proc.plateRegionDetectionEnabled);
            var c = Assert.Single(_proc.analyze(Data("plate_dark.png")));
            var v = c.plateRegionVertices;
            Assert.Equal(4, v.Length);
            // The vertices run top-left, top-right, bottom-right, bottom-left, forming an
            // axis-aligned rectangle around the box; Right and Bottom are exclusive, hence the
            // minus one.
            Assert.True(v[0].X <= c.bbox.Left && v[0].Y <= c.bbox.Top && v[1].X >= c.bbox.Right - 1 && v[1].Y == v[0].Y);
            Assert.True(v[2].X == v[1].X && v[2].Y >= c.bbox.Bottom - 1 && v[3].X == v[0].X && v[3].Y == v[2].Y);
            Assert.InRange(c.plateDetectionConfidence, 0.01f, 1f);

            _proc.plateRegionDetectionEnabled = false;
            c = Assert.Single(_proc.analyze(Data("plate_dark.png")));
            // With detection off every vertex is empty and the confidence is 0, yet the plate text
            // is still read.
            Assert.All(c.plateRegionVertices, p => Assert.True(p.IsEmpty));
            Assert.Equal(0f, c.plateDetectionConfidence);
            Assert.Equal("AB12CDE", c.matches[0].text);
        }

        [Fact]
        public void LightCharactersOnDarkPlatesAndSeveralPlatesAreRead()
        {
            var c = Assert.Single(_proc.analyze(Data("plate_light.png")));
            Assert.False(c.brightBackground);
            // Every country reads this plate, with look-alikes differing by layout, and the
            // matches come in table order USA, GBR, ESP, FRA.
            Assert.Equal(new[] { "1234BCD/USA", "IZ34BCD/GBR", "1234BCD/ESP", "IZ348CD/FRA" }, c.matches.Select(m => m.text + "/" + m.countryISO));

            // Sorting by box X gives the two plates a fixed order.
            var texts = _proc.analyze(Data("two_plates.png")).OrderBy(x => x.bbox.X).Select(x => x.matches[0].text);
            Assert.Equal(new[] { "AB123CD", "XY7890" }, texts);
            Assert.Empty(_proc.analyze(Data("no_plate.png")));
        }

        [Fact]
        public void BadInputAndSettingsReachTheCallerAsExceptions()
        {
            // Undecodable bytes, a missing file, a null pointer and a bad size each throw with a
            // message naming the cause.
            Assert.Contains("decoded", Assert.Throws<Exception>(() => _proc.analyze(new byte[] { 1, 2, 3, 4 })).Message);
            string missing = Data("missing.png");
            Assert.Contains(missing, Assert.Throws<Exception>(() => _proc.analyze(missing)).Message);
            Assert.Contains("NULL", Assert.Throws<Exception>(() => _proc.analyze(IntPtr.Zero, 8, 8, 8)).Message);
            // An 8-byte buffer described with width 0 and height 1 is refused on its size.
            Assert.Contains("size", Assert.Throws<Exception>(() => Pinned(new byte[8], p => _proc.analyze_C3(p, 8, 0, 1, 1, 1, 1))).Message);

            // The contrast factor defaults to 0 and accepts 0.5; 1.5 throws and leaves 0.5 in
            // place.
            Assert.Equal(0f, _proc.contrastSensitivityFactor);
            _proc.contrastSensitivityFactor = 0.5f;
            Assert.Equal(0.5f, _proc.contrastSensitivityFactor);
            Assert.Throws<Exception>(() => _proc.contrastSensitivityFactor = 1.5f);
            Assert.Equal(0.5f, _proc.contrastSensitivityFactor);
            // Cropping to the plate region is off by default and can be switched on.
            Assert.False(_proc.cropToPlateRegionEnabled);
            _proc.cropToPlateRegionEnabled = true;
            Assert.True(_proc.cropToPlateRegionEnabled);
        }
    }
}
