/*
 * Wraps native CryptoAPI provider, key and hash handles so that the runtime releases each one
 * exactly once, when it is disposed or finalized. Each class treats zero or -1 as invalid, so the
 * InvalidHandle properties, which are built on IntPtr.Zero, never trigger a release. The provider
 * handle can take its own reference on an existing context, and it can send PP_DELETEKEY when it
 * closes. Key and hash handles are destroyed with CryptDestroyKey and CryptDestroyHash.
 */
using System;
using System.Security.Cryptography;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace NortaVio.Galnevo
{
    [System.Security.SecurityCritical]
    internal sealed class SafeProvHandleCP : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// When this is set, ReleaseHandle sends PP_DELETEKEY through CryptSetProvParam2 before
        /// releasing the context.
        /// </summary>
        private bool deleteOnClose_ = false;

        /// <summary>
        /// Parameterless constructor for the interop marshaller, which creates the object and then
        /// stores the handle returned by a native call.
        /// </summary>
        private SafeProvHandleCP()
            : base(true)
        {
        }

        internal SafeProvHandleCP(IntPtr handle)
            : base(true)
        {
                SetHandle(handle);
        }

        internal SafeProvHandleCP(IntPtr handle, bool addref)
            : base(true)
        {
            // Without addref, this object takes over the caller's reference, so the caller must
            // not release the context itself.
            if (!addref)
            {
                SetHandle(handle);
            }
            else
            {
                bool success = false;
                int lastError = 0;
                // The AddRef call sits in the finally block of a constrained region, so a thread
                // abort cannot land between taking the reference and storing the handle, which
                // would leak that reference.
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    success = UnsafeNativeMethods.CryptContextAddRef(handle, null, 0);
                    // The error is read straight after the native call, before anything else can
                    // overwrite the thread's last error.
                    lastError = Marshal.GetLastWin32Error();
                    if (success)
                    {
                        SetHandle(handle);
                    }
                }
                // On failure the handle was never stored, so nothing will be released, and the
                // exception carries the native error code.
                if (!success)
                {
                    throw new CryptographicException(lastError);
                }
            }
        }

        internal static SafeProvHandleCP InvalidHandle
        {
            [ResourceExposure(ResourceScope.None)]
            get { return new SafeProvHandleCP(IntPtr.Zero); }
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal void SetHandle(IntPtr handle)
        {
            base.SetHandle(handle);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            if (DeleteOnClose)
            {
                UnsafeNativeMethods.CryptSetProvParam2(handle,
                    UnsafeNativeMethods.PP_DELETEKEY, null, 0);
            }
            UnsafeNativeMethods.CryptReleaseContext(handle, 0);
            // This returns true whatever the native calls report, so the runtime never treats the
            // release as failed.
            return (true);
        }

        internal bool DeleteOnClose
        {
            get { return deleteOnClose_; }
            set { deleteOnClose_ = value; }
        }
    }
    [System.Security.SecurityCritical]
    internal sealed class SafeKeyHandleCP : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeKeyHandleCP()
            : base(true)
        {
        }

        internal SafeKeyHandleCP(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeKeyHandleCP InvalidHandle
        {
            [ResourceExposure(ResourceScope.None)]
            get { return new SafeKeyHandleCP(IntPtr.Zero); }
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal void SetHandle(IntPtr handle)
        {
            base.SetHandle(handle);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            // The runtime runs this once, on dispose or finalization, so the raw key handle must
            // not be destroyed elsewhere.
            UnsafeNativeMethods.CryptDestroyKey(handle);
            return (true);
        }
    }

    [System.Security.SecurityCritical]
    internal sealed class SafeHashHandleCP : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeHashHandleCP()
            : base(true)
        {
        }

        internal SafeHashHandleCP(IntPtr handle)
            : base(true)
        {
            this.SetHandle(handle);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            UnsafeNativeMethods.CryptDestroyHash(handle);
            return (true);
        }

        internal static SafeHashHandleCP InvalidHandle
        {
            [ResourceExposure(ResourceScope.None)]
            get { return new SafeHashHandleCP(IntPtr.Zero); }
        }
    }
}
