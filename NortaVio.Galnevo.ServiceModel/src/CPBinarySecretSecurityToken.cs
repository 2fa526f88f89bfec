using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security.Tokens;

namespace NortaVio.Galnevo.ServiceModel
{
    // BinarySecretSecurityToken устанавливает свое свойство SecurityKeys в null
    // BinarySecretSecurityToken можно унаследовать от InMemorySymmetricSecurityKey,
    // но если SecurityKeys == null, GenericXmlSecurityToken использует свойство Key,
    // и тип вычисленного ключа - InMemorySymmetricSecurityKey.

    public class CPBinarySecretSecurityToken : BinarySecretSecurityToken
    {
        /// <summary>
        /// Holds the one GOST key; this replaces the null that the base token exposes through
        /// SecurityKeys.
        /// </summary>
        private ReadOnlyCollection<SecurityKey> _securityKey;

        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            get
            {
                return _securityKey;
            }
        }

        /// <summary>
        /// The one-byte array only satisfies the base constructor. The real key material is the
        /// Gost28147 key wrapped as a CPInMemorySymmetricSecurityKey.
        /// </summary>
        public CPBinarySecretSecurityToken(Gost28147 key)
            : base(new byte[1])
        {
            List<SecurityKey> keyList = new List<SecurityKey>(1);
            keyList.Add(new CPInMemorySymmetricSecurityKey(key));
                _securityKey = keyList.AsReadOnly();
        }
    }
}
