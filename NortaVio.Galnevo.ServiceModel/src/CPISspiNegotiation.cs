/*
 * Wraps an object of the framework's ISspiNegotiation type, which is resolved by name from
 * MasterServiceModel.DetouredAssembly. Callers can narrow the wrapper to a CPTlsSspiNegotiation
 * when the object's runtime type fits.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPISspiNegotiation
    {
        private static System.Object _internalSyncObject;
        private static System.Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                // Only the first thread to get here stores its object; a racing thread's object is
                // dropped, and every caller returns the one that was stored, so all locks in this
                // class use the same monitor.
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
                    // With throwOnError set to true, a missing type throws here instead of being
                    // cached as null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.ISspiNegotiation", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private object _this;

        public CPISspiNegotiation(object obj)
        {
            _this = obj;
        }

        public CPTlsSspiNegotiation ToTlsSspiNegotiation()
        {
            // Tests the wrapped object's runtime type against the TLS type, so any other kind of
            // negotiation object yields null instead of a wrapper.
            if (!CPTlsSspiNegotiation.OriginalType.IsAssignableFrom(_this.GetType()))
                return null;

            return new CPTlsSspiNegotiation(_this);
        }

        public object GetWrappedObject()
        {
            return _this;
        }        
    }
}
