/*
 * Builds instances of the internal Microsoft.InfoCards.HashCryptoSession type from a process, an
 * expiration time, a Windows identity and a keyed hash algorithm. The type and the exact
 * four-argument constructor are resolved on first use under a shared lock and then cached. If the
 * framework has no such constructor, a CryptographicException naming the expected signature is
 * raised.
 */
namespace NortaVio.Galnevo.Infocard
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Diagnostics;
    using System.Security.Cryptography;

    internal class CPHashCryptoSession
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
                // Only the first object stored by CompareExchange is kept, so every caller ends up
                // locking on the same instance.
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
                    _originalType = asm.GetType("Microsoft.InfoCards.HashCryptoSession", true);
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

                    // Matching uses the exact parameter types in this order and searches public
                    // constructors only; a constructor taking the same types in a different order
                    // would not match.
                    _ctorMethod = OriginalType.GetConstructor(new Type[] { typeof(System.Diagnostics.Process), typeof(System.DateTime), typeof(System.Security.Principal.WindowsIdentity), typeof(System.Security.Cryptography.KeyedHashAlgorithm) });
                    if ((_ctorMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "HashCryptoSession", ".ctor(Process, DateTime, WindowsIdentity, KeyedHashAlgorithm)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _ctorMethod;
            }
        }

        static public object ctor(System.Diagnostics.Process process, System.DateTime expiration, System.Security.Principal.WindowsIdentity identity, System.Security.Cryptography.KeyedHashAlgorithm hash)
        {
            // Arguments are passed in the same order as the types above, and expiration is boxed.
            // Nothing is null-checked here, so any rejection comes from the constructor itself,
            // wrapped in TargetInvocationException.
            return ctorMethod.Invoke(new object[] { process, expiration, identity, hash });
        }
    }
}
