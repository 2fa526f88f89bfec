/*
 * Holds one process-wide trace log named "STS", created once by the static constructor and exposed
 * through a read-only property.
 */
namespace NortaVio.Galnevo.MicrosoftIdentityServer.Service
{
    class CPDebugLog
    {
        private static CPTraceLog _securityTokenServiceTraceLog;

        public static CPTraceLog SecurityTokenServiceTraceLog {
            get {
                return _securityTokenServiceTraceLog;
            }
        }

        static CPDebugLog() {
            _securityTokenServiceTraceLog = new CPTraceLog("STS");
        }
    }
}
