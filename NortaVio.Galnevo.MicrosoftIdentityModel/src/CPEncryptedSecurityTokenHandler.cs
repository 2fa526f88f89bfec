/*
 * Replaces the WriteToken method of EncryptedSecurityTokenHandler so that tokens whose encrypting
 * credentials name the GOST 28147 algorithm URI are written as xenc:EncryptedData. InitDetours
 * passes the name WriteToken to DetourHelper for that handler type. GetDetouredProcAddress asks
 * the same helper for an address only when MasterMicrosoftIdentityModel.isDetourNeeded is set. In
 * WriteToken, every other algorithm goes to WriteTokenOld. The GOST case serializes the inner
 * token with the containing collection's handler, encrypts those bytes in CBC mode with a fresh
 * IV, and writes the IV and cipher text together. KeyInfoSerializerM reaches the base handler's
 * KeyInfoSerializer getter through cached reflection.
 */
using NortaVio.Galnevo.NetDetours;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Tokens;
using SecurityTokenHandler = Microsoft.IdentityModel.Tokens.SecurityTokenHandler;
using EncryptedSecurityToken = Microsoft.IdentityModel.Tokens.EncryptedSecurityToken;
using EncryptedSecurityTokenHandler = Microsoft.IdentityModel.Tokens.EncryptedSecurityTokenHandler;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    /// <summary>
    /// Represents a <see cref="SecurityTokenHandler"/> for processing EncyrptedSecurityTokens(ETStrs).
    /// </summary>
    public class CPEncryptedSecurityTokenHandler : SecurityTokenHandler
    {
        #region Private Fields
        private SecurityTokenSerializer _keyInfoSerializer;
        /// <summary>
        /// The lock object is created lazily. CompareExchange stores a new object only while the
        /// field is still null, so threads that race here all lock the same instance, and the extra
        /// objects are dropped.
        /// </summary>
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }

                return _internalSyncObject;
            }
        }

        #endregion Private Fields

        #region Private Detour Methods

        #region Type cache

        /// <summary>
        /// Type of modified class
        /// </summary>
        internal static Type OriginalType
        {
            // This is the framework handler type that the detour targets and on which the
            // reflected getter is looked up.
            [System.Security.SecurityCritical]
            get
            {
                return typeof(EncryptedSecurityTokenHandler);
            }
        }
        #endregion

        #region get_KeyInfoSerializer
        private static MethodInfo _get_KeyInfoSerializer;
        /// <summary>
        /// This is a double-checked cache. A non-null value returns without locking; otherwise the
        /// lookup runs under the shared lock. GetMethod(string) searches public members only, and a
        /// null result throws InvalidOperationException instead of caching null.
        /// </summary>
        private static MethodInfo get_KeyInfoSerializer
        {
            [System.Security.SecurityCritical]
            get
            {
                if (_get_KeyInfoSerializer != null)
                {
                    return _get_KeyInfoSerializer;
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _get_KeyInfoSerializer = OriginalType.GetMethod("get_KeyInfoSerializer");

                    if (_get_KeyInfoSerializer == null)
                    {
                        throw new InvalidOperationException("Cannot find specific Property (get_KeyInfoSerializer)");
                    }
                    // The barrier keeps the cached field's write ordered before later reads,
                    // because other threads read it on the unlocked fast path.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _get_KeyInfoSerializer;
            }
        }

        /// <summary>
        /// Wrapper for '.KeyInfoSerializer'
        /// </summary>
        public SecurityTokenSerializer KeyInfoSerializerM
        {
            [System.Security.SecurityCritical]
            get
            {
                // Invokes the cached getter on this instance with an empty argument array and
                // casts the result. Each call pays for a reflection invoke.
                return (SecurityTokenSerializer)get_KeyInfoSerializer.Invoke(this, new Object[] { });
            }
        }
        #endregion get_KeyInfoSerializer
        #endregion
        #region Internal Detour Methods
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedSecurityTokenHandler));

            // WriteToken is the only method name this class passes to the helper.
            dh.MakeOneDetourMethod("WriteToken");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // When no detour is needed, the method returns IntPtr -2 instead of an address, a
            // value the inline comment marks as having no effect.
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedSecurityTokenHandler));
                return dh.GetProcAddress("WriteToken");
            }
            return new IntPtr(-2); //Without affect
        }

        #endregion

        #region Base wrappers

        #region Unmodified methods

        [System.Security.SecuritySafeCritical]
        public override void WriteToken(XmlWriter writer, SecurityToken token)
        {
            DetourTraceHelper.Call();

            // The argument checks run before the algorithm test. A null writer or token, or a
            // token that is not an EncryptedSecurityToken, therefore throws even in cases that
            // would otherwise be forwarded to WriteTokenOld.
            if (writer == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("writer");

            if (token == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("token");

            EncryptedSecurityToken eToken = token as EncryptedSecurityToken;
            if (eToken == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgument("token",
                                                                           CPSR.GetString("ID4024", new object[0]));

            // The containing collection supplies the handler for the inner token below, so a
            // missing collection is rejected before anything is written.
            if (ContainingCollection == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperInvalidOperation(CPSR.GetString("ID4279", new object[0]));

            EncryptingCredentials encryptingCredentials = eToken.EncryptingCredentials;

            // The comparison is an exact string match against the GOST 28147 URI. Any other
            // algorithm, including the W3C aes256-cbc URI, is traced as ignored and passed
            // unchanged to WriteTokenOld, and the method returns without the CallSuccess trace.
            if (encryptingCredentials.Algorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147")
            {
                DetourTraceHelper.CallIgnore();
                WriteTokenOld(writer, token);
                return;
            }

            // The inner token is first serialized as UTF-8 text into memory so that its bytes can
            // be encrypted in one call. The dictionary writer's using block ends before encryption
            // starts, which flushes its output into memoryStream.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlDictionaryWriter dictionaryWriter = XmlDictionaryWriter.CreateTextWriter(memoryStream, Encoding.UTF8, false))
                {
                    // The handler is picked by the runtime type of the wrapped token. A null
                    // lookup throws with that type in the message.
                    SecurityTokenHandler securityTokenHandler = this.ContainingCollection[eToken.Token.GetType()];
                    if (securityTokenHandler == null)
                    {
                        throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperInvalidOperation(CPSR.GetString("ID4224", new object[] { eToken.Token.GetType() }));
                    }

                    securityTokenHandler.WriteToken(dictionaryWriter, eToken.Token);
                }

                {
                    // Content encryption needs a symmetric key; any other key type throws
                    // SecurityTokenException.
                    SymmetricSecurityKey symKey = encryptingCredentials.SecurityKey as SymmetricSecurityKey;
                    if (symKey == null)
                    {
                        throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperError(new SecurityTokenException(CPSR.GetString("ID3064", new object[0])));
                    }

                    SymmetricAlgorithm symmetricAlgorithm = symKey.GetSymmetricAlgorithm(encryptingCredentials.Algorithm);

                    if (symmetricAlgorithm is Gost28147)
                    {
                        Gost28147 gost = (Gost28147)symmetricAlgorithm;

                        // A new IV is generated for each token. Padding and mode are set before
                        // CreateEncryptor, so the encryptor uses PKCS7 and CBC with this IV.
                        symmetricAlgorithm.GenerateIV();
                        symmetricAlgorithm.Padding = PaddingMode.PKCS7;
                        symmetricAlgorithm.Mode = CipherMode.CBC;

                        // The IV is read after generation and is later written in front of the
                        // cipher text.
                        byte[] iv = symmetricAlgorithm.IV;
                        byte[] encrypted;
                        using (ICryptoTransform encryptor = gost.CreateEncryptor())
                        {
                            // GetBuffer returns the stream's whole internal array, which can be
                            // longer than the data, so only memoryStream.Length bytes are
                            // encrypted. For example, 300 bytes of token XML are encrypted as
                            // exactly those bytes, and PKCS7 pads them to 304 to fit the 8-byte
                            // GOST 28147 block.
                            encrypted = encryptor.TransformFinalBlock(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                        }

                        //// Uses the following format
                        //// <xenc:EncryptedData>
                        ////     <xenc:EncryptionMethod Algorithm="urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"/>
                        ////     <KeyInfo xmlns="http://www.w3.org/2000/09/xmldsig#">
                        ////           <o:SecurityTokenReference >...</o:SecurityTokenReference> 
                        ////      </KeyInfo>
                        ////    <xenc:CipherData>
                        ////        <CipherValue>...</CipherValue> IV followed by the cipher text
                        ////    </xenc:CipherData>
                        ////</xenc:EncryptedData>
                        writer.WriteStartElement("xenc", "EncryptedData", "http://www.w3.org/2001/04/xmlenc#");

                        writer.WriteStartElement("xenc", "EncryptionMethod", "http://www.w3.org/2001/04/xmlenc#");
                        // The Algorithm attribute has no namespace prefix and repeats the
                        // credentials' algorithm, which at this point is the GOST 28147 URI.
                        writer.WriteAttributeString("Algorithm", null, encryptingCredentials.Algorithm);
                        writer.WriteEndElement();

                        //// HandleKeyIdentifierClause will wrap the keyIdentifier in <KeyInfo xmlns=”http://www.w3.org/2000/09/xmldsig#”>
                        //// so create a SecurityTokenSerializer to write it out in the Id format/namespace.
                        this.KeyInfoSerializerM.WriteKeyIdentifier(XmlDictionaryWriter.CreateDictionaryWriter(writer), encryptingCredentials.SecurityKeyIdentifier);

                        writer.WriteStartElement("xenc", "CipherData", "http://www.w3.org/2001/04/xmlenc#");
                        writer.WriteStartElement("xenc", "CipherValue", "http://www.w3.org/2001/04/xmlenc#");

                        // The IV and the cipher text go into the same CipherValue element in that
                        // order, as the format comment above describes.
                        writer.WriteBase64(iv, 0, iv.Length);
                        writer.WriteBase64(encrypted, 0, encrypted.Length);
                        // Closes CipherValue, then CipherData; the next WriteEndElement closes
                        // EncryptedData. EncryptionMethod was already closed above.
                        writer.WriteEndElement();
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }
                }
            }

            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// WriteToken calls this for every non-GOST algorithm. The attribute stops the JIT from
        /// inlining it. Its shown body only traces and throws OldCalledException when
        /// DetourHelper.NormalOldCalled() returns true, and otherwise returns without writing
        /// anything.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public void WriteTokenOld(System.Xml.XmlWriter writer, System.IdentityModel.Tokens.SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                OldCalledException ex = new OldCalledException("WriteTokenOld");
                DetourTraceHelper.CriticalOldCalled(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns null, so this class reports no token type identifiers.
        /// </summary>
        public override string[] GetTokenTypeIdentifiers()
        {
            return null;
        }

        #endregion

        #region Modified methods
        /// <summary>
        /// Returns null instead of a token type.
        /// </summary>
        public override Type TokenType
        {
            get
            {
                return null;
            }
        }
        #endregion
        #endregion

    }
}
