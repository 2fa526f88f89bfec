using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Декоратор для System.ServiceModel.Security.TimeBoundedCache: its protected GetItem and
    /// TryAddItem, called on the wrapped cache (a SecurityContextTokenCache).
    /// </summary>
    internal class CPTimeBoundedCache
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _getItemMethod;
        private static MethodInfo _tryAddItemMethod;

        private readonly object _this;

        public CPTimeBoundedCache(object cache)
        {
            _this = cache;
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                    Interlocked.CompareExchange(ref _internalSyncObject, new object(), null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    _originalType = MasterServiceModel.DetouredAssembly.GetType(
                        "System.ServiceModel.Security.TimeBoundedCache", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// The instance method name of the cache with parameterCount parameters, the first of
        /// them object (TryAddItem: the overload that takes the item's own expiration time).
        /// </summary>
        private static MethodInfo Find(string name, int parameterCount)
        {
            MethodInfo method = OriginalType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount
                    && m.GetParameters()[0].ParameterType == typeof(object));
            if (method == null)
                throw new CryptographicException(string.Format(Resources.Culture,
                    Resources.Cryptography_IncompatibleFramework, "TimeBoundedCache", name));
            return method;
        }

        private static MethodInfo GetItemMethod
        {
            get
            {
                if (_getItemMethod != null)
                    return _getItemMethod;
                lock (InternalSyncObject)
                {
                    _getItemMethod = Find("GetItem", 1);
                    Thread.MemoryBarrier();
                }
                return _getItemMethod;
            }
        }

        private static MethodInfo TryAddItemMethod
        {
            get
            {
                if (_tryAddItemMethod != null)
                    return _tryAddItemMethod;
                lock (InternalSyncObject)
                {
                    _tryAddItemMethod = Find("TryAddItem", 3);
                    Thread.MemoryBarrier();
                }
                return _tryAddItemMethod;
            }
        }

        /// <summary>
        /// The cached item, or null when the key is unknown or its item expired.
        /// </summary>
        public object GetItem(object key)
        {
            return GetItemMethod.Invoke(_this, new object[] { key });
        }

        /// <summary>
        /// Adds item (an expirable item: it keeps its own expiration time) under key; false when
        /// the key is taken and replaceExistingEntry is false.
        /// </summary>
        public bool TryAddItem(object key, object item, bool replaceExistingEntry)
        {
            return (bool)TryAddItemMethod.Invoke(_this, new object[] { key, item, replaceExistingEntry });
        }
    }
}
