/*
 * Swaps the InfoPath server's internal signature-hash computation for a ComputeHash that can
 * digest with a GOST hash algorithm. Each server member it needs is found by reflection on first
 * use and cached in a static field under one shared lock. A failed lookup is traced and thrown as
 * SourceFunctionNotFoundException. InitDetours, or GetDetouredProcAddress after it records the
 * assembly name, pairs the server's ComputeHash with the one declared here. That replacement then
 * calls the server's own static helpers through the cached MethodInfo objects, and hands the work
 * to ComputeHashOld when the configuration turns GOST signing off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;

using System.Xml;
using System.Security.Cryptography.Xml;

using NortaVio.Galnevo.NetDetours;


namespace NortaVio.Galnevo.InfoPath.Server.DocumentLifetime
{
    /// <summary>
    /// The private constructor keeps other code from creating instances; the instance methods serve
    /// as detour bodies that InitDetours and GetDetouredProcAddress match by name to the server
    /// class.
    /// </summary>
    internal sealed class CPSignatureHashHelper
    {
        /// <summary>
        /// The type is made assembly-qualified by appending MSAssemblyInfo.InfoPathServerAssembly,
        /// so that value must be set before MSType is first read.
        /// </summary>
        private const string FullClassName = "Microsoft.Office.InfoPath.Server.DocumentLifetime.SignatureHashHelper";

        #region Types
        #region MSType
        private static Type msType_ = null;
        private static Type MSType
        {
            get
            {
                // The null test runs outside the lock and is not repeated inside it, so several
                // first callers may each call Type.GetType and assign the field. Passing false
                // returns null for a missing type instead of throwing, which lets the code raise
                // its own traced exception.
                if (msType_ == null)
                {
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

        #region Constructors

        private CPSignatureHashHelper()
        {
        }

        #region constructor info
        private static ConstructorInfo constructorInfoSignatureHashHelper_ = null;
        /// <summary>
        /// Finds only a public parameterless instance constructor, because GetConstructor with
        /// EmptyTypes searches public instance constructors. Double-checked locking means the outer
        /// test skips the lock once the value is cached, and the inner test keeps a waiting thread
        /// from repeating the lookup.
        /// </summary>
        private static ConstructorInfo ConstructorInfoSignatureHashHelper
        {
            get
            {
                if (constructorInfoSignatureHashHelper_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (constructorInfoSignatureHashHelper_ == null)
                        {
                            constructorInfoSignatureHashHelper_
                                = MSType.GetConstructor(System.Type.EmptyTypes);

                            // A full fence after the store, so threads on the lock-free fast path
                            // see the published reference.
                            Thread.MemoryBarrier();
                        }

                        // A failed lookup leaves the field null, so every later call retries the
                        // lookup and throws again instead of caching the failure.
                        if (constructorInfoSignatureHashHelper_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                            FullClassName + ".ctor()",
                                            NotFoundSource.Constructor);
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }

                }

                return constructorInfoSignatureHashHelper_;
            }
        }
        #endregion

        #endregion

        #region Methods
        
        #region MethodInfoComputeHash
        private static MethodInfo methodInfoComputeHash_ = null;
        private static MethodInfo MethodInfoComputeHash
        {
            get
            {
                if (methodInfoComputeHash_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoComputeHash_ == null)
                        {
                            // ComputeHash is a non-public instance method on the server type; it
                            // is the method whose body the detour replaces with ComputeHash below.
                            methodInfoComputeHash_ = MSType.GetMethod("ComputeHash", BindingFlags.NonPublic | BindingFlags.Instance);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoComputeHash_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(FullClassName + "." + "ComputeHash");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoComputeHash_;
            }
        }

        #endregion

        #region MethodInfoPreProcessElementInput
        private static MethodInfo methodInfoPreProcessElementInput_ = null;
        private static MethodInfo MethodInfoPreProcessElementInput
        {
            get
            {
                if (methodInfoPreProcessElementInput_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoPreProcessElementInput_ == null)
                        {
                            // Looked up by name alone, so GetMethod throws AmbiguousMatchException
                            // if more than one non-public static overload has this name.
                            methodInfoPreProcessElementInput_
                                = MSType.GetMethod("PreProcessElementInput",
                                                    BindingFlags.NonPublic
                                                    | BindingFlags.Static);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoPreProcessElementInput_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "PreProcessElementInput");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoPreProcessElementInput_;
            }
        }
        #endregion

        #region MethodInfoGetPropagatedAttributes
        private static MethodInfo methodInfoGetPropagatedAttributes_ = null;
        private static MethodInfo MethodInfoGetPropagatedAttributes
        {
            get
            {
                if (methodInfoGetPropagatedAttributes_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoGetPropagatedAttributes_ == null)
                        {
                            // The return type of this method also selects the AddNamespaces
                            // overload below.
                            methodInfoGetPropagatedAttributes_
                                = MSType.GetMethod("GetPropagatedAttributes",
                                                    BindingFlags.NonPublic
                                                    | BindingFlags.Static);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoGetPropagatedAttributes_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "GetPropagatedAttributes");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoGetPropagatedAttributes_;
            }
        }
        #endregion

        #region MethodInfoAddNamespaces
        private static MethodInfo methodInfoAddNamespaces_ = null;
        private static MethodInfo MethodInfoAddNamespaces
        {
            get
            {
                if (methodInfoAddNamespaces_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoAddNamespaces_ == null)
                        {
                            // The namespace collection type is not named in this code. Taking it
                            // from GetPropagatedAttributes' return type picks the AddNamespaces
                            // overload that accepts exactly what that method returns. Reading that
                            // property here re-enters the same lock, which Monitor allows on the
                            // same thread.
                            Type namespacesType = MethodInfoGetPropagatedAttributes.ReturnType;

                            methodInfoAddNamespaces_ = MSType.GetMethod("AddNamespaces"
                                                        , BindingFlags.NonPublic | BindingFlags.Static
                                                        , null
                                                        , new Type[] { typeof(XmlElement), namespacesType }
                                                        , null);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoAddNamespaces_ == null)
                        {
                            SourceFunctionNotFoundException exception
                                = new SourceFunctionNotFoundException(
                                    FullClassName + "." + "AddNamespaces");
                            DetourTraceHelper.ErrorSourceNotFound(exception);
                            throw exception;
                        }
                    }
                }

                return methodInfoAddNamespaces_;
            }
        }
        #endregion

        /// <summary>
        /// Builds a server SignatureHashHelper through its parameterless constructor. The result is
        /// typed object because the server type is known only through reflection.
        /// </summary>
        internal static object CreateSignatureHashHelper()
        {
            return ConstructorInfoSignatureHashHelper.Invoke(new object[] { });
        }

        /// <summary>
        /// Calls the server's ComputeHash on an instance from CreateSignatureHashHelper. Exceptions
        /// thrown inside it arrive wrapped in TargetInvocationException, as MethodInfo.Invoke does.
        /// </summary>
        internal static byte[] CallComputeHash(object SignatureHashHelper
                                            , XmlDocument xmlDocument
                                            , SignedXml signedXml)
        {
            return (byte[])MethodInfoComputeHash
                .Invoke(SignatureHashHelper
                        , new object[] { xmlDocument, signedXml });
        }

        #endregion

        #region Invoke Old Methods

        /// <summary>
        /// These static wrappers let the replacement ComputeHash reuse the server's private
        /// helpers; null is the invocation target because the methods are static.
        /// </summary>
        private static XmlDocument PreProcessElementInput(XmlElement elem, XmlResolver xmlResolver, String baseUri)
        {
            return (XmlDocument)MethodInfoPreProcessElementInput
                .Invoke(null, new object[] { elem, xmlResolver, baseUri } );
        }

        /// <summary>
        /// Returned as object because the collection type is known only through reflection; it is
        /// passed unchanged to AddNamespaces.
        /// </summary>
        private static object GetPropagatedAttributes(XmlElement elem)
        {
            return MethodInfoGetPropagatedAttributes
                .Invoke(null, new object[] { elem });
        }

        private static void AddNamespaces(XmlElement elem, Object namespaces)
        {
             MethodInfoAddNamespaces
                .Invoke(null, new object[] { elem, namespaces });
        }


        #endregion

        #region Detoured Methods

        #region Detoured Method: ComputeHash
        /// <summary>
        /// Replacement body for the server's ComputeHash. With Config.Current set to DoNotSignGost
        /// it defers to ComputeHashOld. Otherwise it canonicalizes SignedInfo and digests it with
        /// the hash of the signature description registered under
        /// AlgorithmNamespace.SignGostAlgCur.
        /// </summary>
        private byte[] ComputeHash(XmlDocument xmlDocument, SignedXml signedXml)
        {
            DetourTraceHelper.Call();

            if (Config.Current == InfoPathConfigType.DoNotSignGost)
            {
                DetourTraceHelper.CallNotGost();
                return ComputeHashOld(xmlDocument, signedXml);
            }
            
            DetourTraceHelper.CallGost();
            SignatureDescription signatureDescription
                = CryptoConfig.CreateFromName(AlgorithmNamespace.SignGostAlgCur) as SignatureDescription;

            // The digest comes from that signature description, not from the signature method
            // named in SignedInfo, so the hash algorithm always follows SignGostAlgCur on this
            // path.
            HashAlgorithm hashAlgorithm = signatureDescription.CreateDigest();

            string baseUri = xmlDocument.BaseURI;
            // The resolver is rooted at the input document's base URI. It is given to both
            // preprocessing and the canonicalization transform, so relative references resolve the
            // same way in both steps.
            XmlResolver xmlResolver = new XmlSecureResolver(new XmlUrlResolver(), baseUri);
            // SignedInfo is serialized with GetXml and turned into a separate document, which is
            // the input the canonicalization step loads.
            XmlDocument document 
                = PreProcessElementInput(signedXml.SignedInfo.GetXml(), xmlResolver, baseUri);
            // Add the propagated attributes for InfoPath
            Object namespaces = GetPropagatedAttributes(xmlDocument.DocumentElement);
            // Declarations taken from the signed document's root are copied onto the SignedInfo
            // root. Canonicalization then sees the namespaces that were in scope in the original
            // document.
            AddNamespaces(document.DocumentElement, namespaces);

            // The transform object from SignedInfo is reused with its Resolver overwritten, and
            // LoadInput must come before GetDigestedOutput or there is nothing to digest.
            Transform canonicalizationMethodObject = signedXml.SignedInfo.CanonicalizationMethodObject;
            canonicalizationMethodObject.Resolver = xmlResolver;
            canonicalizationMethodObject.LoadInput(document);
            byte[] hashedOutput = canonicalizationMethodObject.GetDigestedOutput(hashAlgorithm);

            DetourTraceHelper.CallSuccess();
            return hashedOutput;
        }
        #endregion

        #region Detoured Method: ComputeHashOld
        /// <summary>
        /// NoInlining keeps calls from ComputeHash going through this method's own entry point
        /// instead of copying the body into the caller. If this body runs, it either returns null
        /// when DetourHelper.NormalOldCalled() is true, or traces and throws OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] ComputeHashOld(XmlDocument xmlDocument, SignedXml signedXml)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException exception
                = new OldCalledException("SignatureHashHelper.ComputeHash");
            DetourTraceHelper.CriticalOldCalled(exception);
            throw exception;
        }

        #endregion

        #endregion

        #region Internal
        /// <summary>
        /// Created lazily by InternalSyncObject and shared by every cached lookup in this class.
        /// </summary>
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
                    // Only the first thread to swap in its object wins. A losing thread's object
                    // is dropped and the field still returns the winner's, so all threads lock on
                    // one object.
                    Interlocked.CompareExchange(ref internalSyncObject_, item, null);
                }

                return internalSyncObject_;
            }
        }
        #endregion

        /// <summary>
        /// Forces every lookup in turn and writes each result to the console; the first member that
        /// cannot be found throws and stops the listing.
        /// </summary>
        internal static void PrintInfo()
        {
            System.Console.WriteLine("=={0}==", FullClassName);
            System.Console.WriteLine("Type:{0}", MSType);
            System.Console.WriteLine("ctor:{0}", ConstructorInfoSignatureHashHelper);
            System.Console.WriteLine("ComputeHash:{0}", MethodInfoComputeHash);
            System.Console.WriteLine("PreProcessElementInput:{0}", MethodInfoPreProcessElementInput);
            System.Console.WriteLine("GetPropagatedAttributes:{0}", MethodInfoGetPropagatedAttributes);
            System.Console.WriteLine("AddNamespaces:{0}", MethodInfoAddNamespaces);
        }

        /// <summary>
        /// Pairs the server type with this class and installs a single detour for the method named
        /// ComputeHash.
        /// </summary>
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper detourHelper = new DetourHelper(MSType, typeof(CPSignatureHashHelper));
            detourHelper.MakeOneDetourMethod("ComputeHash");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        internal static IntPtr GetDetouredProcAddress(System.Reflection.AssemblyName assemblyName)
        {
            // This assignment must come before MSType is read. If MSType was already cached, the
            // cached type is used and the new name has no effect on it.
            MSAssemblyInfo.InfoPathServerAssembly = assemblyName.FullName;
            DetourHelper detourHelper = new DetourHelper(MSType, typeof(CPSignatureHashHelper));
            return detourHelper.GetProcAddress("ComputeHash");
        }
    }
}
