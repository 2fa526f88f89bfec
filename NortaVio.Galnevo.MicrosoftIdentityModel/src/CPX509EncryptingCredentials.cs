namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    using System.ServiceModel.Security.Tokens;
    using System.Security;

    using System.Security.Cryptography.X509Certificates;
    using System.IdentityModel.Tokens;

    using Microsoft.IdentityModel.SecurityTokenService;
    using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
    using Microsoft.IdentityModel.Tokens;
    using Microsoft.IdentityModel.Protocols.WSTrust;

    using NortaVio.Galnevo.NetDetours;
    using System.Reflection;

    /// <summary>
    /// Redirects the X509EncryptingCredentials(X509SecurityToken) constructor, which the
    /// X509Certificate2 one calls, so that certificate-based encryption credentials go through
    /// this class.
    /// </summary>
    internal class CPX509EncryptingCredentials : EncryptingCredentials
    {
        /// Решающее - Оригинальный тип
        internal static System.Type OriginalType
        {
            [SecurityCritical]
            get { return typeof(Microsoft.IdentityModel.SecurityTokenService.X509EncryptingCredentials); }
        }

        /// <summary>
        /// Настройка детуров
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dethlp = new DetourHelper(OriginalType, typeof(CPX509EncryptingCredentials));
            dethlp.MakeOneDetourConstructor();
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Геттер для конструктора какзенного
        /// </summary>
        [SecurityCritical]
        internal static System.IntPtr GetDetouredProcAddress()
        {
            // A return of -2 tells the caller that no detour was installed.
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
                return DetourHelper.GetProcAddress(SrcConstructor);
            else
                return new System.IntPtr(-2);
        }

        /// <summary>
        /// Конструктор-замена: ГОСТ-сертификат получает ГОСТ-транспорт ключа, прочие - RSA-OAEP
        /// </summary>
        [SecuritySafeCritical]
        internal CPX509EncryptingCredentials(X509SecurityToken token)
        {
            DetourTraceHelper.Call();
            base.SecurityKey = token.SecurityKeys[0];
            base.SecurityKeyIdentifier = new SecurityKeyIdentifier(token.CreateKeyIdentifierClause<X509IssuerSerialKeyIdentifierClause>());
            base.Algorithm = GetEncryptionAlgorithm(token.Certificate);
            // The framework's private certificate field is set by reflection because this
            // constructor replaces the framework one that would set it.
            this.certificate = token.Certificate;
            DetourTraceHelper.CallSuccess();
        }

        private X509Certificate2 certificate
        {
            [SecurityCritical]
            get { return (X509Certificate2)OriginalType.GetField("certificate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this); }
            [SecurityCritical]
            set { OriginalType.GetField("certificate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, value); }
        }

        // Use the wire-transport encryption if it is a GOST certificate.
        static private string GetEncryptionAlgorithm(X509Certificate2 cert)
        {
            if (CryptoHelper.IsGostCertificate(cert))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001";
            if (CryptoHelper.IsGost2012_256Certificate(cert))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";
            if (CryptoHelper.IsGost2012_512Certificate(cert))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512";
            // Non-GOST certificates get RSA-OAEP key transport.
            return "http://www.w3.org/2001/04/xmlenc#rsa-oaep-mgf1p";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal void ctorOld(X509SecurityToken token)
        {
            // Returns normally only when called through the detour; a direct call throws
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return;
            var inner = new OldCalledException("cpX509EncryptingCredentials..ctor");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object o = new object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }
        private static object _internalSyncObject;
        private static System.Reflection.ConstructorInfo _srcConstructor;
        private static System.Reflection.ConstructorInfo SrcConstructor
        {
            [SecurityCritical]
            get
            {
                if (_srcConstructor != null) return _srcConstructor;
                lock (InternalSyncObject)
                {
                    // The constructor taking an X509SecurityToken, which the detour replaces.
                    _srcConstructor = OriginalType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new System.Type[] { typeof(X509SecurityToken) }, null);
                    if (_srcConstructor == null)
                        throw new System.InvalidOperationException("Cannot find specific constructor (srcConstructor)");
                    System.Threading.Thread.MemoryBarrier();
                }
                return _srcConstructor;
            }
        }
    }
}
