/*
 * Gives the code a way to call the non-public static SetSoapVersion method of the framework's
 * internal SoapHelper type, which it finds by reflection in MasterServiceModel.DetouredAssembly.
 * The first use looks up the type and then the method, caches both in static fields and guards the
 * lookups with a shared lock. After that, every SetSoapVersion call invokes the cached method with
 * its three arguments.
 */
using System.Security.Cryptography;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.Reflection;
    using System.ServiceModel;

    internal class CPSoapHelper
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _setSoapVersionMethod;

        /// <summary>
        /// Creates one lock object lazily for all threads. CompareExchange stores a new object only
        /// while the field is still null, so threads that race here all get back the object that
        /// won, and the other objects are discarded.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange<object>(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != (Type)null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly detouredAssembly = MasterServiceModel.DetouredAssembly;
                    // With throwOnError set to true, a missing type fails here with an exception
                    // instead of leaving a null that would be cached.
                    _originalType = detouredAssembly.GetType("System.ServiceModel.Description.SoapHelper", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private static MethodInfo SetSoapVersionMethod
        {
            get
            {
                if (_setSoapVersionMethod != (MethodInfo)null)
                    return _setSoapVersionMethod;
                lock (InternalSyncObject)
                {
                    _setSoapVersionMethod = OriginalType.GetMethod("SetSoapVersion", BindingFlags.Static | BindingFlags.NonPublic);
                    // If the framework has no static non-public method by this name, the lookup
                    // fails at once with a CryptographicException that names SoapHelper and
                    // SetSoapVersion(). Without this, the first call would fail with a null
                    // reference.
                    if (_setSoapVersionMethod == (MethodInfo)null)
                        throw new CryptographicException(string.Format((IFormatProvider)Resources.Culture, Resources.Cryptography_IncompatibleFramework, (object)"SoapHelper", (object)"SetSoapVersion()"));
                    Thread.MemoryBarrier();
                }
                return _setSoapVersionMethod;
            }
        }

        internal static void SetSoapVersion(WsdlEndpointConversionContext endpointContext, WsdlExporter exporter, EnvelopeVersion version)
        {
            // The method is static, so the target is null. The arguments must stay in this order,
            // which is the parameter order the reflected method is looked up by.
            CPSoapHelper.SetSoapVersionMethod.Invoke((object)null, new object[3]
            {
                (object) endpointContext,
                (object) exporter,
                (object) version
            });
        }
    }
}
