/*
 * Forwards error, warning and assertion calls to the static helpers of
 * Microsoft.InfoCards.Diagnostics.InfoCardTrace by reflection. Unlike the other wrappers, it takes
 * the type from the assembly that defines CardSpaceException, not from
 * MasterInfocard.DetouredAssembly. Each helper's MethodInfo is looked up once and cached in a
 * static field, and one lazily created lock guards the lookups. If a helper is missing, a
 * CryptographicException naming it is raised when that wrapper is first called.
 */
namespace NortaVio.Galnevo.Infocard
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IdentityModel;
    using System.IdentityModel.Selectors;

    internal class CPInfoCardTrace
    {
        static private object _internalSyncObject;
        static private System.Type _originalType;
        static private System.Reflection.MethodInfo _throwHelperErrorMethod;
        static private System.Reflection.MethodInfo _throwHelperWarningMethod;
        static private System.Reflection.MethodInfo _assertMethod;

        static private object InternalSyncObject
        {

            get
            {

                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();
                // CompareExchange stores only the first object, so racing threads still share one
                // lock.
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

                    // The assembly is the one the referenced CardSpaceException type loads from,
                    // so no other lookup is needed to locate it.
                    Assembly asm = typeof(System.IdentityModel.Selectors.CardSpaceException).Assembly;
                    // With throwOnError set to true, a missing type throws TypeLoadException
                    // rather than leaving the field null.
                    _originalType = asm.GetType("Microsoft.InfoCards.Diagnostics.InfoCardTrace", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        static private System.Reflection.MethodInfo ThrowHelperErrorMethod
        {

            get
            {

                if ((_throwHelperErrorMethod != null))
                    return _throwHelperErrorMethod;

                lock (InternalSyncObject)
                {

                    // GetMethod by name alone searches public members, static or instance, and
                    // throws AmbiguousMatchException instead of returning null if the name is
                    // overloaded.
                    _throwHelperErrorMethod = OriginalType.GetMethod("ThrowHelperError");
                    if ((_throwHelperErrorMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "InfoCardTrace", "ThrowHelperError(Exception)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _throwHelperErrorMethod;
            }
        }

        static public System.Exception ThrowHelperError(System.Exception e)
        {
            // The target is null because the helper is static. The exception the helper hands back
            // is returned, not thrown, so callers use it in their own throw statement.
            return (Exception)(ThrowHelperErrorMethod.Invoke(null, new object[] { e }));
        }

        static private System.Reflection.MethodInfo ThrowHelperWarningMethod
        {
            get
            {

                if ((_throwHelperWarningMethod != null))
                    return _throwHelperWarningMethod;

                lock (InternalSyncObject)
                {

                    // Same lookup rules as ThrowHelperErrorMethod, for the warning helper.
                    _throwHelperWarningMethod = OriginalType.GetMethod("ThrowHelperWarning");
                    if ((_throwHelperWarningMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "InfoCardTrace", "ThrowHelperWarning(Exception)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _throwHelperWarningMethod;
            }
        }

        static public System.Exception ThrowHelperWarning(System.Exception e)
        {
            // An exception thrown by the helper itself reaches the caller as
            // TargetInvocationException, not as the returned value.
            return (Exception)(ThrowHelperWarningMethod.Invoke(null, new object[] { e }));
        }

        static private System.Reflection.MethodInfo AssertMethod
        {

            get
            {

                if ((_assertMethod != null))
                    return _assertMethod;

                lock (InternalSyncObject)
                {

                    // The signature in the message is only descriptive; this lookup matches the
                    // name alone and checks no parameter types.
                    _assertMethod = OriginalType.GetMethod("Assert");
                    if ((_assertMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "InfoCardTrace", "Assert(bool, string, ...)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _assertMethod;
            }
        }

        static public void Assert(bool condition, string format, params object[] parameters)
        {
            // parameters goes into the argument array as one element, so it fills the target's
            // params array slot directly. Passing its items individually would misalign them with
            // the target's three parameters.
            AssertMethod.Invoke(null, new object[] { condition, format, parameters });
        }
    }
}
