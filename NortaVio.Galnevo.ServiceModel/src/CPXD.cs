/*
 * Uses reflection to find a type named "System.ServiceModel.XD" in the assembly from
 * MasterServiceModel.DetouredAssembly, then that type's public static get_UtilityDictionary
 * getter. UtilityDictionary calls UtilityDictionaryMethod, which calls OriginalType. Both lookups
 * cache their results in static fields and run under a shared lock object.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.ServiceModel;
    using System.Reflection;
    using System.Security.Cryptography; 

    internal class CPXD {
        private static object _internalSyncObject;
        private static Type  _originalType;
        private static MethodInfo _utilityDictionaryMethod;

        private static object InternalSyncObject {
            get {
                if ( _internalSyncObject == null ) {
                    var obj = new object();
                    // If two threads race here, CompareExchange stores only the first object, so
                    // both threads go on to lock the same instance.
                    System.Threading.Interlocked.CompareExchange( ref _internalSyncObject , obj , null );
                }
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType {
            get {
                if ( _originalType != null ) {
                    return _originalType;
                }
                lock ( InternalSyncObject ) {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // Passing true makes GetType throw if the type is absent, so null is never
                    // cached.
                    _originalType = assembly.GetType( "System.ServiceModel.XD" , true );
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static MethodInfo UtilityDictionaryMethod
        {
            get
            {
                if ( _utilityDictionaryMethod != null ) {
                    return _utilityDictionaryMethod;
                }

                lock (InternalSyncObject)
                {
                    _utilityDictionaryMethod = OriginalType.GetMethod("get_UtilityDictionary", BindingFlags.Public | BindingFlags.Static);
                    // The null is left in the field, so the next access tries the lookup again.
                    if (_utilityDictionaryMethod == null)
                    {
                        throw new CryptographicException(string.Format(Galnevo.ServiceModel.Properties.Resources.Culture, Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework, new object[] { "XD", "get_UtilityDictionary()"}));
                    }

                    System.Threading.Thread.MemoryBarrier();
                }
                return _utilityDictionaryMethod;
            }
        }

        public static CPUtilityDictionary UtilityDictionary
        {
            get
            {
                // The getter is static, so Invoke gets a null target. Each access wraps a fresh
                // result in a new object.
                return new CPUtilityDictionary(UtilityDictionaryMethod.Invoke(null, new object[] { }));
            }
        }


    }
}
