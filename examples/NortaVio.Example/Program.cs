using System;
using System.Diagnostics;
using System.IO;
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Example
{
    /// <summary>
    /// Calls the start, prints what it installed (its trace lines), then signs and verifies a file with a GOST key.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            ManagedDetour.Start();

            string file = args.Length > 0 ? args[0] : typeof(Program).Assembly.Location;
            using (var key = new Gost3410_2012_256CryptoServiceProvider())
            {
                byte[] hash = Gost3411_2012_256.Create().ComputeHash(File.ReadAllBytes(file));
                byte[] signature = new Gost2012_256SignatureFormatter(key).CreateSignature(hash);
                Console.WriteLine("{0}: GOST R 34.10-2012 signature verifies: {1}", Path.GetFileName(file),
                    new Gost2012_256SignatureDeformatter(key).VerifySignature(hash, signature));
            }
        }
    }
}
