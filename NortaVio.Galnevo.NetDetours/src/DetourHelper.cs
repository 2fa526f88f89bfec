using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

namespace NortaVio.Galnevo.NetDetours
{
    /// <summary>
    /// Перенаправляет методы исходного типа на одноимённые методы detour-класса (Lib.Harmony).
    /// Тело исходного метода заменяется вызовом замены с теми же аргументами (для экземплярных
    /// методов this - исходный объект), а заглушка XxxOld / ctorOld detour-класса получает
    /// прежнее тело исходного метода. Второй detour того же метода встаёт в цепочку: его заглушка
    /// вызывает предыдущую замену.
    /// </summary>
    public sealed class DetourHelper
    {
        private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private const BindingFlags AllInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static readonly Harmony harmony_ = new Harmony("NortaVio.Galnevo.NetDetours");
        private static readonly object sync_ = new object();

        /// <summary>
        /// Для каждого перенаправленного метода (исходного или заглушки) - метод, который его теперь выполняет.
        /// </summary>
        private static readonly Dictionary<MethodBase, MethodBase> targets_ = new Dictionary<MethodBase, MethodBase>();

        private static int installed_;

        private readonly Type original_;
        private readonly Type detour_;

        public DetourHelper(Type original, Type detour)
        {
            if (original == null)
                throw new ArgumentNullException("original");
            if (detour == null)
                throw new ArgumentNullException("detour");
            original_ = original;
            detour_ = detour;
        }

        /// <summary>
        /// Перенаправляет каждую перегрузку метода name (в том числе get_X / set_X), для которой
        /// detour-класс имеет метод с тем же именем и параметрами; заглушка - nameOld.
        /// </summary>
        public void MakeOneDetourMethod(string name)
        {
            bool found = false;
            foreach (MethodInfo dst in detour_.GetMethods(AllDeclared).Where(m => m.Name == name))
            {
                MethodInfo src = FindMethod(original_, name, dst);
                if (src == null)
                    continue;
                MakeOneDetourMethod(src, dst, FindMethod(detour_, name + "Old", dst));
                found = true;
            }
            if (!found)
                throw NotFound(original_.FullName + "." + name, NotFoundSource.Method);
        }

        /// <summary>
        /// Перенаправляет перегрузку, заданную заглушкой XxxOld: метод Xxx с её параметрами.
        /// </summary>
        public void MakeOneDetourMethod(MethodInfo oldStub)
        {
            string name = oldStub.Name.EndsWith("Old", StringComparison.Ordinal)
                ? oldStub.Name.Substring(0, oldStub.Name.Length - 3) : oldStub.Name;
            MethodInfo src = FindMethod(original_, name, oldStub);
            if (src == null)
                throw NotFound(original_.FullName + "." + name, NotFoundSource.Method);
            MethodInfo dst = FindMethod(detour_, name, oldStub);
            if (dst == null)
                throw NotFound(detour_.FullName + "." + name, NotFoundSource.Method);
            MakeOneDetourMethod(src, dst, oldStub);
        }

        /// <summary>
        /// Перенаправляет каждый конструктор исходного типа, для которого detour-класс имеет
        /// конструктор с теми же параметрами; заглушка - ctorOld с ними же.
        /// </summary>
        public void MakeOneDetourConstructor()
        {
            bool found = false;
            foreach (ConstructorInfo dst in detour_.GetConstructors(AllInstance))
            {
                Type[] types = ParameterTypes(dst);
                ConstructorInfo src = original_.GetConstructor(AllInstance, null, types, null);
                if (src == null)
                    continue;
                MakeOneDetourMethod(src, dst, detour_.GetMethod("ctorOld", AllInstance, null, types, null));
                found = true;
            }
            if (!found)
                throw NotFound(original_.FullName + "..ctor", NotFoundSource.Constructor);
        }

        /// <summary>
        /// Перенаправляет конструктор с параметрами заглушки ctorOldStub.
        /// </summary>
        public void MakeOneDetourConstructor(MethodInfo ctorOldStub)
        {
            Type[] types = ParameterTypes(ctorOldStub);
            ConstructorInfo src = original_.GetConstructor(AllInstance, null, types, null);
            if (src == null)
                throw NotFound(original_.FullName + "..ctor", NotFoundSource.Constructor);
            ConstructorInfo dst = detour_.GetConstructor(AllInstance, null, types, null);
            if (dst == null)
                throw NotFound(detour_.FullName + "..ctor", NotFoundSource.Constructor);
            MakeOneDetourMethod(src, dst, ctorOldStub);
        }

