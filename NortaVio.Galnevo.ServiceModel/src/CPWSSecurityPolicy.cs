/*
 * Replaces two members of the framework's WSSecurityPolicy so that algorithm-suite policy
 * assertions can name the four GOST suites. InitDetours passes the framework type, this class and
 * each of the two method names to DetourHelper. Each replacement handles the GOST suites itself
 * and sends every other case to its Old counterpart. GOST assertions are elements named BasicGost,
 * BasicGostObsolete, BasicGost2012_256 or BasicGost2012_512 in CpxmlsecNamespaceUri, created on
 * the framework's static doc document. Reflected members are resolved lazily and cached in static
 * fields under one lock object.
 */
using System;
using System.Xml;
using System.ServiceModel.Security.Tokens;

namespace NortaVio.Galnevo.ServiceModel {

    internal class CPWSSecurityPolicy {
        /// <summary>
        /// Unlike the other lookups, GetType is called with throwOnError false, so a framework
        /// without WSSecurityPolicy yields null. That null is not cached, so each read repeats the
        /// lookup under the lock.
        /// </summary>
        internal static Type OriginalType
        {
            get {
                if( _originalType != null) {
                    return _originalType;
                } else {
                    lock(InternalSyncObject) {
                        System.Reflection.Assembly ass = MasterServiceModel.DetouredAssembly;

                        _originalType = ass.GetType("System.ServiceModel.Security.WSSecurityPolicy", false);
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _originalType;
                }
            }
        }

        [System.Security.SecurityCritical]
        internal static void InitDetours() {
            bool bRet;

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblyStart();

            // When the framework type is absent, no detour is made but the success trace still
            // runs, so startup continues without GOST policy support.
            if( OriginalType != null) {
                NortaVio.Galnevo.NetDetours.DetourHelper helper = new NortaVio.Galnevo.NetDetours.DetourHelper(
                    OriginalType,
                    typeof(CPWSSecurityPolicy)
                );

                // Each name must match a method on both the framework type and this class; the
                // helper is given both types and the name.
                helper.MakeOneDetourMethod("CreateAlgorithmSuiteAssertion");
                helper.MakeOneDetourMethod("TryImportAlgorithmSuiteAssertion");
            }

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress() {
            // Without the framework type, no helper is built and an IntPtr with value -2 is
            // returned instead of an address.
            if ( OriginalType == null)
                return new System.IntPtr(-2);

            NortaVio.Galnevo.NetDetours.DetourHelper helper = new NortaVio.Galnevo.NetDetours.DetourHelper(
                OriginalType,
                typeof(CPWSSecurityPolicy)
            );

            // Only CreateAlgorithmSuiteAssertion's address is reported, even though InitDetours
            // sets up two methods.
            IntPtr ptr = helper.GetProcAddress("CreateAlgorithmSuiteAssertion");

            return ptr;
        }

        static private System.Reflection.FieldInfo docField
        {
            get
            {
                if (_docField != null) {
                    return _docField;
                } else {
                    lock(InternalSyncObject) {
                        // Looks for a static field named doc, public or non-public. If none
                        // exists, the first read throws a CryptographicException that names the
                        // field.
                        _docField = OriginalType.GetField("doc", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

                        if (null == _docField) {
                            throw new System.Security.Cryptography.CryptographicException(
                                String.Format(
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                    "WSSecurityPolicy",
                                    "doc"
                                )
                            );
                        }
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _docField;
                }
            }
        }

        static public XmlDocument doc
        {
            get {
                // Reads the static field with a null target. Every GOST assertion built below is
                // created as an element of this shared document.
                return (XmlDocument) docField.GetValue(null);
            }
        }

        private static System.Reflection.MethodInfo CreateWsspAssertionMethod
        {
            get {
                if (_createWsspAssertionMethod != null) {
                    return _createWsspAssertionMethod;
                } else {
                    lock(InternalSyncObject) {
                        // GetMethod with only a name matches public methods and throws
                        // AmbiguousMatchException if the name is overloaded.
                        _createWsspAssertionMethod = OriginalType.GetMethod("CreateWsspAssertion");

                        if (null == _createWsspAssertionMethod) {
                            throw new System.Security.Cryptography.CryptographicException(
                                String.Format(
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                    "WSSecurityPolicy",
                                    "CreateWsspAssertion(string)"
                                )
                            );
                        }
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _createWsspAssertionMethod;
                }
            }
        }

        private XmlElement CreateWsspAssertion(string name) {
            return (System.Xml.XmlElement)CreateWsspAssertionMethod.Invoke(this, new Object[] {name} );
        }

        private static System.Reflection.MethodInfo TryImportWsspAssertionMethod
        {
            get {
                if (_tryImportWsspAssertionMethod != null) {
                    return _tryImportWsspAssertionMethod;
                } else {
                    lock (InternalSyncObject) {
                        // Passing the parameter types selects the overload that takes an
                        // ICollection<XmlElement> and a string, so other overloads with the same
                        // name cannot cause an ambiguous match.
                        _tryImportWsspAssertionMethod = OriginalType.GetMethod("TryImportWsspAssertion",
                            new Type[] { typeof( System.Collections.Generic.ICollection<System.Xml.XmlElement> ), typeof(string) }
                        );

                        if (null == _tryImportWsspAssertionMethod) {
                            throw new System.Security.Cryptography.CryptographicException(
                                String.Format(
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                    NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                    "WSSecurityPolicy",
                                    "TryImportWsspAssertion(ICollection<XmlElement>,string)"
                                )                                
                            );
                        }
                    }

                    System.Threading.Thread.MemoryBarrier();

                    return _tryImportWsspAssertionMethod;
                }
            }
        }

        private bool TryImportWsspAssertion(System.Collections.Generic.ICollection<System.Xml.XmlElement> assertions, string name) {
            return (bool)TryImportWsspAssertionMethod.Invoke(this, new Object[] { assertions, name } );
        }



        /// <summary>
        /// Replacement for CreateAlgorithmSuiteAssertion. Each of the four GOST suite instances
        /// gets an element from doc with an empty prefix in CpxmlsecNamespaceUri, and any other
        /// suite goes to CreateAlgorithmSuiteAssertionOld. For example,
        /// Gost2012_512AlgorithmSuite.BasicGost yields an element with local name
        /// BasicGost2012_512.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public XmlElement CreateAlgorithmSuiteAssertion(System.ServiceModel.Security.SecurityAlgorithmSuite suite) {

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();

            XmlElement ret;

            // Checks the suite against the four static GOST suite instances. Any other value,
            // including null, takes the Old path.
            if( !(suite == GostAlgorithmSuite.BasicGost || suite == GostAlgorithmSuite.BasicGostObsolete || suite == Gost2012_256AlgorithmSuite.BasicGost || suite == Gost2012_512AlgorithmSuite.BasicGost) ) {
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();

                ret = CreateAlgorithmSuiteAssertionOld(suite);

                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                return ret;
            }

            if( suite == GostAlgorithmSuite.BasicGost) {
                ret = doc.CreateElement(String.Empty, "BasicGost", CpxmlsecNamespaceUri);
            } else if (suite == Gost2012_256AlgorithmSuite.BasicGost) {
                ret = doc.CreateElement(String.Empty, "BasicGost2012_256", CpxmlsecNamespaceUri);
            } else if (suite == Gost2012_512AlgorithmSuite.BasicGost) {
                ret = doc.CreateElement(String.Empty, "BasicGost2012_512", CpxmlsecNamespaceUri);
            } else {
                // The only suite left here is GostAlgorithmSuite.BasicGostObsolete: the guard
                // above admitted four values, and three are handled before this branch.
                ret = doc.CreateElement(String.Empty, "BasicGostObsolete", CpxmlsecNamespaceUri);
            }

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();

            return ret;
        }

        /// <summary>
        /// Called from CreateAlgorithmSuiteAssertion for non-GOST suites. Its body returns null
        /// when NormalOldCalled reports true; otherwise it traces and throws an OldCalledException
        /// naming WSSecurityPolicy.CreateAlgorithmSuiteAssertion. NoInlining keeps each call a real
        /// call into this method rather than a copy inside the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public XmlElement CreateAlgorithmSuiteAssertionOld(System.ServiceModel.Security.SecurityAlgorithmSuite suite) {
            if (NortaVio.Galnevo.NetDetours.DetourHelper.NormalOldCalled())
                return null;

            Galnevo.NetDetours.OldCalledException exc = new Galnevo.NetDetours.OldCalledException("WSSecurityPolicy.CreateAlgorithmSuiteAssertion");
            Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(exc);

            throw exc;
        }


        /// <summary>
        /// Replacement for TryImportAlgorithmSuiteAssertion. It scans for the first GOST assertion
        /// in CpxmlsecNamespaceUri, removes it, sets suite from its local name and returns true.
        /// When none is found, the call goes to TryImportAlgorithmSuiteAssertionOld.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public bool TryImportAlgorithmSuiteAssertion(System.Collections.Generic.ICollection<System.Xml.XmlElement> assertions, out System.ServiceModel.Security.SecurityAlgorithmSuite suite) {

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();

            bool bFound = false;
            string strSuiteFound = String.Empty;

            foreach (XmlElement assertion in assertions) {
                // Both the local name and the namespace must match. A BasicGost element in another
                // namespace is skipped and the scan continues.
                if (assertion.LocalName == "BasicGost" || assertion.LocalName == "BasicGostObsolete" || assertion.LocalName == "BasicGost2012_256" || assertion.LocalName == "BasicGost2012_512") {
                    if (assertion.NamespaceURI == CpxmlsecNamespaceUri) {
                        // The removal inside the foreach is followed at once by break, so the
                        // enumerator is never advanced after the collection changes. Only the
                        // first match is removed; any second GOST assertion stays in the
                        // collection.
                        assertions.Remove(assertion);
                        bFound = true;
                        strSuiteFound = assertion.LocalName;
                        break;
                    }
                }
            }

            if (bFound) {
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();

                // Example: a collection holding one BasicGost2012_256 element in
                // CpxmlsecNamespaceUri ends up empty, suite is set to
                // Gost2012_256AlgorithmSuite.BasicGost, and true is returned.
                switch( strSuiteFound) {
                    case "BasicGost":
                        suite = GostAlgorithmSuite.BasicGost;
                        break;
                    case "BasicGostObsolete":
                        suite = GostAlgorithmSuite.BasicGostObsolete;
                        break;
                    case "BasicGost2012_256":
                        suite = Gost2012_256AlgorithmSuite.BasicGost;
                        break;
                    case "BasicGost2012_512":
                        suite = Gost2012_512AlgorithmSuite.BasicGost;
                        break;
                    // Not reachable through the scan above, whose name filter admits only the four
                    // names handled by the cases.
                    default:
                        throw new System.InvalidOperationException(
                            String.Format(
                                "TryImportAlgorithmSuiteAssertion detour: unknown algorithm suite {0}",
                                strSuiteFound
                            )
                        );
                }

                return true;
            }


            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();

            // The out value and the result come straight from the Old method. Its body sets suite
            // to null and returns false when NormalOldCalled reports true.
            bool bRet = TryImportAlgorithmSuiteAssertionOld(assertions, out suite);

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();

            return bRet;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public bool TryImportAlgorithmSuiteAssertionOld(System.Collections.Generic.ICollection<System.Xml.XmlElement> assertions, out System.ServiceModel.Security.SecurityAlgorithmSuite suite) {
            // When NormalOldCalled reports true, suite is null and false is returned. Otherwise an
            // OldCalledException is traced and thrown, so suite is never assigned on that path.
            if (NortaVio.Galnevo.NetDetours.DetourHelper.NormalOldCalled()) {
                suite = null;

                return false;
            }

            Galnevo.NetDetours.OldCalledException exc = new Galnevo.NetDetours.OldCalledException("WSSecurityPolicy.TryImportAlgorithmSuiteAssertion");
            Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(exc);

            throw exc;
        }

        #region Fields

        /// <summary>
        /// Lazily creates one shared lock object. When threads race, CompareExchange keeps only the
        /// first allocation, and every thread returns that stored object.
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) {
                    return _internalSyncObject;
                }

                Object obj = new Object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }
        /// <summary>
        /// Namespace in which every GOST suite assertion is created, and which an element must
        /// carry to be recognized on import.
        /// </summary>
        public const string CpxmlsecNamespaceUri = "urn:ietf:params:xml:ns:cpxmlsec";

        private static Object _internalSyncObject;
        private static Type _originalType;
        private static System.Reflection.FieldInfo _docField;
        private static System.Reflection.MethodInfo _createWsspAssertionMethod;
        private static System.Reflection.MethodInfo _tryImportWsspAssertionMethod;

        #endregion Fields

    }
}
