using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Способ экспорта (зашифрования) сессионного ключа ГОСТ 28147-89 на ключе согласования.
    /// </summary>
    [ComVisible(true)]
    public enum GostKeyWrapMethod
    {
        /// <summary>Простой экспорт ГОСТ 28147-89 (RFC 4357, 6.1), kw-gost.</summary>
        NortaVio,
        /// <summary>Экспорт с диверсификацией ключа (RFC 4357, 6.3), kw-cp.</summary>
        NortaVioKeyWrap,
        /// <summary>Экспорт с диверсификацией ключа для ГОСТ Р 34.10-2012, kw-cp12.</summary>
        NortaVio12KeyWrap,
        /// <summary>Экспорт с диверсификацией ключа, полученного PRF на ГОСТ Р 34.11-2012.</summary>
        NortaVioR3411_2012,
        /// <summary>Простой экспорт для ключей прокси (RFC 4357, 6.1).</summary>
        CP_PROXY_SIMPLE,
    }
}
