// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host): its
// message strings, only the keys NortaVio.Galnevo.MicrosoftIdentityServer reads.
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.IdentityServer
{
    public static class SR
    {
        private static readonly Dictionary<string, string> strings_ = new Dictionary<string, string>
        {
            { "ADMIN0033", "The certificate {0} has expired." },
            { "ADMIN0034", "The certificate {0} is not yet valid." },
            // Read by NortaVio.Galnevo.MicrosoftIdentityServer.Service (the sign-in cookie transform).
            { "MSIS3054", "No encryption certificate is configured." },
            { "MSIS3060", "The value to encode is empty." },
            { "MSIS3061", "The value to decode is empty." },
            { "MSIS3062", "No decryption key is configured." },
            { "MSIS3063", "No decryption key matches the encoded value." },
            { "MSIS3128", "The encryption certificate's key cannot encrypt the cookie." },
        };

        public static string GetString(string name, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, strings_[name], args);
        }
    }
}
