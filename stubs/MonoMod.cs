// Stand-in for MonoMod's Hook (MonoMod.RuntimeDetour), handed on to Harmony: every call of the target runs the
// static handler, whose first parameter is an orig delegate that runs the original. Harmony's netstandard build is
// not served, so its net10.0 build, which the host brings (Lib.Harmony), is reached by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public sealed class Hook : IDisposable
    {
        static readonly Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", true);
        static readonly object harmony = Activator.CreateInstance(harmonyType, "standin.monomod.hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new Dictionary<MethodBase, Hook>();
        // Set while orig runs, so the prefix lets the original body through once.
        [ThreadStatic] static MethodBase bypass;

        readonly MethodBase target;
        readonly MethodInfo handler;

        public Hook(MethodBase from, MethodInfo to)
        {
            target = from;
            handler = to;
            // The dictionary keeps one Hook per target, so a later Hook on the same method takes
            // the earlier one's place, and disposing either Hook removes the entry. MonoMod
            // instead chains several hooks on one method.
            hooks[from] = this;
            bool returns = from is MethodInfo m && m.ReturnType != typeof(void);
            object prefix = Activator.CreateInstance(Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", true),
                typeof(Hook).GetMethod(returns ? nameof(PrefixReturning) : nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            MethodInfo patch = harmonyType.GetMethod("Patch");
            var args = new object[patch.GetParameters().Length];
            args[0] = from;
            args[1] = prefix;
            patch.Invoke(harmony, args);
        }

        public void Dispose()
        {
            if (!hooks.Remove(target)) return;
            Type patchType = Type.GetType("HarmonyLib.HarmonyPatchType, 0Harmony", true);
            harmonyType.GetMethod("Unpatch", new[] { typeof(MethodBase), patchType, typeof(string) })
                .Invoke(harmony, new[] { target, Enum.Parse(patchType, "Prefix"), "standin.monomod.hook" });
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
            => !Run(__originalMethod, __instance, __args, out _);

        static bool PrefixReturning(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
            => !Run(__originalMethod, __instance, __args, out __result);

        static bool Run(MethodBase original, object instance, object[] args, out object result)
        {
            result = null;
            if (bypass == original) { bypass = null; return false; }
            if (!hooks.TryGetValue(original, out Hook hook)) return false;
            var call = new List<object> { hook.Orig(instance) };
            if (!original.IsStatic) call.Add(instance);
            call.AddRange(args);
            try { result = hook.handler.Invoke(null, call.ToArray()); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            return true;
        }

        // A delegate of the handler's first parameter type that calls the original with the arguments it gets.
        Delegate Orig(object instance)
        {
            Type type = handler.GetParameters()[0].ParameterType;
            var parameters = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.Instance | BindingFlags.NonPublic),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Type returnType = type.GetMethod("Invoke").ReturnType;
            Expression body = returnType == typeof(void) ? call : Expression.Convert(call, returnType);
            return Expression.Lambda(type, body, parameters).Compile();
        }

        object CallOriginal(object[] values)
        {
            object self = target.IsStatic ? null : values[0];
            object[] args = target.IsStatic ? values : values.Skip(1).ToArray();
            bypass = target;
            try { return target.Invoke(self, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { bypass = null; }
        }
    }
}
