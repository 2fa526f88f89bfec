namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Which GOST key-derivation URI the detoured SecurityUtils.GetKeyDerivationAlgorithm returns
    /// on this thread; None leaves the framework's answer.
    /// </summary>
    internal enum GostKeyDerivationAlgorithmDetour
    {
        None,
        Gost2001,
        Gost2012_256,
        Gost2012_512,
    }
}
