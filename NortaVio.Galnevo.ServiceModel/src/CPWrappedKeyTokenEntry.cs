/*
 * Detours the framework's WSSecurityJan2004+WrappedKeyTokenEntry.CreateWrappedKeyToken so that
 * GOST-wrapped keys are unwrapped into Gost28147 keys. This covers keys wrapped with a GOST
 * transport algorithm and keys carried by a TLS negotiation with a GOST server certificate. The
 * replacement decides on each call whether it handles the input, and sends anything else to
 * CreateWrappedKeyTokenOld. For TLS, it decrypts through the CPTlsSspiNegotiation reached via the
 * token resolver. Otherwise it finds the unwrapping token in the security header or through the
 * resolver, takes that token's first key supporting the algorithm and decrypts with the matching
 * Gost3410 class. In both cases the result is a CPWrappedKeySecurityToken.
 */
using System;
using System.Reflection;
using System.Xml;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.IdentityModel.Tokens;
using System.IdentityModel.Selectors;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPWrappedKeyTokenEntry
    {

        /// <summary>
        /// GetType is called with throwOnError true; the '+' names a nested type, and a missing
        /// type throws here rather than caching null.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if( _originalType != null) {
                    return _originalType;
                } else {
                    lock( InternalSyncObject ) {
                        System.Reflection.Assembly ass = MasterServiceModel.DetouredAssembly;

                        _originalType = ass.GetType("System.ServiceModel.Security.WSSecurityJan2004+WrappedKeyTokenEntry", true);
                    }
                    System.Threading.Thread.MemoryBarrier();
                    return _originalType;
                }
            }
        }

        /// <summary>
        /// There is no null check on OriginalType here, since a missing nested type already throws
        /// in OriginalType, so InitDetours fails instead of skipping.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours() {
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblyStart();

            NortaVio.Galnevo.NetDetours.DetourHelper helper = new NortaVio.Galnevo.NetDetours.DetourHelper(
                OriginalType,
                typeof(CPWrappedKeyTokenEntry)
            );

            helper.MakeOneDetourMethod("CreateWrappedKeyToken");
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Builds a new helper on each call and returns the address it reports for
        /// CreateWrappedKeyToken.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress() {
            NortaVio.Galnevo.NetDetours.DetourHelper helper = new NortaVio.Galnevo.NetDetours.DetourHelper(
                OriginalType,
                typeof(CPWrappedKeyTokenEntry)
            );

            IntPtr ptr = helper.GetProcAddress("CreateWrappedKeyToken");

            return ptr;
        }

        [System.Security.SecuritySafeCritical]
        private WrappedKeySecurityToken CreateWrappedKeyToken(string id, string encryptionMethod, string carriedKeyName, System.IdentityModel.Tokens.SecurityKeyIdentifier unwrappingTokenIdentifier, byte[] wrappedKey, System.IdentityModel.Selectors.SecurityTokenResolver tokenResolver) {

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();

            WrappedKeySecurityToken ret;
            CPISspiNegotiation spi = null;
            CPTlsSspiNegotiation tls = null;

            // The SSPI view is built only when the resolver's runtime type is or derives from the
            // framework's SSPI negotiation type. If spi is set but its TLS view is null, the check
            // below sends the call to the Old path.
            if (tokenResolver != null && CPISspiNegotiationInfo.OriginalType.IsAssignableFrom( tokenResolver.GetType() )) {
                CPISspiNegotiationInfo inf = new CPISspiNegotiationInfo(tokenResolver);
                spi = inf.SspiNegotiation;
                tls = spi.ToTlsSspiNegotiation();
            }

            // The call is handed on when any of these holds: there is no resolver; the algorithm
            // is none of the three GOST transport URIs and not the TLS_Wrap URI; an SSPI
            // negotiation exists without a TLS view; or the TLS remote certificate is not a GOST,
            // GOST 2012-256 or GOST 2012-512 certificate.
            if (tokenResolver == null || (encryptionMethod != XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2001 && encryptionMethod != XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2012_256 && encryptionMethod != XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2012_512 && encryptionMethod != "http://schemas.xmlsoap.org/2005/02/trust/tlsnego#TLS_Wrap") || (spi != null && tls == null) || (tls != null && !(CryptoHelper.IsGostCertificate(tls.RemoteCertificate) || CryptoHelper.IsGost2012_256Certificate(tls.RemoteCertificate) || CryptoHelper.IsGost2012_512Certificate(tls.RemoteCertificate)))) {
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();

                ret = CreateWrappedKeyTokenOld(id, encryptionMethod, carriedKeyName, unwrappingTokenIdentifier, wrappedKey, tokenResolver);

                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                return ret;
            }

            Gost28147 symmKey;

            // A TLS view that reaches this point has a GOST remote certificate. The negotiation
            // decrypts the wrapped bytes, and the token keeps spi instead of an unwrapping token.
            if (tls != null)
            {
                // WS Trust content key.
                symmKey = tls.DecryptWSTrustKey(wrappedKey);
                ret = new CPWrappedKeySecurityToken(id, symmKey, spi, wrappedKey);

                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                return ret;
            }

            SecurityToken unwrappingToken;

            CPSecurityHeaderTokenResolver tr = null;

            // From here on tokenResolver is non-null, because the null case already left through
            // the Old path.
            if ( CPSecurityHeaderTokenResolver.OriginalType.IsAssignableFrom(tokenResolver.GetType()) ) {
                tr = new CPSecurityHeaderTokenResolver(tokenResolver);
            }

            // A header resolver supplies ExpectedWrapper directly, and ResolveToken is not
            // consulted. ExpectedWrapper must be set and must match unwrappingTokenIdentifier, or
            // a MessageSecurityException is thrown.
            if (tr != null)
            {
                // there is a match in the security header, so we do not need to look in the tokenResolver
                unwrappingToken = tr.ExpectedWrapper;

                if (unwrappingToken == null)
                {
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                        new MessageSecurityException(
                            CPSR.GetString(CPSR.UnableToResolveKeyInfoForUnwrappingToken, unwrappingTokenIdentifier, tr)
                        )
                    );
                }

                if (!tr.CheckExternalWrapperMatch(unwrappingTokenIdentifier))
                {
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                        new MessageSecurityException(
                            CPSR.GetString(CPSR.EncryptedKeyWasNotEncryptedWithTheRequiredEncryptingToken, unwrappingToken)
                        )
                    );
                }
            }
            else
            {
                try
                {
                    unwrappingToken = tokenResolver.ResolveToken(unwrappingTokenIdentifier);
                }
                catch (Exception exception)
                {
                    // A MessageSecurityException from the resolver is rethrown unchanged. Any
                    // other exception is wrapped in a MessageSecurityException that names the
                    // identifier and resolver and keeps the cause as its inner exception.
                    if (exception is MessageSecurityException)
                    {
                        throw;
                    }
                    else
                    {
                        throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                            new MessageSecurityException(CPSR.GetString(CPSR.UnableToResolveKeyInfoForUnwrappingToken, unwrappingTokenIdentifier, tokenResolver), exception)
                        );
                    }
                }
            }

            SecurityKey unwrappingSecurityKey = null;

            // Takes the first key, in list order, that reports support for encryptionMethod. A
            // token with null SecurityKeys ends with no key and reaches the throw below.
            if (unwrappingToken.SecurityKeys != null)
            {
                for (int i = 0; i < unwrappingToken.SecurityKeys.Count; i++)
                {
                    if (unwrappingToken.SecurityKeys[i].IsSupportedAlgorithm(encryptionMethod))
                    {
                        unwrappingSecurityKey = unwrappingToken.SecurityKeys[i];

                        break;
                    }
                }
            }

            if (unwrappingSecurityKey == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperWarning(
                    new MessageSecurityException(
                        CPSR.GetString(CPSR.CannotFindMatchingCrypto, encryptionMethod)
                    )
                );
            }

            // The chosen key must be an X509AsymmetricSecurityKey; any other key type makes this
            // cast throw InvalidCastException.
            X509AsymmetricSecurityKey x509Key = (X509AsymmetricSecurityKey)unwrappingSecurityKey;

            // For each GOST transport URI, the key's private asymmetric algorithm (true requests
            // the private key) is cast to its own Gost3410 class, and the wrapped bytes are
            // unwrapped into a Gost28147 key using the GostR28147 URI.
            switch (encryptionMethod)
            {
                case NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2001:
                    symmKey = (Gost28147) CPEncryptedXml.DecryptKeyClass( 
                        wrappedKey, 
                        (Gost3410) x509Key.GetAsymmetricAlgorithm(encryptionMethod, true), 
                        NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.GostR28147);
                    break;
                case NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2012_256:
                    symmKey = (Gost28147) CPEncryptedXml.DecryptKeyClass( 
                        wrappedKey, 
                        (Gost3410_2012_256) x509Key.GetAsymmetricAlgorithm(encryptionMethod, true), 
                        NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.GostR28147);
                    break;
                case NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.TransportGostR3410_2012_512:
                    symmKey = (Gost28147) CPEncryptedXml.DecryptKeyClass( 
                        wrappedKey, 
                        (Gost3410_2012_512) x509Key.GetAsymmetricAlgorithm(encryptionMethod, true), 
                        NortaVio.Galnevo.Xml.XmlEncryptionConstants.AlgorithmUrisGost.GostR28147);
                    break;
                // The TLS_Wrap URI can reach here when no TLS view exists and a key claims to
                // support that URI; it then fails as an unsupported algorithm.
                default:
                    throw new System.Security.Cryptography.CryptographicException(
                        String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture, NortaVio.Galnevo.ServiceModel.Properties.Resources.UnsupportedCryptoAlgorithm, encryptionMethod)
                    );
            }



            // Stores the algorithm, unwrapping token, identifier, raw wrapped bytes and chosen key
            // together with the unwrapped Gost28147 key.
            ret = new CPWrappedKeySecurityToken(id, 
                symmKey,
                encryptionMethod, unwrappingToken, unwrappingTokenIdentifier, wrappedKey, unwrappingSecurityKey);

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();

            return ret;
        }

        /// <summary>
        /// Call target for every input the replacement does not handle. Its body returns null when
        /// NormalOldCalled reports true; otherwise it traces and throws an OldCalledException
        /// naming WrappedKeyTokenEntry.CreateWrappedKeyToken. NoInlining keeps each call a real
        /// call into this method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        private WrappedKeySecurityToken CreateWrappedKeyTokenOld(string id, string encryptionMethod, string carriedKeyName, System.IdentityModel.Tokens.SecurityKeyIdentifier unwrappingTokenIdentifier, byte[] wrappedKey, System.IdentityModel.Selectors.SecurityTokenResolver tokenResolver) {
            if (NortaVio.Galnevo.NetDetours.DetourHelper.NormalOldCalled())
                return null;

            Galnevo.NetDetours.OldCalledException exc = new Galnevo.NetDetours.OldCalledException("WrappedKeyTokenEntry.CreateWrappedKeyToken");
            Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(exc);

            throw exc;
        }

        /// <summary>
        /// Single lock object for the OriginalType lookup. It is created without a lock, and
        /// CompareExchange keeps only the first allocation.
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) {
                    return _internalSyncObject;
                }

                Object obj = new Object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        private static Object _internalSyncObject;
        private static Type _originalType;

    }
}
