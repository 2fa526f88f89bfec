/*
 * Swaps a server signature type's signing preparation for one that builds an XML-DSig signature
 * whose SignatureMethod and DigestMethod algorithms are the GOST identifiers from
 * AlgorithmNamespace. Lazily cached reflection lookups resolve the server type and its non-public
 * members. Thin wrappers invoke those members with `this` as the target, so they rely on the
 * hooked PreSign running with a server Signature instance as `this`. PreSign picks either the GOST
 * path or PreSignOld. On the GOST path it signs a copy of the main XML with a machine-store key,
 * returns a hash of the result and writes the copy back. MSType reads
 * MSAssemblyInfo.InfoPathServerAssembly only on its first successful resolution, so
 * GetDetouredProcAddress must set that name before anything touches MSType.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Principal;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.InfoPath.Server.Xml;
using NortaVio.Galnevo.InfoPath.Server.Security;
using NortaVio.Galnevo.InfoPath.Server.SolutionLifetime;

namespace NortaVio.Galnevo.InfoPath.Server.DocumentLifetime
{
    /// <summary>
    /// Holds no instance state of its own; the instance members only make sense when the runtime
    /// `this` is the server object they are invoked on.
    /// </summary>
    internal sealed class CPSignature
    {
        #region Static fields
        /// <summary>
        /// Joined with the server assembly's full name to form the assembly-qualified name passed
        /// to Type.GetType.
        /// </summary>
        private const string FullClassName = "Microsoft.Office.InfoPath.Server.DocumentLifetime.Signature";
        /// <summary>
        /// Created on first use by InternalSyncObject and shared by every lazy lookup in this
        /// class.
        /// </summary>
        private static object internalSyncObject_ = null;
        private static MethodInfo methodInfoDocumentGet_ = null;
        private static MethodInfo methodInfoPopulateDefaultAttributes_ = null;
        private static MethodInfo methodInfoCreateNamespaceManagerForSignatureTemplate_ = null;
        private static MethodInfo methodInfoDataDefinitionGet_ = null;
        private static MethodInfo methodInfoGetCounterForNewSignature_ = null;
        private static MethodInfo methodInfoConstructSignatureTemplate_ = null;
        private static MethodInfo methodInfoSetMainDocumentFromSignature_ = null;
        private static MethodInfo methodInfoCanAddSignaturesOnContainer_ = null;

        /// <summary>
        /// Stays null until a resolution succeeds, so a failed lookup is retried on the next
        /// access.
        /// </summary>
        private static Type msType_ = null;

        private static object InternalSyncObject
        {
            get
            {
                // Several threads may each allocate an object here, but CompareExchange stores
                // only the first one. The losers discard theirs, so every caller locks on the same
                // instance.
                if (internalSyncObject_ == null)
                {
                    object newSyncObject = new object();
                    Interlocked.CompareExchange(ref internalSyncObject_, newSyncObject, null);
                }
                return internalSyncObject_;
            }
        }
        private static Type MSType
        {
            get
            {
                if (msType_ == null)
                {
                    // A null result from Type.GetType is traced and thrown as
                    // SourceFunctionNotFoundException. msType_ keeps the null, so the next access
                    // tries again.
                    lock (InternalSyncObject)
                    {
                        msType_ = Type.GetType(FullClassName + ", " + MSAssemblyInfo.InfoPathServerAssembly);
                        if (msType_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName, NotFoundSource.NotFoundType);
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return msType_;
            }
        }
        /// <summary>
        /// Uses double-checked locking: the outer null check skips the lock once the MethodInfo is
        /// cached. The lookup binds the non-public instance getter, so it must be invoked with a
        /// server instance as the target.
        /// </summary>
        private static MethodInfo MethodInfoDocumentGet
        {
            get
            {
                if (methodInfoDocumentGet_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoDocumentGet_ == null)
                        {
                            methodInfoDocumentGet_ =
                                MSType.GetMethod(
                                    "get_Document",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            // Orders the write of the cached MethodInfo so threads that pass the
                            // unlocked outer check see a complete value.
                            Thread.MemoryBarrier();
                        }
                        // Checked outside the inner block so that a lookup that returned null
                        // throws on this call and on every later call until the member is found.
                        if (methodInfoDocumentGet_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".get_Document");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoDocumentGet_;
            }
        }
        /// <summary>
        /// Bound as a static method, so its wrapper invokes it with a null target.
        /// </summary>
        private static MethodInfo MethodInfoPopulateDefaultAttributes
        {
            get
            {
                if (methodInfoPopulateDefaultAttributes_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoPopulateDefaultAttributes_ == null)
                        {
                            methodInfoPopulateDefaultAttributes_ =
                                MSType.GetMethod(
                                    "PopulateDefaultAttributes",
                                    BindingFlags.Static | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoPopulateDefaultAttributes_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".PopulateDefaultAttributes");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoPopulateDefaultAttributes_;
            }
        }
        /// <summary>
        /// Static lookup; its wrapper passes the server document object as the only argument.
        /// </summary>
        private static MethodInfo MethodInfoCreateNamespaceManagerForSignatureTemplate
        {
            get
            {
                if (methodInfoCreateNamespaceManagerForSignatureTemplate_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoCreateNamespaceManagerForSignatureTemplate_ == null)
                        {
                            methodInfoCreateNamespaceManagerForSignatureTemplate_ =
                                MSType.GetMethod(
                                    "CreateNamespaceManagerForSignatureTemplate",
                                    BindingFlags.Static | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoCreateNamespaceManagerForSignatureTemplate_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".CreateNamespaceManagerForSignatureTemplate");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoCreateNamespaceManagerForSignatureTemplate_;
            }
        }
        /// <summary>
        /// Instance getter, invoked on `this` by the DataDefinition property.
        /// </summary>
        private static MethodInfo MethodInfoDataDefinitionGet
        {
            get
            {
                if (methodInfoDataDefinitionGet_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoDataDefinitionGet_ == null)
                        {
                            methodInfoDataDefinitionGet_ =
                                MSType.GetMethod(
                                    "get_DataDefinition",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoDataDefinitionGet_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".get_DataDefinition");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoDataDefinitionGet_;
            }
        }
        /// <summary>
        /// Static lookup whose boxed result the wrapper unboxes to int.
        /// </summary>
        private static MethodInfo MethodInfoGetCounterForNewSignature
        {
            get
            {
                if (methodInfoGetCounterForNewSignature_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoGetCounterForNewSignature_ == null)
                        {
                            methodInfoGetCounterForNewSignature_ =
                                MSType.GetMethod(
                                    "GetCounterForNewSignature",
                                    BindingFlags.Static | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoGetCounterForNewSignature_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".GetCounterForNewSignature");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoGetCounterForNewSignature_;
            }
        }
        /// <summary>
        /// Instance lookup used by ConstructSignatureTemplateMy before the algorithm attributes are
        /// rewritten.
        /// </summary>
        private static MethodInfo MethodInfoConstructSignatureTemplate
        {
            get
            {
                if (methodInfoConstructSignatureTemplate_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoConstructSignatureTemplate_ == null)
                        {
                            methodInfoConstructSignatureTemplate_ =
                                MSType.GetMethod(
                                    "ConstructSignatureTemplate",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoConstructSignatureTemplate_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".ConstructSignatureTemplate");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoConstructSignatureTemplate_;
            }
        }
        /// <summary>
        /// Instance lookup; PreSign calls it last, to hand the signed copy back to the server
        /// object.
        /// </summary>
        private static MethodInfo MethodInfoSetMainDocumentFromSignature
        {
            get
            {
                if (methodInfoSetMainDocumentFromSignature_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoSetMainDocumentFromSignature_ == null)
                        {
                            methodInfoSetMainDocumentFromSignature_ =
                                MSType.GetMethod(
                                    "SetMainDocumentFromSignature",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoSetMainDocumentFromSignature_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".SetMainDocumentFromSignature");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoSetMainDocumentFromSignature_;
            }
        }
        /// <summary>
        /// Instance lookup; PreSign consults it to decide whether the GOST path is taken.
        /// </summary>
        private static MethodInfo MethodInfoCanAddSignaturesOnContainer
        {
            get
            {
                if (methodInfoCanAddSignaturesOnContainer_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        if (methodInfoCanAddSignaturesOnContainer_ == null)
                        {
                            methodInfoCanAddSignaturesOnContainer_ =
                                MSType.GetMethod(
                                    "CanAddSignaturesOnContainer",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                        if (methodInfoCanAddSignaturesOnContainer_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(
                                    FullClassName + ".CanAddSignaturesOnContainer");
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                }
                return methodInfoCanAddSignaturesOnContainer_;
            }
        }
        #endregion

        #region Wrapped fields
        /// <summary>
        /// Typed as object because the document's type is reachable only through reflection. Each
        /// read performs a fresh Invoke.
        /// </summary>
        private object Document
        {
            get
            {
                return MethodInfoDocumentGet.Invoke(this, null);
            }
        }
        /// <summary>
        /// Not cached: PreSign reads it twice, before building the container and again before
        /// forming the signature Id.
        /// </summary>
        private object DataDefinition
        {
            get
            {
                return MethodInfoDataDefinitionGet.Invoke(this, null);
            }
        }
        #endregion

        #region Wrapped static methods
        /// <summary>
        /// Any exception thrown by the invoked server method arrives wrapped in
        /// TargetInvocationException. The same holds for every wrapper below.
        /// </summary>
        private static XmlNamespaceManager CreateNamespaceManagerForSignatureTemplate(
            object document)
        {
            return (XmlNamespaceManager)MethodInfoCreateNamespaceManagerForSignatureTemplate.Invoke(
                null, new object[] { document });
        }
        /// <summary>
        /// PreSign calls this with the original and copied document elements and a starting depth
        /// of 0.
        /// </summary>
        private static void PopulateDefaultAttributes(
            XmlElement origElem, XmlElement copyElem, int recursiveDepth)
        {
            MethodInfoPopulateDefaultAttributes.Invoke(
                null, new object[] { origElem, copyElem, recursiveDepth });
        }

        /// <summary>
        /// The returned count feeds both the template construction and the three-digit suffix of
        /// the signature Id.
        /// </summary>
        private static int GetCounterForNewSignature(XmlNode signatureContainer)
        {
            return (int)MethodInfoGetCounterForNewSignature.Invoke(
                null, new object[] { signatureContainer });
        }
        #endregion

        #region Wrapped non statiс methods
        /// <summary>
        /// Passes the container, namespace manager and count straight through and casts the result
        /// to XmlElement.
        /// </summary>
        private XmlElement ConstructSignatureTemplate(
            XmlNode signatureContainer, XmlNamespaceManager nsmgr, int countId)
        {
            return (XmlElement)MethodInfoConstructSignatureTemplate.Invoke(
                this, new object[] { signatureContainer, nsmgr, countId });
        }
        /// <summary>
        /// Receives the fully signed copy once its SignatureValue text has been emptied.
        /// </summary>
        private void SetMainDocumentFromSignature(XmlDocument xmlDocument)
        {
            MethodInfoSetMainDocumentFromSignature.Invoke(this, new object[] { xmlDocument });
        }
        #endregion

        #region My methods
        /// <summary>
        /// Builds the server's template, then overwrites its algorithm URIs. Everything else in the
        /// template stays as the server produced it.
        /// </summary>
        private XmlElement ConstructSignatureTemplateMy(
            XmlNode signatureContainer, XmlNamespaceManager nsmgr, int countId)
        {
            XmlElement root = ConstructSignatureTemplate(signatureContainer, nsmgr, countId);

            // The XPath uses the sig prefix, so nsmgr must bind it. If the attribute is absent,
            // SelectSingleNode returns null and the assignment below throws
            // NullReferenceException.
            XmlNode signatureMethod = root.SelectSingleNode(
                                          "/sig:Signature/sig:SignedInfo/sig:SignatureMethod/@Algorithm",
                                          nsmgr);
            signatureMethod.Value = AlgorithmNamespace.SignGostAlgCur;

            // Selects the DigestMethod of every Reference. With two references, for example, both
            // receive the GOST hash URI.
            XmlNodeList digestMethods = root.SelectNodes(
                                        "/sig:Signature/sig:SignedInfo/sig:Reference/sig:DigestMethod/@Algorithm",
                                        nsmgr);
            foreach (XmlNode digestMethod in digestMethods)
            {
                digestMethod.Value = AlgorithmNamespace.HashGostAlgCur;
            }

            return root;
        }
        /// <summary>
        /// Unboxes the server's answer. A false result sends PreSign down the original path.
        /// </summary>
        private bool CanAddSignaturesOnContainer()
        {
            return (bool)MethodInfoCanAddSignaturesOnContainer.Invoke(this, null);
        }
        #endregion

        #region Detoured method
        /// <summary>
        /// Returns the hash bytes computed after signing. Both fallback branches return whatever
        /// PreSignOld yields: null or an exception.
        /// </summary>
        internal byte[] PreSign()
        {
            DetourTraceHelper.Call();
            // A configuration of DoNotSignGost skips all GOST work, before any server member is
            // invoked.
            if (Config.Current == InfoPathConfigType.DoNotSignGost)
            {
                DetourTraceHelper.CallNotGost();
                return PreSignOld();
            }

            if (!CanAddSignaturesOnContainer())
            {
                DetourTraceHelper.CallNotGost();
                return PreSignOld();
            }

            DetourTraceHelper.CallGost();
            // The scope returned by CPSecurityContext.RevertToSelf is disposed on leaving the
            // block, including when an exception is thrown.
            using (CPSecurityContext.RevertToSelf())
            {
                object document = Document;

                // The server's main XML serves only as the source of the copy. The copy is what
                // gets signed and handed back.
                XmlDocument origDocument = CPDocument.CallMainXml(document);

                // Shares the original's NameTable, so element and attribute names atomized in
                // either document compare equal.
                XmlDocument xmlDocument = CPSafeXmlDocument.CreateSafeXmlDocument(
                    CPSafeXmlSetting.DomainTrust,
                    document,
                    origDocument.NameTable);
                // Set before Load so whitespace nodes survive the copy. The digests are computed
                // over the copy's content.
                xmlDocument.PreserveWhitespace = true;

                // XmlNodeReader streams the original into the copy, leaving origDocument
                // unmodified.
                using (XmlReader reader = new XmlNodeReader(origDocument))
                    xmlDocument.Load(reader);

                // Depth 0 starts the server routine at the two document elements.
                PopulateDefaultAttributes(origDocument.DocumentElement, xmlDocument.DocumentElement, 0);

                XmlNamespaceManager nsmgr = CreateNamespaceManagerForSignatureTemplate(document);

                object dataDefinition = DataDefinition;

                // Looked up in the copy, so the new signature is appended to xmlDocument rather
                // than to the original.
                XmlNode signatureContainer =
                    CPSignedDataDefinition.GetSignatureContainerNode(dataDefinition, xmlDocument);

                // Taken before the template is appended, so it counts only the signatures already
                // in the container.
                int countId = GetCounterForNewSignature(signatureContainer);

                XmlElement xmlTemplateSignature = ConstructSignatureTemplateMy(signatureContainer, nsmgr, countId);

                // Bound to the copy, which is the document the enveloped reference covers.
                SignedXml newSignedXml = new SignedXml(xmlDocument);

                // ImportNode makes a deep copy owned by xmlDocument, which AppendChild needs
                // before the node can join the container.
                XmlNode newSignature = xmlDocument.ImportNode(xmlTemplateSignature, true);
                signatureContainer.AppendChild(newSignature);

                // LastChild is the template just appended, so SignedXml loads its SignedInfo,
                // references and rewritten algorithms. If the last child is not an element, `as`
                // yields null and LoadXml throws.
                newSignedXml.LoadXml(signatureContainer.LastChild as XmlElement);

                // A provider type number is passed with no provider name, and the key container
                // name comes from Config.Container.
                CspParameters csp = new CspParameters(
                    75,
                    null,
                    Config.Container);
                // Looks the container up in the machine key store rather than the current user's
                // store.
                csp.Flags = CspProviderFlags.UseMachineKeyStore;
                Gost3410CryptoServiceProvider cspForSign =
                    new Gost3410CryptoServiceProvider(csp);
                try
                {
                    newSignedXml.SigningKey = cspForSign;

                    KeyInfo keyInfo = new KeyInfo();
                    // Adds an X509Data clause with no certificate added here.
                    keyInfo.AddClause(new KeyInfoX509Data());
                    newSignedXml.KeyInfo = keyInfo;

                    // Read again to get the definition whose name forms the middle of the Id.
                    dataDefinition = DataDefinition;
                    // {0:d3} pads the count to at least three digits. A name of sig1 with countId
                    // 7 gives MySignature_sig1_007, while a count of 1234 stays 1234. The prefix
                    // matches the MySignature_ pattern checked in CPSignatureStrings.
                    newSignedXml.Signature.Id =
                        "MySignature_" +
                            CPSignedDataDefinition.NameGet(dataDefinition) +
                            "_" + string.Format(CultureInfo.InvariantCulture, "{0:d3}", countId);

                    // Fills DigestValue and SignatureValue using the algorithms named in the
                    // loaded template.
                    newSignedXml.ComputeSignature();

                    var val = CPSignatureHashHelper.CreateSignatureHashHelper();
                    // Runs after ComputeSignature, so the hash covers the document together with
                    // the computed signature.
                    byte[] v = CPSignatureHashHelper.CallComputeHash(val, xmlDocument, newSignedXml);
                    XmlElement signXml = newSignedXml.GetXml();

                    // GetXml returns the computed signature element, which is imported into the
                    // copy. It replaces LastChild, still the unsigned template.
                    XmlNode node = xmlDocument.ImportNode(signXml, true);
                    signatureContainer.ReplaceChild(node, signatureContainer.LastChild);
                    // [last()] picks the signature just inserted when the container holds several.
                    // Its SignatureValue text is emptied in the document written back, while the
                    // computed hash goes to the caller.
                    signatureContainer.SelectSingleNode("(sig:Signature/sig:SignatureValue)[last()]", nsmgr).InnerText = string.Empty;

                    // Runs only after the signature is in place and its value is cleared, so the
                    // server receives the final copy.
                    SetMainDocumentFromSignature(xmlDocument);

                    DetourTraceHelper.CallSuccess();
                    return v;
                }
                finally
                {
                    // Releases the provider's key handle, also when an exception is thrown earlier.
                    cspForSign.Clear();
                }
            }
        }
        /// <summary>
        /// NoInlining keeps this a separate method body at run time instead of being folded into
        /// PreSign.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal byte[] PreSignOld()
        {
            // When DetourHelper.NormalOldCalled reports true, the call ends with null; otherwise
            // the call is traced and fails with OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException exception = new OldCalledException("DocumentLifetime.Signature.PreSign");
            DetourTraceHelper.CriticalOldCalled(exception);
            throw exception;
        }
        #endregion

        #region DetourApi
        /// <summary>
        /// Touches MSType first, so the server assembly name must already be set or resolution
        /// throws.
        /// </summary>
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Pairs the server type with this class and hooks only PreSign.
            DetourHelper helper = new DetourHelper(MSType, typeof(CPSignature));
            helper.MakeOneDetourMethod("PreSign");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Records the assembly name before MSType is used. If MSType was already cached, the new
        /// name has no effect on it.
        /// </summary>
        internal static IntPtr GetDetouredProcAddress(AssemblyName assemblyName)
        {
            MSAssemblyInfo.InfoPathServerAssembly = assemblyName.FullName;
            DetourHelper helper = new DetourHelper(MSType, typeof(CPSignature));
            return helper.GetProcAddress("PreSign");
        }
        #endregion

        #region For tests
        /// <summary>
        /// Forces each listed lazy lookup in turn, so a missing member throws here instead of
        /// during signing.
        /// </summary>
        internal static void PrintInfo()
        {
            Console.WriteLine("=={0}==", FullClassName);
            Console.WriteLine("Type:{0}", MSType);
            Console.WriteLine("DocumentGet:{0}", MethodInfoDocumentGet);
            Console.WriteLine("PopulateDefaultAttributes:{0}", MethodInfoPopulateDefaultAttributes);
            Console.WriteLine("CreateNamespaceManagerForSignatureTemplate:{0}", MethodInfoCreateNamespaceManagerForSignatureTemplate);
            Console.WriteLine("DataDefinitionGet:{0}", MethodInfoDataDefinitionGet);
            Console.WriteLine("GetCounterForNewSignature:{0}", MethodInfoGetCounterForNewSignature);
            Console.WriteLine("ConstructSignatureTemplate:{0}", MethodInfoConstructSignatureTemplate);
            Console.WriteLine("SetMainDocumentFromSignature:{0}", MethodInfoSetMainDocumentFromSignature);
        }
        #endregion
    }
}
