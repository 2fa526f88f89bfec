using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace NortaVio.Galnevo.NetDetours
{
    /// <summary>
    /// Старт управляемых detour-ов: загружает сборки продукта, лежащие рядом с этой
    /// (NortaVio.*.dll и .exe), находит в них классы Master* (статический GetDetouredTypes()),
    /// учитывает их isDetourNeeded и вызывает InitDetours() каждого перечисленного типа.
    /// Тип, хост которого отсутствует, трассируется, остальные устанавливаются.
    /// </summary>
    public static class ManagedDetour
    {
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private static int started_;

        /// <summary>
        /// Устанавливает все detour-ы один раз за время жизни процесса; повторный вызов ничего не делает.
        /// </summary>
        public static void Start()
        {
            if (Interlocked.Exchange(ref started_, 1) != 0)
                return;
            DetourTraceHelper.Write(DetourInfoCode.InfoInitDefaultDomain, AppDomain.CurrentDomain.FriendlyName);
            // CodeBase, а не Location: при теневом копировании (ASP.NET, тестовые хосты) сборки лежат рядом с оригиналом.
            string folder = Path.GetDirectoryName(new Uri(typeof(ManagedDetour).Assembly.CodeBase).LocalPath);
            // NortaVio.Galnevo идёт раньше сборок, чьи имена его продолжают.
            foreach (string file in Directory.GetFiles(folder, "NortaVio.*.dll").Concat(Directory.GetFiles(folder, "NortaVio.*.exe"))
                .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (Exception ex)
                {
                    DetourTraceHelper.Write(DetourInfoCode.CriticalLoadAssembly, file + ": " + ex.Message);
                    continue;
                }
                foreach (Type master in LoadableTypes(assembly).Where(IsMaster))
                    InstallMaster(master);
            }
        }

        private static void InstallMaster(Type master)
        {
            Type[] types;
            try
            {
                // Чтение DetouredAssembly находит хост; Master вроде NortaVio.Galnevo.MicrosoftIdentityServer выставляет при этом isDetourNeeded.
                PropertyInfo host = master.GetProperty("DetouredAssembly", AnyStatic);
                if (host != null)
                    host.GetValue(null, null);
                FieldInfo needed = master.GetField("isDetourNeeded", AnyStatic);
                if (needed != null && !(bool)needed.GetValue(null))
                {
                    DetourTraceHelper.Write(DetourInfoCode.InfoAssemblyDetourInstallSkipped, master.FullName);
                    return;
                }
                types = (Type[])master.GetMethod("GetDetouredTypes", AnyStatic, null, Type.EmptyTypes, null).Invoke(null, null);
            }
            catch (Exception ex)
            {
                DetourTraceHelper.Write(DetourInfoCode.CriticalMakeOneAssemblyException, master.FullName + ": " + Inner(ex).Message);
                return;
            }
            int installed = 0;
            foreach (Type type in types)
            {
                try
                {
                    type.GetMethod("InitDetours", AnyStatic, null, Type.EmptyTypes, null).Invoke(null, null);
                    installed++;
                }
                catch (Exception ex)
                {
                    DetourTraceHelper.Write(DetourInfoCode.CriticalDetourGroupException, type.FullName + ": " + Inner(ex).Message);
                }
            }
            DetourTraceHelper.Write(DetourInfoCode.InfoAssemblyDetoured,
                string.Format("{0}: {1} of {2}", master.FullName, installed, types.Length));
        }

        private static bool IsMaster(Type type)
        {
            try
            {
                return type.GetMethod("GetDetouredTypes", AnyStatic, null, Type.EmptyTypes, null) != null;
            }
            catch (Exception)
            {
                // Тип, чьи члены ссылаются на отсутствующий хост, Master-ом не является.
                return false;
            }
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        private static Exception Inner(Exception ex)
        {
            return ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        }
    }
}
