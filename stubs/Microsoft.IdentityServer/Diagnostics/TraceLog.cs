// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host): its
// trace log, writing errors to System.Diagnostics.Trace under the log's source name.
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.IdentityServer.Diagnostics
{
    public class TraceLog
    {
        private readonly string source_;

        public TraceLog(string source)
        {
            source_ = source;
        }

        public void Error(string format, params object[] args)
        {
            Trace.TraceError(source_ + ": " + string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
}
