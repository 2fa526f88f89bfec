using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;
using NortaVio.Galnevo.ServiceModel;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.ServiceModel: the GOST algorithm suites and their config names, the SMEV encoder over loopback HTTP,
    /// and the WCF detours the start installs (or traces) under Mono.
    /// </summary>
    public class ServiceModelTests
    {
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string Cp = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";
        private const string SmevActor = "http://smev.gosuslugi.ru/actors/smev";
        private const string RecipientActor = "http://smev.gosuslugi.ru/actors/recipient";

        [Fact]
        public void SuitesGiveGostAlgorithmsAndConvertByConfigName()
        {
            Started.Ensure();
            SecurityAlgorithmSuite s2001 = GostAlgorithmSuite.BasicGost, s256 = Gost2012_256AlgorithmSuite.BasicGost, s512 = Gost2012_512AlgorithmSuite.BasicGost;
            Assert.Equal(new[] { Cp + "gostr34102001-gostr3411", Cp + "gostr3411", Cp + "transport-gost2001", Cp + "hmac-gostr3411" },
                new[] { s2001.DefaultAsymmetricSignatureAlgorithm, s2001.DefaultDigestAlgorithm, s2001.DefaultAsymmetricKeyWrapAlgorithm, s2001.DefaultSymmetricSignatureAlgorithm });
            Assert.Equal(new[] { Cp + "gostr34102012-gostr34112012-256", Cp + "gostr34112012-256", Cp + "transport-gost2012-256", Cp + "hmac-gostr3411-2012-256" },
                new[] { s256.DefaultAsymmetricSignatureAlgorithm, s256.DefaultDigestAlgorithm, s256.DefaultAsymmetricKeyWrapAlgorithm, s256.DefaultSymmetricSignatureAlgorithm });
            Assert.Equal(new[] { Cp + "gostr34102012-gostr34112012-512", Cp + "gostr34112012-512", Cp + "transport-gost2012-512", Cp + "hmac-gostr3411-2012-512" },
                new[] { s512.DefaultAsymmetricSignatureAlgorithm, s512.DefaultDigestAlgorithm, s512.DefaultAsymmetricKeyWrapAlgorithm, s512.DefaultSymmetricSignatureAlgorithm });
            foreach (var suite in new[] { s2001, s256, s512 })
            {
                Assert.Equal(Cp + "gost28147", suite.DefaultEncryptionAlgorithm);
                Assert.Equal(Cp + "kw-cp", suite.DefaultSymmetricKeyWrapAlgorithm);
                Assert.Equal(256, suite.DefaultSymmetricKeyLength);
                Assert.Equal(256, suite.DefaultSignatureKeyDerivationLength);
            }

            // The configuration's algorithmSuite attribute goes through the framework converter, which the start detoured.
            TypeConverter converter = TypeDescriptor.GetProperties(typeof(BasicHttpMessageSecurityElement))["AlgorithmSuite"].Converter;
            var suites = new[] { s2001, GostAlgorithmSuite.BasicGostObsolete, s256, s512 };
            var names = new[] { "BasicGost", "BasicGostObsolete", "BasicGost2012_256", "BasicGost2012_512" };
            Assert.Equal(suites, names.Select(n => converter.ConvertFrom(n)));
            Assert.Equal(names, suites.Select(s => converter.ConvertTo(s, typeof(string))));
            Assert.Same(SecurityAlgorithmSuite.Basic256, converter.ConvertFrom("Basic256"));
        }

        [Fact]
        public void SuitesAcceptOnlyTheirOwnAlgorithmsAndKeyLengths()
        {
            SecurityAlgorithmSuite s2001 = GostAlgorithmSuite.BasicGost, obsolete = GostAlgorithmSuite.BasicGostObsolete;
            SecurityAlgorithmSuite s256 = Gost2012_256AlgorithmSuite.BasicGost, s512 = Gost2012_512AlgorithmSuite.BasicGost;

            Assert.True(s2001.IsAsymmetricKeyLengthSupported(512) && s256.IsAsymmetricKeyLengthSupported(512) && s512.IsAsymmetricKeyLengthSupported(1024));
            Assert.False(s2001.IsAsymmetricKeyLengthSupported(1024) || s512.IsAsymmetricKeyLengthSupported(512) || s256.IsSymmetricKeyLengthSupported(128));
            Assert.True(s256.IsSignatureKeyDerivationAlgorithmSupported(Cp + "dk-p-gostr3411-2012-256"));
            Assert.False(s256.IsSignatureKeyDerivationAlgorithmSupported(Cp + "dk-p-gostr3411"));
            Assert.False(s2001.IsEncryptionKeyDerivationAlgorithmSupported("http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1"));
            Assert.False(s512.IsDigestAlgorithmSupported(Cp + "gostr34112012-256"));
            // A GOST key derives by the derivation URI of its own hash, as when that URI is named.
            var key = new CPInMemorySymmetricSecurityKey(Gost28147.Create(), Cp + "gostr34112012-256");
            byte[] label = { 1, 2, 3 }, nonce = new byte[16];
            Assert.Equal(key.GenerateGostDerivedKey(Cp + "dk-p-gostr3411-2012-256", label, nonce, 0).GetSymmetricKeyHash(), key.GenerateGostDerivedKey(label, nonce, 0).GetSymmetricKeyHash());

            // The obsolete suite names signature and digest by the old xmldsig-more URIs and refuses the new ones.
            Assert.True(((GostAlgorithmSuite)obsolete).IsObsoleteAlgorithSuite);
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#gostr3411", obsolete.DefaultDigestAlgorithm);
            Assert.True(obsolete.IsAsymmetricSignatureAlgorithmSupported("http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411"));
            Assert.False(obsolete.IsAsymmetricSignatureAlgorithmSupported(Cp + "gostr34102001-gostr3411"));
            Assert.Equal(s2001.DefaultEncryptionAlgorithm, obsolete.DefaultEncryptionAlgorithm);
        }

        [ServiceContract(Namespace = "urn:nortavio:tests")]
        public interface ISmevEcho
        {
            [OperationContract(Action = "*", ReplyAction = "*")]
            Message Echo(Message request);
        }

        /// <summary>
        /// Answers with the actor of the request's Security header and the request's content type,
        /// in a reply that carries a Security header without an actor.
        /// </summary>
        public class SmevEcho : ISmevEcho
        {
            public Message Echo(Message request)
            {
                var http = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
                string seen = request.GetBody<string>() + "|" + SecurityActor(request) + "|" + http.Headers["Content-Type"];
                Message reply = Message.CreateMessage(request.Version, "urn:echo:reply", seen);
                reply.Headers.Add(MessageHeader.CreateHeader("Security", Wsse, "reply"));
                return reply;
            }
        }

        private static string SecurityActor(Message message)
        {
            return message.Headers.Single(h => h.Name == "Security" && h.Namespace == Wsse).Actor;
        }

        [Fact]
        public void SmevEncoderExchangesOverLoopbackAndSetsTheSecurityActor()
        {
            Started.Ensure();
            // The service's encoder comes from configuration; it sends as ".../recipient".
            var configured = new CustomBindingElement();
            configured.Add(new SMEVMessageEncodingElement { Sender = RecipientActor });
            configured.Add(new HttpTransportElement());
            var fromConfig = new CustomBinding();
            configured.ApplyConfiguration(fromConfig);
            var serviceBinding = new CustomBinding(fromConfig.Elements); // Mono's CustomBinding takes its scheme when built
            var clientBinding = new CustomBinding(new SMEVMessageEncodingBindingElement(), new HttpTransportBindingElement());

            var address = new Uri("http://127.0.0.1:" + FreePort() + "/smev");
            var host = new ServiceHost(typeof(SmevEcho), address);
            host.AddServiceEndpoint(typeof(ISmevEcho), serviceBinding, "");
            host.Open();
            var factory = new ChannelFactory<ISmevEcho>(clientBinding, new EndpointAddress(address));
            try
            {
                Message request = Message.CreateMessage(MessageVersion.Soap11, "urn:echo", "hello");
                request.Headers.Add(MessageHeader.CreateHeader("Security", Wsse, "request"));
                Message reply = factory.CreateChannel().Echo(request);
                // Request: the client's Security header went out for SMEV; the service (recipient actor
                // ".../recipient") leaves that actor as it is. Sent as text/xml in utf-8.
                Assert.Equal("hello|" + SmevActor + "|text/xml; charset=utf-8", reply.GetBody<string>());
                // Reply: sent for ".../recipient", which is the client's recipient actor: the client takes it as its own.
                Assert.Equal("", SecurityActor(reply));
                factory.Close();
                host.Close();
            }
            finally
            {
                factory.Abort();
                host.Abort();
            }
        }

        [Fact]
        public void SmevConfigurationTakesKnownVersionsAndOnlyTheSmevBindingElement()
        {
            var element = new SMEVMessageEncodingElement();
            Assert.Same(MessageVersion.Soap11, element.MessageVersion);
            Assert.Equal(new[] { SmevActor, RecipientActor }, new[] { element.Sender, element.Recipient });
            TypeConverter converter = TypeDescriptor.GetProperties(element)["MessageVersion"].Converter;
            Assert.Same(MessageVersion.Soap12WSAddressing10, converter.ConvertFrom("Soap12WSAddressing10"));
            Assert.Equal("Soap11WSAddressingNone", converter.ConvertTo(MessageVersion.Soap11, typeof(string)));
            Assert.Throws<ArgumentOutOfRangeException>(() => converter.ConvertFrom("Soap13"));
            Assert.Throws<InvalidCastException>(() => element.ApplyConfiguration(new TextMessageEncodingBindingElement()));
            // The configured values go into the binding element.
            var binding = new SMEVMessageEncodingBindingElement();
            new SMEVMessageEncodingElement { Sender = RecipientActor, MessageVersion = MessageVersion.Soap12WSAddressing10 }.ApplyConfiguration(binding);
            Assert.Equal(RecipientActor, binding.SenderActor);
            Assert.Same(MessageVersion.Soap12WSAddressing10, binding.MessageVersion);
        }

        [Fact]
        public void StartTriesEveryDetourTracesMissingHostsAndInstallsTheRest()
        {
            Started.Ensure();
            Assert.Contains(Started.Traces("InfoAssemblyDetoured"), l => l.EndsWith("NortaVio.Galnevo.ServiceModel.MasterServiceModel: 4 of 28"));
            string[] failed = Started.Traces("CriticalDetourGroupException").Where(l => l.Contains(" NortaVio.Galnevo.ServiceModel.")).ToArray();
            Assert.Equal(24, failed.Length);
            Assert.Contains(failed, l => l.Contains("CPSecurityUtils: Could not load type 'System.ServiceModel.Security.SecurityUtils'"));

            // Mono has ServiceHostBase.OnOpen: a GOST service certificate gives the binding its GOST suite.
            var binding = new BasicHttpBinding();
            var host = new ServiceHost(typeof(SmevEcho), new Uri("http://127.0.0.1:" + FreePort() + "/gost"));
            host.AddServiceEndpoint(typeof(ISmevEcho), binding, "");
            host.Credentials.ServiceCertificate.Certificate = TestCertificates.GostInContainer("GOST3410_2012_256");
            try
            {
                host.Open();
                Assert.Same(Gost2012_256AlgorithmSuite.BasicGost, binding.Security.Message.AlgorithmSuite);
                host.Close();
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void OnlyGostCertificatesReplaceTheDefaultSuite()
        {
            Started.Ensure();
            // Client: ChannelFactory.OnOpen is detoured (its second method is missing on Mono); a GOST 2001 identity picks BasicGost.
            var gost = new BasicHttpBinding();
            var address = new EndpointAddress(new Uri("http://127.0.0.1:1/none"), new X509CertificateEndpointIdentity(TestCertificates.Gost2001()));
            var factory = new ChannelFactory<ISmevEcho>(gost, address);
            factory.Open();
            factory.Abort();
            Assert.Same(GostAlgorithmSuite.BasicGost, gost.Security.Message.AlgorithmSuite);

            // A suite set by the user stays; an RSA certificate changes nothing.
            var chosen = new BasicHttpBinding();
            chosen.Security.Message.AlgorithmSuite = SecurityAlgorithmSuite.Basic128;
            factory = new ChannelFactory<ISmevEcho>(chosen, address);
            factory.Open();
            factory.Abort();
            Assert.Same(SecurityAlgorithmSuite.Basic128, chosen.Security.Message.AlgorithmSuite);
            var rsa = new BasicHttpBinding();
            factory = new ChannelFactory<ISmevEcho>(rsa, new EndpointAddress(new Uri("http://127.0.0.1:1/none"), new X509CertificateEndpointIdentity(TestCertificates.Rsa())));
            factory.Open();
            factory.Abort();
            Assert.Same(SecurityAlgorithmSuite.Default, rsa.Security.Message.AlgorithmSuite);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
