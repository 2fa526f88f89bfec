/*
 * Gives access, through reflection, to two non-public instance members of the server's
 * SignedDataDefinition: GetSignatureContainerNode and the getter of its Name property. Callers
 * pass the instance as object because the type is known only at run time. Each MethodInfo is
 * resolved once under a shared lock and then cached. A failed lookup is not cached, so it is
 * traced and thrown as SourceFunctionNotFoundException again on every attempt.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Xml;

using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.InfoPath.Server.SolutionLifetime
{
    internal class CPSignedDataDefinition : Object
    {
        /// <summary>
        /// The type is made assembly-qualified with MSAssemblyInfo.InfoPathServerAssembly, which
        /// must already hold the right assembly name when MSType is first read.
        /// </summary>
        private const string FullClassName = "Microsoft.Office.InfoPath.Server.SolutionLifetime.SignedDataDefinition";
        #region Types
        #region MSType
        private static Type msType_ = null;
        private static Type MSType
        {
            get
            {
                if (msType_ == null)
                {
                    // Unlike the MethodInfo properties, this lookup is not re-checked inside the
                    // lock, so racing first callers may each call Type.GetType. Passing false
                    // turns a missing type into null rather than an exception.
                    lock (InternalSyncObject)
                    {
                        msType_ = Type.GetType(FullClassName + ", " + MSAssemblyInfo.InfoPathServerAssembly, false);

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

        #region MethodInfoGetSignatureContainerNode
        private static MethodInfo methodInfoGetSignatureContainerNode_ = null;
        private static MethodInfo MethodInfoGetSignatureContainerNode
        {
            get
            {
                if (methodInfoGetSignatureContainerNode_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoGetSignatureContainerNode_ == null)
                        {
                            // The method is looked up as a non-public instance method by name
                            // only. More than one overload with this name would make GetMethod
                            // throw AmbiguousMatchException.
                            methodInfoGetSignatureContainerNode_
                                = MSType.GetMethod("GetSignatureContainerNode",
                                                    BindingFlags.NonPublic
                                                    | BindingFlags.Instance);
                            // A fence after storing the result, so threads reading the field
                            // without taking the lock see the published reference.
                            Thread.MemoryBarrier();
                        }
                        // Checked on each pass through the lock, so a failed lookup is reported on
                        // every call rather than remembered.
                        if (methodInfoGetSignatureContainerNode_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "GetSignatureContainerNode");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoGetSignatureContainerNode_;
            }
        }

        #endregion

        #region MethodInfoDataDefinitionNameGet
        private static MethodInfo methodInfoDataDefinitionNameGet_ = null;
        private static MethodInfo MethodInfoDataDefinitionNameGet
        {
            get
            {
                if (methodInfoDataDefinitionNameGet_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoDataDefinitionNameGet_ == null)
                        {
                            // Property getters compile to methods named get_ followed by the
                            // property name, so the non-public Name getter can be found as an
                            // ordinary method.
                            methodInfoDataDefinitionNameGet_
                                = MSType.GetMethod("get_" + "Name",
                                                    BindingFlags.NonPublic
                                                    | BindingFlags.Instance);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoDataDefinitionNameGet_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "get_" + "Name");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }

                    }
                }

                return methodInfoDataDefinitionNameGet_;
            }
        }

        #endregion

        /// <summary>
        /// The caller supplies the SignedDataDefinition instance as object. The document is the
        /// single argument forwarded to the server method, and its XmlNode result is returned as
        /// is, null included.
        /// </summary>
        internal static XmlNode GetSignatureContainerNode(
                                    object signedDataDifinition
                                    , XmlDocument xmlDocument)
        {
            return (XmlNode)MethodInfoGetSignatureContainerNode.Invoke(
                                                    signedDataDifinition,
                                                    new object[] { xmlDocument });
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
                    // Only the first thread to swap in its object wins; the others read back that
                    // same object, so all lookups share one lock.
                    Interlocked.CompareExchange(ref internalSyncObject_, item, null);
                }

                return internalSyncObject_;
            }
        }
        #endregion

        #region For Attributes

        /// <summary>
        /// The null argument array suits a parameterless getter. Any exception thrown by the getter
        /// comes back wrapped in TargetInvocationException.
        /// </summary>
        internal static string NameGet(object signedDataDifinition)
        {
            return (string)MethodInfoDataDefinitionNameGet
                .Invoke(signedDataDifinition, null);
        }

        #endregion

        /// <summary>
        /// Forces both member lookups and prints each one; a lookup that fails throws, and no later
        /// lines are printed.
        /// </summary>
        internal static void PrintInfo()
        {
            System.Console.WriteLine("=={0}==", FullClassName);
            System.Console.WriteLine("Type:{0}", MSType);
            System.Console.WriteLine("GetSignatureContainerNode:{0}",
                                                    MethodInfoGetSignatureContainerNode);
            System.Console.WriteLine("NameGet:{0}", MethodInfoDataDefinitionNameGet);
        }

    }
}
