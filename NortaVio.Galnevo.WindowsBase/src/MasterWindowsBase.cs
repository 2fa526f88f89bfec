/*
 * Lists the types whose methods are detoured in this assembly; the array holds one entry.
 */
using System;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.WindowsBase
{
    /// <summary>
    /// Для глобального управления детуриованием
    /// </summary>
    class MasterWindowsBase
    {
        internal static Type[] GetDetouredTypes()
        {
            // A fresh array is built on each call.
            Type[] types = {
                               typeof (CPXmlDigitalSignatureProcessor),
                           };
            return types;
        }
    }
}
