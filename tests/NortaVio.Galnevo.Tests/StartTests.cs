using Microsoft.Rtc.Management.Deployment.Core;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class StartTests
    {
        [Fact]
        public void RtcCertificatePermissionSkipsGost2001AndReachesHostForRsa()
        {
            Started.Ensure();
            var host = new Certificate();
            var gost = TestCertificates.Gost2001();
            var rsa = TestCertificates.Rsa();
            Assert.Equal("1.2.643.2.2.19", gost.GetKeyAlgorithm());

            host.GrantPermission(gost);
            host.GrantPermission(rsa);
            Assert.Equal(new[] { rsa.Thumbprint }, host.Granted);

            host.Granted.Add(gost.Thumbprint);
            host.RevokePermission(gost);
            host.RevokePermission(rsa);
            Assert.Equal(new[] { gost.Thumbprint }, host.Granted);
        }

        [Fact]
        public void MissingHostTypeIsTracedAndOtherMastersInstall()
        {
            Started.Ensure();
            // Mono's WindowsBase has no MS.Internal.IO.Packaging types: NortaVio.Galnevo.WindowsBase's detour is traced.
            Assert.Contains(Started.Traces("CriticalDetourGroupException"),
                l => l.Contains("NortaVio.Galnevo.WindowsBase.CPXmlDigitalSignatureProcessor"));
            Assert.Contains(Started.Traces("InfoAssemblyDetoured"), l => l.Contains("NortaVio.Galnevo.Rtc.MasterRtc: 1 of 1"));
        }
    }
}
