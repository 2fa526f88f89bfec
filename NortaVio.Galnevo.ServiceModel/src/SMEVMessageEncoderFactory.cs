/*
 * Holds the encoder factory returned by the SMEV binding element, plus two reflection helpers over
 * internal framework types. SMEVTextMessageEncoderFactory stores the fixed media type, charset,
 * actor strings and inner text factory. It builds a single SMEVTextMessageEncoder, passing itself
 * so the encoder can reach those internal members. CPSR finds the internal SR type and its
 * GetString method once, then invokes that method. CPSSPIHandle wraps an SSPIHandle instance and
 * reads its non-public HandleHi and HandleLo fields. Both helpers cache reflected members in
 * static fields guarded by one lock object per class.
 */
#region Using directives

using System.Net.Mime;
using System.ServiceModel.Channels;
using System.ServiceModel;

using System;
using System.Text;

#endregion

namespace NortaVio.Galnevo.ServiceModel {
    #region SMEVTextMessageEncoderFactory class
    
    public class SMEVTextMessageEncoderFactory : MessageEncoderFactory 
    {
    
        private MessageEncoder encoder;
        private string mediaType;
        private string charSet;
        private MessageEncoderFactory innerMessageFactory;

        /// <summary>
        /// The constructor overwrites these empty defaults with whatever the binding element
        /// passed, which may be null.
        /// </summary>
        internal string      SenderActor             = string.Empty;
        internal string      RecipientActor          = string.Empty;

        internal SMEVTextMessageEncoderFactory(string mediaType, string charSet,
            MessageEncoderFactory messageFactory, string senderActor,
                string recipientActor) {
            this.mediaType = mediaType;
            this.charSet = charSet;
            this.SenderActor = senderActor;
            this.RecipientActor = recipientActor;
            this.innerMessageFactory = messageFactory;
            // Created last, after every field is assigned, because the encoder receives this
            // factory. Every Encoder call returns this same instance.
            encoder = new SMEVTextMessageEncoder( this );
        }

        public override MessageEncoder Encoder 
        {
            get 
            { 
                return encoder; 
            }
        }

        public override MessageVersion MessageVersion 
        {
            get 
            { 
                // Comes from the wrapped factory, so it reflects the inner binding element's
                // MessageVersion at the time CreateMessageEncoderFactory ran.
                return innerMessageFactory.MessageVersion; 
            }
        }

        internal MessageEncoderFactory InnerMessageFactory 
        {
            get 
            { 
                return innerMessageFactory; 
            }
        }

        internal string MediaType 
        {
            get {return mediaType; }
        }

        internal string CharSet 
        {
          get {return charSet; }
        }

    }
    #endregion


    #region CPSR class

    internal class CPSR {

        internal const string UnableToResolveKeyInfoForUnwrappingToken = "UnableToResolveKeyInfoForUnwrappingToken";
        internal const string EncryptedKeyWasNotEncryptedWithTheRequiredEncryptingToken = "EncryptedKeyWasNotEncryptedWithTheRequiredEncryptingToken";
        internal const string CannotFindMatchingCrypto = "CannotFindMatchingCrypto";

