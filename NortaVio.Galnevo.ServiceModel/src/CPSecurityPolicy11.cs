/*
 * Intercepts the framework's internal SecurityPolicy11.TryImportAlgorithmSuiteAssertion so that
 * policy import recognizes four suite assertions in the cpxmlsec namespace and maps each to a
 * suite object. Any other assertion set is left to the original method, reached through
 * TryImportAlgorithmSuiteAssertionOld. Unlike the other wrappers, the framework type is looked up
 * without throwing, so when it is absent InitDetours installs nothing and GetDetouredProcAddress
 * returns a fixed value instead of an address. A recognized element is removed from the caller's
 * assertion collection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSecurityPolicy11
    {
        /// <summary>
        /// Namespace that the recognized local names must carry; the same local name in any other
        /// namespace is not taken.
        /// </summary>
        public const string CpxmlsecNamespaceUri
            = "urn:ietf:params:xml:ns:cpxmlsec";

        private static object _internalSyncObject;
        private static Type _originalType;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                var obj = new object();
                System.Threading.Interlocked.CompareExchange(
                    ref _internalSyncObject,
                    obj,
                    null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }
                bool taken = false;
                System.Reflection.Assembly asm;
                try
                {
                    System.Threading.Monitor.Enter(InternalSyncObject, ref taken);
                    asm = MasterServiceModel.DetouredAssembly;
                    // throwOnError is false, so an absent type leaves the field null. Because the
                    // fast path tests for non-null, the lookup is then repeated on every access.
                    _originalType = asm.GetType("System.ServiceModel.Channels.SecurityPolicy11", false);
                    System.Threading.Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        System.Threading.Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Without the framework type there is nothing to redirect, and only the start and
            // success traces are written.
            if (OriginalType != null)
            {
                var helper = new DetourHelper(OriginalType, typeof(CPSecurityPolicy11));
                helper.MakeOneDetourMethod("TryImportAlgorithmSuiteAssertion");
            }
             
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (OriginalType == null)
            {
                return new IntPtr(-2L);    
            }
            var helper = new DetourHelper(OriginalType, typeof(CPSecurityPolicy11));
            var detouredProc = helper.GetProcAddress("TryImportAlgorithmSuiteAssertion");
            return detouredProc;
        }


        [SecuritySafeCritical]
        private static bool TryImportAlgorithmSuiteAssertion(ICollection<XmlElement> assertions,
            out SecurityAlgorithmSuite suite)
        {

            DetourTraceHelper.Call();
            // These hold the first match found by the loop; suiteName stays empty when nothing
            // matches.
            bool hasSuite = false;
            string suiteName = string.Empty;
            // The first element matching both name and namespace wins. The loop stops immediately
            // after Remove, so enumeration never continues over the collection it has just
            // changed.
            foreach (XmlElement element in assertions)
            {
                // Both checks must pass. For example, a BasicGost element in another namespace is
                // left in place and handled by the original method.
                if (element.LocalName == "BasicGost"
                    || element.LocalName == "BasicGostObsolete"
                    || element.LocalName == "BasicGost2012_256"
                    || element.LocalName == "BasicGost2012_512")
                {
                    if (element.NamespaceURI == CpxmlsecNamespaceUri)
                    {
                        assertions.Remove(element);
                        hasSuite = true;
                        suiteName = element.LocalName;
                        break;
                    }
                }
            }
            if (hasSuite)
            {
                DetourTraceHelper.CallSuccess();
                // BasicGost and BasicGostObsolete map to members of GostAlgorithmSuite, while each
                // 2012 name selects the BasicGost member of its own suite class.
                switch (suiteName)
                {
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
                    default:
                        throw new System.InvalidOperationException(string.Format(
                            "TryImportAlgorithmSuiteAssertion detour: unknown algorithm suite {0}", suiteName)); 
                }
                return true;
            }

            // Nothing was removed on this path, so the original method receives the collection
            // unchanged.
            DetourTraceHelper.CallIgnore();
            hasSuite = TryImportAlgorithmSuiteAssertionOld(assertions, out suite);
            DetourTraceHelper.CallSuccess();
            return hasSuite;
            
        }

        /// <summary>
        /// Вызов настоящего TryImportAlgorithmSuiteAssertion
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private static bool TryImportAlgorithmSuiteAssertionOld(ICollection<XmlElement> assertions,
            out SecurityAlgorithmSuite suite)
        {

            // The out parameter must be assigned before returning, so suite is set to null
            // alongside the false result.
            if (DetourHelper.NormalOldCalled())
            {
                suite = null;
                return false;
            }
            // Any call that the helper does not report as normal is traced as critical and fails
            // with OldCalledException.
            var ex = new OldCalledException("WSSecurityPolicy.TryImportAlgorithmSuiteAssertion");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;     
        }
    }
}
