/*
 * Wraps an instance of the framework's System.ServiceModel.Security.WSSecureConversation, loaded
 * from MasterServiceModel.DetouredAssembly, and reads two of its property getters through
 * reflection. The Type and each MethodInfo are looked up once and kept in static fields under one
 * shared lock object, so every wrapper reuses them. A caller passes the framework object to the
 * constructor and then reads SerializerDictionary or WSSecurityTokenSerializer, each of which
 * invokes the matching getter on that object. If the framework has no such getter, the first read
 * throws a CryptographicException that names the missing member.
 */
using System;
using System.Reflection;

namespace NortaVio.Galnevo.ServiceModel
{

    internal class CPWSSecureConversation
    {
        /// <summary>
        /// Resolves the framework type on first use. GetType is called with throwOnError true, so
        /// an assembly without the type throws here and null is never cached. Later reads return
        /// the cached value without locking.
        /// </summary>
        internal static Type OriginalType
        {
            get {
                if( _originalType != null ) {
                    return _originalType;
                } else {
                    lock( InternalSyncObject ) {
                        System.Reflection.Assembly ass = MasterServiceModel.DetouredAssembly;

                        _originalType = ass.GetType("System.ServiceModel.Security.WSSecureConversation", true);
                    }
                    System.Threading.Thread.MemoryBarrier();
                    return _originalType;
                }
            }
        }

        /// <summary>
        /// Keeps the framework object as the target for every reflected getter call. Its type is
        /// not checked here, so a mismatched object fails only when a getter is invoked.
        /// </summary>
        public CPWSSecureConversation(Object obj)
        {
            _this = obj;
        }


        #region SecurityStateEncoder

        private static System.Reflection.MethodInfo SerializerDictionaryMethod
        {
            get
            {
                if (_serializerDictionaryMethod != null) {
                    return _serializerDictionaryMethod;
                } else {
                    lock( InternalSyncObject ) {
                        // GetMethod with only a name searches public members. A null result means
                        // the framework has no such getter, and the exception below reports the
                        // type name and the getter signature.
                        _serializerDictionaryMethod = OriginalType.GetMethod("get_SerializerDictionary");

                        if( _serializerDictionaryMethod == null ) {
                            throw new System.Security.Cryptography.CryptographicException(
                                String.Format(
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                    "WSSecureConversation",
                                    "get_SerializerDictionary()"
                                )
                            );
                        }
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _serializerDictionaryMethod;
                }
            }
        }

        public virtual CPSecureConversationDictionary SerializerDictionary
        {
            get
            {
                // Invokes the getter with an empty argument array and wraps the result in a new
                // CPSecureConversationDictionary on every read, so two reads give two distinct
                // wrappers.
                return new CPSecureConversationDictionary(SerializerDictionaryMethod.Invoke(_this, new Object[0]));
            }                        
        }

        private static System.Reflection.MethodInfo WSSecurityTokenSerializerMethod
        {
            get
            {
                if (_wSSecurityTokenSerializerMethod != null) {
                    return _wSSecurityTokenSerializerMethod;
                } else {
                    lock( InternalSyncObject ) {
                        _wSSecurityTokenSerializerMethod = OriginalType.GetMethod("get_WSSecurityTokenSerializer");

                        if( _wSSecurityTokenSerializerMethod == null ) {
                            throw new System.Security.Cryptography.CryptographicException(
                                String.Format(
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                    "WSSecureConversation",
                                    "get_WSSecurityTokenSerializer()"
                                )
                            );
                        }
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _wSSecurityTokenSerializerMethod;
                }
            }
        }

        public System.ServiceModel.Security.WSSecurityTokenSerializer WSSecurityTokenSerializer
        {
            get
            {
                // The getter's result is cast directly, so anything other than a
                // WSSecurityTokenSerializer makes the read throw InvalidCastException.
                return (System.ServiceModel.Security.WSSecurityTokenSerializer)WSSecurityTokenSerializerMethod.Invoke(_this, new Object[0]);
            }
        }

        #endregion SecurityStateEncoder

        #region Fields

        /// <summary>
        /// Lazily creates the single lock object. Racing threads may each allocate one, but
        /// CompareExchange stores only the first, and every thread returns the stored instance. As
        /// a result, all lazy lookups in this class lock on the same object.
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) {
                    return _internalSyncObject;
                }

                Object obj = new Object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        private static Object _internalSyncObject;
        /// <summary>
        /// Framework object set by the constructor. It is the only instance state; all reflection
        /// data is static and shared.
        /// </summary>
        private Object _this;
        private static Type _originalType;
        private static System.Reflection.MethodInfo _serializerDictionaryMethod;
        private static System.Reflection.MethodInfo _wSSecurityTokenSerializerMethod;


        #endregion Fields
    }
}
