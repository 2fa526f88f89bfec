/*
 * Calls the private static CloneAuthorizationPoliciesIfNecessary of
 * System.IdentityModel.SecurityUtils through reflection. That type is found in the assembly that
 * defines X509AsymmetricSecurityKey. The Type and the MethodInfo are resolved lazily and cached in
 * static fields under a lock whose object is created with Interlocked.CompareExchange. A missing
 * type throws TypeLoadException, and a missing method throws CryptographicException.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.IdentityModel
{
    // CPSecurityUtils.
    internal class CPSecurityUtils
    {
        #region Работа с методами.

        #region Source.

        /// <summary>Объект синхронизации.</summary>
        private static object _internalSyncObject;

        /// <summary>Тип.</summary>
        private static Type _originalType;

        #endregion

        #region Специфичные.

        #region CloneAuthorizationPoliciesIfNecessary.

        /// <summary>Метод.</summary>
        private static MethodInfo _cloneAuthorizationPoliciesIfNecessaryMethod;

        #endregion

        #endregion

        #endregion

        #region Работа с методами.

        #region Source.

        /// <summary>Объект синхронизации.</summary>
        private static object InternalSyncObject
        {
            get
            {
                // Once set, the lock object is returned without synchronisation.
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object syncObject = new object();
                // If several threads race here, only the first stored object is kept and returned,
                // so all of them lock on the same object.
                Interlocked.CompareExchange(ref _internalSyncObject, syncObject, null);
                return _internalSyncObject;
            }
        }

        /// <summary>Тип System.IdentityModel.SecurityUtils.</summary>
        internal static Type OriginalType
        {
            get
            {
                // Callers that arrive together may each resolve the type inside the lock; each
                // stores the same Type.
                if (_originalType != null)
                {
                    return _originalType;
                }
                lock (InternalSyncObject)
                {
                    Assembly assembly = typeof(X509AsymmetricSecurityKey).Assembly;
                    // Passing true makes a missing type throw instead of leaving null in the
                    // cache.
                    _originalType = assembly.GetType("System.IdentityModel.SecurityUtils", true);
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _originalType;
            }
        }

        /// <summary>CloneAuthorizationPoliciesIfNecessary.</summary>
        private static MethodInfo CloneAuthorizationPoliciesIfNecessaryMethod
        {
            get
            {
                if (_cloneAuthorizationPoliciesIfNecessaryMethod != null)
                {
                    return _cloneAuthorizationPoliciesIfNecessaryMethod;
                }
                lock (InternalSyncObject)
                {
                    // The method is looked up by name only. If it is missing, the field stays
                    // null, so each later access retries and throws again.
                    _cloneAuthorizationPoliciesIfNecessaryMethod = OriginalType.GetMethod("CloneAuthorizationPoliciesIfNecessary", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_cloneAuthorizationPoliciesIfNecessaryMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecurityUtils", "CloneAuthorizationPoliciesIfNecessary(ReadOnlyCollection<IAuthorizationPolicy>)"));
                    }
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _cloneAuthorizationPoliciesIfNecessaryMethod;
            }
        }

        /// <summary>
        /// Получить вызов метода в классе System.IdentityModel.SecurityUtils.
        /// </summary>
        /// <param name="authorizationPolicies">authorizationPolicies.</param>
        /// <returns>Политики авторизации.</returns>
        internal static ReadOnlyCollection<IAuthorizationPolicy> CloneAuthorizationPoliciesIfNecessary(ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies)
        {
            // The policies are passed as the only argument to a static call, and the result is
            // cast back to the read-only policy collection.
            return (ReadOnlyCollection<IAuthorizationPolicy>)CloneAuthorizationPoliciesIfNecessaryMethod.Invoke(null, new object[] { authorizationPolicies });
        }

        #endregion

        #endregion
    }
}
