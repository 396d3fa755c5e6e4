// Working replacement for MonoMod.RuntimeDetour: real detours, done through Lib.Harmony.
// A hook takes orig first, then the instance, then the arguments; the newest hook runs first,
// each orig calls the next older one and the last orig the original method. Void methods only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// Unlike MonoMod, where constructing a Hook applies it at once, this stub only stores the
        /// pair, and the detour starts with Apply.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => HookGen.HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set while the last orig calls the original method, so that its prefix lets it run.
        [ThreadStatic]
        private static MethodBase callingOriginal;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out var chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            chain.Add(hook);
        }

        /// <summary>
        /// In MonoMod, removing undoes the detour; here the Harmony prefix stays on the method and,
        /// once the chain is empty, lets the original run.
        /// </summary>
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out var chain)) chain.Remove(hook);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callingOriginal == __originalMethod)
            {
                callingOriginal = null;
                return true;
            }
            var chain = hooks[__originalMethod].ToArray();
            if (chain.Length == 0) return true;
            Call(__originalMethod, chain, chain.Length - 1, __instance, __args);
            return false;
        }

        private static void Call(MethodBase method, Delegate[] chain, int index, object self, object[] args)
        {
            if (index < 0)
            {
                callingOriginal = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }
            var hook = chain[index];
            var origType = hook.Method.GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Action<object[]> next = values => Call(method, chain, index - 1, values[0], values.Skip(1).ToArray());
            var orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))), parameters).Compile();
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }.Concat(args).ToArray(), null);
        }
    }
}
