/*
 * Supplies replacement CreateSecurityTokenDescriptor and GetProofToken bodies for the framework
 * SecurityTokenService so that GOST transport and GOST 28147 algorithm URIs are accepted when
 * tokens are issued. InitDetours passes both method names to DetourHelper, while
 * GetDetouredProcAddress asks only for CreateSecurityTokenDescriptor, and only when
 * MasterMicrosoftIdentityModel.isDetourNeeded is set. CreateSecurityTokenDescriptor chooses how
 * the issued token key is wrapped: GOST 28147 for GOST transport credentials and AES-256-CBC
 * otherwise. GetProofToken builds a CPSymmetricProofDescriptor from client entropy for GOST
 * transport credentials and sends other symmetric cases to GetProofTokenOld. GetScope and
 * GetOutputClaimsIdentity return null.
 */
using NortaVio.Galnevo.NetDetours;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Tokens;
using SecurityTokenDescriptor = Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor;
using ProofDescriptor = Microsoft.IdentityModel.Tokens.ProofDescriptor;
using AsymmetricProofDescriptor = Microsoft.IdentityModel.Tokens.AsymmetricProofDescriptor;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
using EncryptedKeyEncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptedKeyEncryptingCredentials;
using System;
using System.IdentityModel.Tokens;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    /// <summary>
    /// Implements a class that returns tokens.  
    /// </summary>
    /// <remarks>
    /// This class is for internal use only and may be changed or removed at anytime.
    /// </remarks>
    class CPSecurityTokenService : SecurityTokenService
    {
        private static Object _internalSyncObject;
        /// <summary>
        /// Passes the configuration to the base service and keeps no state of its own.
        /// </summary>
        public CPSecurityTokenService(SecurityTokenServiceConfiguration config)
            : base(config)
        {

        }
        /// <summary>
        /// Returns null without reading the principal or the request.
        /// </summary>
        protected override Scope GetScope(Microsoft.IdentityModel.Claims.IClaimsPrincipal principal, RequestSecurityToken request)
        {
            return null;
        }

        /// <summary>
        /// Returns null without reading the principal, the request or the scope.
        /// </summary>
        protected override Microsoft.IdentityModel.Claims.IClaimsIdentity GetOutputClaimsIdentity(Microsoft.IdentityModel.Claims.IClaimsPrincipal principal, RequestSecurityToken request, Scope scope)
        {
            return null;
        }

        #region Internal Fields
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }

                return _internalSyncObject;
            }
        }
        #endregion

        #region Internal Detour Methods
        #region Type cache
        /// <summary>
        /// Type of modified class
        /// </summary>
        internal static Type OriginalType
        {
            [System.Security.SecurityCritical]
            get
            {
                // The framework service type, used both as the detour target and when the address
                // is requested.
                return typeof(SecurityTokenService);
            }
        }
        #endregion
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSecurityTokenService));

            // Both overrides below are registered with the helper, but GetDetouredProcAddress
            // reports only the first one.
            dh.MakeOneDetourMethod("CreateSecurityTokenDescriptor");
            dh.MakeOneDetourMethod("GetProofToken");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSecurityTokenService));
                return dh.GetProcAddress("CreateSecurityTokenDescriptor");
            }
            // When no detour is needed, IntPtr -2 is returned instead of an address.
            return new IntPtr(-2); //Without affect
        }

        #region Base wrappers
        #region Modified methods
        [System.Security.SecuritySafeCritical]
        protected override SecurityTokenDescriptor CreateSecurityTokenDescriptor(RequestSecurityToken request, Scope scope)
        {
            DetourTraceHelper.Call();

            // A null request or scope throws before any descriptor is built.
            if (request == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("request");

            if (scope == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("scope");

            SecurityTokenDescriptor descriptor;

            // Addresses and signing credentials are copied from the scope. EncryptingCredentials
            // stays unset until the checks below choose it.
            descriptor = new SecurityTokenDescriptor
            {
                AppliesToAddress = scope.AppliesToAddress,
                ReplyToAddress = scope.ReplyToAddress,
                SigningCredentials = scope.SigningCredentials,
            };

            //
            // Check that configuration was correct, and the SigningCredentials are not null
            // 
            if (null == descriptor.SigningCredentials)
            {
                // A scope without signing credentials falls back to those in the service
                // configuration.
                descriptor.SigningCredentials = this.SecurityTokenServiceConfiguration.SigningCredentials;
            }

            ////
            //// If the caller has specified solicited encryption credentials with asymmetric keys, wrap the token key with them
            ////
            if (scope.EncryptingCredentials != null && scope.EncryptingCredentials.SecurityKey is AsymmetricSecurityKey)
            {
                // A null request algorithm counts as accepted, as do the W3C aes256-cbc URI and
                // the four GOST URIs. Any other request algorithm skips the whole block, so the
                // descriptor is returned with no encrypting credentials after CallSuccess.
                if (request.EncryptionAlgorithm == null
                    || request.EncryptionAlgorithm == "http://www.w3.org/2001/04/xmlenc#aes256-cbc"
                    || request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"
                    || request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"
                    || request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256"
                    || request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                {
                    // A secondary-parameter algorithm that is present but is not AES-256, GOST 28147 or GOST
                    // transport also yields an unencrypted token. It is returned early, before the
                    // CallSuccess trace.
                    if ((request.SecondaryParameters != null && request.SecondaryParameters.EncryptionAlgorithm != null) &&
                        (!(request.SecondaryParameters.EncryptionAlgorithm == "http://www.w3.org/2001/04/xmlenc#aes256-cbc" ||
                        request.SecondaryParameters.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                        request.SecondaryParameters.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147" ||
                        request.SecondaryParameters.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                        request.SecondaryParameters.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")))
                    // Our policy dictates that the key wrapping algorithm must be AES or GOST if specified 
                    {
                        // For example, with a null request algorithm and a secondary algorithm of
                        // the W3C aes128-cbc URI, the outer test passes but this one fails the
                        // list, so only the addresses and signing data go back.
                        return descriptor;
                    }
                    // The wrapping choice follows the scope credentials' algorithm, not the
                    // request's. The three GOST transport URIs get a 256-bit GOST 28147 content
                    // key, and anything else, such as an RSA wrap, gets a 256-bit AES-CBC key.
                    if (scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                        scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                        scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                    {
                        descriptor.EncryptingCredentials = new EncryptedKeyEncryptingCredentials(
                                                               scope.EncryptingCredentials, 256, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"
                                                               );
                    }
                    else
                    {
                        // The AES path is traced as ignored, but the descriptor is still built
                        // here and the method ends with CallSuccess below.
                        DetourTraceHelper.CallIgnore();

                        descriptor.EncryptingCredentials = new EncryptedKeyEncryptingCredentials(
                                                               scope.EncryptingCredentials, 256, "http://www.w3.org/2001/04/xmlenc#aes256-cbc"
                                                               );
                    }
                }
            }

            DetourTraceHelper.CallSuccess();
            return descriptor;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        protected SecurityTokenDescriptor CreateSecurityTokenDescriptorOld(RequestSecurityToken request, Scope scope)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            OldCalledException ex = new OldCalledException("SecurityTokenService.CreateSecurityTokenDescriptor");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        [System.Security.SecuritySafeCritical]
        protected override ProofDescriptor GetProofToken(RequestSecurityToken request, Scope scope)
        {
            DetourTraceHelper.Call();

            if (null == request) { throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("request"); }
            if (null == scope) { throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("scope"); }

            // The requestor's proof credentials are read first because only the GOST branch passes
            // them on, to CPSymmetricProofDescriptor.
            EncryptingCredentials requestorEncryptingCredential = GetRequestorProofEncryptingCredentials(request);
            // Scope encrypting credentials, when present, must hold an asymmetric key; a symmetric
            // key throws SecurityTokenException.
            if (scope.EncryptingCredentials != null && !(scope.EncryptingCredentials.SecurityKey is AsymmetricSecurityKey))
            {
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new SecurityTokenException(CPSR.GetString("ID4179", new object[0])));
            }
            EncryptingCredentials encryptingCredential = scope.EncryptingCredentials;

            // A null or empty KeyType falls back to the symmetric key type URI, so such a request
            // follows the symmetric branch.
            string keyType = String.IsNullOrEmpty(request.KeyType) ? "http://schemas.microsoft.com/idfx/keytype/symmetric" : request.KeyType;

            // Asymmetric requests get a descriptor that names the client's UseKey identifier, and
            // no key is generated. A missing UseKey throws InvalidRequestException.
            if (keyType == "http://schemas.microsoft.com/idfx/keytype/asymmetric")
            {
                // requestor provided wrap key
                if (null == request.UseKey)
                {
                    throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new InvalidRequestException(CPSR.GetString("ID3091", new object[0])));
                }
                return new AsymmetricProofDescriptor(request.UseKey.SecurityKeyIdentifier);
            }
            else if (keyType == "http://schemas.microsoft.com/idfx/keytype/symmetric")
            {
                // Without scope encrypting credentials, the request throws only when the scope
                // sets SymmetricKeyEncryptionRequired; otherwise processing continues.
                if (encryptingCredential == null)
                {
                    // cannot return a symmetric key in the clear
                    if (scope.SymmetricKeyEncryptionRequired)
                    {
                        throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new RequestFailedException(CPSR.GetString("ID4007", new object[0])));
                    }
                }
                // A missing key size throws even on paths that later go to GetProofTokenOld, so
                // every symmetric request needs KeySizeInBits at this point.
                int? keySize = request.KeySizeInBits;
                if (keySize == null)
                {
                    throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new RequestFailedException(CPSR.GetString("ID2059", new object[0])));
                }
                // GOST handling needs scope credentials with a non-null algorithm. Credentials
                // without an algorithm, and non-GOST algorithms, are traced as ignored and
                // forwarded unchanged to GetProofTokenOld.
                if (encryptingCredential != null && encryptingCredential.Algorithm != null)
                {
                    if (encryptingCredential.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                        encryptingCredential.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                        encryptingCredential.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                    {
                        // need to verify that the client is specifying an entropy value if 
                        // constructing a SymmetricProof token based on the client's request descriptor (GOST specified)
                        if (request.Entropy != null)
                        {
                            // The cast cannot fail because KeySizeInBits was checked for null
                            // above. The descriptor gets the size, both credentials, the client
                            // entropy bytes and the request's EncryptWith value.
                            int retKeySizeInBits = (int)request.KeySizeInBits;
                            return new CPSymmetricProofDescriptor(retKeySizeInBits, encryptingCredential, requestorEncryptingCredential, request.Entropy.GetKeyBytes(), request.EncryptWith);
                        }
                        else
                        {
                            // With no client entropy, the GOST symmetric case throws
                            // NotImplementedException and no key is produced from server data
                            // alone.
                            throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new NotImplementedException("Client must provide entropy \nfor gost scenario"));
                        }
                    }
                    else
                    {
                        DetourTraceHelper.CallIgnore();
                        return GetProofTokenOld(request, scope);
                    }
                }
                else
                {
                    DetourTraceHelper.CallIgnore();
                    return GetProofTokenOld(request, scope);
                }
            }

            //
            // Bearer keys, and even untyped, unrecognized key types don't have to get a key.            
            //
            if (StringComparer.Ordinal.Equals(keyType, "http://schemas.microsoft.com/idfx/keytype/bearer"))
            {
                DetourTraceHelper.CallSuccess();
                return null;    // do not supply any binary secret
            }
            // The bearer branch and the fall-through for any other key type end the same way, with
            // a success trace and a null proof descriptor.
            DetourTraceHelper.CallSuccess();
            return null;    // do not supply any binary secret
        }

        /// <summary>
        /// This is where the symmetric non-GOST cases go. Its shown body returns null when
        /// DetourHelper.NormalOldCalled() is true, and otherwise traces a critical event and throws
        /// OldCalledException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        protected ProofDescriptor GetProofTokenOld(RequestSecurityToken request, Scope scope)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            OldCalledException ex = new OldCalledException("SecurityTokenService.GetProofToken");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        #endregion
        #endregion
        #endregion
    }
}
