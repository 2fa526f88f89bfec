using System.Security.Cryptography;
using Microsoft.Rtc.MRAS;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.NET.MRAS: the MRAS host's passphrase keys come from CPComputeKey for a GOST 2001 certificate with its key.
    /// </summary>
    public class MrasTests
    {
        [Fact]
        public void GostCertificateKeysComeFromComputeKey()
        {
            Started.Ensure();
            var cert = TestCertificates.GostInContainer();

            byte[] key = Crypto.ComputeKeyForPassPhrase("meeting-1", cert);
            Assert.Equal(new CPComputeKey("meeting-1", cert, "").GetKeyValue(), key);
            Assert.Equal(key, Crypto.ComputeKeyForPassPhrase("meeting-1", cert));
            Assert.NotEqual(key, Crypto.ComputeKeyForPassPhrase("meeting-2", cert));

            byte[] named = Crypto.ComputeKeyForPassPhraseSHA256("turn", "meeting-1", cert);
            Assert.Equal(new CPComputeKey("meeting-1", cert, "turn").GetKeyValue(), named);
            Assert.NotEqual(named, Crypto.ComputeKeyForPassPhraseSHA256("turn", "meeting-2", cert));

            // Another key pair gives other keys for the same passphrase.
            var other = TestCertificates.GostInContainer();
            Assert.NotEqual(key, Crypto.ComputeKeyForPassPhrase("meeting-1", other));
            Assert.NotEqual(named, Crypto.ComputeKeyForPassPhraseSHA256("turn", "meeting-1", other));
        }

        [Fact]
        public void RsaAndKeylessGostCertificatesReachTheHost()
        {
            Started.Ensure();
            // The host's own RSA path refuses both, as neither has an RSA private key.
            foreach (var cert in new[] { TestCertificates.Rsa(), TestCertificates.Gost2001() })
            {
                Assert.Equal("MRAS: the certificate has no RSA private key.",
                    Assert.Throws<CryptographicException>(() => Crypto.ComputeKeyForPassPhrase("meeting-1", cert)).Message);
                Assert.Equal("MRAS: the certificate has no RSA private key.",
                    Assert.Throws<CryptographicException>(() => Crypto.ComputeKeyForPassPhraseSHA256("turn", "meeting-1", cert)).Message);
            }
        }
    }
}
