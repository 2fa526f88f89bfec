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
            GC.KeepAlive(typeof(Microsoft.Rtc.MRAS.Crypto)); // NortaVio.NET.MRAS finds its host among the loaded assemblies
            // NortaVio.Galnevo.InfoPath.Server reads its settings from HKLM: Mono keeps it under MONO_REGISTRY_PATH, here a folder of this run.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "nortavio-registry-" + Guid.NewGuid().ToString("N")));
            // NortaVio.Galnevo.InfoPath.Server looks the forms server up by the name given it first (GetDetouredProcAddress stores it once): the stand-in's.
            NortaVio.Galnevo.InfoPath.Server.DocumentLifetime.CPSignature.GetDetouredProcAddress(typeof(Microsoft.Office.InfoPath.Server.DocumentLifetime.Signature).Assembly.GetName());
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
