/*
 * Exposes the server's public static SecurityContext.RevertToSelf to this assembly through
 * reflection. The type is resolved from MSAssemblyInfo.ServerAssembly on first use, and the
 * MethodInfo is cached under a lazily created lock. A missing type or method is traced and thrown
 * as SourceFunctionNotFoundException.
 */
using System;
using System.Security;
using System.Reflection;
using System.Threading;

using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.InfoPath.Server.Security
{
    internal class CPSecurityContext : Object
    {
        private const string FullClassName = "Microsoft.Office.Server.Security.SecurityContext";

        #region Types

        #region MSType
        private static Type msType_ = null;
        private static Type MSType
        {
            get
            {
                // The null test is not repeated inside the lock, so concurrent first callers may
                // each resolve the type. Passing false makes a missing type return null, so the
                // code can throw its own traced exception.
                if (msType_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        msType_ = Type.GetType(FullClassName + ", " + MSAssemblyInfo.ServerAssembly, false);

                        if (msType_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(FullClassName, NotFoundSource.Type);
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return msType_;
            }
        }
        #endregion

        #endregion

        #region Methods

        #region MethodInfoRevertToSelf
        private static MethodInfo methodInfoRevertToSelf_ = null;
        private static MethodInfo MethodInfoRevertToSelf
        {
            get
            {
                if (methodInfoRevertToSelf_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoRevertToSelf_ == null)
                        {
                            // Only a public static method is matched, and looking it up by name
                            // alone throws AmbiguousMatchException if it has overloads.
                            methodInfoRevertToSelf_
                                = MSType.GetMethod("RevertToSelf"
                                                    , BindingFlags.Static  | BindingFlags.Public );
                            Thread.MemoryBarrier();
                        }
                        // A failed lookup stays null, so each later call retries and throws again.
                        if (methodInfoRevertToSelf_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "RevertToSelf");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoRevertToSelf_;
            }
        }

        #endregion

        /// <summary>
        /// Invokes the parameterless method and casts the result to IDisposable, so the caller owns
        /// the returned object and is the one to dispose it. A non-disposable result would make the
        /// cast throw InvalidCastException.
        /// </summary>
        internal static IDisposable RevertToSelf()
        {
            return (IDisposable)MethodInfoRevertToSelf
                                    .Invoke(null, new object[] {});
        }

        #endregion
        #region Internal
        private static object internalSyncObject_ = null;
        #endregion

        #region Helpers
        private static object InternalSyncObject
        {
            get
            {
                if (internalSyncObject_ == null)
                {
                    object item = new object();
                    // Only the first object swapped in is kept, so every thread locks on the same
                    // instance.
                    Interlocked.CompareExchange(ref internalSyncObject_, item, null);
                }

                return internalSyncObject_;
            }
        }
        #endregion

        /// <summary>
        /// Forces both lookups and prints them; a missing member throws before anything after it is
        /// written.
        /// </summary>
        internal static void PrintInfo()
        {
            System.Console.WriteLine("=={0}==", FullClassName);
            System.Console.WriteLine("Type:{0}", MSType);
            System.Console.WriteLine("RevertToSelf:{0}",MethodInfoRevertToSelf);
        }

    }
}
