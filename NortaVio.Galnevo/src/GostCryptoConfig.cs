using System;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Регистрирует в CryptoConfig имена, OID и URI XML-DSig алгоритмов ГОСТ (раньше это
    /// делал machine.config). Вызывается стартом detour-ов до установки первого из них.
    /// </summary>
    internal static class GostCryptoConfig
    {
        private const string Urn = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";
        private const string XmlDsigMore = "http://www.w3.org/2001/04/xmldsig-more#";

        private static readonly object sync_ = new object();
        private static bool registered_;

        internal static void Register()
        {
            lock (sync_)
            {
                if (registered_)
                    return;
                Add(typeof(Gost3410CryptoServiceProvider), typeof(Gost3410).FullName);
                Add(typeof(Gost3410_2012_256CryptoServiceProvider), typeof(Gost3410_2012_256).FullName);
                Add(typeof(Gost3410_2012_512CryptoServiceProvider), typeof(Gost3410_2012_512).FullName);
                Add(typeof(Gost3411CryptoServiceProvider), typeof(Gost3411).FullName, Urn + "gostr3411", XmlDsigMore + "gostr3411");
                Add(typeof(Gost3411_2012_256CryptoServiceProvider), typeof(Gost3411_2012_256).FullName, Urn + "gostr34112012-256");
                Add(typeof(Gost3411_2012_512CryptoServiceProvider), typeof(Gost3411_2012_512).FullName, Urn + "gostr34112012-512");
                Add(typeof(Gost28147CryptoServiceProvider), typeof(Gost28147).FullName, Urn + "gost28147");
                Add(typeof(GostSignatureDescription), Urn + "gostr34102001-gostr3411", XmlDsigMore + "gostr34102001-gostr3411");
                Add(typeof(Gost2012_256SignatureDescription), Urn + "gostr34102012-gostr34112012-256");
                Add(typeof(Gost2012_512SignatureDescription), Urn + "gostr34102012-gostr34112012-512");

                AddOid("1.2.643.2.2.19", "GOST3410");
                AddOid("1.2.643.7.1.1.1.1", "GOST3410_2012_256");
                AddOid("1.2.643.7.1.1.1.2", "GOST3410_2012_512");
                // Хэш: и краткое имя, и полное имя класса (форматтеры сверяют OID по hash.ToString()).
                AddOid("1.2.643.2.2.9", "GOST3411", typeof(Gost3411CryptoServiceProvider).FullName);
                AddOid("1.2.643.7.1.1.2.2", "GOST3411_2012_256", typeof(Gost3411_2012_256CryptoServiceProvider).FullName);
                AddOid("1.2.643.7.1.1.2.3", "GOST3411_2012_512", typeof(Gost3411_2012_512CryptoServiceProvider).FullName);
                registered_ = true;
            }
        }

        private static void Add(Type type, params string[] names)
        {
            CryptoConfig.AddAlgorithm(type, names);
        }

        private static void AddOid(string oid, params string[] names)
        {
            // Mono 6.8: до первого обращения CryptoConfig не инициализирован (AddOID падает), а пара
            // может сохраниться наоборот; тогда регистрируется обратный порядок.
            CryptoConfig.MapNameToOID("SHA1");
            CryptoConfig.AddOID(oid, names);
            foreach (string name in names)
            {
                if (CryptoConfig.MapNameToOID(name) != oid)
                    CryptoConfig.AddOID(name, oid);
            }
        }
    }
}
