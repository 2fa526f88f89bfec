/*
 * Wraps a framework ISspiNegotiationInfo object, reads its SspiNegotiation property by reflection
 * and wraps the result in a CPISspiNegotiation. The type and the property getter are each looked
 * up once and cached in static fields. Both lookups are guarded by a lock object created on first
 * use, so later calls skip reflection.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPISspiNegotiationInfo
    {
        private static System.Object _internalSyncObject;
        private static System.Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                // All threads end up with the one object stored by the first successful exchange,
                // so every lock below uses the same monitor.
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    System.Reflection.Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // With throwOnError set to true, a missing type throws instead of being cached
                    // as null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.ISspiNegotiationInfo", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private object _this;

        public CPISspiNegotiationInfo(object obj)
        {
            _this = obj;
        }



        private static System.Reflection.MethodInfo _sspiNegotiationMethod;
        private static System.Reflection.MethodInfo SspiNegotiationMethod
        {
            get
            {
                if (_sspiNegotiationMethod != null)
                    return _sspiNegotiationMethod;

                lock (InternalSyncObject)
                {
                    // Finds the property getter by its compiled name; the default binding searches
                    // public members only.
                    _sspiNegotiationMethod = OriginalType.GetMethod("get_SspiNegotiation");
                    if (_sspiNegotiationMethod == null)
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                     "ISspiNegotiationInfo", "get_SspiNegotiation()"));
                    }
                    // The barrier publishes the cached MethodInfo before the lock is released, so
                    // the unlocked null check above sees a complete value.
                    System.Threading.Thread.MemoryBarrier();
                }

                return _sspiNegotiationMethod;
            }
        }

        internal CPISspiNegotiation SspiNegotiation
        {
            get
            {
                // The getter takes no arguments, hence the empty array; the returned object is
                // wrapped without any type check.
                return new CPISspiNegotiation(SspiNegotiationMethod.Invoke(_this, new object[0]));
            }
        }        
    }
}
