// Stand-in for MonoMod.RuntimeDetour's Hook: calling the hooked method runs the handler instead,
// with a delegate to the original first, then the instance, then the arguments. The detour itself
// is made by Lib.Harmony (net10.0 build); the netstandard2.1 build only gives the plugin its
// reference.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
#if NET
        static readonly Dictionary<MethodBase, Hook> active = new Dictionary<MethodBase, Hook>();
        static readonly Harmony Harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        // Set just before the original is called through its delegate, so that one call passes by.
        [ThreadStatic] static MethodBase passThrough;

        readonly MethodBase from;
        readonly MethodInfo to;
        readonly Delegate original;
#endif

        public Hook(MethodBase from, MethodInfo to)
        {
#if NET
            this.from = from;
            this.to = to;
            original = MakeOriginal(to.GetParameters()[0].ParameterType);
            lock (active) active.Add(from, this);
            var prefix = ((MethodInfo)from).ReturnType == typeof(void) ? nameof(PrefixVoid) : nameof(Prefix);
            Harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
#else
            throw new PlatformNotSupportedException("Detours are made by the net10.0 build.");
#endif
        }

        public void Dispose()
        {
#if NET
            lock (active)
                if (!active.Remove(from)) return;
            Harmony.Unpatch(from, HarmonyPatchType.Prefix, Harmony.Id);
#endif
        }

#if NET
        // A delegate of the handler's first parameter type that calls the original method.
        Delegate MakeOriginal(Type delegateType)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var args = Expression.Variable(typeof(object[]));
            var result = Expression.Variable(typeof(object));
            var body = new List<Expression>
            {
                Expression.Assign(args, Expression.NewArrayInit(typeof(object),
                    parameters.Select(p => Expression.Convert(p, typeof(object))))),
                Expression.Assign(result, Expression.Call(Expression.Constant(this), nameof(CallOriginal), null, args))
            };
            for (var i = 0; i < parameters.Length; i++)
                if (parameters[i].IsByRef)
                    body.Add(Expression.Assign(parameters[i],
                        Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), parameters[i].Type)));
            if (invoke.ReturnType != typeof(void))
                body.Add(Expression.Convert(result, invoke.ReturnType));
            return Expression.Lambda(delegateType, Expression.Block(invoke.ReturnType, new[] { args, result }, body), parameters).Compile();
        }

        object CallOriginal(object[] all)
        {
            var instance = from.IsStatic ? null : all[0];
            var args = from.IsStatic ? all : all.Skip(1).ToArray();
            passThrough = from;
            try { return from.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null); }
            finally
            {
                passThrough = null;
                args.CopyTo(all, all.Length - args.Length);
            }
        }

        object CallHandler(object instance, object[] args)
        {
            var call = new List<object> { original };
            if (!from.IsStatic) call.Add(instance);
            call.AddRange(args);
            var all = call.ToArray();
            var result = to.Invoke(null, BindingFlags.DoNotWrapExceptions, null, all, null);
            Array.Copy(all, all.Length - args.Length, args, 0, args.Length);
            return result;
        }

        static bool PassesBy(MethodBase method, out Hook hook)
        {
            lock (active) active.TryGetValue(method, out hook);
            if (hook == null || passThrough != method) return hook == null;
            passThrough = null;
            return true;
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (PassesBy(__originalMethod, out var hook)) return true;
            hook.CallHandler(__instance, __args);
            return false;
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (PassesBy(__originalMethod, out var hook)) return true;
            __result = hook.CallHandler(__instance, __args);
            return false;
        }
#endif
    }
}
