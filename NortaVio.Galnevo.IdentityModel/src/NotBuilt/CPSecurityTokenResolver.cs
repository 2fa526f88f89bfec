/*
 * Wraps an object and invokes the public SecurityTokenResolver.TryResolveSecurityKey on it through
 * reflection, copying the out key back to the caller. The MethodInfo is looked up once, under a
 * lazily created lock, and shared by every instance. CPSimpleTokenResolver creates one of these
 * around itself to resolve encrypting key identifiers.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.Xml;

// ReSharper disable CheckNamespace
namespace NortaVio.Galnevo.IdentityModel
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Обёртка для вызова метода TryResolveSecurityKey класса
    /// System.IdentityModel.Selectors.SecurityTokenResolver через reflection.
    /// </summary>
    internal class CPSecurityTokenResolver
    {
        #region Внутренние переменные и функции

        private static Object _internalSyncObject;
        /// <summary>
        /// Target of every call; the method is declared on SecurityTokenResolver, so Invoke accepts
        /// this object only if it is of that type.
        /// </summary>
        private Object _this;
        private static MethodInfo _tryResolveSecurityKeyMethod;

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

        internal static Type OriginalType
        {
            get
            {
                return typeof(SecurityTokenResolver);
            }
        }

        public CPSecurityTokenResolver(object obj)
        {
            _this = obj;
        }

        #endregion

        #region Методы доступа к приватным полям класса
        private static MethodInfo TryResolveSecurityKeyMethod
        {
            get
            {
                if (_tryResolveSecurityKeyMethod != null)
                    return _tryResolveSecurityKeyMethod;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Looked up by name alone among public members; if it is absent, a
                    // CryptographicException naming the type and member is raised and nothing is
                    // cached.
                    _tryResolveSecurityKeyMethod = OriginalType.GetMethod(
                          "TryResolveSecurityKey");

                    if (_tryResolveSecurityKeyMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecurityTokenResolver",
                            "TryResolveSecurityKey(...)"));
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _tryResolveSecurityKeyMethod;
            }
        }

        #endregion

        #region Детуры методов из оригинального класса

        public bool TryResolveSecurityKey(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            // Reflection writes out-parameter values back into the argument array, so slot 1 is
            // left null for the call and read afterwards.
            var parameters = new object[2];
            parameters[0] = keyIdentifierClause;

            // Exceptions raised inside the target arrive wrapped in TargetInvocationException. For
            // example, on a successful resolve, ret is true and parameters[1] holds the key.
            var ret = (bool)TryResolveSecurityKeyMethod.Invoke(_this, parameters);

            key = (SecurityKey)parameters[1];
            return ret;
        }

        #endregion
    }
}
