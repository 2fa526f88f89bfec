// Stand-in for the CardSpace service's exceptions (not the real host): the three NortaVio.Galnevo.Infocard builds by
// their message constructor.
using System;

namespace Microsoft.InfoCards
{
    public class TrustExchangeException : Exception
    {
        public TrustExchangeException(string message) : base(message) { }
    }

    public class IdentityValidationException : Exception
    {
        public IdentityValidationException(string message) : base(message) { }
    }

    public class InfoCardArgumentException : ArgumentException
    {
        public InfoCardArgumentException(string message) : base(message) { }
    }
}
