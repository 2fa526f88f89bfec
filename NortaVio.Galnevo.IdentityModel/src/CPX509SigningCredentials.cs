/*
 * Puts its own constructor in place of the non-public X509SigningCredentials constructor that
 * takes a token, a key identifier, and signature and digest URIs. GOST certificates then get GOST
 * signature and digest algorithms no matter what the caller passed. InitDetours registers the
 * constructor through DetourHelper. GetDetouredProcAddress reports the address SrcConstructor
 * finds, or -2 when MasterIdentityModel.isDetourNeeded is false. The constructor rejects
 * certificates without a private key, then stores the certificate through reflection into
 * OriginalType's field named by fieldName.
 */
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Xml;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IdentityModel.Policy;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;


namespace NortaVio.Galnevo.IdentityModel
{
    internal class CPX509SigningCredentials
        : SigningCredentials
    {
        static object _internalSyncObject;
        /// <summary>
        /// Cache for the constructor found by SrcConstructor; null until the first successful
        /// lookup.
        /// </summary>
        static ConstructorInfo _srcConstructor;

        /// <summary>
        /// Looked up on every access, not cached; the certificate accessors below depend on the
        /// field being found.
        /// </summary>
        private static FieldInfo certificateInfo
        {
            [SecurityCritical]
            get
            {
                return OriginalType.GetField(
                    fieldName,
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }

        private X509Certificate2 certificate
        {
            [SecurityCritical]
            get
            {
                return (X509Certificate2)certificateInfo.GetValue(this);
            }
            [SecurityCritical]
            set
            {
                certificateInfo.SetValue(this, value);
            }
        }

        /// <summary>
        /// Lazy lock for SrcConstructor; CompareExchange keeps a single object when threads race.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object value = new object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, value, null);
                }
                return _internalSyncObject;
            }
        }

        const string fieldName = "certificate";

        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                return typeof(X509SigningCredentials);
            }
        }

        /// <summary>
        /// Only non-public instance constructors are searched, and the four parameter types must
        /// match exactly in this order. No match throws InvalidOperationException with the cache
        /// left null, so a later call retries.
        /// </summary>
        private static ConstructorInfo SrcConstructor
        {
            [SecurityCritical]
            get
            {
                if (_srcConstructor != null)
                    return _srcConstructor;
                lock (InternalSyncObject)
                {
                    _srcConstructor =
                        OriginalType
                        .GetConstructor(
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            null,
                            new Type[] 
                            {
                                typeof(X509SecurityToken),
                                typeof(SecurityKeyIdentifier),
                                typeof(string),
                                typeof(string)
                            },
                            null);
                    if (_srcConstructor == null)
                    {
                        throw new InvalidOperationException("Cannot find specific constructor (srcConstructor)");
                    }
                    System.Threading.Thread.MemoryBarrier();
                }
                return _srcConstructor;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {   
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPX509SigningCredentials));
            dh.MakeOneDetourConstructor();
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (Galnevo.MasterIdentityModel.isDetourNeeded)
                return DetourHelper.GetProcAddress(SrcConstructor);
            else
                return new IntPtr(-2);
        }

        /// <summary>
        /// For a GOST certificate the URIs computed from the certificate replace the caller's. For
        /// others the helpers return null and the ?? operator keeps the caller's URIs. For example,
        /// a GOST 2012-256 certificate given RSA URIs ends up with gostr34102012-gostr34112012-256
        /// and gostr34112012-256. The base constructor has already run by the time the private-key
        /// check happens.
        /// </summary>
        [SecuritySafeCritical]
        internal CPX509SigningCredentials(X509SecurityToken token, SecurityKeyIdentifier ski, string signatureAlgorithm, string digestAlgorithm)
            : base(token.SecurityKeys[0],
            GetSignatureAlgorithm(token.Certificate) ?? signatureAlgorithm,
            GetDigestAlgorithm(token.Certificate) ?? digestAlgorithm,
            ski)
        { // отловим отсутствие закрытого ключа
            DetourTraceHelper.Call();
            // CallSuccess is logged even on this path, just before the exception built for the
            // "certificates" parameter with message ID2100 is thrown.
            if (!token.Certificate.HasPrivateKey)
            {
                DetourTraceHelper.CallSuccess();
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgument("certificates", CPSR.GetString("ID2100"));
            }
            this.certificate = token.Certificate;
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// When NormalOldCalled is true it returns; otherwise it logs an OldCalledException and
        /// throws it. NoInlining keeps calls to it from being inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        internal void ctorOld(X509SecurityToken token, SecurityKeyIdentifier ski, string signatureAlgorithm, string digestAlgorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException oldExc = new OldCalledException("X509SigningCredentials..ctor");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        // Use GOST signature and GOST hash algorithms if it is a GOST certificate.
        static private string GetSignatureAlgorithm(X509Certificate2 cert)
        {
            if (CryptoHelper.IsGostCertificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
            }
            if (CryptoHelper.IsGost2012_256Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";
            }
            if (CryptoHelper.IsGost2012_512Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";
            }
            // Non-GOST certificates keep the algorithms chosen by the caller.
            return null;
        }

        /// <summary>
        /// Mirrors GetSignatureAlgorithm, giving the matching GOST hash URI in the same check
        /// order. For non-GOST certificates it gives null, so the caller's digest URI is kept.
        /// </summary>
        static private string GetDigestAlgorithm(X509Certificate2 cert)
        {
            if (CryptoHelper.IsGostCertificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
            }
            if (CryptoHelper.IsGost2012_256Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
            }
            if (CryptoHelper.IsGost2012_512Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
            }
            return null;
        }
    }
}
