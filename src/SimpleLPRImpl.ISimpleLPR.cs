/*
 * Implements the engine's public members as thin wrappers that pass the engine handle _hEng to the
 * matching _shimmy call and convert the result. Calls that report status return an int where only
 * a positive value means success. Factory calls return a native handle that is zero on failure.
 * Both kinds of failure go through check, which raises the engine's last recorded error. Each
 * factory wraps its new handle in a managed object that also receives this engine and the shared
 * shim.
 */
using System;
using System.Runtime.InteropServices;
using S = SimpleLPR3.detail.Shimmy;

namespace SimpleLPR3
{
    // ======================================================================
    // Class: SimpleLPRImpl
    // ----------------------------------------------------------------------
    internal sealed partial class SimpleLPRImpl : ISimpleLPR
    {

    #region public

        public uint
        numSupportedCountries
        {
            get
            {
                // The shim's value is returned as is, with no status check.
                return _shimmy.numSupportedCountries_get(_hEng);
            }
        }

        public string
        get_countryCode(uint id)
        {
            // Country codes and weights can be addressed either by numeric id or by code string,
            // through separate shim calls.
            int success = _shimmy.countryCode_get(_hEng, id, out string key);
            check(success > 0);
            return key;
        }

        public float
        get_countryWeight(uint id)
        {
            int success = _shimmy.countryFromIdWeight_get(_hEng, id, out float weight);
            check(success > 0);
            return weight;
        }

        public void
        set_countryWeight(uint id, float val)
        {
            int success = _shimmy.countryFromIdWeight_set(_hEng, id, val);
            check(success > 0);
        }

        public float
        get_countryWeight(string id)
        {
            int success = _shimmy.countryFromStringWeight_get(_hEng, id, out float weight);
            check(success > 0);
            return weight;
        }

        public void
        set_countryWeight(string id, float val)
        {
            int success = _shimmy.countryFromStringWeight_set(_hEng, id, val);
            check(success > 0);
        }

        public void
        realizeCountryWeights()
        {
            // Uses the same status convention as the weight setters: a non-positive result makes
            // check look up the error.
            int success = _shimmy.realizeCountryWeights(_hEng);
            check(success > 0);
        }

        public IVideoSource
        openVideoSource(string uri, FrameFormat format, int maxWidthCap, int maxHeightCap)
        {
            // The public FrameFormat value is cast directly to the shim enum, so the two enums
            // must keep matching numeric values.
            IntPtr hVs = _shimmy.openVideoSource(_hEng, uri, (S.SIMPLELPR_FrameFormat)format, maxWidthCap, maxHeightCap);
            check(hVs != IntPtr.Zero);
            // The wrapper gets this engine, the shim and the new handle. The processor, pool and
            // tracker factories below follow the same pattern.
            return new VideoSourceImpl(this, _shimmy, hVs);
        }

        public IProcessor
        createProcessor()
        {
            IntPtr hProc = _shimmy.createProcessor(_hEng);
            check(hProc != IntPtr.Zero);
            return new ProcessorImpl(this, _shimmy, hProc);
        }

        public IProcessorPool
        createProcessorPool(uint numProcessors)
        {
            IntPtr hPool = _shimmy.createProcessorPool(_hEng, numProcessors);
            check(hPool != IntPtr.Zero);
            return new ProcessorPoolImpl(this, _shimmy, hPool);
        }

        public IPlateCandidateTracker
        createPlateCandidateTracker(PlateCandidateTrackerSetupParms parms)
        {
            // Copies the public setup fields one by one into the native struct, so any new field
            // in PlateCandidateTrackerSetupParms must also be copied here.
            S.SIMPLELPR_PlateCandidateTracker_Setup_Parms spctsp = new S.SIMPLELPR_PlateCandidateTracker_Setup_Parms
            {
                fTriggerWindowInSec = parms.triggerWindowInSec,
                fMaxIdleTimeInSec   = parms.maxIdleTimeInSec,
                cMinTriggerFrameCount = parms.minTriggerFrameCount,
                thumbnailWidth      = parms.thumbnailWidth,
                thumbnailHeight     = parms.thumbnailHeight,
            };
            IntPtr hPlateCandidateTracker = _shimmy.createPlateCandidateTracker(_hEng, spctsp);
            check(hPlateCandidateTracker != IntPtr.Zero);
            return new PlateCandidateTrackerImpl(this, _shimmy, hPlateCandidateTracker);
        }

        public void
        set_productKey(string productKeyPath)
        {
            int success = _shimmy.productKeyFromFile_set(_hEng, productKeyPath);
            check(success > 0);
        }

        public void
        set_productKey(byte[] productKey)
        {
            // Pinning stops the garbage collector from moving the array while native code reads
            // from its address. Free in finally releases the pin even if the call throws.
            GCHandle gcPK = GCHandle.Alloc(productKey, GCHandleType.Pinned);
            // Starting at 1 only makes success definitely assigned. If the call throws, the
            // exception propagates and check never runs.
            int success = 1;
            try
            {
                success = _shimmy.productKeyFromBuffer_set(_hEng,
                                                           gcPK.AddrOfPinnedObject(),
                                                           (uint)(productKey.GetLength(0)));
            }
            finally
            {
                gcPK.Free();
            }
            check(success > 0);
        }

        public VersionNumber
        versionNumber
        {
            get
            {
                int success = _shimmy.versionNumber_get(_hEng, out S.SIMPLELPR_VersionNumber svn);
                check(success > 0);
                // Each of the four shim version fields is cast to int into the public struct.
                VersionNumber vn;
                vn.A = (int)svn.A;
                vn.B = (int)svn.B;
                vn.C = (int)svn.C;
                vn.D = (int)svn.D;
                return vn;
            }
        }

    #endregion
    } // SimpleLPRImpl
} // SimpleLPR3
