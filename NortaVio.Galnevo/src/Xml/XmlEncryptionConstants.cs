namespace NortaVio.Galnevo.Xml
{
    /// <summary>
    /// URI алгоритмов XML Encryption для ГОСТ.
    /// </summary>
    public static class XmlEncryptionConstants
    {
        public static class AlgorithmUrisGost
        {
            public const string GostR28147 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";
            public const string TransportGostR3410_2001 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001";
            public const string TransportGostR3410_2012_256 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";
            public const string TransportGostR3410_2012_512 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512";
            public const string WrapGost = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost";
            public const string WrapNortaVio = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp";
            public const string WrapNortaVio12 = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp12";
        }
    }
}
