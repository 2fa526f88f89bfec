/*
 * Puts its own constructor in place of the X509EncryptingCredentials constructor that takes an
 * X509SecurityToken, so the encryption algorithm follows the certificate's key type. InitDetours
 * registers that constructor through DetourHelper. GetDetouredProcAddress reports the address
 * SrcConstructor finds, or -2 when MasterIdentityModel.isDetourNeeded is false. After the base
 * constructor runs, the token's certificate is written through reflection into the field named by
 * fieldName on OriginalType.
 */
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Xml;
using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;


namespace NortaVio.Galnevo.IdentityModel
{
    using System.Security.Cryptography.X509Certificates;

    internal class CPX509EncryptingCredentials
            : EncryptingCredentials
    {
        /// <summary>
        /// Looked up afresh on each access; a missing field gives null here, and the certificate
        /// accessors then fail with a NullReferenceException.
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
        /// Lazily created lock for SrcConstructor; CompareExchange makes racing threads agree on
        /// one object.
        /// </summary>
        static object _internalSyncObject;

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
                return typeof(X509EncryptingCredentials);
            }
        }

        static ConstructorInfo _srcConstructor;
        /// <summary>
        /// Finds the instance constructor, public or not, whose only parameter is an
        /// X509SecurityToken. If none exists it throws InvalidOperationException and leaves the
        /// cache null, so later calls retry.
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
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                            null,
                            new Type[]
                                {
                                    typeof(X509SecurityToken)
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
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPX509EncryptingCredentials));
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
        /// The base arguments are evaluated before the body: the token's first security key, an
        /// issuer-and-serial key identifier made from the token, and the URI from
        /// GetEncryptionAlgorithm. A token with no keys fails at SecurityKeys[0] before any trace
        /// entry is written.
        /// </summary>
        [SecuritySafeCritical]
        internal CPX509EncryptingCredentials(X509SecurityToken token)
            : base(token.SecurityKeys[0],
            new SecurityKeyIdentifier(token.CreateKeyIdentifierClause<X509IssuerSerialKeyIdentifierClause>()),
            GetEncryptionAlgorithm(token.Certificate))
        {
            DetourTraceHelper.Call();
            // Writes the certificate through the reflected field, not through a member of this
            // class.
            this.certificate = token.Certificate;
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// When NormalOldCalled is true it returns; otherwise it logs an OldCalledException and
        /// throws it. NoInlining keeps calls to it from being inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        internal void ctorOld(X509SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException oldExc = new OldCalledException("cpX509EncryptingCredentials..ctor");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        // Use the wire-transport encryption if it is a GOST certificate.
        static private string GetEncryptionAlgorithm(X509Certificate2 cert)
        {
            if (CryptoHelper.IsGostCertificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001";
            }

            if (CryptoHelper.IsGost2012_256Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";
            }

            if (CryptoHelper.IsGost2012_512Certificate(cert))
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512";
            }

            return "http://www.w3.org/2001/04/xmlenc#rsa-oaep-mgf1p";
        }
    }
}
