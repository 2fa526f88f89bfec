using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.IdentityServer.PolicyModel.Configuration;
using Microsoft.IdentityServer.Web;
using System;
namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    public class MasterMicrosoftIdentityServer
    {
        private static object _internalSyncObject;

        /// <summary>
        /// Only CPCertificateHelper supplies replacement methods.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            return new Type[]
            {
                typeof(CPCertificateHelper),
            };
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        private static Assembly _detouredAssembly;

        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                {
                    return _detouredAssembly;
                }

                Monitor.Enter(InternalSyncObject);
                try
                {
                    _detouredAssembly = System.Reflection.Assembly.GetAssembly(typeof(SignOnRequestParameters));

                    Thread.MemoryBarrier();

                    AssemblyName an = _detouredAssembly.GetName();
                    if (an.Version.CompareTo(new Version("3.5.0.0")) == 0 ||
                         an.Version.CompareTo(new Version("6.3.0.0")) == 0 ||
                        an.Version.CompareTo(new Version("10.0.0.0")) == 0)
                    {
                        isDetourNeeded = true;
                    }
                    else
                    {
                        isDetourNeeded = false;
                    }

                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _detouredAssembly;
            }
        }  // End of DetouredAssembly

        /// <summary>
        /// Starts as true and keeps that value until DetouredAssembly is first read.
        /// </summary>
        internal static bool isDetourNeeded = true;
    }
}
