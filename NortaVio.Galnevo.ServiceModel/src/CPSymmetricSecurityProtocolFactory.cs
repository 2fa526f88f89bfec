/*
 * Wraps an instance of the framework SymmetricSecurityProtocolFactory and exposes its
 * OutgoingAlgorithmSuite through reflection. The framework type is located in
 * MasterServiceModel.DetouredAssembly. The getter is resolved once under a shared lock and then
 * cached for all instances.
 */
using System;
using System.Reflection;
using System.Threading;
using Resources = NortaVio.Galnevo.ServiceModel.Properties.Resources;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Security.Cryptography;

//System.ServiceModel.Security.SymmetricSecurityProtocolFactory
namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSymmetricSecurityProtocolFactory
    {
        private static object _internalSyncObject;
        /// <summary>
        /// Lazily created lock object; CompareExchange makes every thread end up with the first
        /// stored instance.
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
  
        /// <summary>
        /// Unlocked fast path first. GetType with throwOnError true throws on a missing type,
        /// leaving the cache null so a later call tries again.
        /// </summary>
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
                    _originalType = asm.GetType("System.ServiceModel.Security.SymmetricSecurityProtocolFactory", true);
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

        /// <summary>
        /// obj is stored with no type check. A wrong object surfaces only when
        /// OutgoingAlgorithmSuite invokes the getter on it and reflection throws TargetException.
        /// </summary>
        public CPSymmetricSecurityProtocolFactory(object obj)
        {
            _this = obj;
        }

        private static MethodInfo _outgoingAlgorithmSuiteMethod;
        private static MethodInfo OutgoingAlgorithmSuiteMethod
        {
            get
            {
                if ((MethodInfo)null != _outgoingAlgorithmSuiteMethod)
                    return _outgoingAlgorithmSuiteMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // Looked up by accessor name with default flags, so only a public getter
                    // matches. It may be declared on a base class, since GetMethod also searches
                    // inherited public members.
                    _outgoingAlgorithmSuiteMethod = OriginalType.GetMethod("get_OutgoingAlgorithmSuite");
                    if ((MethodInfo)null == _outgoingAlgorithmSuiteMethod)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SecurityProtocolFactory",
                                                                       "get_OutgoingAlgorithmSuite()"));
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

                return _outgoingAlgorithmSuiteMethod;
            }
        }

        private object _this;

        public SecurityAlgorithmSuite OutgoingAlgorithmSuite
        {
        get
        {
            // Invokes the getter on the wrapped object at each read and casts the result.
            // CPSymmetricSecurityProtocol compares this suite by reference against the three GOST
            // suites.
            return (SecurityAlgorithmSuite)OutgoingAlgorithmSuiteMethod.Invoke(_this, new object[] {});
        }
   }
    }
}
