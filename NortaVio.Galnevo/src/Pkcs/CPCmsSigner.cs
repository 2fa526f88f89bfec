/*
 * Installs a replacement for the CmsSigner constructor through DetourHelper, so that a signer made
 * for a certificate with one of three listed key-algorithm OIDs gets a matching digest algorithm
 * OID. InitDetours resolves the private m_digestAlgorithm field of CmsSigner by reflection, then
 * installs the detour. The replacement constructor calls ctorOld and afterwards writes the digest
 * OID into that field through DigestAlgorithm. The field lookup and its lock object are cached in
 * static fields shared by all threads.
 */
namespace NortaVio.Galnevo.Pkcs
{
    using NortaVio.Galnevo.NetDetours;
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;

    internal sealed class CPCmsSigner
    {
        /// <summary>
        /// Cached reflection handle for CmsSigner.m_digestAlgorithm; stays null until
        /// M_digestAlgorithmField first finds the field.
        /// </summary>
        private static FieldInfo m_digestAlgorithmField_;
        /// <summary>
        /// Lock object for the field lookup, created lazily by InternalSyncObject.
        /// </summary>
        private static object internalSyncObject_;

        [SecuritySafeCritical]
        internal CPCmsSigner(SubjectIdentifierType signerIdentifierType, X509Certificate2 certificate)
        {
            // Each path logs Call, then CallIgnore or CallGost, and logs CallSuccess only if
            // ctorOld returns without throwing.
            DetourTraceHelper.Call();
            if (certificate == null)
            {
                DetourTraceHelper.CallIgnore();
                ctorOld(signerIdentifierType, null);
                DetourTraceHelper.CallSuccess();
            }
            else
            {
                // Matching below is exact string equality, so a certificate whose key OID is
                // "1.2.643.7.1.1.1.2" gets digest "1.2.643.7.1.1.2.3", while any unlisted or null
                // OID leaves the digest untouched.
                string keyAlgorithm = certificate.GetKeyAlgorithm();
                if (keyAlgorithm == null)
                {
                    DetourTraceHelper.CallIgnore();
                    ctorOld(signerIdentifierType, certificate);
                    DetourTraceHelper.CallSuccess();
                }
                else if (keyAlgorithm.Equals("1.2.643.2.2.19"))
                {
                    DetourTraceHelper.CallGost();
                    ctorOld(signerIdentifierType, certificate);
                    // The field is written only after ctorOld returns, so if ctorOld throws, the
                    // digest is never set.
                    DigestAlgorithm = new Oid("1.2.643.2.2.9");
                    DetourTraceHelper.CallSuccess();
                }
                else if (keyAlgorithm.Equals("1.2.643.7.1.1.1.1"))
                {
                    DetourTraceHelper.CallGost();
                    ctorOld(signerIdentifierType, certificate);
                    DigestAlgorithm = new Oid("1.2.643.7.1.1.2.2");
                    DetourTraceHelper.CallSuccess();
                }
                else if (keyAlgorithm.Equals("1.2.643.7.1.1.1.2"))
                {
                    DetourTraceHelper.CallGost();
                    ctorOld(signerIdentifierType, certificate);
                    DigestAlgorithm = new Oid("1.2.643.7.1.1.2.3");
                    DetourTraceHelper.CallSuccess();
                }
                else
                {
                    DetourTraceHelper.CallIgnore();
                    ctorOld(signerIdentifierType, certificate);
                    DetourTraceHelper.CallSuccess();
                }
            }
        }

        /// <summary>
        /// NoInlining keeps this as its own callable method body; the body only checks
        /// DetourHelper.NormalOldCalled and throws OldCalledException when that returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        internal void ctorOld(SubjectIdentifierType signerIdentifierType, X509Certificate2 certificate)
        {
            if (!DetourHelper.NormalOldCalled())
            {
                OldCalledException ex = new OldCalledException("CmsSigner..ctor");
                DetourTraceHelper.CriticalOldCalled(ex);
                throw ex;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Поле ищется до установки: где у CmsSigner его нет, detour не ставится.
            _ = M_digestAlgorithmField;
            // Runs only if the field lookup above did not throw.
            new DetourHelper(typeof(System.Security.Cryptography.Pkcs.CmsSigner), typeof(CPCmsSigner)).MakeOneDetourConstructor();
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress() => 
            new DetourHelper(typeof(System.Security.Cryptography.Pkcs.CmsSigner), typeof(CPCmsSigner)).GetConstructorProcAddress();

        internal Oid DigestAlgorithm
        {
            set
            {
                try
                {
                    // Writes through reflection on this instance; a TargetInvocationException is
                    // unwrapped so callers see the inner exception instead.
                    M_digestAlgorithmField.SetValue(this, value);
                }
                catch (TargetInvocationException exception)
                {
                    if (exception.InnerException != null)
                    {
                        throw exception.InnerException;
                    }
                    throw;
                }
            }
        }

        internal static FieldInfo M_digestAlgorithmField
        {
            get
            {
                // Double-checked locking: the unlocked test avoids taking the lock once the field
                // is cached, and the second test inside the lock stops two threads from both doing
                // the lookup.
                if (m_digestAlgorithmField_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (m_digestAlgorithmField_ == null)
                        {
                            m_digestAlgorithmField_ = typeof(System.Security.Cryptography.Pkcs.CmsSigner).GetField("m_digestAlgorithm", BindingFlags.NonPublic | BindingFlags.Instance);
                            Thread.MemoryBarrier();
                        }
                        // A missing field is never cached, so every later access looks it up again
                        // and throws again.
                        if (m_digestAlgorithmField_ == null)
                        {
                            SourceFunctionNotFoundException ex = new SourceFunctionNotFoundException(typeof(System.Security.Cryptography.Pkcs.CmsSigner).FullName + ".m_digestAlgorithm", NotFoundSource.Field);
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return m_digestAlgorithmField_;
            }
        }

        private static object InternalSyncObject
        {
            get
            {
                // Racing threads may each create an object, but CompareExchange stores only the
                // first, so all callers lock on the same instance.
                if (internalSyncObject_ == null)
                {
                    object obj2 = new object();
                    Interlocked.CompareExchange(ref internalSyncObject_, obj2, null);
                }
                return internalSyncObject_;
            }
        }
    }
}
