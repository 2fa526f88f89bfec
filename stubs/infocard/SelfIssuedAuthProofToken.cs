// Stand-in for the CardSpace service's SelfIssuedAuthProofToken (not the real host): the proof token
// of a self-issued card, whose one key is the symmetric key it is made with.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;

namespace Microsoft.InfoCards
{
    public class SelfIssuedAuthProofToken : SecurityToken
    {
        private readonly string m_id = "uuid-" + Guid.NewGuid().ToString();
        private readonly DateTime m_validFrom = DateTime.UtcNow;
        private readonly DateTime m_expiration;
        private InMemorySymmetricSecurityKey m_securityKey;
        private ReadOnlyCollection<SecurityKey> m_securityKeys;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelfIssuedAuthProofToken(InMemorySymmetricSecurityKey securityKey, DateTime expiration)
        {
            m_securityKey = securityKey;
            m_securityKeys = new List<SecurityKey> { securityKey }.AsReadOnly();
            m_expiration = expiration;
        }

        public override string Id { get { return m_id; } }

        public override DateTime ValidFrom { get { return m_validFrom; } }

        public override DateTime ValidTo { get { return m_expiration; } }

        public override ReadOnlyCollection<SecurityKey> SecurityKeys { get { return m_securityKeys; } }
    }
}
