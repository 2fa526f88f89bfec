/*
 * Registers the GOST algorithms with CryptoConfig, then lists the CPPublicKey and CPX509Certificate2
 * types, building a new array on each call to GetDetouredTypes.
 */
using System;

namespace NortaVio.Galnevo.NetDetours
{
    class MasterBase
    {
        internal static Type[] GetDetouredTypes()
        {
            GostCryptoConfig.Register();
            return new Type[] { typeof(CPPublicKey), typeof(CPX509Certificate2) };
        }
    }
}
