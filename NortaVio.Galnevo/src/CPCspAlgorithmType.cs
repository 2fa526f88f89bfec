namespace NortaVio.Galnevo
{
    /// <summary>
    /// Алгоритм ключа ГОСТ Р 34.10 в провайдере.
    /// </summary>
    internal enum CPCspAlgorithmType
    {
        Gost2001,
        Gost2012_256,
        Gost2012_512,
    }
}
