using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// The SMEV encoder its factory builds: the inner encoder reads and writes the message, this
    /// one sends it as the factory's media type in the factory's charset and sets the SOAP actor
    /// of the wsse:Security header as SMEV 2 asks. Outgoing, a Security header without an actor
    /// is addressed to SenderActor (the sender's signature is for SMEV, ".../actors/smev");
    /// incoming, the Security header addressed to RecipientActor loses its actor, so that the
    /// service takes it as its own.
    /// </summary>
    internal class SMEVTextMessageEncoder : MessageEncoder
    {
        private const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string Soap11Namespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly SMEVTextMessageEncoderFactory factory;
        private readonly MessageEncoder inner;
        private readonly string contentType;

        public SMEVTextMessageEncoder(SMEVTextMessageEncoderFactory factory)
        {
            this.factory = factory;
            inner = factory.InnerMessageFactory.Encoder;
            contentType = string.Format("{0}; charset={1}", factory.MediaType, factory.CharSet);
        }

        public override string ContentType
        {
            get { return contentType; }
        }

        public override string MediaType
        {
            get { return factory.MediaType; }
        }

        public override MessageVersion MessageVersion
        {
            get { return factory.MessageVersion; }
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            byte[] bytes = Read(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count));
            bufferManager.ReturnBuffer(buffer.Array);
            byte[] innerBuffer = bufferManager.TakeBuffer(bytes.Length);
            Buffer.BlockCopy(bytes, 0, innerBuffer, 0, bytes.Length);
            return inner.ReadMessage(new ArraySegment<byte>(innerBuffer, 0, bytes.Length), bufferManager, inner.ContentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            return inner.ReadMessage(new MemoryStream(Read(stream)), maxSizeOfHeaders, inner.ContentType);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            byte[] bytes = Write(message);
            if (bytes.Length > maxMessageSize - messageOffset)
                throw new QuotaExceededException(string.Format("The message is {0} bytes long; at most {1} are allowed.", bytes.Length, maxMessageSize - messageOffset));
            byte[] buffer = bufferManager.TakeBuffer(messageOffset + bytes.Length);
            Buffer.BlockCopy(bytes, 0, buffer, messageOffset, bytes.Length);
            return new ArraySegment<byte>(buffer, messageOffset, bytes.Length);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            byte[] bytes = Write(message);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The incoming envelope, its Security header for RecipientActor made the service's own.
        /// </summary>
        private byte[] Read(Stream stream)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(stream);
            foreach (XmlElement security in SecurityHeaders(document))
            {
                XmlAttribute actor = ActorOf(security);
                if (!string.IsNullOrEmpty(factory.RecipientActor) && actor != null && actor.Value == factory.RecipientActor)
                    security.Attributes.Remove(actor);
            }
            return Encoding.UTF8.GetBytes(document.OuterXml);
        }

        /// <summary>
        /// The inner encoder's envelope, its Security headers without an actor addressed to
        /// SenderActor, in the factory's charset.
        /// </summary>
        private byte[] Write(Message message)
        {
            MemoryStream written = new MemoryStream();
            inner.WriteMessage(message, written);
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(new MemoryStream(written.ToArray()));
            foreach (XmlElement security in SecurityHeaders(document))
            {
                if (!string.IsNullOrEmpty(factory.SenderActor) && ActorOf(security) == null)
                {
                    XmlElement envelope = document.DocumentElement;
                    XmlAttribute actor = document.CreateAttribute(envelope.Prefix, ActorName(envelope), envelope.NamespaceURI);
                    actor.Value = factory.SenderActor;
                    security.Attributes.Append(actor);
                }
            }
            XmlDeclaration declaration = document.FirstChild as XmlDeclaration;
            if (declaration != null)
                declaration.Encoding = factory.CharSet;
            return Encoding.GetEncoding(factory.CharSet).GetBytes(document.OuterXml);
        }

        /// <summary>
        /// The wsse:Security elements in the envelope's Header.
        /// </summary>
        private static List<XmlElement> SecurityHeaders(XmlDocument document)
        {
            List<XmlElement> headers = new List<XmlElement>();
            XmlElement envelope = document.DocumentElement;
            XmlElement header = envelope == null ? null : envelope["Header", envelope.NamespaceURI];
            if (header != null)
                foreach (XmlNode node in header.ChildNodes)
                    if (node.LocalName == "Security" && node.NamespaceURI == WsseNamespace)
                        headers.Add((XmlElement)node);
            return headers;
        }

        /// <summary>
        /// SOAP 1.1 names the header's target "actor", SOAP 1.2 "role" (both in the envelope's namespace).
        /// </summary>
        private static string ActorName(XmlElement envelope)
        {
            return envelope.NamespaceURI == Soap11Namespace ? "actor" : "role";
        }

        private static XmlAttribute ActorOf(XmlElement security)
        {
            XmlElement envelope = security.OwnerDocument.DocumentElement;
            return security.Attributes[ActorName(envelope), envelope.NamespaceURI];
        }
    }
}
