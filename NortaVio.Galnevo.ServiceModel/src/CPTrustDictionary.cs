using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Декоратор для System.ServiceModel.TrustDictionary: its public fields, read and written
    /// on the wrapped (runtime) dictionary.
    /// </summary>
    internal class CPTrustDictionary
    {
        private readonly object _this;

        /// <summary>
        /// Held by a caller from the change of Psha1ComputedKeyUri until the old value is back.
        /// </summary>
        internal static readonly object ComputedKeyUriSync = new object();

        public CPTrustDictionary(object trustDictionary)
        {
            _this = trustDictionary;
        }

        private XmlDictionaryString Get(string name)
        {
            return (XmlDictionaryString)Field(name).GetValue(_this);
        }

        private FieldInfo Field(string name)
        {
            return _this.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public)
                ?? throw new CryptographicException(string.Format(Resources.Culture,
                    Resources.Cryptography_IncompatibleFramework, "TrustDictionary", name));
        }

        /// <summary>
        /// The computed-key URI the driver writes and accepts; the dictionary is shared, so a
        /// caller that changes it puts the old value back.
        /// </summary>
        public XmlDictionaryString Psha1ComputedKeyUri
        {
            get { return Get("Psha1ComputedKeyUri"); }
            set { Field("Psha1ComputedKeyUri").SetValue(_this, value); }
        }

        public XmlDictionaryString ComputedKey
        {
            get { return Get("ComputedKey"); }
        }

        public XmlDictionaryString Namespace
        {
            get { return Get("Namespace"); }
        }
    }
}
