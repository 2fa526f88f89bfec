/*
 * Adds GOST algorithm support to the certificate WS-Trust binding by replacing its
 * CreateSecurityBindingElement with the method declared here. InitDetours hands the Microsoft
 * CertificateWSTrustBinding type and this class to DetourHelper so that this one method is
 * detoured, and GetDetouredProcAddress asks the same helper for that method's address. At run time
 * the replacement first gets the element through CreateSecurityBindingElementOld, then switches
 * its default algorithm suite to BasicGost when the current service certificate is a GOST
 * certificate.
 */
using System;
using System.ServiceModel.Channels;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.ServiceModel.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.MicrosoftIdentityServer.Service;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    class CPCertificateWSTrustBinding
    {
        private static Object _internalSyncObject;
        /// <summary>
        /// Return a static sync object_internalSyncObject
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                
                Object obj = new Object();
                // The lock object is created lazily without locking: if two threads race, each
                // builds an object, but CompareExchange stores only the first, and both return the
                // stored one.
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                
                return _internalSyncObject;
            }
        }
        
        /// <summary> 
        /// Internal getter returns the original CertificateWSTrustBinding type
        /// </summary>
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                // The type is taken directly with typeof, so no lookup by name in the detoured
                // assembly and no caching are needed here.
                return typeof(Microsoft.IdentityModel.Protocols.WSTrust.Bindings.CertificateWSTrustBinding);
            }
        }

        /// <summary>
        ///  Run the one step of detour procedure
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // perform the detour procedures
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCertificateWSTrustBinding));

            // Only this one method name is passed to the helper, so this class detours no other
            // member of the binding.
            dh.MakeOneDetourMethod("CreateSecurityBindingElement");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Run the one step of getting proc address
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCertificateWSTrustBinding));
                return dh.GetProcAddress("CreateSecurityBindingElement");

            }
            else
            {
                // When no detour is needed, no address is looked up and the fixed value -2 is
                // returned instead.
                return new IntPtr(-2);
            }
        }

        [SecuritySafeCritical]
        protected SecurityBindingElement CreateSecurityBindingElement()
        {
           
            DetourTraceHelper.Call();

            // Call the original method
            SecurityBindingElement securityBindingElement = CreateSecurityBindingElementOld();

            X509Certificate2 certificate = null;
            // Only reading the service certificate and the GOST check sit inside the try. Any
            // exception there is swallowed and the element from the original call is returned
            // unchanged, while an exception thrown by CreateSecurityBindingElementOld itself
            // reaches the caller.
            try
            {
                certificate = CPServiceState.CurrentServiceCertificate;

                if (CryptoHelper.IsGostCertificate(certificate))
                {
                    DetourTraceHelper.CallIgnore();

                    // For a GOST service certificate the default suite on the element just
                    // obtained is replaced with BasicGost; other certificates keep the suite
                    // chosen by the original method.
                    securityBindingElement.DefaultAlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                DetourTraceHelper.CallSuccess();
                return securityBindingElement;
            }
            catch (Exception)
            {
                DetourTraceHelper.CallSuccess();
                return securityBindingElement;
            }
        }

        /// <summary>
        /// Stub for old CreateSecurityBindingElementOld method
        /// Now this method is detoured
        /// The prolog of this method is copied to the aloocated memory
        ///  and JMP is added to the allocated memory
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected SecurityBindingElement CreateSecurityBindingElementOld()
        {
            // When DetourHelper reports a normal call, returns null without doing any work;
            // otherwise the call is traced as critical and an OldCalledException naming the
            // original method is thrown.
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            else
            {
                OldCalledException oldCalledException = new OldCalledException("CertificateWSTrustBinding.CreateSecurityBindingElement");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }
        }
    }
}
