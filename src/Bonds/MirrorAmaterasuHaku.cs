using System.Collections.Generic;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using UnityEngine;
using static HakuMod.Survivors.Haku.Components.HakuSkillStateBase;

namespace HakuMod.Survivors.Haku.Bonds {

    /// <summary>The Amaterasu dance. The mirrors rise around the target, the low ones turned toward it, the rest facing it; the seal closes, the mirrors light one after another, some with black flames, and the burst ends it.</summary>
    public class MirrorAmaterasuHaku : HakuKizunaPart {

        private int litDone;

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            int count = KizunaCombos.AmaterasuMirrorCount(combo);
            int low = Mathf.RoundToInt(combo["lowCount"]);
            float scale = combo["mirrorScale"];
            for (int i = 0; i < count; i++) {
                Vector3 origin = KizunaCombos.AmaterasuMirror(combo, target, forward, i);
                // The low mirrors face the target at their own height; the rest look straight at
                // it.
                if (i < low)
                    RaiseToward(origin, new Vector3(target.x, origin.y, target.z), scale, 0.03f * i);
                else
                    Raise(origin, target - origin, Vector3.up, scale, 0.03f * i);
            }
            Risen();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            if (Passed("eye")) Seal();
            // The while loop lights every mirror whose beam time has passed since the last tick.
            while (litDone < mirrors.Count && fixedAge >= KizunaCombos.AmaterasuBeam(combo, litDone))
                Light(mirrors[litDone], litDone++);
            if (Passed("shatter")) {
                // The flames are put out before the burst.
                ClearFlames();
                LastBurst(true);
            }
        }

        /// <summary>A mirror lights: it ripples, and every third one catches black flames.</summary>
        private void Light(Mirror mirror, int index) {
            Ripple(mirror, 1.3f);
            var flame = Kizuna.Shared("SasukeMangekyou.BlackFlames");
            // Flames go only on every third mirror, and only when the mirror and the shared flame
            // both exist.
            if (!flame || !mirror.look || index % 3 != 0) return;
            var burn = Instantiate(flame, mirror.look.transform);
            // The flame is parented to the mirror, so it follows the mirror and is destroyed with
            // it.
            burn.transform.localPosition = Vector3.up * 1.7f;
            burn.transform.localRotation = Quaternion.identity;
            burn.transform.localScale = Vector3.one * 0.7f;
            burn.SetActive(true);
            flames.Add(burn);
        }

        /// <summary>The black flames burning on the mirrors.</summary>
        private readonly List<GameObject> flames = new List<GameObject>();

        /// <summary>Puts the flames out.</summary>
        private void ClearFlames() {
            foreach (var burn in flames) if (burn) Destroy(burn);
            flames.Clear();
        }

        /// <summary>The flames leave with the stance.</summary>
        public override void OnExit() {
            // Flames are also cleared when the state ends early.
            ClearFlames();
            base.OnExit();
        }
    }
}
