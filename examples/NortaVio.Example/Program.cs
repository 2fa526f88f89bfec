using System;
using System.Diagnostics;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Example
{
    /// <summary>
    /// Calls the start and prints what it installed (its trace lines).
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            ManagedDetour.Start();
        }
    }
}
