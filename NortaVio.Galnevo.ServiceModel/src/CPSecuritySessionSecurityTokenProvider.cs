/*
 * Intercepts two internal methods of WCF's SecuritySessionSecurityTokenProvider, GetTokenCore and
 * ExtractToken, so that sessions using a GOST algorithm suite get GOST-specific handling while
 * other suites run the original code. InitDetours registers both by name through a DetourHelper
 * built from the original type and this class, and each replacement calls its ...Old method for
 * the original behaviour. GetTokenCore raises the static
 * CPSspiNegotiationTokenProviderState.IsCtorDetourNeeded flag for the length of the original call
 * and always clears it afterwards. ExtractToken, under a shared lock, temporarily swaps the
 * computed-key URI in the trust driver's dictionary for a GOST URI while the original processes
 * the response. Reflection lookups are cached in static fields guarded by one lazily created lock.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System.Reflection;
    using System;
    using System.Threading;
    using System.IdentityModel.Tokens;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Security;
    using System.ServiceModel.Security.Tokens;
    using System.Security;
    using System.Security.Cryptography;
    using System.Runtime.CompilerServices;
    using NortaVio.Galnevo.NetDetours;
    using Resources = Properties.Resources;
    using Xml = System.Xml.XmlDictionaryString;

    internal class CPSecuritySessionSecurityTokenProvider
    {
        /// <summary>
        /// Lock object shared by the lazy getters in this class, created on first use by
        /// InternalSyncObject.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _securityAlgorithmSuiteMethod;
        private static MethodInfo _standardsManagerMethod;

        #region InitDetours

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();
                // CompareExchange stores o only if no object is there yet, so every caller ends up
                // locking on the same instance.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Тип класса детурящегося оригинального класса.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Unlocked fast path; the write inside the lock is followed by a memory barrier
                // before other threads can rely on it.
                if (_originalType != null)
                    return _originalType;
                Assembly mscorlib;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    mscorlib = MasterServiceModel.DetouredAssembly;
                    // With true, a missing type throws instead of leaving _originalType null.
                    _originalType = mscorlib.GetType("System.ServiceModel.Security.SecuritySessionSecurityTokenProvider", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Инициализировать детуры метода и копий, в случае необходимости.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // The helper is given the original and replacement types and is told each method only
            // by name, so both classes need a method called GetTokenCore and one called
            // ExtractToken.
            DetourHelper d = new DetourHelper(OriginalType, typeof(CPSecuritySessionSecurityTokenProvider));

            d.MakeOneDetourMethod("GetTokenCore");
            d.MakeOneDetourMethod("ExtractToken");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Должен вернуть адрес перехваченной функции, если она перехвачена. Если нет перехвата, то вернет IntPtr.Zero.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // A new helper is built on each call, and only ExtractToken's address is reported
            // here, not GetTokenCore's.
            DetourHelper d = new DetourHelper(OriginalType, typeof(CPSecuritySessionSecurityTokenProvider));

            return d.GetProcAddress("ExtractToken");
        }

        #endregion InitDetours

        private static MethodInfo SecurityAlgorithmSuiteMethod
        {
            get
            {
                if (_securityAlgorithmSuiteMethod != null) return _securityAlgorithmSuiteMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // GetMethod without BindingFlags finds public members only, so the original
                    // getter must be public or this throws CryptographicException.
                    _securityAlgorithmSuiteMethod =
                        OriginalType.GetMethod("get_SecurityAlgorithmSuite");
                    if (_securityAlgorithmSuiteMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, 
                            "SecuritySessionSecurityTokenProvider", "get_SecurityAlgorithmSuite()"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _securityAlgorithmSuiteMethod;
            }
        }

        public SecurityAlgorithmSuite SecurityAlgorithmSuite
        {
            // Invoked by reflection on this at every read, so it requires this to be an instance
            // of OriginalType.
            get { return (SecurityAlgorithmSuite)SecurityAlgorithmSuiteMethod.Invoke(this, new object[0]); }
        }

        private static MethodInfo StandardsManagerMethod
        {
            get
            {
                if (_standardsManagerMethod != null) return _standardsManagerMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // Same public-only lookup; a missing getter is reported as an incompatible
                    // framework.
                    _standardsManagerMethod =
                        OriginalType.GetMethod("get_StandardsManager");
                    if (_standardsManagerMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecuritySessionSecurityTokenProvider", "get_StandardsManager()"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _standardsManagerMethod;
            }
        }

        public CPSecurityStandardsManager StandardsManager
        {
            get
            {
                // Each read invokes the original getter and wraps the result in a new
                // CPSecurityStandardsManager; nothing is cached between reads.
                return new CPSecurityStandardsManager(
                    StandardsManagerMethod.Invoke(this, new object[0]));
            }
        }

        /// <summary>
        /// Метод, который выполняется вместо перехваченного метода.
        /// </summary>
        [SecuritySafeCritical]
        // ReSharper disable once InconsistentNaming
        protected SecurityToken GetTokenCore(TimeSpan timeout)
        {
            DetourTraceHelper.Call();

            SecurityToken token;

            // Matches by type with is, so any instance of these suite classes counts, not only
            // their BasicGost values. SecurityAlgorithmSuite is re-read through reflection for
            // each test.
            if (SecurityAlgorithmSuite is GostAlgorithmSuite)
                CPSspiNegotiationTokenProviderState.IsCtorDetourNeeded = GostCPSspiNegotiationDetour.Gost2001;
            else if (SecurityAlgorithmSuite is Gost2012_256AlgorithmSuite)
                CPSspiNegotiationTokenProviderState.IsCtorDetourNeeded =
                    GostCPSspiNegotiationDetour.Gost2012_256;
            else if (SecurityAlgorithmSuite is Gost2012_512AlgorithmSuite)
                CPSspiNegotiationTokenProviderState.IsCtorDetourNeeded =
                    GostCPSspiNegotiationDetour.Gost2012_512;
            else
            {
                // обычная версия функции
                DetourTraceHelper.CallIgnore();
                // For other suites the flag is left as it is and the original runs directly.
                token = GetTokenCoreOld(timeout);
                DetourTraceHelper.CallSuccess();
                return token;
            }

            // The flag is set before the original call so code reached during that call can read
            // it. The finally resets it to None even when the original throws or never reads it.
            try
            {
                token = GetTokenCoreOld(timeout);
            }
            finally
            {
                // на случай, если конструктор NegotiationTokenAuthenticator не был вызван.
                CPSspiNegotiationTokenProviderState.IsCtorDetourNeeded =
                    GostCPSspiNegotiationDetour.None;
            }

            DetourTraceHelper.CallSuccess();

            return token;
        }

        /// <summary>
        /// Доступ напрямую к перехваченному методу, без вызова перехватчика.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        // ReSharper disable once InconsistentNaming
        protected SecurityToken GetTokenCoreOld(TimeSpan timeout)
        {
            // NoInlining keeps GetTokenCore's call a real call to this method. If this body runs
            // and NormalOldCalled reports true, null is returned as the token.
            if (DetourHelper.NormalOldCalled())
                return null;

            // Otherwise the call is logged as critical and OldCalledException is thrown.
            OldCalledException ocex = new OldCalledException(
                "SecuritySessionSecurityTokenProvider.GetTokenCore");
            DetourTraceHelper.CriticalOldCalled(ocex);
            throw ocex;
        }

        /// <summary>
        /// Метод, который выполняется вместо перехваченного метода.
        /// </summary>
        [SecuritySafeCritical]
        private GenericXmlSecurityToken ExtractToken(Message response, object requestState)
        {
            DetourTraceHelper.Call();

            GenericXmlSecurityToken result;

            // Unlike GetTokenCore, the suite is compared with ==, so only the BasicGost values
            // select a GOST branch. Each branch takes the lock, saves Psha1ComputedKeyUri, swaps
            // in a GOST computed-key URI, runs the original, and restores the saved value in
            // finally so an exception cannot leave it swapped.
            if (SecurityAlgorithmSuite == GostAlgorithmSuite.BasicGost)
            {
                CPTrustDictionary dict = StandardsManager.TrustDriver.DriverDictionary;
                // If two calls overlapped on the same dictionary, the second could save the
                // first's GOST URI as old and restore that instead of the original value; holding
                // ComputedKeyUriSync rules out that overlap.
                lock (CPTrustDictionary.ComputedKeyUriSync)
                {
                    Xml old = dict.Psha1ComputedKeyUri;
                    // The new string is built on old.Dictionary, so it belongs to the same
                    // XmlDictionary as the value it replaces.
                    dict.Psha1ComputedKeyUri = new Xml(old.Dictionary,
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411", 65535);
                    try
                    {
                        result = ExtractTokenOld(response, requestState);
                    }
                    finally
                    {
                        dict.Psha1ComputedKeyUri = old;
                    }
                }
                DetourTraceHelper.CallSuccess();
                return result;
            }
            // Same steps as the branch above, with the URI for the 2012 256-bit variant.
            if (SecurityAlgorithmSuite == Gost2012_256AlgorithmSuite.BasicGost)
            {
                CPTrustDictionary dict = StandardsManager.TrustDriver.DriverDictionary;
                lock (CPTrustDictionary.ComputedKeyUriSync)
                {
                    Xml old = dict.Psha1ComputedKeyUri;
                    dict.Psha1ComputedKeyUri = new Xml(old.Dictionary,
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256", 65535);
                    try
                    {
                        result = ExtractTokenOld(response, requestState);
                    }
                    finally
                    {
                        dict.Psha1ComputedKeyUri = old;
                    }
                }
                DetourTraceHelper.CallSuccess();
                return result;
            }
            // Same steps again, with the URI for the 2012 512-bit variant.
            if (SecurityAlgorithmSuite == Gost2012_512AlgorithmSuite.BasicGost)
            {
                CPTrustDictionary dict = StandardsManager.TrustDriver.DriverDictionary;
                lock (CPTrustDictionary.ComputedKeyUriSync)
                {
                    Xml old = dict.Psha1ComputedKeyUri;
                    dict.Psha1ComputedKeyUri = new Xml(old.Dictionary,
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512", 65535);
                    try
                    {
                        result = ExtractTokenOld(response, requestState);
                    }
                    finally
                    {
                        dict.Psha1ComputedKeyUri = old;
                    }
                }
                DetourTraceHelper.CallSuccess();
                return result;
            }

            // обычная версия функции
            DetourTraceHelper.CallIgnore();
            // The plain path takes the same lock, so it never runs the original while a GOST call
            // has the URI swapped.
            lock (CPTrustDictionary.ComputedKeyUriSync)
            {
                result = ExtractTokenOld(response, requestState);
            }
            DetourTraceHelper.CallSuccess();
            return result;
        }

        /// <summary>
        /// Доступ напрямую к перехваченному методу, без вызова перехватчика.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private GenericXmlSecurityToken ExtractTokenOld(Message response, object requestState)
        {
            // NoInlining keeps calls from ExtractToken real calls; when NormalOldCalled reports
            // true this body returns null.
            if (DetourHelper.NormalOldCalled())
                return null;

            // Otherwise the call is logged as critical and OldCalledException is thrown.
            OldCalledException ocex = new OldCalledException(
                "SecuritySessionSecurityTokenProvider.ExtractToken");
            DetourTraceHelper.CriticalOldCalled(ocex);
            throw ocex;
        }
    }
}
