using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SimpleLPR3.detail
{
    /// <summary>
    /// This class is used only for Linux builds. It tries to call libdl.so, and
    /// iff that fails tries to call libc.so.
    ///
    /// Many (not all) "Linux distros" have decided that they will continue to provide
    /// a libc.so that exports the dl load functions dlopen, dlsym, dlerror, dlclose. Other
    /// distros have moved those load functions from libc.so to libdl.so, so now you have
    /// to "link dl". Setting up DllImports to get to these functions is the obvious
    /// approach, but those DllImports create a .NET dependency on a specific .so. Thus
    /// we can't have a single build that runs on systems no matter which base library they
    /// expose those load functions in. This class uses probing, vice compiling in the library
    /// name, so that it can properly load the platform in a platform-independent manner.
    /// </summary>
    internal static class LinuxLoader
    {

    #region P/Invoke

        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        extern static IntPtr
        dlopen_libdl(string libraryPath, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        extern static IntPtr
        dlsym_libdl(IntPtr handle, string symbol);

        [DllImport("libdl.so.2", EntryPoint = "dlerror")]
        extern static IntPtr
        dlerror_libdl();

        [DllImport("libdl.so.2", EntryPoint = "dlclose")]
        extern static int
        dlclose_libdl(IntPtr handle);

        [DllImport("libc.so", EntryPoint = "dlopen")]
        extern static IntPtr
        dlopen_libc(string libraryPath, int flags);

        [DllImport("libc.so", EntryPoint = "dlsym")]
        extern static IntPtr
        dlsym_libc(IntPtr handle, string symbol);

        [DllImport("libc.so", EntryPoint = "dlerror")]
        extern static IntPtr
        dlerror_libc();

        [DllImport("libc.so", EntryPoint = "dlclose")]
        extern static int
        dlclose_libc(IntPtr handle);

    #endregion

        #region internal

        /// <summary>
        /// RTLD_NOW asks dlopen to resolve all symbols at load time rather than on first use.
        /// </summary>
        public const int
        RTLD_NOW = 0x2;

        private enum ProbeStatus
        {
            INIT = 0,
            LIBDL_FAILED = 1,
            LIBC_FAILED = 2,
        }

        /// <summary>
        /// This process-wide state only moves forward: INIT, then LIBDL_FAILED, then LIBC_FAILED.
        /// Once libdl fails it is never retried, and after both fail every call throws.
        /// </summary>
        private static ProbeStatus probeStatus_ = ProbeStatus.INIT;

        #endregion

        // ------------------------------------------------------------------
        // dlopen
        // ------------------------------------------------------------------
        public static IntPtr
        dlopen(string libraryPath, int flags)
        {
            IntPtr handle = IntPtr.Zero;
            if (probeStatus_ == ProbeStatus.INIT)
            {
                try
                {
                    // Only an exception, such as a missing library or entry point, marks the probe
                    // as failed. A Zero handle from a successful call is returned as-is, leaving
                    // the status at INIT.
                    handle = dlopen_libdl(libraryPath, flags);
                }
                catch (Exception)
                {
                    probeStatus_ = ProbeStatus.LIBDL_FAILED;
                }
            }

            // This check runs in the same call right after a libdl failure, so the first failing
            // call still tries libc.
            if (probeStatus_ == ProbeStatus.LIBDL_FAILED)
            {
                try
                {
                    handle = dlopen_libc(libraryPath, flags);
                }
                catch (Exception)
                {
                    probeStatus_ = ProbeStatus.LIBC_FAILED;
                }
            }

            // Neither library could be called. Every later dlopen, dlsym, dlerror and dlclose
            // throws the same way.
            if (probeStatus_ == ProbeStatus.LIBC_FAILED)
                throw new DllNotFoundException($"Failed to load library '{libraryPath}' using both libdl.so and libc.so");

            return handle;
        }

        // ------------------------------------------------------------------
        // dlsym
        // ------------------------------------------------------------------
        public static IntPtr
        dlsym(IntPtr handle, string symbol)
        {
            // dlsym uses whichever library dlopen settled on, so that a handle is used with the
            // loader that produced it. Calls made before any dlopen go to libdl and may throw
            // instead of falling back.
            switch (probeStatus_)
            {
            case ProbeStatus.INIT:
                return dlsym_libdl(handle, symbol);
            case ProbeStatus.LIBDL_FAILED:
                return dlsym_libc(handle, symbol);
            case ProbeStatus.LIBC_FAILED:
                throw new DllNotFoundException("dlysim not found in neither libdl.so nor libc.so");
            default:
                throw new InvalidOperationException("Probe status is invalid");
            }
        }

        // ------------------------------------------------------------------
        // dlerror
        // ------------------------------------------------------------------
        public static string
        dlerror()
        {
            // dlerror follows the same library choice, so that the error comes from the loader
            // that just failed.
            switch (probeStatus_)
            {
            case ProbeStatus.INIT:
                return Marshal.PtrToStringAnsi(dlerror_libdl());
            case ProbeStatus.LIBDL_FAILED:
                return Marshal.PtrToStringAnsi(dlerror_libc());
            case ProbeStatus.LIBC_FAILED:
                throw new DllNotFoundException("dlerror not found in neither libdl.so nor libc.so");
            default:
                throw new InvalidOperationException("Probe status is invalid");
            }
        }

        // ------------------------------------------------------------------
        // dlclose
        // ------------------------------------------------------------------
        public static int
        dlclose(IntPtr handle)
        {
            // dlclose must go through the same library that opened the handle, which the shared
            // probe status guarantees.
            switch (probeStatus_)
            {
            case ProbeStatus.INIT:
                return dlclose_libdl(handle);
            case ProbeStatus.LIBDL_FAILED:
                return dlclose_libc(handle);
            case ProbeStatus.LIBC_FAILED:
                throw new DllNotFoundException("dlclose not found in neither libdl.so nor libc.so");
            default:
                throw new InvalidOperationException("Probe status is invalid");
            }
        }

    };
}
