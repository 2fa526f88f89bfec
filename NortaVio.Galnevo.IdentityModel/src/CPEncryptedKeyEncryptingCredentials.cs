/*
 * Takes over the constructor of System.IdentityModel.Tokens.EncryptedKeyEncryptingCredentials so
 * that GOST transport algorithms get a fresh Gost28147 session key, wrapped with the recipient's
 * Gost3410-family public key. The constructor checks the algorithm URIs and sends combinations it
 * does not take to ctorOld. Otherwise it sets SecurityKey, SecurityKeyIdentifier and Algorithm on
 * the base EncryptingCredentials. SrcConstructor finds the framework constructor by reflection for
 * GetDetouredProcAddress.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.IdentityModel
{
    internal class CPEncryptedKeyEncryptingCredentials : System.IdentityModel.Tokens.EncryptingCredentials
    {

        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification="Required for code generation.")]
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        private static System.Reflection.ConstructorInfo _srcConstructor;
        private static System.Reflection.ConstructorInfo SrcConstructor
        {
            [System.Security.SecurityCritical]
            get
            {
                if (_srcConstructor != null)
                    return _srcConstructor;

                lock (InternalSyncObject)
                {
                    // GetConstructor with a type array finds only public instance constructors.
                    // This one has the parameter list that this class's constructor also declares.
                    // A missing match throws InvalidOperationException instead of caching null.
                    _srcConstructor = OriginalType.GetConstructor(new Type[] { typeof(System.IdentityModel.Tokens.EncryptingCredentials), typeof(int), typeof(string) });
                    if (_srcConstructor == null)
                        throw new InvalidOperationException("Cannot find specific constructor (srcConstructor) in CPEKEC");
                    System.Threading.Thread.MemoryBarrier();
                }

                return _srcConstructor;
            }
        }

        internal static Type OriginalType
        {
            [System.Security.SecurityCritical]
            get
            {
                // A compile-time typeof, so unlike SrcConstructor it needs no lock or cache.
                return typeof(System.IdentityModel.Tokens.EncryptedKeyEncryptingCredentials);
            }
        }

        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedKeyEncryptingCredentials));
            dh.MakeOneDetourConstructor();

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (MasterIdentityModel.isDetourNeeded == false)
                return new IntPtr(-2);
            // Returns IntPtr(-2) instead of an address when no detour is needed, as
            // CPEncryptedDataElement does.
            return DetourHelper.GetProcAddress(SrcConstructor);
        }

        [System.Security.SecuritySafeCritical]
        public CPEncryptedKeyEncryptingCredentials(System.IdentityModel.Tokens.EncryptingCredentials wrappingCredentials, int keySizeInBits, string encryptionAlgorithm)
        {
            DetourTraceHelper.Call();

            if (wrappingCredentials == null)
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull("CPEncryptedKeyEncryptingCredentials wrapping Credentials");

            // неизвестный алгоритм шифрования ключа транспорта
            if (!encryptionAlgorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147", StringComparison.InvariantCultureIgnoreCase) &&
                !wrappingCredentials.Algorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001", StringComparison.InvariantCultureIgnoreCase) &&
                !wrappingCredentials.Algorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256", StringComparison.InvariantCultureIgnoreCase) &&
                !wrappingCredentials.Algorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512", StringComparison.InvariantCultureIgnoreCase))
            {

                // Reached only when encryptionAlgorithm is not the gost28147 URI and the wrapping
                // algorithm is none of the three transport URIs. If either matches, the GOST path
                // runs. For example, gost28147 with a non-GOST wrapping algorithm ends in the
                // CryptographicException below, and keySizeInBits is used only here.
                DetourTraceHelper.CallIgnore();
                ctorOld(wrappingCredentials, keySizeInBits, encryptionAlgorithm);
                return;
            }

            // The new GOST 28147 key becomes this credential's symmetric key through
            // CPInMemorySymmetricSecurityKey.
            Gost28147 gost = Gost28147.Create();
            this.SecurityKey = new NortaVio.Galnevo.ServiceModel.CPInMemorySymmetricSecurityKey(gost);
            // A wrapping key that is not an X509AsymmetricSecurityKey makes this cast throw
            // InvalidCastException.
            System.IdentityModel.Tokens.X509AsymmetricSecurityKey pubKey = (System.IdentityModel.Tokens.X509AsymmetricSecurityKey)wrappingCredentials.SecurityKey;
            byte[] cipherKeyValue = null;
            if (wrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")
            {
                // false asks GetAsymmetricAlgorithm for the public key. The result is cast to the
                // class matching the transport URI, and CPEncryptedXml.EncryptKey wraps the
                // session key with it.
                cipherKeyValue = CPEncryptedXml.EncryptKey(gost, (Gost3410)pubKey.GetAsymmetricAlgorithm(wrappingCredentials.Algorithm, false));
            }
            else if (wrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256")
            {
                cipherKeyValue = CPEncryptedXml.EncryptKey(gost, (Gost3410_2012_256)pubKey.GetAsymmetricAlgorithm(wrappingCredentials.Algorithm, false));
            }
            else if (wrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
            {
                cipherKeyValue = CPEncryptedXml.EncryptKey(gost, (Gost3410_2012_512)pubKey.GetAsymmetricAlgorithm(wrappingCredentials.Algorithm, false));
            }
            else
                throw new CryptographicException(String.Format(Resources.Culture, Resources.UnsupportedCryptoAlgorithm, wrappingCredentials.Algorithm));


            // The clause holds the wrapped key bytes, the wrapping algorithm URI and the wrapping
            // credentials' own key identifier.
            this.SecurityKeyIdentifier = new System.IdentityModel.Tokens.SecurityKeyIdentifier(new System.IdentityModel.Tokens.EncryptedKeyIdentifierClause(cipherKeyValue, wrappingCredentials.Algorithm, wrappingCredentials.SecurityKeyIdentifier));
            // Fixed to the gost28147 URI whatever encryptionAlgorithm was passed.
            this.Algorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public void ctorOld(System.IdentityModel.Tokens.EncryptingCredentials wrappingCredentials, int keySizeInBits, string encryptionAlgorithm)
        {
            // Returns without effect when NormalOldCalled reports true. Otherwise it traces and
            // throws an OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return;

            OldCalledException e = new OldCalledException("CPEncryptedKeyEncryptingCredentials..ctor");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

    }
}
