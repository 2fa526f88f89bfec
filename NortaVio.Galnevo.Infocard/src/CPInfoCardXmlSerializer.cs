using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;

using NortaVio.Galnevo.NetDetours;

///Microsoft.InfoCards.InfoCardXmlSerializer
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Replaces InfoCardXmlSerializer.RetrieveIssuerAndCheckSign, which accepts RSA-signed card
    /// files only, so that a card signed with a GOST R 34.10-2001/2012 key is imported: its
    /// signature is checked with the issuer's certificate, whose chain the host validates.
    /// </summary>
    class CPInfoCardXmlSerializer
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.InfoCardXmlSerializer", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPInfoCardXmlSerializer));
            dh.MakeOneDetourMethod("RetrieveIssuerAndCheckSign");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        static internal IntPtr GetDetouredProcAddress()
        {
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPInfoCardXmlSerializer));
            return dh.GetProcAddress("RetrieveIssuerAndCheckSign");
        }

        /// <summary>
        /// A private field of the host's serializer, which this is in a detoured call.
        /// </summary>
        static FieldInfo Field(string name)
        {
            FieldInfo field = OriginalType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
                throw new CryptographicException(
                      String.Format(Properties.Resources.Culture,
                          Properties.Resources.Cryptography_IncompatibleFramework,
                          "InfoCardXmlSerializer", name));
            return field;
        }

        static bool IsGostSignatureMethod(string algorithm)
        {
            return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411"
                || algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256"
                || algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";
        }

        XmlElement RetrieveIssuerAndCheckSign(XmlReader reader)
        {
            DetourTraceHelper.Call();
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.Load(reader);
            XmlNamespaceManager names = CPXmlNames.CreateNamespaceManager(document.NameTable);
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.SelectSingleNode("/ds:Signature", names));
            // The reader is spent: the host reads the card again from the loaded document.
            if (!IsGostSignatureMethod(signedXml.SignatureMethod))
            {
                DetourTraceHelper.CallIgnore();
                XmlElement card = RetrieveIssuerAndCheckSignOld(new XmlNodeReader(document));
                DetourTraceHelper.CallSuccess();
                return card;
            }
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data data = clause as KeyInfoX509Data;
                if (data != null)
                    foreach (X509Certificate certificate in data.Certificates)
                        certificates.Add(new X509Certificate2(certificate));
            }
            if (certificates.Count == 0)
                throw CPInfoCardTrace.ThrowHelperError(CPIdentityValidationException.ctor(
                    CPSR.GetString("NoCertificateFoundInSignature")));
            // The first certificate is the issuer's; the others may help build its chain.
            X509Certificate2 issuer = certificates[0];
            certificates.RemoveAt(0);
            if ((bool)Field("m_checkSignature").GetValue(this) && !signedXml.CheckSignature(issuer.PublicKey.Key))
                throw CPInfoCardTrace.ThrowHelperError(CPIdentityValidationException.ctor(
                    CPSR.GetString("SignatureNotVerified")));
            bool chainTrustPassed;
            CPInfoCardX509Validator.ValidateChainOrPeer(issuer, certificates, out chainTrustPassed);
            Field("m_issuer").SetValue(this, issuer);
            Field("m_additionalIssuerCerts").SetValue(this, certificates);
            Field("m_isIssuerChainTrusted").SetValue(this, chainTrustPassed);
            DetourTraceHelper.CallSuccess();
            return (XmlElement)document.SelectSingleNode("/ds:Signature/ds:Object/*", names);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        XmlElement RetrieveIssuerAndCheckSignOld(XmlReader reader)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "InfoCardXmlSerializer.RetrieveIssuerAndCheckSign");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
