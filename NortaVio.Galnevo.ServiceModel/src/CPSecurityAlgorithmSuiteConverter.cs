/*
 * Supplies replacement ConvertFrom and ConvertTo methods for SecurityAlgorithmSuiteConverter, a
 * type resolved by name from MasterServiceModel.DetouredAssembly. InitDetours gives that type and
 * this class to DetourHelper and asks it to detour each of the two methods by name. The
 * replacements map four configuration names to GOST algorithm suite objects and back, and hand
 * every other value to ConvertFromOld or ConvertToOld. Each call reports its path to
 * DetourTraceHelper: Call on entry, then CallSuccess, or CallIgnore before the fallback.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Детурченый класс <see cref="System.ServiceModel.Configuration.SecurityAlgorithmSuiteConverter"/>.
    /// </summary>
    internal class CPSecurityAlgorithmSuiteConverter
    {
        private static object _internalSyncObject;

        private static Type _originalType;
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object obj = new object();
                    System.Threading.Interlocked.CompareExchange(
                        ref _internalSyncObject, obj, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Оригинальный тип.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly originalAssembly = NortaVio.Galnevo.ServiceModel.MasterServiceModel.DetouredAssembly;
                    _originalType = originalAssembly.GetType("System.ServiceModel.Configuration.SecurityAlgorithmSuiteConverter", true);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Инициализация детуров в классе.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSecurityAlgorithmSuiteConverter));

            detourHelper.MakeOneDetourMethod("ConvertFrom");

            detourHelper.MakeOneDetourMethod("ConvertTo");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Получить адрес функции в оригинальном классе.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Builds a fresh DetourHelper for the same pair of types and returns the address
            // GetProcAddress reports for ConvertFrom only; ConvertTo has no counterpart here.
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSecurityAlgorithmSuiteConverter));
            return detourHelper.GetProcAddress("ConvertFrom");
        }

        /// <summary>
        /// Преобразование строки в метод шифрования.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            DetourTraceHelper.Call();

            // A non-string value, including null, skips the switch and goes straight to the
            // fallback. Matching is exact and case-sensitive: "BasicGost2012_256" returns
            // Gost2012_256AlgorithmSuite.BasicGost, while "basicgost" or "Basic256" reaches
            // ConvertFromOld.
            if (value is string)
                switch ((string)value)
                {
                    case "BasicGost":
                        DetourTraceHelper.CallSuccess();
                        return GostAlgorithmSuite.BasicGost;
                    case "BasicGostObsolete":
                        DetourTraceHelper.CallSuccess();
                        return GostAlgorithmSuite.BasicGostObsolete;
                    case "BasicGost2012_256":
                        DetourTraceHelper.CallSuccess();
                        return Gost2012_256AlgorithmSuite.BasicGost;
                    case "BasicGost2012_512":
                        DetourTraceHelper.CallSuccess();
                        return Gost2012_512AlgorithmSuite.BasicGost;
                }
            // CallSuccess is still reported after the fallback returns, but it is skipped if the
            // fallback throws.
            DetourTraceHelper.CallIgnore();
            object ret = ConvertFromOld(context, culture, value);
            DetourTraceHelper.CallSuccess();
            return ret;
        }

        /// <summary>
        /// Вызов оригинального метода.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public object ConvertFromOld(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // NoInlining keeps this a separate method rather than one the JIT folds into its
            // caller. When DetourHelper.NormalOldCalled() is true the body returns null; otherwise
            // the call is traced as critical and ends in OldCalledException naming the method.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException("SecurityAlgorithmSuiteConverter.ConvertFrom");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// Преобразование метода шифрования в строку.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            DetourTraceHelper.Call();

            // For the three GOST suite types destinationType is not consulted. For example, a
            // GostAlgorithmSuite whose IsObsoleteAlgorithSuite is true yields "BasicGostObsolete",
            // and otherwise "BasicGost".
            if (value is GostAlgorithmSuite)
            {
                DetourTraceHelper.CallSuccess();
                if (((GostAlgorithmSuite)value).IsObsoleteAlgorithSuite)
                    return "BasicGostObsolete";
                else
                    return "BasicGost";
            }
            else if (value is Gost2012_256AlgorithmSuite)
            {
                DetourTraceHelper.CallSuccess();
                return "BasicGost2012_256";
            }
            else if (value is Gost2012_512AlgorithmSuite)
            {
                DetourTraceHelper.CallSuccess();
                return "BasicGost2012_512";
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                // Any other value, including null, goes to ConvertToOld with all four arguments
                // unchanged.
                object ret = ConvertToOld(context, culture, value, destinationType);
                DetourTraceHelper.CallSuccess();
                return ret;
            }
        }

        /// <summary>
        /// Вызов оригинального метода.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public object ConvertToOld(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Same fallback rule as ConvertFromOld, with ConvertTo named in the exception.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException("SecurityAlgorithmSuiteConverter.ConvertTo");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }
    }
}
