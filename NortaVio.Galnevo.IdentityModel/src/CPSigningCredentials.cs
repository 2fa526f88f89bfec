/*
 * Replaces the public four-argument SigningCredentials constructor with the constructor defined
 * here. That constructor calls ctorOld first. It then writes the private signatureAlgorithm and
 * digestAlgorithm fields through reflection, putting GOST URIs in both whenever the signing key
 * does not report support for the requested signature algorithm. InitDetours must run before any
 * such construction. It resolves both FieldInfo objects first, so a framework without those fields
 * fails before DetourHelper installs anything. The FieldInfo and ConstructorInfo caches are filled
 * once under one shared lock object and are then read without locking.
 */
using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.IdentityModel
{
    /// <summary>
    /// Класс поддержки детуров для System.IdentityModel.Tokens.SigningCredentials
    /// </summary>
    // ReSharper disable once CheckNamespace
    internal class CPSigningCredentials
    {
        #region Доступ к приватным переменным оригинального класса

        /// <summary>
        /// Cached reflection handle for the private field on SigningCredentials; it stays null
        /// until the first successful read of m_signatureAlgorithmField.
        /// </summary>
        private static FieldInfo _m_signatureAlgorithm;

        private static FieldInfo m_signatureAlgorithmField
        {
            [SecurityCritical]
            get
            {
                // Fast path: once the cache is set, later callers return it without taking the
                // lock.
                if (_m_signatureAlgorithm != null)
                    return _m_signatureAlgorithm;

                bool lockTaken = false;

                try
                {
                    // Threads that passed the null check together each repeat the lookup inside
                    // the lock and assign an equivalent FieldInfo.
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    _m_signatureAlgorithm = typeof(SigningCredentials).GetField(
                        "signatureAlgorithm", BindingFlags.Instance | BindingFlags.NonPublic);

                    // On a framework whose SigningCredentials lacks this field, the cache is left
                    // null, so every later access repeats the lookup and throws again.
                    if (_m_signatureAlgorithm == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SigningCredentials",
                            "signatureAlgorithm"));
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    // lockTaken is set by Monitor.Enter only once the lock is really held, so Exit
                    // runs only for a lock this thread owns.
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _m_signatureAlgorithm;
            }
        }

        /// <summary>
        /// Reads and writes the field on the running instance; the field is declared on
        /// SigningCredentials, so reflection accepts this only when the object at run time is of
        /// that type.
        /// </summary>
        private string m_signatureAlgorithm
        {
            [SecurityCritical]
            get { return (string)m_signatureAlgorithmField.GetValue(this); }
            [SecurityCritical]
            set { m_signatureAlgorithmField.SetValue(this, value); }
        }

        private static FieldInfo _m_digestAlgorithm;

        /// <summary>
        /// Same lazy, locked lookup as for signatureAlgorithm, here for the private digestAlgorithm
        /// field.
        /// </summary>
        private static FieldInfo m_digestAlgorithmField
        {
            [SecurityCritical]
            get
            {
                if (_m_digestAlgorithm != null)
                    return _m_digestAlgorithm;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    _m_digestAlgorithm = typeof(SigningCredentials).GetField(
                        "digestAlgorithm", BindingFlags.Instance | BindingFlags.NonPublic);

                    if (_m_digestAlgorithm == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SigningCredentials",
                            "digestAlgorithm"));
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _m_digestAlgorithm;
            }
        }

        /// <summary>
        /// Reflection accessor for digestAlgorithm on the running instance, with the same type
        /// requirement as m_signatureAlgorithm.
        /// </summary>
        private string m_digestAlgorithm
        {
            [SecurityCritical]
            get { return (string) m_digestAlgorithmField.GetValue(this); }
            [SecurityCritical]
            set { m_digestAlgorithmField.SetValue(this, value); }
        }

        #endregion

        #region Внутренние переменные и функции

        private static Object _internalSyncObject;

        /// <summary>
        /// Created lazily; CompareExchange installs only the first object, so concurrent first
        /// callers all end up locking the same instance, and any losing object is dropped.
        /// </summary>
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

        /// <summary>
        /// The framework type is public here, so it is named directly and no assembly lookup is
        /// needed.
        /// </summary>
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                return typeof(SigningCredentials);
            }
        }

        private static ConstructorInfo _srcConstructor;

        /// <summary>
        /// Resolves the public instance constructor taking (SecurityKey, string, string,
        /// SecurityKeyIdentifier); if it is missing, an InvalidOperationException is thrown and
        /// nothing is cached.
        /// </summary>
        private static ConstructorInfo SrcConstructor
        {
            [SecurityCritical]
            get
            {
                if (_srcConstructor != null)
                    return _srcConstructor;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // signingKey, signatureAlgorithm, digestAlgorithm, ski

                    _srcConstructor = OriginalType.GetConstructor(
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new[]
                            {
                                typeof (SecurityKey), typeof (string), typeof (string), typeof (SecurityKeyIdentifier)
                            },
                        null);

                    if (_srcConstructor == null)
                        throw new InvalidOperationException("Cannot find specific constructor (srcConstructor)");
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _srcConstructor;
            }
        }
        #endregion

        #region Инициализация детоуров

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Поля ищутся до установки: где у SigningCredentials их нет, detour не ставится.
            _ = m_signatureAlgorithmField;
            _ = m_digestAlgorithmField;

            // Pairs the framework type with this class, so the constructor redirected is the one
            // whose signature matches the constructor defined below.
            var detourHelper = new DetourHelper(OriginalType, typeof(CPSigningCredentials));
            detourHelper.MakeOneDetourConstructor();
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Gives DetourHelper the framework constructor found by SrcConstructor and returns the
            // address it reports for it.
            return DetourHelper.GetProcAddress(SrcConstructor);
        }

        #endregion

        #region Детуры методов из оригинального класса

        [SecuritySafeCritical]
        public CPSigningCredentials(SecurityKey signingKey, string signatureAlgorithm, string digestAlgorithm,
            SecurityKeyIdentifier ski)
        {
            DetourTraceHelper.Call();
            //сначала вызываем конструктор базового класса
            ctorOld(signingKey, signatureAlgorithm, digestAlgorithm, ski);
            //затем при необходимости корректируем параметры через reflection
            m_signatureAlgorithm = (signingKey.IsSupportedAlgorithm(signatureAlgorithm)) ? signatureAlgorithm : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
            // The digest choice is keyed on the same signature-algorithm test: a supported
            // signature algorithm keeps the caller's digest unchanged, and otherwise the digest
            // becomes the gostr3411 URI.
            m_digestAlgorithm = (signingKey.IsSupportedAlgorithm(signatureAlgorithm)) ? digestAlgorithm : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// NoInlining keeps this method a separate call target instead of being merged into its
        /// caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void ctorOld(SecurityKey token, string signatureAlgorithm, string digestAlgorithm,
            SecurityKeyIdentifier ski)
        {
            // Returns silently only when DetourHelper.NormalOldCalled reports true; otherwise the
            // call is traced as critical and OldCalledException is thrown.
            if (DetourHelper.NormalOldCalled())
                return;

            var oce = new OldCalledException("SigningCredentials..ctor");
            DetourTraceHelper.CriticalOldCalled(oce);
            throw oce;
        }
        #endregion
    }
}
