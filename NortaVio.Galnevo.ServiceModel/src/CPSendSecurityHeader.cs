/*
 * Intercepts three steps of the framework's SendSecurityHeader so that GOST algorithm suites get
 * GOST key derivation: signing with supporting tokens, starting the signature and starting
 * encryption. InitDetours registers the replacements by name. Each replacement wraps its instance
 * in CPSecurityHeader and reads the algorithm suite. It then sets the static
 * CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded flag to the matching GOST variant, calls
 * the matching Old stub and resets the flag to None in a finally block. A non-GOST suite goes
 * straight to the stub and the flag is left untouched.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using NetDetours;
    using System;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading;

    internal class CPSendSecurityHeader
    {
        private static object _internalSyncObject;
        private static Type _originalType;

        /// <summary>
        /// Lock object for the lazy type lookup. CompareExchange keeps only the first object
        /// stored, so threads that race here end up sharing one lock.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange<object>(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != (Type)null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    // The type is resolved by name from the detoured framework assembly. With
                    // throwOnError set to true, a missing type raises an exception instead of
                    // leaving a cached null.
                    _originalType = MasterServiceModel.DetouredAssembly.GetType("System.ServiceModel.Security.SendSecurityHeader", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // The helper receives both types and then one name per call. Each private method below
            // therefore has the same name as the SendSecurityHeader method it stands for.
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSendSecurityHeader));
            detourHelper.MakeOneDetourMethod("SignWithSupportingTokens");
            detourHelper.MakeOneDetourMethod("StartSignature");
            detourHelper.MakeOneDetourMethod("StartEncryption");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Builds a new helper over the same two types and returns the address it reports for
            // StartSignature only.
            return new DetourHelper(OriginalType, typeof (CPSendSecurityHeader)).GetProcAddress("StartSignature");
        }

        [SecuritySafeCritical]
        private void SignWithSupportingTokens()
        {
            DetourTraceHelper.Call();
            var securityHeader = new CPSecurityHeader(this);
            // Picks the GOST key-derivation variant from the type of the suite, and the first
            // match wins. Any other suite takes the else branch, which runs the stub without
            // touching the flag.
            if (securityHeader.AlgorithmSuite is GostAlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_256AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_256;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_512AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                SignWithSupportingTokensOld();
                DetourTraceHelper.CallSuccess();
                return;
            }
            // The static flag is set only for the length of the call below. The finally block puts
            // it back to None even when signing throws, so a later message with a non-GOST suite
            // does not inherit a GOST setting.
            try
            {
                SignWithSupportingTokensOld();
            }
            finally
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.None;
            }
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// NoInlining keeps this stub a separate method, so its call is never folded into the body
        /// of the method that calls it.
        /// </summary>
        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SignWithSupportingTokensOld()
        {
            // Returns normally only when DetourHelper.NormalOldCalled() reports true. Otherwise
            // the call is traced as critical and an OldCalledException naming the framework method
            // is thrown.
            if (DetourHelper.NormalOldCalled()) return;
            var ex = new OldCalledException("SendSecurityHeader.SignWithSupportingTokens");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        [SecuritySafeCritical]
        private void StartSignature()
        {
            DetourTraceHelper.Call();
            var securityHeader = new CPSecurityHeader(this);
            // Tests the same three suite types as SignWithSupportingTokens, but up front. A suite
            // that is none of them runs the stub directly.
            if (!(securityHeader.AlgorithmSuite is GostAlgorithmSuite)
                && !(securityHeader.AlgorithmSuite is Gost2012_256AlgorithmSuite)
                && !(securityHeader.AlgorithmSuite is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                StartSignatureOld();
                DetourTraceHelper.CallSuccess();
                return;
            }
            if (securityHeader.AlgorithmSuite is GostAlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_256AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_256;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_512AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            }
            // The flag is reset in finally so that an exception from the signature step cannot
            // leave it set for later messages.
            try
            {
                StartSignatureOld();
            }
            finally
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.None;
            }
            DetourTraceHelper.CallSuccess();
        }

        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSignatureOld()
        {
            if (DetourHelper.NormalOldCalled()) return;
            var ex = new OldCalledException("SendSecurityHeader.StartSignature");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        [SecuritySafeCritical]
        private void StartEncryption()
        {
            DetourTraceHelper.Call();
            var securityHeader = new CPSecurityHeader(this);
            if (!(securityHeader.AlgorithmSuite is GostAlgorithmSuite)
                && !(securityHeader.AlgorithmSuite is Gost2012_256AlgorithmSuite)
                && !(securityHeader.AlgorithmSuite is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                StartEncryptionOld();
                DetourTraceHelper.CallSuccess();
                return;
            }
            // The mapping from suite to variant is the same as in the two methods above, but here
            // the flag is in force while encryption starts. For example, a
            // Gost2012_512AlgorithmSuite selects Gost2012_512.
            if (securityHeader.AlgorithmSuite is GostAlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_256AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_256;
            }
            else if (securityHeader.AlgorithmSuite is Gost2012_512AlgorithmSuite)
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            }
            try
            {
                StartEncryptionOld();
            }
            finally
            {
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.None;
            }
            DetourTraceHelper.CallSuccess();
        }

        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartEncryptionOld()
        {
            // Same guard as the other stubs. The OldCalledException names
            // SendSecurityHeader.StartEncryption.
            if (DetourHelper.NormalOldCalled()) return;
            var ex = new OldCalledException("SendSecurityHeader.StartEncryption");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
