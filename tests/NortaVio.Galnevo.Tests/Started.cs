using System;
using System.Collections.Concurrent;
using System.IO;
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
        static Started()
        {
            // The provider stand-in keeps its key containers under this folder.
            Environment.SetEnvironmentVariable("NORTAVIO_KEYSTORE", Path.Combine(Path.GetTempPath(), "nortavio-tests-" + Guid.NewGuid().ToString("N")));
            Trace.Listeners.Add(new Collector());
            ManagedDetour.Start();
        }

        internal static void Ensure() { }

        internal static string[] Traces(string code)
        {
            return Collector.Lines.Where(l => l.Contains(" " + code + ":") || l.EndsWith(" " + code)).ToArray();
        }

        /// <summary>
        /// Keeps its lines itself: a trace from another thread must not wait for Started's type initializer.
        /// </summary>
        private sealed class Collector : TraceListener
        {
            internal static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            public override void Write(string message) { Lines.Enqueue(message); }
            public override void WriteLine(string message) { Lines.Enqueue(message); }
        }
    }
}