        /// <summary>
        /// Перенаправляет src на dst; old (если задан) получает прежнее поведение src.
        /// Повторная установка той же пары ничего не меняет.
        /// </summary>
        public static void MakeOneDetourMethod(MethodBase src, MethodBase dst, MethodInfo old)
        {
            if (src == null)
                throw new ArgumentNullException("src");
            if (dst == null)
                throw new ArgumentNullException("dst");
            lock (sync_)
            {
                MethodBase current;
                if (targets_.TryGetValue(src, out current))
                {
                    if (current == dst)
                        return;
                    if (old != null)
                    {
                        // Цепочка: заглушка новой замены вызывает прежнюю замену.
                        targets_[old] = current;
                        harmony_.Patch(old, transpiler: new HarmonyMethod(RedirectMethod));
                    }
                }
                else if (old != null)
                {
                    harmony_.CreateReversePatcher(src, new HarmonyMethod(old)).Patch();
                }
                targets_[src] = dst;
                harmony_.Patch(src, transpiler: new HarmonyMethod(RedirectMethod));
                Volatile.Write(ref installed_, 1);
            }
        }

        public IntPtr GetProcAddress(string name)
        {
            MethodInfo src = original_.GetMethods(AllDeclared).FirstOrDefault(m => m.Name == name);
            if (src == null)
                throw NotFound(original_.FullName + "." + name, NotFoundSource.Method);
            return GetProcAddress(src);
        }

        public static IntPtr GetProcAddress(MethodBase method)
        {
            return method.MethodHandle.GetFunctionPointer();
        }

        public IntPtr GetConstructorProcAddress()
        {
            foreach (ConstructorInfo dst in detour_.GetConstructors(AllInstance))
            {
                ConstructorInfo src = original_.GetConstructor(AllInstance, null, ParameterTypes(dst), null);
                if (src != null)
                    return GetProcAddress(src);
            }
            throw NotFound(original_.FullName + "..ctor", NotFoundSource.Constructor);
        }

        /// <summary>
        /// Тело заглушки XxxOld выполняется законно, только пока ни один detour не установлен.
        /// </summary>
        public static bool NormalOldCalled()
        {
            return Volatile.Read(ref installed_) == 0;
        }

        private static readonly MethodInfo RedirectMethod =
            typeof(DetourHelper).GetMethod("Redirect", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Harmony transpiler: новое тело - вызов метода из targets_ со всеми аргументами.
        /// </summary>
        private static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodBase target = targets_[original];
            int count = original.GetParameters().Length + (original.IsStatic ? 0 : 1);
            for (int i = 0; i < count; i++)
                yield return new CodeInstruction(OpCodes.Ldarg, i);
            yield return new CodeInstruction(OpCodes.Call, target);
            yield return new CodeInstruction(OpCodes.Ret);
        }

        /// <summary>
        /// Метод type с именем name и параметрами like: те же типы или (для внутренних типов
        /// хоста) параметр like, принимающий тип параметра метода.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, MethodBase like)
        {
            Type[] types = ParameterTypes(like);
            MethodInfo[] candidates = type.GetMethods(AllDeclared)
                .Where(m => m.Name == name && m.GetParameters().Length == types.Length).ToArray();
            return candidates.FirstOrDefault(m => ParameterTypes(m).SequenceEqual(types))
                ?? candidates.FirstOrDefault(m => ParameterTypes(m).Zip(types, (a, b) => b.IsAssignableFrom(a) || a.IsAssignableFrom(b)).All(x => x));
        }

        private static Type[] ParameterTypes(MethodBase method)
        {
            return method.GetParameters().Select(p => p.ParameterType).ToArray();
        }

        private static SourceFunctionNotFoundException NotFound(string function, NotFoundSource source)
        {
            var ex = new SourceFunctionNotFoundException(function, source);
            DetourTraceHelper.ErrorSourceNotFound(ex);
            return ex;
        }
    }
}
