namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Which GOST digest the detoured SspiNegotiationTokenProviderState constructor puts in place
    /// of SHA-1 on this thread; None leaves the choice to the client certificate.
    /// </summary>
    internal enum GostCPSspiNegotiationDetour
    {
        None,
        Gost2001,
        Gost2012_256,
        Gost2012_512,
    }
}
