/*
 * Wraps an instance of the runtime's System.ServiceModel.UtilityDictionary type, found in
 * MasterServiceModel.DetouredAssembly, and reads its IdAttribute, Namespace and Prefix fields by
 * reflection. The Type and each FieldInfo are looked up once, under a shared lock, and cached in
 * static fields; the instance properties then read the field from the wrapped object. A missing
 * field raises a CryptographicException naming the type and field, and leaves its cache null, so
 * the next access tries the lookup again.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPUtilityDictionary
    {
        /// <summary>
        /// Lock object shared by every lazy lookup in this class; created on first use through
        /// InternalSyncObject.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;
        /// <summary>
        /// The wrapped UtilityDictionary instance that every field read targets.
        /// </summary>
        private object _this;
        private static FieldInfo _idAttributeField;
        private static FieldInfo _namespaceField;
        private static FieldInfo _prefixField;

        private static object InternalSyncObject
        {
            get
            {
                // Threads racing here may each create an object, but CompareExchange publishes
                // only the first one; the others are discarded and all callers return the same
                // stored object.
                if (_internalSyncObject != null) return _internalSyncObject;
                Object o = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        // Оригинальный класс.
        internal static Type OriginalType
        {
            get
            {
                // Fast path outside the lock once the type is cached; a thread that waited on the
                // lock still repeats the lookup and stores the same Type.
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // throwOnError is true, so a missing type throws here instead of caching null.
                    _originalType = assembly.GetType("System.ServiceModel.UtilityDictionary", true);
                    // Fences the cached store so threads that read the field on the unlocked fast
                    // path see the completed value.
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        // Конструктор
        public CPUtilityDictionary(object obj)
        {
            this._this = obj;
        }

        private static FieldInfo IdAttributeField
        {
            get
            {
                if (_idAttributeField != null)
                    return _idAttributeField;
                lock (InternalSyncObject)
                {
                    // Default binding flags, so only a public field named IdAttribute matches.
                    _idAttributeField = OriginalType.GetField("IdAttribute");
                    // The null check comes before the barrier, so a failed lookup throws and the
                    // field stays null for a later retry.
                    if (_idAttributeField == null)
                    {
                        throw new CryptographicException(String.Format(
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                            "UtilityDictionary", "IdAttribute"));
                    }
                    Thread.MemoryBarrier();
                }
                return _idAttributeField;
            }
        }

        public XmlDictionaryString IdAttribute
        {
            get
            {
                // The cast throws InvalidCastException if the field holds something other than an
                // XmlDictionaryString.
                return (XmlDictionaryString)IdAttributeField.GetValue(_this);
            }
        }

        private static FieldInfo NamespaceField
        {
            get
            {
                if (_namespaceField != null)
                    return _namespaceField;
                lock (InternalSyncObject)
                {
                    // Same lazy, locked pattern as IdAttributeField, for the public Namespace
                    // field.
                    _namespaceField = OriginalType.GetField("Namespace");
                    if (_namespaceField == null)
                    {
                        throw new CryptographicException(String.Format(
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                            "UtilityDictionary", "Namespace"));
                    }
                    Thread.MemoryBarrier();
                }
                return _namespaceField;
            }
        }

        public XmlDictionaryString Namespace
        {
            get
            {
                return (XmlDictionaryString)NamespaceField.GetValue(_this);
            }
        }

        private static FieldInfo PrefixField
        {
            get
            {
                if (_prefixField != null)
                    return _prefixField;
                lock (InternalSyncObject)
                {
                    // Same lazy, locked pattern as IdAttributeField, for the public Prefix field.
                    _prefixField = OriginalType.GetField("Prefix");
                    if (_prefixField == null)
                    {
                        throw new CryptographicException(String.Format(
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                            NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                            "UtilityDictionary", "Prefix"));
                    }
                    Thread.MemoryBarrier();
                }
                return _prefixField;
            }
        }

        public XmlDictionaryString Prefix
        {
            get
            {
                return (XmlDictionaryString)PrefixField.GetValue(_this);
            }
        }
    }
}
