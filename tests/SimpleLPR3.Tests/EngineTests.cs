/*
 * Checks the engine made by SimpleLPR.Setup: finding its native library, the four countries in
 * fixed table order, and errors for a bad country index or code. It also checks that country
 * weights reach only processors created after realizeCountryWeights, the version floor, and that
 * product keys are refused. Each test builds its own engine and disposes it, so no state carries
 * from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using SimpleLPR3;
using Xunit;

namespace SimpleLPR3.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Shared by the pool, processor, tracker and video tests, which all build their engine
        /// through it with default EngineSetupParms and no folder argument.
        /// </summary>
        internal static ISimpleLPR Setup() => SimpleLPR.Setup(new EngineSetupParms());

        [Fact]
        public void SetupFindsTheEngineBesideTheAssemblyOrInAGivenFolder()
        {
            using (var lpr = Setup())
                Assert.Equal(4u, lpr.numSupportedCountries);
            using (var lpr = SimpleLPR.Setup(AppContext.BaseDirectory, new EngineSetupParms()))
                Assert.Equal("USA", lpr.get_countryCode(0));
        }

        [Fact]
        public void SetupFailsWithoutTheLibraryOrWithGpu()
        {
            // A fresh empty temp folder, so the native library cannot be found there and Setup
            // must throw with a message naming the library.
            string empty = Directory.CreateTempSubdirectory().FullName;
            var ex = Assert.Throws<Exception>(() => SimpleLPR.Setup(empty, new EngineSetupParms()));
            Assert.StartsWith("libSimpleLPR3.so not found", ex.Message);

            // With GPU classification asked for, creating the engine is expected to fail, with the
            // missing CUDA device given as the reason inside the message.
            ex = Assert.Throws<Exception>(() => SimpleLPR.Setup(new EngineSetupParms { enableClassificationWithGPU = true }));
            Assert.StartsWith("Unable to create engine: ", ex.Message);
            Assert.Contains("no CUDA device", ex.Message);
        }

        [Fact]
        public void CountriesAreListedInTableOrder()
        {
            using var lpr = Setup();
            Assert.Equal(new[] { "USA", "GBR", "ESP", "FRA" },
                new[] { 0u, 1u, 2u, 3u }.Select(lpr.get_countryCode));
            // Index 7 lies past the four countries, so the message must name the bad index; the
            // unknown code 'XYZ' and index 4 for a setter are checked the same way.
            Assert.Contains("7", Assert.Throws<Exception>(() => lpr.get_countryCode(7)).Message);
            Assert.Contains("'XYZ'", Assert.Throws<Exception>(() => lpr.get_countryWeight("XYZ")).Message);
            Assert.Contains("4", Assert.Throws<Exception>(() => lpr.set_countryWeight(4u, 2f)).Message);
        }

        [Fact]
        public void WeightsStayPendingUntilRealized()
        {
            using var lpr = Setup();
            Assert.Equal(1f, lpr.get_countryWeight(2u));
            // Weights can be set by ISO code or by index, and get_countryWeight reports the
            // pending value at once, e.g. ESP at index 2 reads 0.5.
            lpr.set_countryWeight("ESP", 0.5f);
            lpr.set_countryWeight(3u, 0f);
            Assert.Equal(0.5f, lpr.get_countryWeight(2u));
            Assert.Equal(0f, lpr.get_countryWeight("FRA"));

            // A processor made before realizeCountryWeights still sees the default 1, so pending
            // weights reach only processors created after the call.
            using (var before = lpr.createProcessor())
                Assert.Equal(1f, before.get_countryWeight("ESP"));
            lpr.realizeCountryWeights();
            using (var after = lpr.createProcessor())
            {
                Assert.Equal(0.5f, after.get_countryWeight("ESP"));
                Assert.Equal(0f, after.get_countryWeight(3u));
            }
        }

        [Fact]
        public void VersionIsTheStandInsOwn()
        {
            using var lpr = Setup();
            var v = lpr.versionNumber;
            // Compares the first three version parts as a tuple, so 3.5.5 or later passes: 3.6.0
            // passes and 3.5.4 fails. The failure message shows all four parts.
            Assert.True((v.A, v.B, v.C).CompareTo((3, 5, 5)) >= 0, $"{v.A}.{v.B}.{v.C}.{v.D}");
        }

        [Fact]
        public void EveryProductKeyIsRefused()
        {
            using var lpr = Setup();
            // A GUID in the name keeps the path from existing, so the error must name the file.
            string missing = Path.Combine(Path.GetTempPath(), "no-such-key-" + Guid.NewGuid() + ".xml");
            Assert.Contains(missing, Assert.Throws<Exception>(() => lpr.set_productKey(missing)).Message);

            // An existing file and raw bytes are both answered with 'not valid', whatever their
            // content.
            string keyFile = Path.GetTempFileName();
            File.WriteAllText(keyFile, "<key>anything</key>");
            Assert.Contains("not valid", Assert.Throws<Exception>(() => lpr.set_productKey(keyFile)).Message);
            Assert.Contains("not valid", Assert.Throws<Exception>(() => lpr.set_productKey(new byte[] { 1, 2, 3 })).Message);
        }
    }
}
