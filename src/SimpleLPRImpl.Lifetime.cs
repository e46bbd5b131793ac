/*
 * Manages the native engine handle's lifetime and turns native failures into exceptions. A
 * constructor converts the public setup parameters, creates a shim (optionally from a native
 * folder path), asks it to set up the engine and, on success, registers a reference with the shim.
 * cleanup releases the handle, zeroes it and unregisters that reference. Dispose and the finalizer
 * both call cleanup. When a native call reports failure, check calls throwIfError, which reads the
 * shim's error description into an Exception.
 */
using System;
using S = SimpleLPR3.detail.Shimmy;

namespace SimpleLPR3
{
    // ======================================================================
    // Class: SimpleLPRImpl
    // ----------------------------------------------------------------------
    internal sealed partial class SimpleLPRImpl : ISimpleLPR
    {
        /// <summary>
        /// Shared with every wrapper object the engine creates.
        /// </summary>
        private S _shimmy;
        /// <summary>
        /// Zero means setup failed or the handle has already been released.
        /// </summary>
        private IntPtr _hEng;

        // ------------------------------------------------------------------
        // cleanup()
        // ------------------------------------------------------------------
        private void cleanup()
        {
            // Zeroing the handle below makes repeated calls harmless. A second Dispose, or the
            // finalizer after a throwing constructor, finds zero and does nothing.
            if (_hEng != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hEng);
                _hEng = IntPtr.Zero;
                // Pairs with onNewRef in the constructors. It runs only when a handle was really
                // released, so the shim's count stays balanced.
                _shimmy.onReleaseRef();
            }
        }

        private static Exception setupFailure(S shimmy)
        {
            string failureMessage = "Unable to create engine";
            #region module-level error info
            // With no engine handle yet, only the global error can explain the failure.
            if (shimmy.hasLastGlobalError)
            {
                IntPtr heiLastGlobal = shimmy.lastGlobalError_get(1);
                if (heiLastGlobal != IntPtr.Zero)
                {
                    failureMessage += ": " + shimmy.ErrorInfo_description_get(heiLastGlobal);
                    // The error handle is released after its description has been copied into the
                    // message.
                    shimmy.ReferenceCounted_release(heiLastGlobal);
                }
            }
            #endregion
            return new Exception(failureMessage);
        }

        #region internal

        private static void
        cvt(out S.SIMPLELPR_Engine_Setup_Parms shP, EngineSetupParms parms)
        {
            shP.cudaDeviceId = parms.cudaDeviceId;
            // Booleans become 1 or 0 in the native struct's uint fields.
            shP.enableImageProcessingWithGPU = (uint)(parms.enableImageProcessingWithGPU ? 1 : 0);
            shP.enableClassificationWithGPU = (uint)(parms.enableClassificationWithGPU ? 1 : 0);
            shP.maxConcurrentImageProcessingOps = (uint)(parms.maxConcurrentImageProcessingOps);
            // The guard field is always set to this fixed constant.
            shP.guard = 0x414E5058;
        }

        #endregion

        #region special constructors

        // ----------------------------------------------------------------------
        // Dispose
        // ----------------------------------------------------------------------
        public void
        Dispose()
        {
            cleanup();
            // Resources are already released, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        // ----------------------------------------------------------------------
        // Constructor: SimpleLPRImpl
        // ----------------------------------------------------------------------
        public
        SimpleLPRImpl(EngineSetupParms parms)
        {
            cvt(out S.SIMPLELPR_Engine_Setup_Parms shParms, parms);
            _shimmy = new S();
            _hEng = _shimmy.Setup(shParms);
            // If setup fails, the exception leaves _hEng at zero, so the finalizer's cleanup has
            // nothing to release.
            if (_hEng == IntPtr.Zero)
                throw setupFailure(_shimmy);
            // A reference is registered only after a valid handle exists, matching the release in
            // cleanup.
            _shimmy.onNewRef();
        }

        // ----------------------------------------------------------------------
        // Constructor: SimpleLPRImpl
        // ----------------------------------------------------------------------
        public
        SimpleLPRImpl(string sNativeFolderPath, EngineSetupParms parms)
        {
            cvt(out S.SIMPLELPR_Engine_Setup_Parms shParms, parms);
            _shimmy = new S(sNativeFolderPath);
            _hEng = _shimmy.Setup(shParms);
            if (_hEng == IntPtr.Zero)
                throw setupFailure(_shimmy);
            _shimmy.onNewRef();
        }

        // ----------------------------------------------------------------------
        // Destructor: ~SimpleLPRImpl
        // ----------------------------------------------------------------------
        ~SimpleLPRImpl()
        {
            cleanup();
        }

        #endregion

        // ------------------------------------------------------------------
        // throwIfError
        // ------------------------------------------------------------------
        public void
        throwIfError()
        {
            if (_shimmy == null)
                return;
            IntPtr hei;
            // The global error takes precedence. The engine's own error is read only while the
            // handle is live.
            if (_shimmy.hasLastGlobalError)
                hei = _shimmy.lastGlobalError_get(1);
            else if (_hEng != IntPtr.Zero)
                hei = _shimmy.lastError_get(_hEng, 1);
            else
                hei = IntPtr.Zero;
            if (hei != IntPtr.Zero)
            {
                Exception exc = new Exception(_shimmy.ErrorInfo_description_get(hei));
                // The description is copied into the exception before the native error object is
                // released.
                _shimmy.ReferenceCounted_release(hei);
                throw exc;
            }
        }

        // ------------------------------------------------------------------
        // check
        // ------------------------------------------------------------------
        private void
        check(bool bResult)
        {
            // The error lookup happens only on failure, so successful calls pay no extra native
            // call.
            if (!bResult)
                throwIfError();
        }

    }
}
