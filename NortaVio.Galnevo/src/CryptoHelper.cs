/*
 * Tests whether a certificate's public key algorithm OID equals the OID that CryptoConfig maps to
 * a given GOST algorithm name, and a null certificate always yields false.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    public static class CryptoHelper
    {
        public static bool IsGostCertificate(X509Certificate2 certificate)
        {
            // The && short-circuits, so PublicKey is read only for a non-null certificate.
            return certificate != null &&
            certificate.PublicKey.Oid.Value == CryptoConfig.MapNameToOID("GOST3410");
        }

        public static bool IsGost2012_256Certificate(X509Certificate2 certificate)
        {
            return certificate != null &&
               certificate.PublicKey.Oid.Value == CryptoConfig.MapNameToOID("GOST3410_2012_256");
        }

        public static bool IsGost2012_512Certificate(X509Certificate2 certificate)
        {
            return certificate != null &&
               certificate.PublicKey.Oid.Value == CryptoConfig.MapNameToOID("GOST3410_2012_512");
        }
    }
}
