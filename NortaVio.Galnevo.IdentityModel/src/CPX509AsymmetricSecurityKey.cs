/*
 * Lets an X509 asymmetric security key serve GOST R 34.10-2001 and GOST R 34.10-2012 (256 and 512
 * bit) certificates. InitDetours uses DetourHelper to hand six methods of the framework's
 * X509AsymmetricSecurityKey, reached through OriginalType, to the same-named methods here. Each of
 * those decides from the certificate or the algorithm URI whether the request is a GOST one. If it
 * is not, or if the GOST path produces null, the method calls its matching ...Old method. GOST
 * keys come from the framework type's non-public get_PrivateKey and get_PublicKey getters, looked
 * up by reflection and cached in static fields under a shared lock, or from the certificate field
 * when a getter does not exist.
 */
using System.Runtime.CompilerServices;
using NortaVio.Galnevo;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.Xml;
using NortaVio.Galnevo.NetDetours;
using System;
using System.Reflection;
using System.Security;

namespace NortaVio.Galnevo.IdentityModel
{
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    internal class CPX509AsymmetricSecurityKey
    {
        /// <summary>
        /// The certificate whose key type every GOST check tests. When it is null,
        /// KeyFromCertificate returns false, so keys are sought only through the reflected getters.
        /// </summary>
        private X509Certificate2 certificate;
        private AsymmetricAlgorithm privateKey;
        private bool privateKeyAvailabilityDetermined;
        private PublicKey publicKey;
        private static object _internalSyncObject;

        /// <summary>
        /// Lazily creates the lock shared by PrivateKeyMethod and PublicKeyMethod. CompareExchange
        /// installs a new object only while the field is still null, so threads that race here all
        /// return the one object that won.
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

        /// <summary>
        /// The framework type whose methods InitDetours reroutes and whose non-public getters the
        /// key properties reflect on.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                return typeof(System.IdentityModel.Tokens.X509AsymmetricSecurityKey);
            }
        }

        [SecurityCritical]

        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPX509AsymmetricSecurityKey));
            dh.MakeOneDetourMethod("IsSupportedAlgorithm");
            dh.MakeOneDetourMethod("GetAsymmetricAlgorithm");
            dh.MakeOneDetourMethod("GetHashAlgorithmForSignature");
            dh.MakeOneDetourMethod("GetSignatureDeformatter");
            dh.MakeOneDetourMethod("GetSignatureFormatter");
            dh.MakeOneDetourMethod("EncryptKey");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPX509AsymmetricSecurityKey)); 
            return dh.GetProcAddress("IsSupportedAlgorithm");
        }


        /// <summary>
        /// Cache for the reflected get_PrivateKey; it stays null until PrivateKeyMethod first finds
        /// the getter.
        /// </summary>
        static MethodInfo _privateKeyMethod;

        static MethodInfo PrivateKeyMethod
        {
            // Once the cache is set it is returned without locking; otherwise the getter is looked
            // up inside the lock. A missing getter throws CryptographicException and leaves the
            // cache null, so the next call looks again.
            get
            {
                if (_privateKeyMethod != null)
                    return _privateKeyMethod;

                lock (InternalSyncObject)
                {
                    _privateKeyMethod = OriginalType.GetMethod("get_PrivateKey", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_privateKeyMethod == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "X509AsymmetricSecurityKey",
                            "get_PrivateKey()"));
                    }
                    // The barrier follows the store so the published MethodInfo is visible to
                    // threads taking the unlocked path above.
                    System.Threading.Thread.MemoryBarrier();
                }

                return _privateKeyMethod;
            }
        }

        /// <summary>
        /// Where the framework class has no such getter (Mono's keeps only the certificate, which
        /// "certificate" mirrors), the key is the certificate's.
        /// </summary>
        bool KeyFromCertificate(string getter)
        {
            // Repeats the reflection lookup on every call instead of using the cached MethodInfo,
            // so it never throws when the getter is missing. A present getter gives false even
            // when certificate is set.
            return certificate != null && OriginalType.GetMethod(getter, BindingFlags.Instance | BindingFlags.NonPublic) == null;
        }

        /// <summary>
        /// Reads the key either from the certificate or by invoking the framework getter on this
        /// object with no arguments. Each read invokes the getter again.
        /// </summary>
        AsymmetricAlgorithm PrivateKey
        {
            get
            {
                if (KeyFromCertificate("get_PrivateKey"))
                    return certificate.PrivateKey;
                return (AsymmetricAlgorithm)PrivateKeyMethod.Invoke(this, new object[] {});
            }
        }

        static MethodInfo _publicKeyMethod;

        /// <summary>
        /// Same lazy, locked lookup as PrivateKeyMethod, for get_PublicKey. Callers also read its
        /// ReturnType to decide how to unwrap the result.
        /// </summary>
        static MethodInfo PublicKeyMethod
        {
            get
            {
                if (_publicKeyMethod != null)
                    return _publicKeyMethod;

                lock (InternalSyncObject)
                {
                    _publicKeyMethod = OriginalType.GetMethod("get_PublicKey", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_publicKeyMethod == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "X509AsymmetricSecurityKey",
                            "get_PublicKey()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _publicKeyMethod;
            }
        }

        /// <summary>
        /// Used when the getter is absent or returns a PublicKey. The cast fails if the getter
        /// returns an AsymmetricAlgorithm, which is why callers test ReturnType first.
        /// </summary>
        PublicKey PublicKey
        {
            get
            {
                if (KeyFromCertificate("get_PublicKey"))
                    return certificate.PublicKey;
                return (PublicKey)PublicKeyMethod.Invoke(this, new object[] { });
            }
        }

        /// <summary>
        /// Skips KeyFromCertificate, so callers reach it only after checking that the getter exists
        /// and is declared to return AsymmetricAlgorithm.
        /// </summary>
        System.Security.Cryptography.AsymmetricAlgorithm PublicKeyAsym
        {
            get
            {
                return (System.Security.Cryptography.AsymmetricAlgorithm)PublicKeyMethod.Invoke(this, new object[] { });
            }
        }

        /// <summary>
        /// For a certificate of none of the three GOST kinds, the answer comes entirely from
        /// IsSupportedAlgorithmOld. For a GOST certificate it accepts exactly seven URIs by
        /// case-sensitive comparison, without matching the URI to the certificate's variant. For
        /// example, a GOST 2012-256 certificate asked about the 2001 signature URI still gets true.
        /// A null URI, or any other URI, gives false.
        /// </summary>
        [SecuritySafeCritical]
        public bool IsSupportedAlgorithm(string algorithm)
        {
            DetourTraceHelper.Call();
            // определим тип ключа сертификата
            // Вызов базового контракта не вызываем, т.к. сами дублируем его
            if (!CryptoHelper.IsGostCertificate(certificate) &&
                !CryptoHelper.IsGost2012_256Certificate(certificate) &&
                !CryptoHelper.IsGost2012_512Certificate(certificate))
            {
                DetourTraceHelper.CallIgnore();
                bool result = IsSupportedAlgorithmOld(algorithm);
                DetourTraceHelper.CallSuccess();
                return result;
            }
            DetourTraceHelper.CallSuccess();

            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")
            {
                return true;
            }
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411")
            {
                return true;
            }
            if (algorithm == "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411")
            {
                return true;
            }
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256")
            {
                return true;
            }
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
            {
                return true;
            }
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256")
            {
                return true;
            }
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// NoInlining stops the JIT from inlining calls to this method, so every caller really
        /// enters this body. When NormalOldCalled reports true it returns false; otherwise it logs
        /// an OldCalledException and throws it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public bool IsSupportedAlgorithmOld(string algorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return default(bool);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.IsSupportedAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        /// <summary>
        /// Non-GOST certificates, and GOST certificates asked for a URI that IsSupportedAlgorithm
        /// rejects, go to GetAsymmetricAlgorithmOld. For a supported URI the key comes from this
        /// object, so the algorithm only chooses between the GOST and fallback paths, not which key
        /// is returned.
        /// </summary>
        [SecuritySafeCritical]
        public AsymmetricAlgorithm GetAsymmetricAlgorithm(string algorithm, bool privateKey)
        {
            DetourTraceHelper.Call();
            // определим тип ключа сертификата
            // Вызов базового контракта не вызываем, т.к. сами дублируем его
            if (!CryptoHelper.IsGostCertificate(certificate) &&
                !CryptoHelper.IsGost2012_256Certificate(certificate) &&
                !CryptoHelper.IsGost2012_512Certificate(certificate))
            {
                DetourTraceHelper.CallIgnore();
                AsymmetricAlgorithm result =  GetAsymmetricAlgorithmOld(algorithm, privateKey);
                DetourTraceHelper.CallSuccess();
                return result;
            }

            // обработаем случай алгоритма не по ГОСТ Р 34.10
            // и вернем результат исходной реализации.
            if (!IsSupportedAlgorithm(algorithm))
            {
                return GetAsymmetricAlgorithmOld(algorithm, privateKey);
            }

            // Возвращаем ключи из контейнера закрытых ключей.
            if (privateKey)
            {
                // PrivateKey is read twice here, invoking the getter twice. A null result falls
                // back to GetAsymmetricAlgorithmOld rather than returning null.
                if (this.PrivateKey == null)
                {
                    return GetAsymmetricAlgorithmOld(algorithm, privateKey);
                }
                else
                {
                    return this.PrivateKey;
                }
            }
            else
            {
                // KeyFromCertificate is tested first, so PublicKeyMethod, which throws when the
                // getter is missing, is not touched in that case. A getter with any other return
                // type, or no getter, leads to PublicKey.Key.
                if (!KeyFromCertificate("get_PublicKey") && PublicKeyMethod.ReturnType == typeof(AsymmetricAlgorithm))
                {
                    return this.PublicKeyAsym;
                }
                else
                {
                    return this.PublicKey.Key;
                }
            }
        }

        /// <summary>
        /// Same stub shape as IsSupportedAlgorithmOld, with null as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public AsymmetricAlgorithm GetAsymmetricAlgorithmOld(string algorithm, bool privateKey)
        {
            if (DetourHelper.NormalOldCalled())
                return default(AsymmetricAlgorithm);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.GetAsymmetricAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        /// <summary>
        /// Skips the certificate test and relies on IsSupportedAlgorithm, whose answer for non-GOST
        /// certificates comes from IsSupportedAlgorithmOld. A supported URI is resolved through
        /// CryptoConfig to a SignatureDescription whose CreateDigest supplies the hash. If there is
        /// no description, CreateDigest throws, or it returns null, the result comes from
        /// GetHashAlgorithmForSignatureOld.
        /// </summary>
        [SecuritySafeCritical]
        public HashAlgorithm GetHashAlgorithmForSignature(string algorithm)
        {
            DetourTraceHelper.Call();
            HashAlgorithm hashAlgorithm = null;
            // обработаем случай алгоритма подписи не по ГОСТ Р 34.10 и ГОСТ Р 34.11
            // и вернем результат исходной реализации.
            if (!IsSupportedAlgorithm(algorithm))
            {
                DetourTraceHelper.CallIgnore();
                hashAlgorithm = GetHashAlgorithmForSignatureOld(algorithm);
                DetourTraceHelper.CallSuccess();
                return hashAlgorithm;
            }

            // попробуем найти SignatureDescription по имени алгоритма

            SignatureDescription signatureDescription = GetSignatureDescription(algorithm);        

            if(signatureDescription != null)
            {
                try
                {
                    hashAlgorithm = signatureDescription.CreateDigest();
                }
                catch (Exception exc)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateDigest() failed: " + exc);
                }
                if(hashAlgorithm == null)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateDigest() returned null");
                }
            }

            if (hashAlgorithm == null)
            {
                DetourTraceHelper.CallIgnore();
                hashAlgorithm = GetHashAlgorithmForSignatureOld(algorithm);
            }
            DetourTraceHelper.CallSuccess();
            return hashAlgorithm;
        }

        /// <summary>
        /// Same stub shape as IsSupportedAlgorithmOld, with null as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public HashAlgorithm GetHashAlgorithmForSignatureOld(string algorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return default(HashAlgorithm);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.GetHashAlgorithmForSignature");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        /// <summary>
        /// Only the three GOST signature URIs take the GOST path, whatever the certificate. The
        /// xmldsig-more GOST 2001 URI that IsSupportedAlgorithm accepts is not among them, so it
        /// goes to GetSignatureDeformatterOld. The public key is chosen the same way as in
        /// GetAsymmetricAlgorithm.
        /// </summary>
        [SecuritySafeCritical]
        public AsymmetricSignatureDeformatter GetSignatureDeformatter(string algorithm)
        {
            DetourTraceHelper.Call();
            // обработаем случай алгоритма подписи по ГОСТ Р 34.10 и вернем
            // проверяющий подпись объект по описанию алгоритма.
            if (algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411" &&
                algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256" &&
                algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512")
            {
                DetourTraceHelper.CallIgnore();
                DetourTraceHelper.CallSuccess();
                return GetSignatureDeformatterOld(algorithm);
            }

            AsymmetricSignatureDeformatter signatureDeformatter = null;

            // попробуем найти SignatureDescription по имени алгоритма

            SignatureDescription signatureDescription = GetSignatureDescription(algorithm);

            if(signatureDescription != null)
            {
                AsymmetricAlgorithm keyAlg;
                // The key is read outside the try block, so an exception from the getter
                // propagates instead of leading to the fallback below.
                if (!KeyFromCertificate("get_PublicKey") && PublicKeyMethod.ReturnType == typeof(AsymmetricAlgorithm))
                {
                    keyAlg = this.PublicKeyAsym;                   
                }
                else
                {
                    keyAlg = this.PublicKey.Key;
                }
                try
                {
                    signatureDeformatter = signatureDescription.CreateDeformatter(
                        keyAlg);
                }
                catch (Exception exc)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateDeformatter() failed: " + exc);
                }
                if(signatureDeformatter == null)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateDeformatter() returned null");
                }
            }

            if (signatureDeformatter == null)
            {
                DetourTraceHelper.CallIgnore();
                signatureDeformatter = GetSignatureDeformatterOld(algorithm);
            }

            DetourTraceHelper.CallSuccess();
            return signatureDeformatter;
        }

        /// <summary>
        /// Same stub shape as IsSupportedAlgorithmOld, with null as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public AsymmetricSignatureDeformatter GetSignatureDeformatterOld(string algorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return default(AsymmetricSignatureDeformatter);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.GetSignatureDeformatter");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }        

       /// <summary>
       /// Same URI filter as GetSignatureDeformatter; here the formatter is built around
       /// PrivateKey.
       /// </summary>
       [SecuritySafeCritical]
        public AsymmetricSignatureFormatter GetSignatureFormatter(string algorithm)
        {
            DetourTraceHelper.Call();
            // case - not sign by GOST 3410 algo
            if (algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411" &&
                algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256" &&
                algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512")
            {
                DetourTraceHelper.CallIgnore();
                DetourTraceHelper.CallSuccess();
                return GetSignatureFormatterOld(algorithm);
            }

            AsymmetricSignatureFormatter signatureFormatter = null;

            // попробуем найти SignatureDescription по имени алгоритма

            SignatureDescription signatureDescription = GetSignatureDescription(algorithm);

            if(signatureDescription != null)
            {
                try
                {
                    // PrivateKey is read inside the try, so a failing getter is logged and falls
                    // back to GetSignatureFormatterOld. A null key is passed on to CreateFormatter
                    // as it is.
                    signatureFormatter = signatureDescription.CreateFormatter(
                        this.PrivateKey);
                }
                catch(Exception exc)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateFormatter() failed: " + exc);
                }
                if(signatureFormatter == null)
                {
                    DetourTraceHelper.DebugMessage("signatureDescription.CreateFormatter() returned null");
                }
            }

            if (signatureFormatter == null)
            {
                DetourTraceHelper.CallIgnore();
                signatureFormatter = GetSignatureFormatterOld(algorithm);
            }
            DetourTraceHelper.CallSuccess();
            return signatureFormatter;
        }
        
        /// <summary>
        /// Same stub shape as IsSupportedAlgorithmOld, with null as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public AsymmetricSignatureFormatter GetSignatureFormatterOld(string algorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return default(AsymmetricSignatureFormatter);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.GetSignatureFormatter");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }
        
        /// <summary>
        /// For the three GOST transport URIs the key bytes come back unchanged: the same array
        /// reference, with no encryption done here, and null stays null. Every other URI goes to
        /// EncryptKeyOld.
        /// </summary>
        [SecuritySafeCritical]
        public byte[] EncryptKey(string algorithm, byte[] keyData)
        {
            DetourTraceHelper.Call();
            byte[] encryptedKeyData = null;
            // case - GOST key transport
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"
                || algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256"
                || algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
            {
                encryptedKeyData = keyData;
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                encryptedKeyData = EncryptKeyOld(algorithm, keyData);
            }
            DetourTraceHelper.CallSuccess();
            return encryptedKeyData;
        }

        /// <summary>
        /// Same stub shape as IsSupportedAlgorithmOld, with null as the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        [SecurityCritical]
        public byte[] EncryptKeyOld(string algorithm, byte[] keyData)
        {
            if (DetourHelper.NormalOldCalled())
                return default(byte[]);
            OldCalledException oldExc = new OldCalledException("X509AsymmetricSecurityKey.EncryptKey");
            DetourTraceHelper.CriticalOldCalled(oldExc);
            throw oldExc;
        }

        /// <summary>
        /// The as-cast yields null both for a name CryptoConfig does not know and for an object
        /// that is not a SignatureDescription. Callers treat either null as the signal to fall
        /// back.
        /// </summary>
        private static SignatureDescription GetSignatureDescription(string algorithm)
        {
            SignatureDescription signatureDescription = CryptoConfig.CreateFromName(
                algorithm) as SignatureDescription;

            if (signatureDescription == null)
            {
                DetourTraceHelper.DebugMessage("CryptoConfig.CreateFromName(\"" + algorithm + "\" as SignatureDescription returned null");
            }

            return signatureDescription;
        }

    }
}
