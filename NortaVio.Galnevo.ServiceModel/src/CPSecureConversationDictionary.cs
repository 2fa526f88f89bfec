/*
 * Exposes the fields of an instance of System.ServiceModel.SecureConversationDictionary as typed
 * XmlDictionaryString properties. That type is loaded by name from
 * MasterServiceModel.DetouredAssembly. The wrapped instance is passed in once through the
 * constructor, and each public property reads one field from it by reflection. The Type and each
 * FieldInfo are static: they are looked up on first use under one shared lock and then reused by
 * all instances. A field that the loaded type lacks is reported as a CryptographicException naming
 * the class and the field, and this happens when its property is first read, not when the wrapper
 * is built.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Копия закрытого класса <see cref="System.ServiceModel.SecureConversationDictionary"/> с открытым
    /// доступом к свойствам.
    /// </summary>
    internal class CPSecureConversationDictionary
    {
        /// <summary>
        /// Lock object shared by every lazy lookup in this class; InternalSyncObject creates it on
        /// demand.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Cached result of OriginalType; null until the first successful lookup.
        /// </summary>
        private static Type _originalType;
        /// <summary>
        /// Instance of OriginalType whose fields the public properties read; this class does not
        /// own or replace it.
        /// </summary>
        private object _this;

        /// <summary>
        /// Cached FieldInfo objects, one for each public property; each stays null until its getter
        /// first succeeds.
        /// </summary>
        private static FieldInfo _algorithmAttributeField;
        private static FieldInfo _generationField;
        private static FieldInfo _derivedKeyTokenField;
        private static FieldInfo _labelField;
        private static FieldInfo _lengthField;
        private static FieldInfo _namespaceField;
        private static FieldInfo _nonceField;
        private static FieldInfo _offsetField;
        private static FieldInfo _prefixField;


        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object obj = new object();
                    // CompareExchange installs obj only while the field is still null, so racing
                    // threads all return the one object that won, and any other new object is
                    // dropped.
                    System.Threading.Interlocked.CompareExchange(
                        ref _internalSyncObject, obj, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Оригинальный тип.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Fast path without the lock once the type is known; the MemoryBarrier after the
                // store keeps the write from being reordered past the return.
                if (_originalType != null)
                    return _originalType;
                // Every lazy getter in this class locks the same InternalSyncObject, so first-time
                // lookups for the type and for all fields run one at a time.
                lock (InternalSyncObject)
                {
                    // DetouredAssembly must be non-null by the first read, or this line throws
                    // before any lookup.
                    Assembly originalAssembly = NortaVio.Galnevo.ServiceModel.MasterServiceModel.DetouredAssembly;
                    // Passing true makes GetType throw instead of returning null when the assembly
                    // has no type of that name, so this never stores null.
                    _originalType = originalAssembly.GetType("System.ServiceModel.SecureConversationDictionary", true);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// obj is stored without a check; for instance fields, a null obj or one that is not of
        /// OriginalType makes FieldInfo.GetValue throw on every property read.
        /// </summary>
        public CPSecureConversationDictionary(Object obj)
        {
            _this = obj;
        }
        
        private static FieldInfo AlgorithmAttributeField
        {
            get
            {
                if (_algorithmAttributeField != null)
                    return _algorithmAttributeField; 
                lock (InternalSyncObject)
                {
                    // GetField without binding flags finds only public fields, static or instance,
                    // whose name matches exactly.
                    _algorithmAttributeField = OriginalType.GetField("AlgorithmAttribute");
                    // Throwing here leaves _algorithmAttributeField null, so the lookup and the
                    // exception repeat on each later read.
                    if (_algorithmAttributeField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "AlgorithmAttribute"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _algorithmAttributeField;
            }
        }

        public XmlDictionaryString AlgorithmAttribute
        {
            get
            {
                // The cast passes a null field value through as null, and throws
                // InvalidCastException if the field holds anything other than an
                // XmlDictionaryString.
                return (XmlDictionaryString)AlgorithmAttributeField.GetValue(_this); 
            }
        }
        
        /// <summary>
        /// Generation and each property below repeat the AlgorithmAttribute pattern, each with its
        /// own cached FieldInfo and field name.
        /// </summary>
        private static FieldInfo GenerationField
        {
            get
            {
                if (_generationField != null)
                    return _generationField; 
                lock (InternalSyncObject)
                {
                    _generationField = OriginalType.GetField("Generation");
                    if (_generationField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Generation"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _generationField;
            }
        }

        public XmlDictionaryString Generation
        {
            get
            {
                return (XmlDictionaryString)GenerationField.GetValue(_this); 
            }
        }
        
        private static FieldInfo DerivedKeyTokenField
        {
            get
            {
                if (_derivedKeyTokenField != null)
                    return _derivedKeyTokenField; 
                lock (InternalSyncObject)
                {
                    _derivedKeyTokenField = OriginalType.GetField("DerivedKeyToken");
                    if (_derivedKeyTokenField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "DerivedKeyToken"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _derivedKeyTokenField;
            }
        }

        public XmlDictionaryString DerivedKeyToken
        {
            get
            {
                return (XmlDictionaryString)DerivedKeyTokenField.GetValue(_this); 
            }
        }
        
        private static FieldInfo LabelField
        {
            get
            {
                if (_labelField != null)
                    return _labelField; 
                lock (InternalSyncObject)
                {
                    _labelField = OriginalType.GetField("Label");
                    if (_labelField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Label"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _labelField;
            }
        }

        public XmlDictionaryString Label
        {
            get
            {
                return (XmlDictionaryString)LabelField.GetValue(_this); 
            }
        }
        
        private static FieldInfo LengthField
        {
            get
            {
                if (_lengthField != null)
                    return _lengthField; 
                lock (InternalSyncObject)
                {
                    // The name passed to GetField and the name in the error message are separate
                    // literals, so renaming a field means changing both, here as in every getter.
                    _lengthField = OriginalType.GetField("Length");
                    if (_lengthField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Length"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _lengthField;
            }
        }

        public XmlDictionaryString Length
        {
            get
            {
                return (XmlDictionaryString)LengthField.GetValue(_this); 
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
                    _namespaceField = OriginalType.GetField("Namespace");
                    if (_namespaceField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Namespace"));
                    System.Threading.Thread.MemoryBarrier();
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
        
        private static FieldInfo NonceField
        {
            get
            {
                if (_nonceField != null)
                    return _nonceField; 
                lock (InternalSyncObject)
                {
                    _nonceField = OriginalType.GetField("Nonce");
                    if (_nonceField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Nonce"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _nonceField;
            }
        }

        public XmlDictionaryString Nonce
        {
            get
            {
                return (XmlDictionaryString)NonceField.GetValue(_this); 
            }
        }
        
        private static FieldInfo OffsetField
        {
            get
            {
                if (_offsetField != null)
                    return _offsetField; 
                lock (InternalSyncObject)
                {
                    _offsetField = OriginalType.GetField("Offset");
                    if (_offsetField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Offset"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _offsetField;
            }
        }

        public XmlDictionaryString Offset
        {
            get
            {
                return (XmlDictionaryString)OffsetField.GetValue(_this); 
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
                    _prefixField = OriginalType.GetField("Prefix");
                    if (_prefixField == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                       "SecureConversationDictionary", "Prefix"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _prefixField;
            }
        }

        /// <summary>
        /// Like the other properties, Prefix does one reflective read per call and caches no value,
        /// so it always returns what the wrapped object's field holds at that moment.
        /// </summary>
        public XmlDictionaryString Prefix
        {
            get
            {
                return (XmlDictionaryString)PrefixField.GetValue(_this); 
            }
        }
    }
}
