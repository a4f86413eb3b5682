using EntityStates;
using EntityStates.Merc;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using UnityEngine;
using static HakuMod.Survivors.Haku.Components.HakuSkillStateBase;

namespace HakuMod.Survivors.Haku.Bonds {

    /// <summary>The mirror fireball dance. The ring of mirrors rises and each mirror ripples as the fireball bounces off it; then the seal closes, the needle waves follow and the burst ends it.</summary>
    public class MirrorFireballHaku : HakuKizunaPart {

        private int bouncesSeen;

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            RaiseRing(-1f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            // ripple each mirror the fireball has bounced off so far
            int mirrorCount = KizunaCombos.HakuMirrorCount(combo);
            // The check uses <= mirrorCount, so bounces 0 to mirrorCount are all seen.
            while (bouncesSeen <= mirrorCount && fixedAge >= KizunaCombos.FireballBounce(combo, bouncesSeen)) {
                int index = KizunaCombos.FireballMirror(combo, bouncesSeen++);
                // The bounce's mirror index may lie beyond the mirrors raised, so it is checked
                // first.
                if (index < mirrors.Count) Ripple(mirrors[index], 1.5f);
            }
            if (Passed("close")) Seal();
            NeedleWaves();
            if (Passed("burst")) LastBurst(false);
        }
    }

}
