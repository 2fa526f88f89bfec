using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NortaVio.Galnevo.Xml;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class CipherAndKeyExchangeTests
    {
        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var stream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    // Uneven pieces, so the transform sees partial blocks between calls.
                    for (int i = 0; i < data.Length; i += 37)
                        stream.Write(data, i, Math.Min(37, data.Length - i));
                }
                return output.ToArray();
            }
        }

        private static bool SameKey(SymmetricAlgorithm a, SymmetricAlgorithm b)
        {
            a.Mode = b.Mode = CipherMode.CBC;
            a.Padding = b.Padding = PaddingMode.None;
            a.IV = b.IV = new byte[8];
            byte[] data = Encoding.ASCII.GetBytes("the same session key....");
            return Transform(b.CreateDecryptor(), Transform(a.CreateEncryptor(), data)).SequenceEqual(data);
        }

        [Theory]
        [InlineData(CipherMode.ECB, PaddingMode.PKCS7)]
        [InlineData(CipherMode.CBC, PaddingMode.ANSIX923)]
        [InlineData(CipherMode.CBC, PaddingMode.ISO10126)]
        [InlineData(CipherMode.CFB, PaddingMode.None)]
        [InlineData(CipherMode.OFB, PaddingMode.Zeros)]
        public void Gost28147DecryptsWhatItEncryptsInEachModeAndPadding(CipherMode mode, PaddingMode padding)
        {
            Started.Ensure();
            using (Gost28147 cipher = Gost28147.Create())
            {
                cipher.Mode = mode;
                cipher.Padding = padding;
                byte[] data = new byte[padding == PaddingMode.Zeros ? 2048 : 2051];
                new Random(1).NextBytes(data);
                byte[] encrypted = Transform(cipher.CreateEncryptor(), data);
                Assert.NotEqual(data, encrypted.Take(data.Length));
                Assert.Equal(data, Transform(cipher.CreateDecryptor(), encrypted));
            }
        }

        [Fact]
        public void Gost28147EcbMatchesTheStandardCipherAndRefusesABadPadding()
        {
            Started.Ensure();
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7 + 1)).ToArray();
            byte[] block = Encoding.ASCII.GetBytes("GOST 89!");
            // GOST 28147-89 with the CryptoPro A S-box (the provider's default for a new key).
            var engine = new Gost28147Engine();
            engine.Init(true, new ParametersWithSBox(new KeyParameter(key), Gost28147Engine.GetSBox("E-A")));
            byte[] expected = new byte[8];
            engine.ProcessBlock(block, 0, expected, 0);

            using (Gost28147 cipher = new Gost28147CryptoServiceProvider())
            {
                cipher.Key = key;
                cipher.Mode = CipherMode.ECB;
                cipher.Padding = PaddingMode.None;
                Assert.Equal(expected, cipher.CreateEncryptor().TransformFinalBlock(block, 0, 8));

                // A last block that does not end in a valid PKCS7 pad is refused.
                byte[] badPad = cipher.CreateEncryptor().TransformFinalBlock(new byte[] { 1, 2, 3, 4, 5, 6, 7, 9 }, 0, 8);
                cipher.Padding = PaddingMode.PKCS7;
                Assert.Throws<CryptographicException>(() => Transform(cipher.CreateDecryptor(), badPad));
            }
        }

        [Fact]
        public void HmacGivesTheRecommendationsValueAndPrfKeysAgreeBetweenParties()
        {
            Started.Ensure();
            byte[] secret = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            byte[] data = { 0x01, 0x26, 0xbd, 0xb8, 0x78, 0x00, 0xaf, 0x21, 0x43, 0x41, 0x45, 0x65, 0x63, 0x78, 0x01, 0x00 };
            using (Gost28147 key = new Gost28147CryptoServiceProvider())
            {
                key.Key = secret;
                // R 50.1.113-2016, HMAC_GOSTR3411_2012_256 example.
                Assert.Equal("a1aa5f7de402d7b3d323f2991c8d4534013137010a83754fd0af6d7cd4922ed9",
                    string.Concat(new Gost3411_2012_256HMAC(key).ComputeHash(data).Select(b => b.ToString("x2"))));
            }

            byte[] label = Encoding.ASCII.GetBytes("label"), seed = Encoding.ASCII.GetBytes("seed");
            using (var sender = new PrfGost3411(secret, label, seed))
            using (var receiver = new PrfGost3411(secret, label, seed))
            using (var other = new PrfGost3411(secret, Encoding.ASCII.GetBytes("other"), seed))
            {
                Assert.True(SameKey(sender.DeriveKey(32), receiver.DeriveKey(32)));
                Assert.False(SameKey(sender.DeriveKey(), receiver.DeriveKey(32)));
                Assert.NotEqual(sender.DeriveBytes(), other.DeriveBytes());
            }
        }

        [Fact]
        public void SessionKeyTravelsToTheRecipientsContainerKey()
        {
            Started.Ensure();
            var recipient2012 = new Gost3410_2012_256CryptoServiceProvider(new CspParameters(75, null, "kx-" + Guid.NewGuid().ToString("N")));
            var recipient2001 = new Gost3410CryptoServiceProvider(new CspParameters(75, null, "kx-" + Guid.NewGuid().ToString("N")));
            var public2012 = new Gost3410_2012_256CryptoServiceProvider();
            public2012.ImportParameters(recipient2012.ExportParameters(false));
            var public2001 = new Gost3410CryptoServiceProvider();
            public2001.ImportParameters(recipient2001.ExportParameters(false));

            using (Gost28147 session = Gost28147.Create())
            {
                byte[] transport2012 = new Gost2012_256KeyExchangeFormatter(public2012).CreateKeyExchangeData(session);
                Assert.True(SameKey(session, new Gost2012_256KeyExchangeDeformatter(recipient2012).DecryptKeyExchangeData(transport2012)));
                byte[] transport2001 = new GostKeyExchangeFormatter(public2001).CreateKeyExchangeData(session);
                Assert.True(SameKey(session, new GostKeyExchangeDeformatter(recipient2001).DecryptKeyExchangeData(transport2001)));

                var transport = new GostKeyTransport();
                transport.Decode(transport2012);
                Assert.Equal(transport2012, transport.Encode());

                // A changed encrypted key fails on the MAC.
                transport.SessionEncryptedKey.EncryptedKey[0] ^= 1;
                Assert.Throws<CryptographicException>(() => new Gost2012_256KeyExchangeDeformatter(recipient2012).DecryptKeyExchange(transport));
            }
        }

        [Fact]
        public void PassphraseKeyDependsOnThePassphraseAndTheCertificatesKey()
        {
            Started.Ensure();
            var certificate = TestCertificates.GostInContainer();
            byte[] first = new CPComputeKey("secret", certificate, "key").GetKeyValue();
            Assert.Equal(first, new CPComputeKey("secret", certificate, "key").GetKeyValue());
            Assert.NotEqual(first, new CPComputeKey("other", certificate, "key").GetKeyValue());
            // Another key pair under the same issuer gives another key for the same passphrase.
            Assert.NotEqual(first, new CPComputeKey("secret", TestCertificates.GostInContainer(), "key").GetKeyValue());
        }
    }
}
