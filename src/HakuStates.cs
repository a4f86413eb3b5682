/*
 * Registers each entity state type the survivor uses with Modules.Content, grouped by the skill or
 * feature it belongs to.
 */
using HakuMod.Survivors.Haku.SkillStates;

namespace HakuMod.Survivors.Haku
{
    public static class HakuStates
    {
        public static void Init()
        {
            // The basic states
            Modules.Content.AddEntityState(typeof(HakuMain));
            Modules.Content.AddEntityState(typeof(HakuIntro));

            // Primary skill
            Modules.Content.AddEntityState(typeof(HakuPrimary));
            // Besides HakuPrimary, the primary slot has three states: a throw, a mirror volley and
            // a dive kick, the three cases the senbon description lists.
            Modules.Content.AddEntityState(typeof(SenbonThrow));
            Modules.Content.AddEntityState(typeof(MirrorVolley));
            Modules.Content.AddEntityState(typeof(DiveKick));

            // Secondary Skill
            Modules.Content.AddEntityState(typeof(Sensatsu));

            // Utility skill
            Modules.Content.AddEntityState(typeof(PlaceMirror));
            // Entering and leaving a mirror are states of their own next to PlaceMirror.
            Modules.Content.AddEntityState(typeof(InMirror));
            Modules.Content.AddEntityState(typeof(ExitMirror));

            // Special skill
            Modules.Content.AddEntityState(typeof(TsubameFubuki));

            // The mirror dome
            Modules.Content.AddEntityState(typeof(RaiseDome));
            Modules.Content.AddEntityState(typeof(MirrorDance));
        }
    }
}
