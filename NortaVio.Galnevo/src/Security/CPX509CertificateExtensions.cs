/*
 * Replaces System.Security's X509CertificateExtensions.GetAnyPublicKey with a version that returns
 * the certificate's public key when it is one of the three GOST key types, and otherwise defers to
 * GetAnyPublicKeyOld. The type being replaced is looked up by name in
 * MasterSecurity.DetouredAssembly and cached in OriginalType. InitDetours and
 * GetDetouredProcAddress both pair that type with this class in a DetourHelper and refer to the
 * method by the string "GetAnyPublicKey", so that string must match the public method here.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
namespace NortaVio.Galnevo.Security
{
    internal static class CPX509CertificateExtensions 
    {
        private static Type _originalType;
        private static Object internalSyncObject_;
        [System.Security.SecurityCritical]
	    public static System.Security.Cryptography.AsymmetricAlgorithm GetAnyPublicKey( this X509Certificate2 c)
	    {
            // PublicKey.Key throws NotSupportedException for a key type it can't decode (an
            // elliptic-curve key, say), so such a certificate falls through instead of throwing here.
            if (c.PublicKey != null)
            {
                AsymmetricAlgorithm key = null;
                try
                {
                    key = c.PublicKey.Key;
                }
                catch (NotSupportedException)
                {
                }
                // The three GOST classes are checked separately. A key of any other type, or a key
                // left null after the caught exception, skips this branch.
                if ((key is Gost3410)
                 || (key is Gost3410_2012_256)
                 || (key is Gost3410_2012_512))
                {
                    DetourTraceHelper.Call();
                    return key;
                }
            }
            // For non-GOST keys both trace calls run first, and then the fallback's outcome (null
            // or a thrown exception) becomes this method's outcome.
            DetourTraceHelper.CallNotGost();
            DetourTraceHelper.CallIgnore();
            return GetAnyPublicKeyOld(c);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public static System.Security.Cryptography.AsymmetricAlgorithm GetAnyPublicKeyOld(this X509Certificate2 c)
        {
            // если оригинальный метод вызван по цепочке из детуры
            // возвращаем null, это приведет к вызову нативного метода.
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            // иначе генерируем исключение с трейсингом.
            OldCalledException ex = new OldCalledException(
                "X509CertificateExtensions.GetAnyPublicKeyOld");
            // The exception is handed to the tracer first and only then thrown to the caller.
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        #region Properties
        private static object InternalSyncObject
        {
            get
            {
                if (internalSyncObject_ == null)
                {
                    Object newInternalSyncObject = new Object();
                    // CompareExchange stores the new object only if the field is still null, so
                    // threads racing here all return the same lock object, and a losing thread's
                    // object is dropped.
                    Interlocked.CompareExchange(ref internalSyncObject_, newInternalSyncObject, null);
                }
                return internalSyncObject_;
            }
        }
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // Because throwOnError is true, GetType throws if System.Security has no such
                    // type. MasterSecurity.GetDetouredTypes leaves this class out in that case.
                    _originalType = MasterSecurity.DetouredAssembly.GetType(
                      "System.Security.Cryptography.X509Certificates.X509CertificateExtensions", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    // Checking lockTaken means the monitor is released only if Enter actually
                    // acquired it, including when GetType throws inside the try.
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }
        #endregion
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPX509CertificateExtensions));
            detourHelper.MakeOneDetourMethod("GetAnyPublicKey");
            
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper detourHelper = new DetourHelper(OriginalType, 
                typeof(CPX509CertificateExtensions));
            return detourHelper.GetProcAddress("GetAnyPublicKey");
        }
    }
}
