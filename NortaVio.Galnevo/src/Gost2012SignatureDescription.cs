/*
 * Two signature descriptions tie together, by assembly-qualified type name, the key algorithm,
 * digest, formatter and deformatter for the 256-bit and 512-bit Gost3410_2012 signatures, so one
 * description is enough to build every piece of a signature operation.
 */
namespace NortaVio.Galnevo
{
    using System.Security.Cryptography;

    public class Gost2012_256SignatureDescription : SignatureDescription
    {
        public Gost2012_256SignatureDescription()
        {
            // The full assembly-qualified name is stored so the base class can create each type by
            // name later without a registered alias. The four values for one size must stay
            // matched, because mixing 256 and 512 types would pair a key with a digest of the
            // other size.
            KeyAlgorithm = typeof(Gost3410_2012_256CryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(Gost3411_2012_256CryptoServiceProvider).AssemblyQualifiedName;
            FormatterAlgorithm = typeof(Gost2012_256SignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(Gost2012_256SignatureDeformatter).AssemblyQualifiedName;
        }
    }

    public class Gost2012_512SignatureDescription : SignatureDescription
    {
        public Gost2012_512SignatureDescription()
        {
            // This follows the same pattern as the 256-bit description, with every type taken from
            // the 512-bit family.
            KeyAlgorithm = typeof(Gost3410_2012_512CryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(Gost3411_2012_512CryptoServiceProvider).AssemblyQualifiedName;
            FormatterAlgorithm = typeof(Gost2012_512SignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(Gost2012_512SignatureDeformatter).AssemblyQualifiedName;
        }
    }
}
