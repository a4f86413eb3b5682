// Stand-in for MonoMod HookGen's On.* events (MMHOOK_RoR2) for HUD.Awake and ContextManager.Update: the game method
// runs through the chain of added hooks, the last added outermost.
using System.Collections.Generic;

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        private static readonly List<hook_Awake> awakeHooks = new List<hook_Awake>();
        public static event hook_Awake Awake { add => awakeHooks.Add(value); remove => awakeHooks.Remove(value); }

        internal static void Invoke(global::RoR2.UI.HUD self, orig_Awake original)
        {
            orig_Awake call = original;
            foreach (hook_Awake hook in awakeHooks.ToArray()) { orig_Awake inner = call; call = s => hook(inner, s); }
            call(self);
        }
    }

    public static class ContextManager
    {
        public delegate void orig_Update(global::RoR2.UI.ContextManager self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ContextManager self);
        private static readonly List<hook_Update> updateHooks = new List<hook_Update>();
        public static event hook_Update Update { add => updateHooks.Add(value); remove => updateHooks.Remove(value); }

        internal static void Invoke(global::RoR2.UI.ContextManager self, orig_Update original)
        {
            orig_Update call = original;
            foreach (hook_Update hook in updateHooks.ToArray()) { orig_Update inner = call; call = s => hook(inner, s); }
            call(self);
        }
    }
}
