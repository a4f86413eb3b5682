using EntityStates;
using EntityStates.Merc;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Bonds {

    /// <summary>The mirrors travel one after another onto the partner's moon, the moon freezes over, shatters, and throws waves of ice needles.</summary>
    public class IceMoonHaku : HakuKizunaPart {

        private const int shardsPerWave = 8;

        /// <summary>How small a mirror is once set on the moon, relative to its own scale.</summary>
        private const float setScale = 0.55f;

        /// <summary>Each mirror's direction on the moon — a Fibonacci lattice so they spread evenly. It turns with the moon.</summary>
        private Vector3[] ways;

        /// <summary>Where each mirror started its travel.</summary>
        private Vector3[] from;

        private Quaternion[] fromRotation;
        private bool[] set;

        /// <summary>The partner's moon anchor.</summary>
        private Transform Moon => Kizuna.Anchor(partner ? partner.gameObject : null, "Moon");

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            RaiseRing(-1f);
            int n = mirrors.Count;
            from = new Vector3[n];
            fromRotation = new Quaternion[n];
            set = new bool[n];
            ways = new Vector3[n];
            for (int i = 0; i < n; i++) {
                // the Fibonacci lattice — evenly spread on the sphere
                float lat = 1f - 2f * (i + 0.5f) / n, ring = Mathf.Sqrt(1f - lat * lat), turn = i * 2.39996f;
                ways[i] = new Vector3(Mathf.Cos(turn) * ring, lat, Mathf.Sin(turn) * ring);
            }
        }

        /// <summary>Mirror i's travel begins one gap later than the last.</summary>
        private float PullStart(int i) { return combo["pull"] + combo["pullGap"] * i; }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            // each mirror lets go in turn
            for (int i = 0; i < mirrors.Count; i++) {
                // A zero start position marks a mirror that has not yet begun its travel.
                if (from[i] != Vector3.zero || fixedAge < PullStart(i) || !mirrors[i].look) continue;
                from[i] = mirrors[i].look.transform.position;
                fromRotation[i] = mirrors[i].look.transform.rotation;
                Frost(from[i], 1f);
                Util.PlaySound(HakuSounds.ice, gameObject);
            }
            if (Passed("freeze")) Freeze();
            if (Passed("impact")) Shatter();
            // after the shatter, the waves of needles follow one another quickly
            int waves = Mathf.RoundToInt(combo["needleWaves"]);
            while (shattered && wavesDone < waves && fixedAge >= combo["impact"] + 0.05f * wavesDone) Shards(wavesDone++);
            if (Passed("burst")) LastBurst(false);
        }

        /// <summary>Where mirror i sits on the moon right now. Asked every frame, because the moon moves.</summary>
        private void OnMoon(int i, out Vector3 at, out Quaternion rotation) {
            var moon = Moon;
            // Without a moon anchor, the position comes from KizunaCombos.MoonAt.
            Vector3 center = moon ? moon.position : KizunaCombos.MoonAt(combo, target, age);
            Vector3 way = (moon ? moon.rotation : Quaternion.identity) * ways[i];
            float scale = mirrors[i].scale * setScale;
            rotation = Quaternion.LookRotation(way,
                Vector3.ProjectOnPlane(Vector3.up, way).sqrMagnitude > 0.01f ? Vector3.up : forward);
            // The mirror is pulled back by its middle height, 1.7 × scale, so its middle sits on
            // the moon's surface.
            at = center + way * combo["moonRadius"] - rotation * Vector3.up * (1.7f * scale);
        }

        public override void Update() {
            base.Update();
            // Mirrors stop being placed once the shell has shattered.
            if (combo == null || from == null || shattered) return;
            for (int i = 0; i < mirrors.Count; i++) {
                var mirror = mirrors[i];
                if (!mirror.look || from[i] == Vector3.zero) continue;
                OnMoon(i, out Vector3 at, out Quaternion rotation);
                float t = Mathf.Clamp01((age - PullStart(i)) / Mathf.Max(0.05f, combo["pullTime"]));
                // Smoothstep eases the travel in and out.
                float s = t * t * (3f - 2f * t);
                // the mirror arcs up and over on its way
                Vector3 arc = Vector3.up * (12f * s * (1f - s));
                mirror.look.transform.position = Vector3.Lerp(from[i], at, s) + arc;
                // The mirror makes one full turn about its face axis during the travel.
                mirror.look.transform.rotation = Quaternion.Slerp(fromRotation[i], rotation, s) * Quaternion.AngleAxis(360f * s, Vector3.forward);
                mirror.look.transform.localScale = Vector3.one * mirror.scale * Mathf.Lerp(1f, setScale, s);
                // The set effect plays only once per mirror.
                if (t >= 1f && !set[i]) {
                    set[i] = true;
                    if (HakuAssets.shatterQuietEffect)
                        EffectManager.SpawnEffect(HakuAssets.shatterQuietEffect, new EffectData { origin = at, scale = 0.7f }, false);
                }
            }
        }

        /// <summary>The seal closes, the moon coats over in ice and every mirror ripples.</summary>
        private void Freeze() {
            Seal();
            var moon = Moon;
            if (moon && !moon.GetComponent<IceCoat>()) moon.gameObject.AddComponent<IceCoat>();
            RippleAll(0.8f);
        }

        /// <summary>Whether the shell has shattered; the mirrors stop travelling then.</summary>
        private bool shattered;
        private int wavesDone;

        private void Shatter() {
            shattered = true;
            Vector3 at = target + Vector3.up * 1.5f;
            if (HakuAssets.shatterEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData { origin = at, scale = 6f }, false);
            // every third mirror bursts
            for (int i = 0; i < mirrors.Count; i++)
                if (i % 3 == 0) Burst(mirrors[i], false, 1.5f);
            Util.PlaySound(HakuSounds.shatter, gameObject);
        }

        /// <summary>One volley of eight ice needles fanned out around the target, each wave turned a little further, with a blast around it.</summary>
        private void Shards(int wave) {
            Vector3 mouth = target + Vector3.up * 1.5f;
            for (int i = 0; i < shardsPerWave; i++) {
                // Each wave is turned 19° further, so the needles of successive waves do not
                // overlap.
                Vector3 way = Quaternion.AngleAxis(360f * i / shardsPerWave + 19f * wave, Vector3.up) * forward;
                Vector3 at = mouth + way * 11f + Vector3.up * UnityEngine.Random.Range(-1f, 2f);
                HakuShots.Visual(HakuShots.Look.IceNeedle, mouth, at, 0.22f, null, 0u);
            }
            Util.PlaySound(HakuSounds.iceThrow, gameObject);
            Strike(mouth, 11f, combo["needleDamage"], 0.5f, false);
        }
    }
}
