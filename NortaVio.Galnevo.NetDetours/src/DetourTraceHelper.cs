using System;
using System.Diagnostics;
using System.Globalization;

namespace NortaVio.Galnevo.NetDetours
{
    /// <summary>
    /// Трассировка detour-вызовов: каждый метод пишет свой DetourInfoCode в System.Diagnostics.Trace
    /// (категория "NortaVio.Galnevo.NetDetours"). Уровень задаёт переключатель с тем же именем
    /// (по умолчанию Info; Verbose показывает каждый detour-вызов).
    /// </summary>
    public static class DetourTraceHelper
    {
        internal const string Category = "NortaVio.Galnevo.NetDetours";

        private static readonly TraceSwitch switch_ = new TraceSwitch(Category, "Detour trace level", "Info");

        public static void Call() { Write(DetourInfoCode.Call, null); }

        public static void CallGost() { Write(DetourInfoCode.CallGost, null); }

        public static void CallNotGost() { Write(DetourInfoCode.CallNotGost, null); }

        public static void CallIgnore() { Write(DetourInfoCode.CallIgnore, null); }

        public static void CallSuccess() { Write(DetourInfoCode.CallSuccess, null); }

        public static void CriticalOldCalled(Exception ex) { Write(DetourInfoCode.CriticalOldCalled, ex.Message); }

        public static void ErrorSourceNotFound(Exception ex) { Write(DetourInfoCode.ErrorSourceNotFound, ex.Message); }

        public static void InfoInitDetourAssemblyStart() { Write(DetourInfoCode.InfoInitDetourAssemblyStart, CallerType()); }

        public static void InfoInitDetourAssemblySuccess() { Write(DetourInfoCode.InfoInitDetourAssemblySuccess, CallerType()); }

        public static void DebugMessage(string message) { Write(DetourInfoCode.DebugRuntime, message); }

        /// <summary>
        /// Пишет код с сообщением, если уровень переключателя его пропускает.
        /// </summary>
        internal static void Write(DetourInfoCode code, string message)
        {
            if (switch_.Level < LevelOf(code))
                return;
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "0x{0:X8} {1}{2}",
                (int)code, code, message == null ? string.Empty : ": " + message), Category);
        }

        private static TraceLevel LevelOf(DetourInfoCode code)
        {
            // Верхние два бита - важность; биты 14-15 отделяют Verbose и Debug от Info.
            uint value = (uint)code;
            switch (value >> 30)
            {
                case 3: return TraceLevel.Error;
                case 2: return TraceLevel.Warning;
                case 1: return (value & 0xC000) == 0 ? TraceLevel.Info : TraceLevel.Verbose;
                default: return TraceLevel.Info;
            }
        }

        private static string CallerType()
        {
            var method = new StackFrame(2).GetMethod();
            return method == null || method.DeclaringType == null ? null : method.DeclaringType.FullName;
        }
    }
}
