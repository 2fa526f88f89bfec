/*
 * Reaches Microsoft.InfoCards.XmlNames in the infocard assembly by reflection and exposes its
 * CreateNamespaceManager as a static call. The type and the MethodInfo are each looked up once
 * under a shared lock and cached, and a missing method raises CryptographicException.
 */
using System;
using System.IdentityModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

using NortaVio.Galnevo.Infocard.Properties;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.Infocard
{
    internal class CPXmlNames
    {
        private static object _internalSyncObject;
        private static Type _originalType;


        private static MethodInfo _createNamespaceManagerMethod;
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterInfocard.DetouredAssembly;
                    _originalType = assembly.GetType("Microsoft.InfoCards.XmlNames", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    // CompareExchange keeps one shared lock instance even if several threads race
                    // here.
                    object newValue = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, newValue, null);
                }
                return _internalSyncObject;
            }
        }

        private static MethodInfo CreateNamespaceManagerMethod
        {
            get
            {
                if (_createNamespaceManagerMethod != null)
                    return _createNamespaceManagerMethod;
                lock (InternalSyncObject)
                {
                    // The lookup is by name only, so the parameter list is not checked. Invoke
                    // passes nameTable as the single argument and casts the result to
                    // XmlNamespaceManager.
                    _createNamespaceManagerMethod =
                        OriginalType.GetMethod(
                            "CreateNamespaceManager");
                    if (_createNamespaceManagerMethod == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "XmlNames",
                                "CreateNamespaceManager(XmlNameTable)"));
                    Thread.MemoryBarrier();
                }
                return _createNamespaceManagerMethod;
            }
        }

        public static XmlNamespaceManager CreateNamespaceManager(XmlNameTable nameTable)
        {
            MethodInfo methodInfo = CreateNamespaceManagerMethod;
            return (XmlNamespaceManager)
                methodInfo.Invoke(
                    null,
                    new object[] { nameTable });
        }
    }
}
