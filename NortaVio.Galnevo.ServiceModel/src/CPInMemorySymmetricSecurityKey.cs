/*
 * Adapts a GOST 28147 key object to WCF's InMemorySymmetricSecurityKey, so the security stack can
 * derive keys, hash the key and get HMAC or cipher objects by algorithm URI without reading raw
 * key bytes. Each instance pairs the key with a hash URI. That URI picks both the derivation
 * function and the digest used by GetSymmetricKeyHash. Derived keys carry the matching hash URI,
 * so repeated derivation stays within one GOST hash family. Unknown URIs throw rather than fall
 * back.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.IdentityModel;
using System.IdentityModel.Tokens;

namespace NortaVio.Galnevo.ServiceModel
{
    public class CPInMemorySymmetricSecurityKey : InMemorySymmetricSecurityKey
    {
        /// <summary>
        /// The key every member works through; it is never null after construction, and each
        /// algorithm object returned is built from it.
        /// </summary>
        private Gost28147 _symmetricKey;
        
        /// <summary>
        /// Expected to be one of the three GOST hash URIs matched in the switches below; other
        /// values are stored but make derivation and key hashing throw.
        /// </summary>
        public string HashAlgorithm { get; private set; }

        public CPInMemorySymmetricSecurityKey(Gost28147 symmetricKey)
            : base(new byte[1], false)
        {
            // Null is rejected up front, so later members use the key without checks.
            if (symmetricKey == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.
                    ThrowHelperError(new ArgumentNullException("symmetricKey"));
            }

            _symmetricKey = symmetricKey;
            // Without an explicit hash, the key is tagged with the gostr3411 URI.
            HashAlgorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
        }

        public CPInMemorySymmetricSecurityKey(Gost28147 symmetricKey, string hashAlgorithm)
            : base(new byte[1], false)
        {
            if (symmetricKey == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.
                    ThrowHelperError(new ArgumentNullException("symmetricKey"));
            }

            _symmetricKey = symmetricKey;
            // No check is made here; an unknown or null URI only fails later, when derivation or
            // hashing switches on it and falls to the default branch.
            HashAlgorithm = hashAlgorithm;
        }

        [SecuritySafeCritical]
        public virtual CPInMemorySymmetricSecurityKey GenerateGostDerivedKey(byte[] label, byte[] nonce, int offset)
        {
            // Derives by the dk-p URI of the key's own hash; any other HashAlgorithm value is
            // passed on as it is, and throws unless it is itself a derivation URI.
            string algorithm = HashAlgorithm;
            switch (HashAlgorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
                    algorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
                    algorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
                    algorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
                    break;
            }
            // Example: a key tagged gostr34112012-256 derives with dk-p-gostr3411-2012-256, and
            // the resulting key is again tagged gostr34112012-256.
            return GenerateGostDerivedKey(algorithm, label, nonce, offset);
        }

        [SecuritySafeCritical]
        public virtual CPInMemorySymmetricSecurityKey GenerateGostDerivedKey(string algorithm, byte[] label, byte[] nonce, int offset)
        {
            CPInMemorySymmetricSecurityKey key;
            // Each branch feeds this key, the label and the nonce to the matching PRF class and
            // takes DeriveKey(offset) as a new Gost28147 key. It tags that key with the plain hash
            // URI of the same family and disposes the PRF once the key is taken. Plain hash URIs
            // are not accepted here and fall to the default throw.
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411":
                    using (var prf = new PrfGost3411(_symmetricKey, label, nonce))
                    {
                        key = new CPInMemorySymmetricSecurityKey(prf.DeriveKey(offset), "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411");
                    }
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256":
                    using (var prf = new PrfGost3411_2012_256(_symmetricKey, label, nonce))
                    {
                        key = new CPInMemorySymmetricSecurityKey(prf.DeriveKey(offset), "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256");
                    }
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512":
                    using (var prf = new PrfGost3411_2012_512(_symmetricKey, label, nonce))
                    {
                        key = new CPInMemorySymmetricSecurityKey(prf.DeriveKey(offset), "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512");
                    }
                    break;
                default:
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperWarning(
                        new InvalidOperationException(CPSR.GetString("UnsupportedKeyDerivationAlgorithm", algorithm)));
            }

            return key;
        }

        
        #region InMemorySymmetricSecurityKey overrides
        public override KeyedHashAlgorithm GetKeyedHashAlgorithm(string algorithm)
        {
            // Only the three HMAC URIs are served, each by a new HMAC object keyed with this key;
            // any other URI ends in the throw below, even one that IsSupportedAlgorithm accepts.
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411":
                    return new Gost3411HMAC(_symmetricKey);
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256":
                    return new Gost3411_2012_256HMAC(_symmetricKey);
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-512":
                    return new Gost3411_2012_512HMAC(_symmetricKey);
            }

            throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperWarning(
                new InvalidOperationException(CPSR.GetString("UnsupportedEncryptionAlgorithm", algorithm)));
        }

        [SecuritySafeCritical]
        public override SymmetricAlgorithm GetSymmetricAlgorithm(string algorithm)
        {
            // The key-wrap URI and the plain cipher URI get the same kind of object. The cast
            // requires the key to be a Gost28147CryptoServiceProvider; any other Gost28147 type
            // makes it throw InvalidCastException.
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147":
                    Gost28147CryptoServiceProvider cs = (Gost28147CryptoServiceProvider)_symmetricKey;
                    // A new provider is built from the key's KeyHandle and ProviderHandle instead
                    // of handing out the field itself.
                    return new Gost28147CryptoServiceProvider(cs.KeyHandle, cs.ProviderHandle);
                default:
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperWarning(
                        new InvalidOperationException(CPSR.GetString("UnsupportedEncryptionAlgorithm", algorithm)));
            }
        }

        public override byte[] GetSymmetricKey()
        {
            // Raw key bytes cannot be read through this class; callers must use the algorithm
            // objects above.
            throw new NotSupportedException();
        }

        public override bool IsSupportedAlgorithm(string algorithm)
        {
            // Acceptance depends only on the URI, not on this key's HashAlgorithm.
            return IsSupportedGostAlgorithm(algorithm);
        }

        public override int KeySize
        {
            get
            {
                // The reported size is the suite default and is not read from the key.
                return GostAlgorithmSuite.BasicGost.DefaultSymmetricKeyLength;
            }
        }
        #endregion

        public byte[] GetSymmetricKeyHash()
        {
            // Hashes the key with the hash family it was tagged with when it was constructed or
            // derived.
            return GetSymmetricKeyHash(HashAlgorithm);
        }

        public byte[] GetSymmetricKeyHash(string hashAlgorithm)
        {
            byte[] hash = null;
            // Each branch creates a fresh digest object, has the key hash itself with it, then
            // disposes the digest; only the three plain hash URIs are valid, not HMAC or
            // derivation URIs.
            switch (hashAlgorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
                    using (var digest = Gost3411.Create())
                    {
                        hash = _symmetricKey.ComputeHash(digest);
                    }
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
                    using (var digest = Gost3411_2012_256.Create())
                    {
                        hash = _symmetricKey.ComputeHash(digest);
                    }
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
                    using (var digest = Gost3411_2012_512.Create())
                    {
                        hash = _symmetricKey.ComputeHash(digest);
                    }
                    break;
                default:
                    throw new CryptographicException(System.String.Format(
                        Properties.Resources.Culture, Properties.Resources.UnsupportedCryptoAlgorithm, hashAlgorithm));
            }

            return hash;
        }

        #region Static helper functions
        /// <summary>
        /// Accepts exactly the URIs served by GetKeyedHashAlgorithm, by GetSymmetricAlgorithm and
        /// by the derivation overload that takes an algorithm, and no others.
        /// </summary>
        public static bool IsSupportedGostAlgorithm(string algorithm)
        {
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-512":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A narrower check covering only the three HMAC URIs that GetKeyedHashAlgorithm serves.
        /// </summary>
        public static bool IsSupportedGostKeyedHashAlgorithm(string algorithm)
        {
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-512":
                    return true;
                default:
                    return false;
            }
        }
        #endregion
    }
}
