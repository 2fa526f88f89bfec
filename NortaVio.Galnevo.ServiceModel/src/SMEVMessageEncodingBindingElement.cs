/*
 * Wraps another message encoding binding element, by default a text encoder, and attaches sender
 * and recipient actor strings to it. Message version, reader quotas, policy export and WSDL export
 * are all forwarded to the inner element. CreateMessageEncoderFactory wraps the inner factory in
 * an SMEVTextMessageEncoderFactory that carries the two actors. When a channel stack is built, the
 * element registers itself in the binding parameters and hands construction to the next element
 * below.
 */
#region Using directives

using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Xml;
using System;

#endregion

namespace NortaVio.Galnevo.ServiceModel {
    #region SMEVMessageEncodingBindingElement class.

    public sealed class SMEVMessageEncodingBindingElement : 
                                        MessageEncodingBindingElement,
                                        IWsdlExportExtension,
				        				IPolicyExportExtension {
        /// <summary>
        /// Every forwarding member, MessageVersion included, dereferences this field without a null
        /// check, so it must stay set.
        /// </summary>
        private MessageEncodingBindingElement innerBindingElement;

        #region Constructor
        /// <summary>
        /// Chains to the text-encoder constructor but does not apply SOAP 1.1. The inner element
        /// therefore keeps TextMessageEncodingBindingElement's own default version.
        /// </summary>
        public SMEVMessageEncodingBindingElement(string sender, 
                                                string recipient)
            : this (new TextMessageEncodingBindingElement()) 
        {
            SenderActor = sender;
            RecipientActor = recipient;
        }

        public SMEVMessageEncodingBindingElement()
            : this(new TextMessageEncodingBindingElement()) {
            // Forces SOAP 1.1 with AddressingVersion.None, so no WS-Addressing headers are written
            // or expected. This is the same value the configuration element uses as its default.
            innerBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap11, System.ServiceModel.Channels.AddressingVersion.None);
        }

        /// <summary>
        /// Field initializers run before any constructor body, so these defaults apply whichever
        /// constructor is used. They change only through the setters.
        /// </summary>
        string senderActor = @"http://smev.gosuslugi.ru/actors/smev";
        string recipientActor = @"http://smev.gosuslugi.ru/actors/recipient";
        public SMEVMessageEncodingBindingElement(
                MessageEncodingBindingElement messageEncoderBindingElement) {
            innerBindingElement = messageEncoderBindingElement;
        }

        #endregion
	
        #region Public members
        public MessageEncodingBindingElement InnerMessageEncodingBindingElement {
            get {
                return innerBindingElement;
            }
            set {
                innerBindingElement = value;
            }
        }

        public string SenderActor  
        { 
            get 
            {
                return (senderActor);
            }
            set
            {
                senderActor = value;
            } 
        } 

        public string RecipientActor 
        { 
            get 
            {
                return (recipientActor);
            }
            set
            {
                recipientActor = value;
            } 
        } 

        /// <summary>
        ///     <para>Gets or sets the object that is used to set the message version.
        ///      </para>
        /// </summary>
        /// <returns>
        ///     <para>A <see cref="T:System.ServiceModel.Channels.MessageVersion" />that
        ///         specifies the message version of the inner encoding binding element.</para>
        /// </returns>
        public override MessageVersion MessageVersion {
            get {
                return innerBindingElement.MessageVersion;
            }
            set {
                innerBindingElement.MessageVersion = value;

            }
        }

        #endregion
        #region Overriden members

        /// <summary>
        /// The media type and charset are fixed here rather than taken from the inner element. The
        /// inner factory still supplies the message version.
        /// </summary>
        public override MessageEncoderFactory CreateMessageEncoderFactory() {

            MessageEncoderFactory factory =
                innerBindingElement.CreateMessageEncoderFactory();

            return new SMEVTextMessageEncoderFactory("text/xml", "utf-8", factory,
                                                        SenderActor, RecipientActor);
        }

        /// <summary>
        /// Starts from a fresh element holding a SOAP 1.1 text encoder, then swaps in a clone of
        /// the current inner element. This way its version and quotas carry over instead of the
        /// defaults.
        /// </summary>
        public override BindingElement Clone() {
            SMEVMessageEncodingBindingElement binding =
                new SMEVMessageEncodingBindingElement();

            binding.InnerMessageEncodingBindingElement = 
                InnerMessageEncodingBindingElement.Clone() as MessageEncodingBindingElement;

            binding.RecipientActor = recipientActor;
            binding.SenderActor = SenderActor;

            return binding;
        }

        public override T GetProperty<T>(BindingContext context) {
            // Reader quotas belong to the inner encoder, so asking the base class would miss any
            // configured limits.
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
                return this.innerBindingElement.GetProperty<T>(context);

            return base.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(
                                                BindingContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            // The transport below looks up the message encoding element in BindingParameters.
            // Adding this one makes it use the SMEV encoder rather than a default.
            context.BindingParameters.Add(this);

            return context.BuildInnerChannelFactory<TChannel>();
        }


        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(
                                                    BindingContext context) 
        {
            if (context == null)
                throw new ArgumentNullException("context");

            context.BindingParameters.Add(this);

            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            // Registers the element even on this query path, as BuildChannelListener does, so the
            // inner check sees the same parameters a real build would.
            context.BindingParameters.Add(this);

            return context.CanBuildInnerChannelListener<TChannel>();
        }

        void IPolicyExportExtension.ExportPolicy(MetadataExporter exporter,
                                                    PolicyConversionContext context)
        {
            // Export is delegated only when the inner element supports it; otherwise nothing is
            // added to the policy.
            if (innerBindingElement is IPolicyExportExtension)
                ((IPolicyExportExtension)innerBindingElement)
                    .ExportPolicy(exporter, context);
        }

        void IWsdlExportExtension.ExportContract(WsdlExporter exporter,
                                                    WsdlContractConversionContext context) 
        {
            if (innerBindingElement is IWsdlExportExtension)
                ((IWsdlExportExtension)innerBindingElement)
                                .ExportContract(exporter, context);
        }

        void IWsdlExportExtension.ExportEndpoint(WsdlExporter exporter,
                                                WsdlEndpointConversionContext context)
        {
            if (innerBindingElement is IWsdlExportExtension)
                ((IWsdlExportExtension)innerBindingElement)
                                .ExportEndpoint(exporter, context);
        }
        #endregion
    }
    #endregion

}
