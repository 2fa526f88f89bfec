using System;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.Rtc
{
    /// <summary>
    /// Class MasterRtc.
    /// </summary>
    internal class MasterRtc
    {
        /// <summary>
        /// Get detoured classes.
        /// </summary>
        /// <returns>Array of detoured classes.</returns>
        internal static System.Type[] GetDetouredTypes()
        {
            // Each type listed here is expected to provide its own detour setup; adding a class to
            // this array exposes it for detouring.
            System.Type[] types = new System.Type[] {
                    typeof(CPCertificate)
                };
            return types;
        }

    }
}
