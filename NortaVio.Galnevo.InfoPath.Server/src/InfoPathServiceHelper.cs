/*
 * Lists the three classes whose methods are detoured, and defines the configuration values that
 * choose between plain server signing and GOST signing with an old or new namespace.
 */
using System;
using System.Security.Cryptography.Xml;

namespace NortaVio.Galnevo.InfoPath.Server
{
    internal enum InfoPathConfigType
    {
        DoNotSignGost=0,
        SignOldNamespace=1,
        SignNewNamespace=2
    }
    
    class Master
    {
        internal static Type[] GetDetouredTypes()
        {
            Type[] types = new Type[] { 
                typeof(NortaVio.Galnevo.InfoPath.Server.DocumentLifetime.CPSignature),
                typeof(NortaVio.Galnevo.InfoPath.Server.DocumentLifetime.CPSignatureHashHelper),
                typeof(NortaVio.Galnevo.InfoPath.Server.DocumentLifetime.CPSignatureStrings)
            };

            return types;
        }

    }
}
