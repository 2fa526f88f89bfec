// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the exception helpers NortaVio.Galnevo.MicrosoftIdentityModel calls by
// name; each gives the exception for its caller to throw.
using System;
using System.Configuration;

namespace Microsoft.IdentityModel
{
    internal static class DiagnosticUtil
    {
        internal static class ExceptionUtil
        {
            internal static Exception ThrowHelperError(Exception exception)
            {
                return exception;
            }

            internal static Exception ThrowHelperArgumentNull(string arg)
            {
                return new ArgumentNullException(arg);
            }

            internal static Exception ThrowHelperArgument(string arg, string message)
            {
                return new ArgumentException(message, arg);
            }

            internal static Exception ThrowHelperInvalidOperation(string message)
            {
                return new InvalidOperationException(message);
            }

            internal static Exception ThrowHelperConfigurationError(ConfigurationElement configElement, string propertyName, Exception inner)
            {
                return new ConfigurationErrorsException(propertyName + ": " + inner.Message, inner);
            }
        }
    }
}
