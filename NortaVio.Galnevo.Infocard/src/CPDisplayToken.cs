/*
 * Creates new instances of the internal Microsoft.InfoCards.DisplayToken type through its
 * parameterless constructor. The Type and the ConstructorInfo are resolved once, under a lazily
 * created shared lock, and cached in static fields. If that constructor is absent, a
 * CryptographicException naming it is raised.
 */
namespace NortaVio.Galnevo.Infocard
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;

    internal class CPDisplayToken
    {
        static private object _internalSyncObject;
        static private System.Type _originalType;
        static private System.Reflection.ConstructorInfo _ctorMethod;

        static private object InternalSyncObject
        {

            get
            {

                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();
                // CompareExchange keeps only the first object stored, so all threads lock on the
                // same instance.
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);

                return _internalSyncObject;
            }
        }

        static internal System.Type OriginalType
        {

            get
            {

                if ((_originalType != null))
                    return _originalType;

                lock (InternalSyncObject)
                {

                    Assembly asm = MasterInfocard.DetouredAssembly;
                    // With throwOnError set to true, a missing type throws TypeLoadException
                    // instead of caching null.
                    _originalType = asm.GetType("Microsoft.InfoCards.DisplayToken", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        static private System.Reflection.ConstructorInfo ctorMethod
        {

            get
            {

                if ((_ctorMethod != null))
                    return _ctorMethod;

                lock (InternalSyncObject)
                {

                    // GetConstructor with only a Type array searches public instance constructors,
                    // so a non-public parameterless constructor is not found and leads to the
                    // exception below.
                    _ctorMethod = OriginalType.GetConstructor(new Type[0]);
                    if ((_ctorMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "DisplayToken", ".ctor()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _ctorMethod;
            }
        }

        static public object ctor()
        {
            // Each call builds a fresh object, returned untyped because the type is known only
            // through reflection.
            return ctorMethod.Invoke(new object[0]);
        }
    }
}
