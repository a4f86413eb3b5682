using EntityStates;
using EntityStates.Merc;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using static HakuMod.Survivors.Haku.Components.HakuSkillStateBase;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>The ice song dance. The ring of mirrors rises and each mirror rings in turn with a small blast; then the ring seals, throws needles inward and bursts.</summary>
    public class IceSongHaku : HakuKizunaPart {

        /// <summary>How far and how long a mirror trembles when it rings.</summary>
        private const float trembleAngle = 6f;
        private const float trembleTime = 0.35f;

        private int echoesDone;
        private float[] rungAt;

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            RaiseRing(-1f);
            rungAt = new float[mirrors.Count];
            // Starting at -10 keeps every mirror still until it first rings.
            for (int i = 0; i < rungAt.Length; i++) rungAt[i] = -10f;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            // each mirror rings in turn
            while (echoesDone < mirrors.Count
                && fixedAge >= combo["echo"] + combo["echoGap"] * echoesDone) Ring(echoesDone++);
            if (Passed("song")) Seal();
            if (Passed("implode")) {
                RippleAll(1.4f);
                foreach (var mirror in mirrors)
                    HakuShots.Visual(HakuShots.Look.IceNeedle, Center(mirror), target + Vector3.up + Random.insideUnitSphere, 0.18f, null, 0u);
                Util.PlaySound(HakuSounds.iceThrow, gameObject);
            }
            if (Passed("burst")) LastBurst(false);
        }

        /// <summary>One mirror rings — it ripples and trembles, frost puffs where it stands, and a small blast goes off near it.</summary>
        private void Ring(int k) {
            var mirror = mirrors[k];
            rungAt[k] = age;
            Ripple(mirror, 1.5f);
            if (HakuAssets.shatterQuietEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterQuietEffect, new EffectData { origin = mirror.center, scale = 0.8f }, false);
            Util.PlaySound(HakuSounds.ice, gameObject);
            Strike(Vector3.Lerp(mirror.center, target + Vector3.up, 0.3f), combo["echoRadius"], combo["echoDamage"], 0.5f, false);
        }

        public override void Update() {
            base.Update();
            if (rungAt == null) return;
            for (int i = 0; i < mirrors.Count && i < rungAt.Length; i++) {
                var mirror = mirrors[i];
                if (!mirror.look) continue;
                float since = age - rungAt[i];
                float tip = since >= 0f && since < trembleTime
                    ? Mathf.Sin(since * 70f) * trembleAngle * (1f - since / trembleTime) : 0f;
                // The rotation is rebuilt each frame from the stored rotation, so the tip never
                // accumulates.
                mirror.look.transform.rotation = mirror.rotation * Quaternion.Euler(0f, 0f, tip);
            }
        }
    }
}
