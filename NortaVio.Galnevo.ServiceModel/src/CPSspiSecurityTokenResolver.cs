/*
 * Builds the framework's SspiSecurityTokenResolver, a type nested in SspiNegotiationTokenProvider,
 * through reflection on MasterServiceModel.DetouredAssembly. The type and its constructor are
 * resolved once under a shared lock and cached, and ctor invokes that constructor with a raw
 * negotiation object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security;
using System.ServiceModel.Security.Tokens;
using System.ServiceModel.Security;
using System.Threading;
using System.Security.Cryptography;
using System.IdentityModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using NortaVio.Galnevo.Xml;
using System.Runtime.CompilerServices;
using NortaVio.Galnevo.NetDetours;

//System.ServiceModel.Security.SspiNegotiationTokenProvider.SspiSecurityTokenResolver
namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSspiSecurityTokenResolver
    {
        private static object _internalSyncObject;
        /// <summary>
        /// Created on demand. CompareExchange keeps the first stored object, so every thread locks
        /// on one instance.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }
  
        internal static Type OriginalType
        {
            get
            {
                if ((Type)null != _originalType)
                    return _originalType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var asm = MasterServiceModel.DetouredAssembly;
                    // The plus sign is reflection's separator for a nested type. throwOnError true
                    // makes a missing type throw instead of caching null, so a later call tries
                    // again.
                    _originalType = asm.GetType("System.ServiceModel.Security.SspiNegotiationTokenProvider+SspiSecurityTokenResolver", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        private static System.Type _originalType;


        //internal static SecurityTokenResolver ctor(object sspiNegotiation)
        private static ConstructorInfo _ctorMethod;
        /// <summary>
        /// Constructor whose single parameter is the framework negotiation type from
        /// CPISspiNegotiation.OriginalType. GetConstructor with only a type array finds public
        /// instance constructors, and a missing match is reported as an incompatible framework.
        /// </summary>
        private static ConstructorInfo CtorMethod
        {
            get
            {
                if ((ConstructorInfo)null != _ctorMethod)
                    return _ctorMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _ctorMethod = OriginalType.GetConstructor(new Type[] { CPISspiNegotiation.OriginalType });
                    if ((ConstructorInfo)null == _ctorMethod)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SspiSecurityTokenResolver",
                                                                       ".ctor(ISspiNegotiation)"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }

                return _ctorMethod;
            }
        }

        /// <summary>
        /// Despite its name, this is a static factory. It passes sspiNegotiation unchanged to the
        /// framework constructor, so the argument must already be an instance of the framework
        /// negotiation type, or Invoke throws ArgumentException. It returns the new resolver typed
        /// as SecurityTokenResolver.
        /// </summary>
        public static SecurityTokenResolver ctor(object sspiNegotiation)
        {
            return ((SecurityTokenResolver)CtorMethod.Invoke(new object[] { sspiNegotiation }));
        }
    }
}
