namespace NortaVio.Galnevo
{
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// Вспомогательные функции для работы с контейнерами ключей
/// </summary>
internal static class COMCryptoSafe
{
    /// <summary>
    /// Return COM CAPI container name with "CLR" prefix.
    /// </summary>
    /// <returns>COM Container name</returns>
    internal static string GetRandomKeyContainer()
    {
        return "CLR{" + Guid.NewGuid().ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture) + "}";
    }
}
}
