/*
 * Lists the wrapper types that take part in detouring and loads, once, the infocard assembly that
 * the other wrappers reflect into. The assembly is cached behind a lock object created with
 * CompareExchange.
 */
using System;
using System.Reflection;
using System.IdentityModel;
using System.Security.Cryptography;
using System.Threading;

using NortaVio.Galnevo.Infocard.Properties;

namespace NortaVio.Galnevo.Infocard
{
    internal class MasterInfocard
    {
        private static object _internalSyncObject;
        private static Assembly _detouredAssembly;

        /// <summary>
        /// Builds a new array of the eight wrapper types on each call.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            return new Type[] 
            {
                typeof(CPRemoteX509AsymmetricSecurityKey), 
                typeof(CPRemoteAsymmetricSignatureFormatter),
                typeof(CPInfoCardXmlSerializer),
                typeof(CPRequestSecurityTokenResponseHelper),
                typeof(CPRequestSecurityTokenResponse),
                typeof(CPRemoteTokenFactory),
                typeof(CPSymmetricCryptoSession),
                typeof(CPSelfIssuedAuthProofToken)
            };            
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object newValue = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, newValue, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Assembly.Load with the simple name "infocard" runs under the lock. A load failure throws
        /// and leaves the field null, so the next access tries again.
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                    return _detouredAssembly;
                lock (InternalSyncObject)
                {
                    _detouredAssembly =
                        Assembly.Load("infocard");
                    // Publishes the loaded assembly to threads that read the field on the unlocked
                    // fast path.
                    Thread.MemoryBarrier();
                }
                return _detouredAssembly;
            }
        }
    }
}
