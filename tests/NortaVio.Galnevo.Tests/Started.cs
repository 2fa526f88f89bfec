using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// Runs the product's start once per test process, with a listener that keeps its trace lines.
    /// </summary>
    internal static class Started
    {
        private static readonly ConcurrentQueue<string> lines_ = new ConcurrentQueue<string>();

        static Started()
        {
            Trace.Listeners.Add(new Collector());
            ManagedDetour.Start();
        }

        internal static void Ensure() { }

        internal static string[] Traces(string code)
        {
            return lines_.Where(l => l.Contains(" " + code + ":") || l.EndsWith(" " + code)).ToArray();
        }

        private sealed class Collector : TraceListener
        {
            public override void Write(string message) { lines_.Enqueue(message); }
            public override void WriteLine(string message) { lines_.Enqueue(message); }
        }
    }
}
