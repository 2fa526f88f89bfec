using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Converts the configuration names of message versions (Soap11WSAddressingNone,
    /// Soap12WSAddressing10, ...) to MessageVersion and back, for SMEVMessageEncodingElement
    /// (the framework's own converter is internal).
    /// </summary>
    internal class MessageVersionConverter : TypeConverter
    {
        /// <summary>
        /// Name and version; where two names give one version, the first is the one written.
        /// </summary>
        private static readonly Tuple<string, MessageVersion>[] Versions =
        {
            Tuple.Create("Soap11WSAddressingNone", MessageVersion.Soap11),
            Tuple.Create("Soap12WSAddressingNone", MessageVersion.Soap12),
            Tuple.Create("Soap11WSAddressing10", MessageVersion.Soap11WSAddressing10),
            Tuple.Create("Soap12WSAddressing10", MessageVersion.Soap12WSAddressing10),
            Tuple.Create("Soap11WSAddressingAugust2004", MessageVersion.Soap11WSAddressingAugust2004),
            Tuple.Create("Soap12WSAddressingAugust2004", MessageVersion.Soap12WSAddressingAugust2004),
            Tuple.Create("None", MessageVersion.None),
            Tuple.Create("Soap11", MessageVersion.Soap11),
            Tuple.Create("Soap12", MessageVersion.Soap12),
            Tuple.Create("Default", MessageVersion.Default),
        };

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string name = value as string;
            if (name == null)
                return base.ConvertFrom(context, culture, value);
            Tuple<string, MessageVersion> found = Versions.FirstOrDefault(v => v.Item1 == name);
            if (found == null)
                throw new ArgumentOutOfRangeException("value", name, "Unknown message version.");
            return found.Item2;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            MessageVersion version = value as MessageVersion;
            if (destinationType != typeof(string) || version == null)
                return base.ConvertTo(context, culture, value, destinationType);
            Tuple<string, MessageVersion> found = Versions.FirstOrDefault(v => v.Item2 == version);
            if (found == null)
                throw new ArgumentOutOfRangeException("value", version, "Unknown message version.");
            return found.Item1;
        }
    }
}
