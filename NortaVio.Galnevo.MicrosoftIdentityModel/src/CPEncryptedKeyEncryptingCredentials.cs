/*
 * Makes EncryptedKeyEncryptingCredentials produce GOST encrypting credentials by detouring its
 * constructor onto the constructor of this subclass. InitDetours registers the constructor detour,
 * and GetDetouredProcAddress reports the address of the original three-argument constructor, which
 * is found by reflection. When either the requested algorithm is GOST 28147 or the wrapping
 * credentials use GOST transport, the replacement builds a new Gost28147 key, wraps it with the
 * recipient's Gost3410 public key, and stores both the key and an encrypted-key identifier.
 * Otherwise it defers to ctorOld.
 */
using System;
using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.SecurityTokenService;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
using EncryptedKeyEncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptedKeyEncryptingCredentials;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    class CPEncryptedKeyEncryptingCredentials : EncryptingCredentials
    {
        private static Object _internalSyncObject;
        /// <summary>
        /// Return a static sync object_internalSyncObject
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);

                return _internalSyncObject;
            }
        }

        private static ConstructorInfo _srcConstructor;
        /// <summary>
        /// Internal getter returns the constructor of the original EncryptedKeyEncryptingCredentials
        /// </summary>
        private static ConstructorInfo SrcConstructor
        {
            [System.Security.SecurityCritical]
            get
            {
                if (_srcConstructor != null)
                    return _srcConstructor;

                lock (InternalSyncObject)
                {
                    // GetConstructor with only a type array searches public instance constructors,
                    // so a missing or non-public (EncryptingCredentials, int, string) constructor
                    // gives null and triggers the exception below.
                    _srcConstructor = OriginalType.GetConstructor(new Type[]{typeof(EncryptingCredentials), typeof(int), typeof(string)});
                    if (_srcConstructor == null)
                    {
                        throw new InvalidOperationException("Cannot find specific constructor (srcConstructor) in CPEKEC");
                    }
                    // Thread security
                    Thread.MemoryBarrier();
                }

                return _srcConstructor;
            }
        }
        
        /// <summary> 
        /// Internal getter returns the original EncryptedKeyEncryptingCredentials type
        /// </summary>
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                return typeof(EncryptedKeyEncryptingCredentials);
            }
        }
        
        /// <summary>
        ///  Run the one step of detour procedure
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // perform the detour procedures
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedKeyEncryptingCredentials));

            dh.MakeOneDetourConstructor();

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Run the one step of getting proc address
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                // The static GetProcAddress takes the resolved ConstructorInfo, so a missing
                // constructor surfaces here as an InvalidOperationException. When no detour is
                // needed, -2 is returned without resolving the constructor.
                return DetourHelper.GetProcAddress(SrcConstructor);
            }
            else
            {
                return new IntPtr(-2);
            }
        }
        
        
        [System.Security.SecuritySafeCritical]
        public CPEncryptedKeyEncryptingCredentials(EncryptingCredentials wrappingCredentials, int keySizeInBits, string encryptionAlgorithm)
        {
            DetourTraceHelper.Call();

            // Null wrapping credentials are rejected before any algorithm test. The exception is
            // built by the framework's own ThrowHelperArgumentNull and thrown here.
            if (wrappingCredentials == null)
            {
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("CPEncryptedKeyEncryptingCredentials wrapping Credentials");
            }
            // The original constructor is used only when neither test matches. For example, an AES
            // encryptionAlgorithm with a transport-gost2001 wrapping algorithm still takes the
            // GOST path. Both comparisons ignore case under the invariant culture, and both
            // encryptionAlgorithm and wrappingCredentials.Algorithm must be non-null for them to
            // run.
            if (!encryptionAlgorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147", System.StringComparison.InvariantCultureIgnoreCase) &&
                !wrappingCredentials.Algorithm.Equals("urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001", System.StringComparison.InvariantCultureIgnoreCase))
                {
                DetourTraceHelper.CallIgnore();
                ctorOld(wrappingCredentials, keySizeInBits, encryptionAlgorithm);
                return;
            }

            // A newly created Gost28147 instance supplies the content-encryption key, which
            // CPInMemorySymmetricSecurityKey exposes as this credential's SecurityKey.
            Gost28147 symmetricKey = Gost28147.Create();
            base.SecurityKey = new CPInMemorySymmetricSecurityKey(symmetricKey);

            // The wrapping key must be an X509AsymmetricSecurityKey whose algorithm for
            // wrappingCredentials.Algorithm is a Gost3410; otherwise a cast throws
            // InvalidCastException. The false argument asks for the public key, which is all that
            // wrapping the symmetric key for the recipient needs.
            X509AsymmetricSecurityKey asymmetricKey = (X509AsymmetricSecurityKey)wrappingCredentials.SecurityKey;
            byte[] wrappedKey = CPEncryptedXml.EncryptKey(symmetricKey,
                (Gost3410)asymmetricKey.GetAsymmetricAlgorithm(wrappingCredentials.Algorithm, false));

            // The recipient finds the key through a single EncryptedKeyIdentifierClause carrying
            // the wrapped bytes, the wrapping algorithm and the wrapping key's own identifier.
            base.SecurityKeyIdentifier = new SecurityKeyIdentifier(new SecurityKeyIdentifierClause[] 
            {
                new EncryptedKeyIdentifierClause(wrappedKey, wrappingCredentials.Algorithm, wrappingCredentials.SecurityKeyIdentifier)
            });

            // On this path the algorithm is always GOST 28147, whatever encryptionAlgorithm was
            // passed, matching the Gost28147 key created above.
            base.Algorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Stub for old .ctor method
        /// Now this method is detoured
        /// The prolog of this method is copied to the aloocated memory
        ///  and JMP is added to the allocated memory
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void ctorOld(EncryptingCredentials wrappingCredentials, int keySizeInBits, string encryptionAlgorithm)
        {
            // On a normal call returns without setting anything; otherwise the call is traced as
            // critical and an OldCalledException naming the constructor is thrown.
            if (DetourHelper.NormalOldCalled())
            {
                return;
            }
            else
            {
                OldCalledException oldCalledException = new OldCalledException("CPEncryptedKeyEncryptingCredentials..ctor");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }
        }
    }
}
