namespace NortaVio.Galnevo
{
    /// <summary>
    /// Изменяемое представление GostKeyTransport для cpAsnUtils.
    /// </summary>
    internal class GostKeyTransportObject
    {
        internal GostWrappedKeyObject sessionEncryptedKey_;
        internal Gost3410CspObject transportParameters_;

        internal GostKeyTransport Transport
        {
            get
            {
                GostKeyTransport transport;
                transport.SessionEncryptedKey = sessionEncryptedKey_.WrappedKey;
                transport.TransportParameters = transportParameters_.Parameters;
                return transport;
            }
            set
            {
                sessionEncryptedKey_ = new GostWrappedKeyObject();
                sessionEncryptedKey_.WrappedKey = value.SessionEncryptedKey;
                transportParameters_ = new Gost3410CspObject(value.TransportParameters);
            }
        }
    }
}
