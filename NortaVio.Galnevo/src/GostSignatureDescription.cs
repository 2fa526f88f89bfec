/*
 * Registers the GOST signature set for .NET signature lookups. It names, as assembly-qualified
 * type names, the key, digest, formatter and deformatter classes that SignatureDescription uses to
 * create each part.
 */
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Обеспечивает доступ к формату электронной подписи и алгоритму вычисления хэш-кода из алгоритмов "с открытым ключом".
    /// </summary>
    public class GostSignatureDescription: SignatureDescription
    {
        /// <summary>
        /// Создает новый экземпляр класса GostSignatureDescription.
        /// </summary>
        public GostSignatureDescription()
        {
            // Set the default values for a GOST signature.
            KeyAlgorithm = typeof(Gost3410CryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(Gost3411CryptoServiceProvider).AssemblyQualifiedName;
            // GostSignatureFormatter and GostSignatureDeformatter are paired here so that each
            // reverses the signature byte order the other expects.
            FormatterAlgorithm = typeof(GostSignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(GostSignatureDeformatter).AssemblyQualifiedName;
        }
    }
}
