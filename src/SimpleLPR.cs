/*
 * Static entry point for creating the engine. The private constructor keeps the class from being
 * instantiated. Both Setup overloads return a new SimpleLPRImpl, which owns the native engine
 * handle and releases it when disposed or finalized.
 */
using System.Runtime.InteropServices;

namespace SimpleLPR3
{
    // ======================================================================
    // Class: SimpleLPR
    // ----------------------------------------------------------------------
    [ComVisible(false)]
    public sealed class SimpleLPR
    {

        #region constructors

        private
        SimpleLPR()
        {
        }

        // ------------------------------------------------------------------
        // Setup
        // ------------------------------------------------------------------
        public static ISimpleLPR
        Setup(EngineSetupParms parms)
        {
            // The constructor throws if the native engine cannot be set up, so a returned object
            // always holds a live handle.
            return new SimpleLPRImpl(parms);
        }

        // ------------------------------------------------------------------
        // Setup
        // ------------------------------------------------------------------
        public static ISimpleLPR
        Setup(string sNativeFolderPath, EngineSetupParms parms)
        {
            // The folder path goes to the shim, which is built from it instead of with its default
            // constructor.
            return new SimpleLPRImpl(sNativeFolderPath, parms);
        }

        #endregion

    }
}
