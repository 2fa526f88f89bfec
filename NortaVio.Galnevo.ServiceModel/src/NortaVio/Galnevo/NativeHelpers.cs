using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

using ProvHandleCP = NortaVio.Galnevo.SafeProvHandleCP;
using KeyHandleCP = NortaVio.Galnevo.SafeKeyHandleCP;
using HashHandleCP = NortaVio.Galnevo.SafeHashHandleCP;
using System.Security.Cryptography.X509Certificates;

// Safe Handles & Critical Finalizer
namespace NortaVio.Galnevo
{
    /*
     * SafeProvHandleCP porting notes:
     *     Added function to increase the reference count when duplicating.
     */
    [SecurityCritical]
    internal sealed class SafeProvHandleCP : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Value passed to CryptSetProvParam2 on release when DeleteOnClose is set, so the key
        /// container is removed along with the context.
        /// </summary>
        private const uint PP_DELETEKEYSET = 125;

        /// <summary>
        /// Defaults to false, so releasing the handle only frees the context and leaves the key
        /// container in place.
        /// </summary>
        private bool deleteOnClose_ = false;
        // Called by P/Invoke when marshalling a SafeProvHandleCP as an argument to a method.
        private SafeProvHandleCP() : base(true) { }

        internal SafeProvHandleCP(IntPtr handle) : base(true)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// With addref true, the native context's reference count is raised before the handle is
        /// stored, so this wrapper and the one it was copied from can each release it once. With
        /// addref false, the handle is taken over without a new reference.
        /// </summary>
        internal SafeProvHandleCP(IntPtr handle, bool addref) : base(true)
        {
            if (!addref)
            {
                SetHandle(handle);
                return;
            }

            bool success = false;
            int hr;

            // In order to ensure that there aren't any times when the handle is "leaked" we need to manipulate the
            // internal state of the handle in a CER. This will only happen if addref is true.
            RuntimeHelpers.PrepareConstrainedRegions();
            // The work is done in the finally block because a thread abort cannot interrupt it
            // there, so a reference that was added is always recorded in the handle.
            try { }
            finally {
                success = UnsafeNativeMethods.CryptContextAddRef(handle, null, 0);
                // The error code is read right after the native call, before any other call can
                // overwrite the last Win32 error.
                hr = Marshal.GetLastWin32Error();
                if (success)
                    SetHandle(handle);
            }

            // The exception is thrown outside the CER. On failure no handle was set, so the
            // wrapper stays invalid and releases nothing.
            if (!success)
                throw new CryptographicException(hr);
        }

        /// <summary>
        /// Each call returns a new wrapper around zero, which the base class treats as invalid, so
        /// ReleaseHandle never runs for it.
        /// </summary>
        internal static SafeProvHandleCP InvalidHandle
        {
            get { return new SafeProvHandleCP(IntPtr.Zero); }
        }

        // Call this method from the constrained execution region where you expect the inner CryptDestroyKey handle
        // to be set and function to be wrapped within another SafeCryptHandle. DO NOT CALL THIS OUTSIDE OF A CER --
        // YOU MUST TAKE ON RESPONSIBILITY FOR MANUALLY TRACKING EXISTENCE OF THIS HANDLE.
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal void SetHandle(IntPtr handle)
        {
            base.SetHandle(handle);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            // The key set is deleted while the context is still open, because the deletion needs
            // the provider handle that is released next.
            if (DeleteOnClose)
            {
                UnsafeNativeMethods.CryptSetProvParam2(
                    handle, PP_DELETEKEYSET, (byte[])null, 0);
            }

            // The return value is ignored so that ReleaseHandle always reports success; see the
            // note below.
            UnsafeNativeMethods.CryptReleaseContext(handle, 0);

            // If ReleaseHandle failed, it can be reported via the "releaseHandleFailed" managed debugging assistant (MDA).
            // This MDA is disabled by default, but can be enabled in a debugger or during testing to diagnose handle corruption problems.
            // We do not throw an exception because most code could not recover from the problem.
            return true;
        }

        internal bool DeleteOnClose
        {
            get { return deleteOnClose_; }
            set { deleteOnClose_ = value; }
        }
    } // class SafeProvHandleCP

    [SecurityCritical]
    internal sealed class SafeKeyHandleCP : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by P/Invoke when marshalling a SafeKeyHandleCP as an argument to a method.
        private SafeKeyHandleCP() : base(true) { }

        internal SafeKeyHandleCP(IntPtr handle) : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeKeyHandleCP InvalidHandle
        {
            get { return new SafeKeyHandleCP(IntPtr.Zero); }
        }

        // Call this method from the constrained execution region where you expect the inner CryptDestroyKey handle
        // to be set and function to be wrapped within another SafeCryptHandle. DO NOT CALL THIS OUTSIDE OF A CER --
        // YOU MUST TAKE ON RESPONSIBILITY FOR MANUALLY TRACKING EXISTENCE OF THIS HANDLE.
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal void SetHandle(IntPtr handle)
        {
            base.SetHandle(handle);
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            // The key is destroyed without checking the result; the method always reports success.
            UnsafeNativeMethods.CryptDestroyKey(handle);

            // If ReleaseHandle failed, it can be reported via the "releaseHandleFailed" managed debugging assistant (MDA).
            // This MDA is disabled by default, but can be enabled in a debugger or during testing to diagnose handle corruption problems.
            // We do not throw an exception because most code could not recover from the problem.
            return true;
        }
    }  // class SafeKeyHandleCP

    [SecurityCritical]
    internal sealed class SafeHashHandleCP  : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by P/Invoke when marshalling a SafeHashHandleCP as an argument to a method.
        private SafeHashHandleCP() : base(true) { }

        internal SafeHashHandleCP(IntPtr handle) : base(true)
        {
            SetHandle(handle);
            // SetHandle(handle) sets the outer-most handle of the SafHandle object for use by CLR marshaller.
        }

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            // The hash object is destroyed without checking the result; the method always reports
            // success.
            UnsafeNativeMethods.CryptDestroyHash(handle);

            // If ReleaseHandle failed, it can be reported via the "releaseHandleFailed" managed debugging assistant (MDA).
            // This MDA is disabled by default, but can be enabled in a debugger or during testing to diagnose handle corruption problems.
            // We do not throw an exception because most code could not recover from the problem.
            return true;
        }

        internal static SafeHashHandleCP InvalidHandle
        {
            get { return new SafeHashHandleCP(IntPtr.Zero); }
        }
    } // class SafeHashHandleCP
}
