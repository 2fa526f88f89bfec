/*
 * Runs the internal Microsoft.InfoCards.InfoCardX509Validator chain-or-peer certificate check by
 * reflection and reports whether chain trust passed. The static method is looked up once and
 * cached under a shared lock. Each call adapts to the installed method's shape: three parameters
 * (certificate, supporting certificates, out flag) or two (certificate, out flag).
 */
namespace NortaVio.Galnevo.Infocard
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IdentityModel.Selectors;
    using System.Security.Cryptography.X509Certificates;

    internal class CPInfoCardX509Validator
    {
        static private object _internalSyncObject;
        static private System.Type _originalType;
        static private System.Reflection.MethodInfo _validateChainOrPeerMethod;

        static private object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();
                // CompareExchange keeps the first object stored, so every caller locks on the same
                // instance.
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
                    _originalType = asm.GetType("Microsoft.InfoCards.InfoCardX509Validator", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        static private System.Reflection.MethodInfo ValidateChainOrPeerMethod
        {
            get
            {
                if ((_validateChainOrPeerMethod != null))
                    return _validateChainOrPeerMethod;

                lock (InternalSyncObject)
                {

                    // The method is found by name among public members only; its signature is
                    // inspected later, in ValidateChainOrPeer, not here.
                    _validateChainOrPeerMethod = OriginalType.GetMethod("ValidateChainOrPeer");
                    if ((_validateChainOrPeerMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "InfoCardX509Validator", "ValidateChainOrPeer(X509Certificate2, X509Certificate2Collection, out bool)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _validateChainOrPeerMethod;
            }
        }

        static public void ValidateChainOrPeer(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Certificate2Collection supportingRecipientCerts, out bool chainTrustPassed)
        {
            object[] arguments3;
            object[] arguments2;

            // The out flag starts as null in the array. Invoke writes the out value back into that
            // same array, so it is read from index 2 afterwards; for example, a passing check
            // leaves arguments3[2] holding a boxed true.
            if (ValidateChainOrPeerMethod.GetParameters().Length == 3)
            {
                arguments3 = new object[] { certificate, supportingRecipientCerts, null};
                ValidateChainOrPeerMethod.Invoke(null, arguments3);
                chainTrustPassed = (bool)arguments3[2];
                return;
            }
            if (ValidateChainOrPeerMethod.GetParameters().Length == 2)
            {
                // The two-parameter form has no slot for supportingRecipientCerts, so those
                // certificates are ignored and the out flag comes back at index 1.
                arguments2 = new object[] { certificate, null };
                ValidateChainOrPeerMethod.Invoke(null, arguments2);
                chainTrustPassed = (bool)arguments2[1];
                return;
            }

            // Any other parameter count calls nothing and reports chain trust as failed.
            chainTrustPassed = false;
        }
    }
}
