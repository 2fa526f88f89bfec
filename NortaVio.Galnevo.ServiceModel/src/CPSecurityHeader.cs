/*
 * Gives access to the AlgorithmSuite property of an instance of the framework's internal
 * SecurityHeader type, which cannot be referenced directly. It wraps the object passed to the
 * constructor and calls the property getter through reflection. The framework type and the
 * getter's MethodInfo are each resolved once under a shared lock and kept in static fields, so
 * every wrapper instance reuses them. A missing type raises an exception from GetType, and a
 * missing getter raises a CryptographicException carrying the framework-incompatibility message.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Diagnostics;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;


namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSecurityHeader
    {
        private static object _internalSyncObject;
        private static Type _originalType;

        /// <summary>
        /// The wrapped object is not checked here. It must be a SecurityHeader instance, or Invoke
        /// fails when AlgorithmSuite is read.
        /// </summary>
        private object _this;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                var obj = new object();
                // Only installs obj if no other thread got there first, so all callers share one
                // lock object.
                Interlocked.CompareExchange(
                    ref _internalSyncObject,
                    obj,
                    null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }
                bool taken = false;
                Assembly asm;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    asm = MasterServiceModel.DetouredAssembly;
                    // throwOnError is true, so an absent type throws instead of caching null.
                    _originalType = asm.GetType(
                        "System.ServiceModel.Security.SecurityHeader", true);
                    // Publishes the cached type to threads that read it without taking the lock.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        public CPSecurityHeader(object obj)
        {
            _this = obj;
        }


        

        private static MethodInfo _algorithmSuiteMethod;

        private static MethodInfo AlgorithmSuiteMethod
        {
            get
            {
                if (_algorithmSuiteMethod != null)
                {
                    return _algorithmSuiteMethod;
                }
                bool taken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    // GetMethod without binding flags searches public members only, so the getter
                    // must be public on the framework type.
                    _algorithmSuiteMethod = OriginalType.GetMethod(
                        "get_AlgorithmSuite");
                    if (_algorithmSuiteMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework,
                            "SecurityHeader", "get_AlgorithmSuite()"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _algorithmSuiteMethod;
            }
        }
        

        public SecurityAlgorithmSuite AlgorithmSuite
        {
            get
            {
                // The getter takes no arguments, hence the empty array. The cast passes a null
                // result through, and a result of another type raises InvalidCastException.
                return (SecurityAlgorithmSuite)(AlgorithmSuiteMethod.Invoke(_this, new object[0]));
            }
        }
    }
}
