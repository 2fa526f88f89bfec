// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): its message strings, only the keys NortaVio.Galnevo.MicrosoftIdentityModel reads.
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.IdentityModel
{
    internal static class SR
    {
        private static readonly Dictionary<string, string> strings_ = new Dictionary<string, string>
        {
            { "ID2058", "The entropy is empty." },
            { "ID2059", "The request names no key size." },
            { "ID3064", "The encrypting key is not a symmetric key." },
            { "ID3091", "An asymmetric key request has no UseKey." },
            { "ID4007", "A symmetric key cannot be issued without encryption." },
            { "ID4024", "The token is not an encrypted security token." },
            { "ID4179", "The relying party's encrypting key is not an asymmetric key." },
            { "ID4224", "No token handler for the token type {0}." },
            { "ID4279", "The token handler belongs to no collection." },
        };

        public static string GetString(string name, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, strings_[name], args);
        }
    }
}
