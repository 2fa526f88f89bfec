/*
 * Produces 256-bit Gost3410_2012 signatures through the AsymmetricSignatureFormatter contract. The
 * constructor resolves the OID of the matching hash, and a key is supplied either by the
 * constructor or by SetKey. CreateSignature checks both before passing the hash to the key and
 * reversing the result. SetHashAlgorithm only confirms that the caller names the same hash and
 * never changes state.
 */
namespace NortaVio.Galnevo {
    using System;
    using System.Security.Cryptography;
    using System.Runtime.InteropServices;
    using NortaVio.Galnevo.Properties;

    [ComVisible(true)]
    public class Gost2012_256SignatureFormatter : AsymmetricSignatureFormatter {
        /// <summary>
        /// This stays null until a key is given, and CreateSignature throws while it is null, so
        /// the parameterless constructor must be followed by SetKey.
        /// </summary>
        Gost3410_2012_256 gostKey_;
        String oid_;

        public Gost2012_256SignatureFormatter() : base() {
            // MapNameToOID returns null when the name is not registered, and that makes every
            // later CreateSignature call fail with the missing-OID error.
            oid_ = CryptoConfig.MapNameToOID("GOST3411_2012_256");
        }

        public Gost2012_256SignatureFormatter(AsymmetricAlgorithm key)
            : this() {
            if (key == null)
                throw new ArgumentNullException("key");

            if (!(key is Gost3410_2012_256))
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_256);

            gostKey_ = (Gost3410_2012_256)key;
        }

        public override byte[] CreateSignature(byte[] rgbHash) {
            if (oid_ == null)
                throw new CryptographicUnexpectedOperationException(
                    Resources.Cryptography_MissingOID);
            if (gostKey_ == null)
                throw new CryptographicUnexpectedOperationException(
                    Resources.Cryptography_MissingKey);
            if (rgbHash == null)
                throw new ArgumentNullException("rgbHash");

            // The hash is passed as it is; its length is not checked here.
            byte[] ret = gostKey_.CreateSignature(rgbHash);
            // The array is reversed in place, so the caller receives the key's output last byte
            // first: for output 01 02 03 the result is 03 02 01.
            Array.Reverse(ret);
            return ret;
        }

        public override void SetHashAlgorithm(String strName) {
            // Only a name that maps to the same OID as GOST3411_2012_256 passes. String !=
            // compares by value, and nothing is stored, so this is purely a check.
            if (CryptoConfig.MapNameToOID(strName) != oid_)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_InvalidOperation);
        }

        public override void SetKey(AsymmetricAlgorithm key) {
            if (key == null)
                throw new ArgumentNullException("key");

            if (!(key is Gost3410_2012_256))
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_256);

            gostKey_ = (Gost3410_2012_256)key;
        }
    }
}