        private static object _internalSyncObject;
        private static object InternalSyncObject
        {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();
                // CompareExchange stores o only if no other thread stored an object first.
                // Re-reading the field returns the winner, so all callers lock on the same object.
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject,
                                                              o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            get {
                if (_originalType != null)
                    return _originalType;

                // The null test outside the lock skips locking after the first lookup. Two racing
                // threads may both do the lookup, but they store the same Type.
                lock (InternalSyncObject) {
                    System.Reflection.Assembly asm = MasterServiceModel.DetouredAssembly;
                    // throwOnError is true, so a missing type raises TypeLoadException rather than
                    // leaving the cache null.
                    _originalType = asm.GetType("System.ServiceModel.SR", true, false);
                    // The barrier makes the cached value visible before other threads can reach it
                    // through the unlocked null check.
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private static System.Reflection.MethodInfo _getStringMethod;
        private static System.Reflection.MethodInfo GetStringMethod
        {
            get {
                if (_getStringMethod != null)
                    return _getStringMethod;

                lock (InternalSyncObject) {
                    // Only the overload taking a string and an object array is accepted. If it is
                    // absent, the error names SR and the expected signature.
                    _getStringMethod = OriginalType.GetMethod("GetString",
                        new Type[] { typeof(string), typeof(object[]) });
                    if (_getStringMethod == null) {
                        throw new System.Security.Cryptography.CryptographicException(
                            string.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                        NortaVio.Galnevo.ServiceModel.Properties.Resources
                                            .Cryptography_IncompatibleFramework, "SR",
                                            "GetString(string, object[])"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }
                return _getStringMethod;
            }
        }

        public static string GetString(string name, params object[] args) {
            // The method is static, so the target is null. args is passed as one params array:
            // GetString("Key", 1, 2) invokes SR.GetString("Key", new object[] {1, 2}).
            return (string)GetStringMethod.Invoke(null, new object[] { name, args });
        }


    }
    #endregion


    #region CPSSPIHandle class

    /// <summary>
    /// Декоратор для SSPIHandle.
    /// </summary>
    internal class CPSSPIHandle {

        private static object _internalSyncObject;
        private static object InternalSyncObject
        {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject,
                                                              o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            get { 
                if (_originalType != null) 
                    return _originalType;

                lock (InternalSyncObject) {
                    System.Reflection.Assembly asm = MasterServiceModel.IdentityModelAssembly;
                    _originalType = asm.GetType("System.IdentityModel.SSPIHandle", 
                                                true, false);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// obj is not type-checked here. A wrong type surfaces later, when FieldInfo.GetValue
        /// throws ArgumentException on a field read.
        /// </summary>
        public CPSSPIHandle(object obj) {
            _this = obj;
        }

        private object _this;

        private static System.Reflection.FieldInfo _handleHiField;
        private static System.Reflection.FieldInfo HandleHiField
        {
            get { 
                if (_handleHiField != null)
                    return _handleHiField;

                lock (InternalSyncObject) {
                    // Looks up a non-public instance field. Failure raises CryptographicException
                    // naming SSPIHandle and HandleHi, instead of a null reference later.
                    _handleHiField = OriginalType.GetField("HandleHi",
                                    System.Reflection.BindingFlags.Instance |
                                    System.Reflection.BindingFlags.NonPublic);
                    if (_handleHiField == null) 
                        throw new System.Security.Cryptography.CryptographicException(
                            string.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                        NortaVio.Galnevo.ServiceModel.Properties.Resources
                                            .Cryptography_IncompatibleFramework, "SSPIHandle",
                                            "HandleHi"));

                    System.Threading.Thread.MemoryBarrier();
                }

                return _handleHiField;
            }
        }
        public IntPtr HandleHi
        {
            get {
                // The boxed field value is unboxed to IntPtr, so the field must be exactly that
                // type.
                return (IntPtr)HandleHiField.GetValue(_this);
            }
        }


        private static System.Reflection.FieldInfo _handleLoField;
        private static System.Reflection.FieldInfo HandleLoField
        {
            get { 
                if (_handleLoField != null)
                    return _handleLoField;

                lock (InternalSyncObject) {
                    // Same lookup pattern as HandleHiField, sharing the class's lock object.
                    _handleLoField = OriginalType.GetField("HandleLo",
                                    System.Reflection.BindingFlags.Instance |
                                    System.Reflection.BindingFlags.NonPublic);
                    if (_handleLoField == null) 
                        throw new System.Security.Cryptography.CryptographicException(
                            string.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                        NortaVio.Galnevo.ServiceModel.Properties.Resources
                                            .Cryptography_IncompatibleFramework, "SSPIHandle",
                                            "HandleLo"));

                    System.Threading.Thread.MemoryBarrier();
                }

                return _handleLoField;
            }
        }
        public IntPtr HandleLo
        {
            get {
                // Reads the live value from the wrapped handle each time; only the FieldInfo is
                // cached.
                return (IntPtr)HandleLoField.GetValue(_this);
            }
        }


    }
    #endregion
}
