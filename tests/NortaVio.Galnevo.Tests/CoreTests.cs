using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class CoreTests
    {
        private static string Hex(byte[] value)
        {
            return string.Concat(value.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void HashesGiveTheStandardsTestValues()
        {
            Started.Ensure();
            // GOST R 34.11-2012 example M1; the values are the standard's, byte-reversed as the provider returns them.
            byte[] m1 = Encoding.ASCII.GetBytes("012345678901234567890123456789012345678901234567890123456789012");
            using (HashAlgorithm hash = Gost3411_2012_256.Create())
                Assert.Equal("9d151eefd8590b89daa6ba6cb74af9275dd051026bb149a452fd84e5e57b5500", Hex(hash.ComputeHash(m1)));
            using (HashAlgorithm hash = new Gost3411_2012_512CryptoServiceProvider())
                Assert.Equal("1b54d01a4af5b9d5cc3d86d68d285462b19abc2475222f35c085122be4ba1ffa00ad30f8767b3a82384c6574f024c311e2a481332b08ef7f41797891c1646f48",
                    Hex(hash.ComputeHash(m1)));
            // GOST R 34.11-94, CryptoPro parameters (RFC 5831 example).
            using (HashAlgorithm hash = Gost3411.Create())
                Assert.Equal("2cefc2f7b7bdc514e18ea57fa74ff357e7fa17d652c75f69cb1be7893ede48eb",
                    Hex(hash.ComputeHash(Encoding.ASCII.GetBytes("This is message, length=32 bytes"))));
        }

        [Fact]
        public void ContainerKeyOpensAgainAndRoundTripsThroughParametersAndXml()
        {
            Started.Ensure();
            var parameters = new CspParameters(75, null, "core-" + Guid.NewGuid().ToString("N"));
            string publicXml;
            using (var key = new Gost3410_2012_256CryptoServiceProvider(parameters))
                publicXml = key.ToXmlString(false);

            parameters.Flags = CspProviderFlags.UseExistingKey;
            using (var reopened = new Gost3410_2012_256CryptoServiceProvider(parameters))
            {
                Assert.Equal(publicXml, reopened.ToXmlString(false));
                byte[] hash = new Gost3411_2012_256CryptoServiceProvider().ComputeHash(new byte[] { 1, 2, 3 });
                byte[] signature = reopened.CreateSignature(hash);

                var fromXml = new Gost3410_2012_256CryptoServiceProvider();
                fromXml.FromXmlString(publicXml);
                Assert.True(fromXml.VerifySignature(hash, signature));
                var fromParameters = new Gost3410_2012_256CryptoServiceProvider();
                fromParameters.ImportParameters(reopened.ExportParameters(false));
                Assert.True(fromParameters.VerifySignature(hash, signature));
                // A public key alone cannot sign, and the private key does not leave the container.
                Assert.Throws<CryptographicException>(() => fromXml.CreateSignature(hash));
                Assert.Throws<CryptographicException>(() => reopened.ExportParameters(true));
            }

            var missing = new CspParameters(75, null, "missing-" + Guid.NewGuid().ToString("N")) { Flags = CspProviderFlags.UseExistingKey };
            Assert.Throws<CryptographicException>(() => new Gost3410CryptoServiceProvider(missing).ExportParameters(false));
        }

        [Theory]
        [InlineData("GOST3411", typeof(Gost3410CryptoServiceProvider), typeof(GostSignatureFormatter), typeof(GostSignatureDeformatter), typeof(Gost3411CryptoServiceProvider))]
        [InlineData("GOST3411_2012_256", typeof(Gost3410_2012_256CryptoServiceProvider), typeof(Gost2012_256SignatureFormatter), typeof(Gost2012_256SignatureDeformatter), typeof(Gost3411_2012_256CryptoServiceProvider))]
        [InlineData("GOST3411_2012_512", typeof(Gost3410_2012_512CryptoServiceProvider), typeof(Gost2012_512SignatureFormatter), typeof(Gost2012_512SignatureDeformatter), typeof(Gost3411_2012_512CryptoServiceProvider))]
        public void FormatterSignsWhatTheDeformatterVerifies(string hashName, Type keyType, Type formatterType, Type deformatterType, Type hashType)
        {
            Started.Ensure();
            var key = (AsymmetricAlgorithm)Activator.CreateInstance(keyType);
            var formatter = (AsymmetricSignatureFormatter)Activator.CreateInstance(formatterType, key);
            var deformatter = (AsymmetricSignatureDeformatter)Activator.CreateInstance(deformatterType, key);
            formatter.SetHashAlgorithm(hashName);
            deformatter.SetHashAlgorithm(hashName);
            byte[] hash = ((HashAlgorithm)Activator.CreateInstance(hashType)).ComputeHash(Encoding.UTF8.GetBytes("document"));

            byte[] signature = formatter.CreateSignature(hash);
            Assert.True(deformatter.VerifySignature(hash, signature));

            byte[] otherHash = (byte[])hash.Clone();
            otherHash[0] ^= 1;
            Assert.False(deformatter.VerifySignature(otherHash, signature));
            signature[5] ^= 1;
            Assert.False(deformatter.VerifySignature(hash, signature));

            var wrongKey = Assert.Throws<System.Reflection.TargetInvocationException>(() => Activator.CreateInstance(formatterType, RSA.Create()));
            Assert.IsType<CryptographicException>(wrongKey.InnerException);
            Assert.ThrowsAny<CryptographicException>(() => formatter.SetHashAlgorithm("SHA256"));
        }
    }
}
