// Stand-in for MonoMod's generated On.RoR2.HealthComponent hooks: the real TakeDamageProcess runs through the chain of
// added hooks, the last added outermost.
using System;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;

        /// <summary>
        /// Hooks run only when this method is called, unlike MonoMod, where adding to the event
        /// detours the game's own TakeDamageProcess.
        /// </summary>
        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamageProcess call = (s, d) => s.TakeDamageProcessOrig(d);
            foreach (Delegate hook in TakeDamageProcess?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                orig_TakeDamageProcess inner = call;
                var h = (hook_TakeDamageProcess)hook;
                call = (s, d) => h(inner, s, d);
            }
            call(self, damageInfo);
        }
    }
}
