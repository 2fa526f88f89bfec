namespace NortaVio.Galnevo
{
    /// <summary>
    /// Направление преобразования CPCryptoAPITransform.
    /// </summary>
    internal enum CPCryptoAPITransformMode
    {
        Encrypt,
        Decrypt,
    }
}
