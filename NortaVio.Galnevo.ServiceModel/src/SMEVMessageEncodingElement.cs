/*
 * Exposes the SMEV encoding to configuration files as a binding element extension with three
 * attributes: messageVersion, recipient and sender. The framework calls CreateBindingElement to
 * turn the configured values into a SMEVMessageEncodingBindingElement, and ApplyConfiguration to
 * copy the same three values between an existing binding element and this element. Each property
 * is a typed view over the base ConfigurationElement's property bag, keyed by its attribute name.
 */
#region Using directives
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ComponentModel;
using System.Configuration;

using System;

#endregion

namespace NortaVio.Galnevo.ServiceModel {
    #region SMEVMessageEncodingElement class.

    public class SMEVMessageEncodingElement :
        BindingElementExtensionElement {
            #region Constructor	
        public SMEVMessageEncodingElement() {
        }

        #endregion

        #region Overriden members.
        public override void ApplyConfiguration(
                BindingElement bindingElement) {
            // Anything other than the SMEV binding element is rejected before the base call, so
            // the cast further down cannot fail.
            if(!(bindingElement is SMEVMessageEncodingBindingElement)) {
                throw new InvalidCastException(
                    String.Format("Invalid bindingElement type: {0}; Expected",
                                    bindingElement.GetType().FullName));
            }

            base.ApplyConfiguration(bindingElement);
            SMEVMessageEncodingBindingElement binding = 
                (SMEVMessageEncodingBindingElement)bindingElement;

            binding.MessageVersion = MessageVersion;
            binding.RecipientActor = Recipient;
            binding.SenderActor = Sender;
        }
        #endregion 

        /// <summary>
        /// MessageVersionConverter parses the default text into SOAP 1.1 with no WS-Addressing
        /// headers. This matches the version the binding element's parameterless constructor sets.
        /// </summary>
        [ConfigurationPropertyAttribute("messageVersion",
            DefaultValue = "Soap11WSAddressingNone")]
        [TypeConverter(typeof(MessageVersionConverter))]
        public MessageVersion MessageVersion 
        {
            get { return (MessageVersion)base["messageVersion"]; }
            set { base["messageVersion"] = value; }
        }

        [ConfigurationPropertyAttribute("recipient", 
                IsRequired = false, DefaultValue = "http://smev.gosuslugi.ru/actors/recipient")]
        public string Recipient
        {
            get { return (string)base["recipient"]; }
            set { base["recipient"] = value; }
        }

        [ConfigurationPropertyAttribute("sender", 
                IsRequired = false, DefaultValue = "http://smev.gosuslugi.ru/actors/smev")]
        public string Sender
        {
            get { return (string)base["sender"]; }
            set { base["sender"] = value; }
        }

        public override Type BindingElementType
        {
            get { return typeof(SMEVMessageEncodingBindingElement); }
        }

        protected override BindingElement CreateBindingElement()
        {
            // The parameterless constructor already sets SOAP 1.1 and default actors. Each is then
            // replaced with the configured value, so whatever configuration yields, defaults
            // included, wins.
            SMEVMessageEncodingBindingElement binding_element = 
                new SMEVMessageEncodingBindingElement();

            binding_element.MessageVersion = this.MessageVersion;
            binding_element.RecipientActor = this.Recipient;
            binding_element.SenderActor = this.Sender;

            return (binding_element);
        }
    }
    #endregion
}
