/*
 * Intercepts TryResolveSecurityKeyCore of the framework's nested SimpleTokenResolver so that
 * encrypted-key clauses naming one of four GOST key-wrap or transport URIs can be resolved. Every
 * other clause goes to TryResolveSecurityKeyCoreOld, and its result is returned unchanged. For a
 * GOST clause, each held token is first asked to resolve the clause directly. If none can, each
 * encrypting key identifier is resolved through the public
 * SecurityTokenResolver.TryResolveSecurityKey via CPSecurityTokenResolver, and the wrapped key is
 * decrypted with the key found. That key is returned as a CPInMemorySymmetricSecurityKey.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.IdentityModel
{
    /// <summary>
    /// Класс поддержки детуров для внутреннего класса System.IdentityModel.Selectors.SecurityTokenResolver+SimpleTokenResolver
    /// </summary>
    internal class CPSimpleTokenResolver
    {
        #region Доступ к приватным переменным оригинального класса

        /// <summary>
        /// Candidate tokens searched in index order by TryResolveSecurityKeyCore; the first token
        /// that resolves the clause determines the result.
        /// </summary>
        private ReadOnlyCollection<SecurityToken> tokens;
        private bool canMatchLocalId;

        #endregion

        #region Внутренние переменные и функции

        private static Object _internalSyncObject;

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    var o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        #endregion

        #region Вспомогательные функции и переменные

        private static Type _originalType;

        /// <summary>
        /// The nested type has no public name, so it is fetched by its metadata name from
        /// MasterIdentityModel.DetouredAssembly and cached under the shared lock.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var assembly = MasterIdentityModel.DetouredAssembly;
                    // Passing true makes GetType throw when the type is absent instead of
                    // returning null, so the cache never holds null after a normal return.
                    _originalType = assembly.GetType(
                        "System.IdentityModel.Selectors.SecurityTokenResolver+SimpleTokenResolver", true);
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }

        #endregion

        #region Инициализация детоуров

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var detourHelper = new DetourHelper(OriginalType, typeof(CPSimpleTokenResolver));
            // Only the method named TryResolveSecurityKeyCore is redirected; the rest of the
            // framework class keeps its own code.
            detourHelper.MakeOneDetourMethod("TryResolveSecurityKeyCore");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // A new DetourHelper is built on each call; it is given the same type pair and method
            // name as in InitDetours.
            var detourHelper = new DetourHelper(OriginalType, typeof(CPSimpleTokenResolver));
            return detourHelper.GetProcAddress("TryResolveSecurityKeyCore");
        }

        #endregion

        #region Детуры методов из оригинального класса
        [SecuritySafeCritical]
        protected bool TryResolveSecurityKeyCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            DetourTraceHelper.Call();

            // The as cast yields null for any other clause type, so the test below sends all
            // non-encrypted clauses to the old path as well.
            var encryptedKeyIdentifierClause = keyIdentifierClause as EncryptedKeyIdentifierClause;
            // Example: a clause whose EncryptionMethod is an RSA-OAEP URI matches none of the four
            // strings and takes the old path; a kw-gost clause continues below.
            if (keyIdentifierClause == null || encryptedKeyIdentifierClause == null || (
               (encryptedKeyIdentifierClause.EncryptionMethod != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost") &&
               (encryptedKeyIdentifierClause.EncryptionMethod != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001") &&
               (encryptedKeyIdentifierClause.EncryptionMethod != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256") &&
               (encryptedKeyIdentifierClause.EncryptionMethod != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")))
            {
                DetourTraceHelper.CallIgnore();
                bool retValOld = TryResolveSecurityKeyCoreOld(keyIdentifierClause, out key);
                DetourTraceHelper.CallSuccess();
                return retValOld;
            }
            
            key = null;
            // Direct match first: the first token whose ResolveKeyIdentifierClause returns a key
            // ends the search with true.
            for (int i = 0; i < this.tokens.Count; i++)
            {
                SecurityKey securityKey = this.tokens[i].ResolveKeyIdentifierClause(keyIdentifierClause);
                if (securityKey != null)
                {
                    key = securityKey;
                    DetourTraceHelper.CallSuccess();
                    return true;
                }
            }

            if (encryptedKeyIdentifierClause != null)
            {
                SecurityKeyIdentifier encryptingKeyIdentifier = encryptedKeyIdentifierClause.EncryptingKeyIdentifier;
                // With no encrypting identifiers, the method falls through to the final return,
                // where key is still null, so it reports false.
                if (encryptingKeyIdentifier != null && encryptingKeyIdentifier.Count > 0)
                {
                    for (int i = 0; i < encryptingKeyIdentifier.Count; i++)
                    {
                        SecurityKey securityKey = null;

                        // The wrapper invokes the public TryResolveSecurityKey on this resolver
                        // instance to resolve the inner clause that names the key-encrypting key.
                        var sr = new CPSecurityTokenResolver(this);
                        if (sr.TryResolveSecurityKey(encryptingKeyIdentifier[i], out securityKey))
                        {
                            // Only the first encrypting identifier that resolves is used; the
                            // method returns before trying the others.
                            byte[] encryptedKey = encryptedKeyIdentifierClause.GetEncryptedKey();
                            string keyEncryptionMethod = encryptedKeyIdentifierClause.EncryptionMethod;
                            Gost28147 gost = null;

                            var x509 = securityKey as X509AsymmetricSecurityKey;
                            if (x509 != null)
                            {
                                // For an X.509 key, the encryption URI selects the GOST 34.10 type
                                // its asymmetric algorithm is cast to; all three unwrap into a
                                // Gost28147 key under the gost28147 URI.
                                switch (keyEncryptionMethod)
                                {
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                                        gost = (Gost28147)NortaVio.Galnevo.Xml.CPEncryptedXml.DecryptKeyClass(
                                            encryptedKey, (Gost3410)x509.GetAsymmetricAlgorithm(keyEncryptionMethod, true),
                                            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                                        gost = (Gost28147)NortaVio.Galnevo.Xml.CPEncryptedXml.DecryptKeyClass(
                                            encryptedKey, (Gost3410_2012_256)x509.GetAsymmetricAlgorithm(keyEncryptionMethod, true),
                                            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                                        gost = (Gost28147)NortaVio.Galnevo.Xml.CPEncryptedXml.DecryptKeyClass(
                                            encryptedKey, (Gost3410_2012_512)x509.GetAsymmetricAlgorithm(keyEncryptionMethod, true),
                                            "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
                                        break;
                                    default:
                                        // Reached, for example, by a kw-gost clause whose
                                        // encrypting key turned out to be X.509, since only the
                                        // transport URIs are handled in this branch.
                                        throw new CryptographicException(string.Format(Resources.Culture,
                                            Resources.UnsupportedCryptoAlgorithm, keyEncryptionMethod));
                                }
                            }
                            else
                            {
                                // Any key that is not X.509 is cast to
                                // InMemorySymmetricSecurityKey, so another key type throws
                                // InvalidCastException here; the symmetric unwrap also passes the
                                // kw-cp URI.
                                var inMemKey = (InMemorySymmetricSecurityKey)securityKey;
                                gost = (Gost28147)NortaVio.Galnevo.Xml.CPEncryptedXml.DecryptKeyClass(
                                    encryptedKey, inMemKey.GetSymmetricAlgorithm(keyEncryptionMethod),
                                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147", "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp");
                            }
                            // The unwrapped Gost28147 algorithm becomes the resolved key for the
                            // outer clause.
                            key = new CPInMemorySymmetricSecurityKey(gost);
                            DetourTraceHelper.CallSuccess();
                            return true;
                        }
                    }
                }
            }

            // Only reached when neither direct matching nor unwrapping produced a key, so the
            // result is false.
            DetourTraceHelper.CallSuccess();
            return (key != null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected bool TryResolveSecurityKeyCoreOld(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            if (DetourHelper.NormalOldCalled())
            {
                key = null;
                return false;
            }

            var oce = new OldCalledException("SimpleTokenResolver.TryResolveSecurityKeyCore");
            DetourTraceHelper.CriticalOldCalled(oce);
            throw oce;
        }
        #endregion
    }
}
