using System.Collections.Generic;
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
    /// <summary>The ice dragon bond. The mirror dome closes over the dragon.</summary>
    public class IceDragonHaku : KizunaPart {

        /// <summary>How long the dragon takes to freeze over.</summary>
        private const float freezeTime = 0.4f;

        /// <summary>Height of a pane's middle above its base, per unit of mirror scale.</summary>
        private const float glassMiddle = 1.7f;

        private readonly List<Mirror> mirrors = new List<Mirror>();
        private readonly List<float> waveHits = new List<float>();

        /// <summary>The dome's floor.</summary>
        private GameObject floor;

        /// <summary>How many volleys of needles have gone out.</summary>
        private int wavesFired;

        private bool holding;

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Vector3 from = characterBody.footPosition;
            // The start position is taken before Appear moves the character, so frost blooms at
            // both the old spot and the new one.
            Appear(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            Frost(from);
            Frost(characterBody.footPosition);
            Util.PlaySound(HakuSounds.flash, gameObject);
            PlayAnimation("Gesture, Override", "Raise", "ThrowBomb.playbackRate", 0.9f, 0f);
            StormVoice.Say(gameObject, HakuVoiceLines.Dome, 1f, true);
            if (HakuAssets.sealFlashEffect)
                EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
            RaiseDome();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            Hold();
            Face(target - characterBody.footPosition);

            if (Passed("freeze")) Freeze();
            // The flag makes SealHold play only once, 0.3 s after the freeze mark, rather than on
            // every later frame.
            if (!holding && Since("freeze") >= 0.3f) {
                holding = true;
                PlayAnimation("Gesture, Override", "SealHold");
            }
            if (Passed("impact")) Shatter();
            Needles();
            if (Passed("burst")) Last();
        }

        /// <summary>The dome rises: every ring of panes around the target, each pane growing in a little after the last, then the floor and the mist.</summary>
        private void RaiseDome() {
            float radius = combo["domeRadius"];
            // The pane size follows the dome radius. A radius of 16 gives a scale of 2.2, so
            // middleHeight is 1.7 × 2.2 = 3.74.
            float mirrorScale = 2.2f * radius / 16f;
            float middleHeight = glassMiddle * mirrorScale;
            Quaternion axial = Quaternion.LookRotation(forward);

            int made = 0;
            foreach (var (n, elevation) in rings) {
                // Raised rings are turned by half a step so their panes sit between the panes
                // below. For 8 panes that is 22.5°; the ground ring is not turned.
                float step = elevation > 0f ? 180f / n : 0f;
                for (int i = 0; i < n; i++) {
                    Vector3 outward = axial * (Quaternion.Euler(0f, step + 360f * i / n, 0f) * Vector3.forward);
                    // This tilts the outward direction upward by the ring's elevation, about the
                    // horizontal axis beside it.
                    Vector3 normal = Quaternion.AngleAxis(elevation, Vector3.Cross(outward, Vector3.up)) * outward;
                    Vector3 eye = -normal;
                    // each pane faces the middle, kept upright
                    Vector3 upper = elevation > 0f
                        ? Vector3.Cross(Vector3.Cross(eye, Vector3.up), eye).normalized
                        : Vector3.up;
                    // The up vector is flipped if it points down, so no pane hangs upside down.
                    if (upper.y < 0f) upper = -upper;
                    Quaternion rotation = Quaternion.LookRotation(eye, upper);

                    // the ground ring stands on the ground
                    Vector3 center = target + normal * radius;
                    // Only ground-ring panes are snapped to the ground. Their middle sits middleHeight
                    // above it, so the pane's base rests on the ground.
                    if (elevation <= 0f) center.y = Kizuna.Ground(center, 4f, 8f).y + middleHeight;
                    var mirror = new Mirror { center = center, rotation = rotation };

                    if (HakuAssets.mirrorPrefab) {
                        // The pane is placed at its base, one middleHeight below the center along its
                        // own up.
                        mirror.look = Instantiate(HakuAssets.mirrorPrefab, center - upper * middleHeight, rotation);
                        mirror.look.transform.localScale = Vector3.one * mirrorScale;
                        var riseUp = mirror.look.AddComponent<ScaleIn>();
                        // Each pane starts 0.025 s after the last. With 12+8+4 = 24 panes, the
                        // last one starts growing at 0.575 s.
                        riseUp.duration = 0.3f; riseUp.startScale = 0.02f; riseUp.delay = 0.025f * made;
                    }
                    mirrors.Add(mirror);
                    made++;
                }
            }

            if (HakuAssets.domeFloorPrefab) {
                floor = Instantiate(HakuAssets.domeFloorPrefab, target, Quaternion.identity);
                floor.transform.localScale = Vector3.one * radius;
            }
            if (HakuAssets.mistEffect) EffectManager.SpawnEffect(HakuAssets.mistEffect, new EffectData { origin = target, scale = radius * 0.9f, genericFloat = 2f }, false);
            Util.PlaySound(HakuSounds.awake, gameObject);
            Util.PlaySound(HakuSounds.ice, gameObject);
        }

        private void Freeze() {
            PlayAnimation("Gesture, Override", "SealStart", "ThrowBomb.playbackRate", 0.3f, 0f);
            if (HakuAssets.sealFlashEffect) EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
            Util.PlaySound(HakuSounds.iceThrow, gameObject);
            Util.PlaySound(HakuSounds.ice, gameObject);
            var dragon = Kizuna.Anchor(partner ? partner.gameObject : null, "Dragon");
            // The check stops a second IceDragonLook being added to the same dragon.
            if (dragon && !dragon.GetComponent<IceDragonLook>()) {
                var look = dragon.gameObject.AddComponent<IceDragonLook>();
                look.freezeTime = freezeTime;
            }
        }

        /// <summary>The frozen dragon shatters, every mirror ripples and the impact blast goes off.</summary>
        private void Shatter() {
            var dragon = Kizuna.Anchor(partner ? partner.gameObject : null, "Dragon");
            var look = dragon ? dragon.GetComponent<IceDragonLook>() : null;
            // Without a frozen dragon, one generic shatter effect is spawned at the target
            // instead.
            if (look) look.Shatter();
            else if (HakuAssets.shatterEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData { origin = target + Vector3.up, scale = 3f }, false);
            Ripple();
            // Effects and ripples play on every client; the damage is fired only by the authority.
            if (!isAuthority) return;
            // the dome's hit
            var strike = FinalBlast(DamageTypeCombo.GenericSpecial);
            strike.radius = combo["impactRadius"];
            strike.baseDamage = damageStat * combo["impactDamage"];
            strike.baseForce = 600f;
            DamageAPI.AddModdedDamageType(strike, HakuDamage.needle);
            strike.Fire();
        }

        /// <summary>Volleys of needles from the mirrors at the target, each volley landing as a blast a moment later.</summary>
        private void Needles() {
            int waves = Mathf.RoundToInt(combo["needleWaves"]);
            float gap = combo["needleGap"];
            // The while loop catches up on every volley due since the last tick. For example, 4
            // waves with a 0.2 gap fire at 0, 0.2, 0.4 and 0.6 s after the needles mark.
            while (wavesFired < waves && Since("needles") >= wavesFired * gap) {
                // Mirrors are shared out across the waves. With 24 mirrors and 4 waves, each wave
                // uses 6, and wave 0 picks mirrors 0, 4, 8 and so on. The Max calls keep perWave
                // at least 1 and avoid a modulo by zero.
                int perWave = Mathf.Max(1, mirrors.Count / waves);
                for (int i = 0; i < perWave; i++) {
                    Mirror mirror = mirrors[(wavesFired + i * waves) % Mathf.Max(1, mirrors.Count)];
                    Vector3 at = target + Vector3.up + Random.insideUnitSphere * 1.2f;
                    HakuShots.Visual(HakuShots.Look.IceNeedle, mirror.center, at, 0.18f, null, 0u);
                }
                if (wavesFired == 0) Util.PlaySound(HakuSounds.iceThrow, gameObject);
                // The hit is timed 0.18 s later, matching the needle's 0.18 s flight.
                waveHits.Add(fixedAge + 0.18f);
                wavesFired++;
            }
            // The list is walked backwards so RemoveAt does not skip the next entry.
            for (int i = waveHits.Count - 1; i >= 0; i--) {
                if (fixedAge < waveHits[i]) continue;
                waveHits.RemoveAt(i);
                Util.PlaySound(HakuSounds.senbonHit, gameObject);
                // The hit sound plays everywhere; only the authority fires the blast.
                if (!isAuthority) continue;
                var strike = FinalBlast(DamageTypeCombo.GenericSpecial);
                strike.radius = combo["impactRadius"] * 0.75f;
                strike.baseDamage = damageStat * combo["needleDamage"];
                strike.baseForce = 0f;
                strike.procCoefficient = 0.5f;
                DamageAPI.AddModdedDamageType(strike, HakuDamage.mirror);
                DamageAPI.AddModdedDamageType(strike, HakuDamage.needle);
                strike.Fire();
            }
        }

        /// <summary>Every mirror bursts and throws a last needle at the target, then the dome goes out as one stunning blast.</summary>
        private void Last() {
            for (int i = 0; i < mirrors.Count; i++) {
                Mirror mirror = mirrors[i];
                var prefab = i == 0 ? HakuAssets.shatterEffect : HakuAssets.shatterQuietEffect;
                // Only every third mirror spawns a burst effect, and mirror 0 uses the loud one.
                if (prefab && i % 3 == 0)
                    EffectManager.SpawnEffect(prefab, new EffectData { origin = mirror.center, scale = 1.3f }, false);
                HakuShots.Visual(HakuShots.Look.IceNeedle, mirror.center, target + Vector3.up, 0.15f, null, 0u);
                if (mirror.look) Destroy(mirror.look);
            }
            // Clearing the list means OnExit finds nothing left to destroy.
            mirrors.Clear();
            if (floor) Destroy(floor);
            if (!isAuthority) return;
            var type = DamageTypeCombo.GenericSpecial;
            type.damageType |= DamageType.Stun1s;
            var blast = FinalBlast(type);
            blast.baseForce = 1000f;
            KizunaMarks.Mark(blast, KizunaMarks.longStun);
            DamageAPI.AddModdedDamageType(blast, HakuDamage.dome);
            blast.Fire();
        }

        /// <summary>A ripple on every mirror.</summary>
        private void Ripple() {
            if (!HakuAssets.rippleEffect) return;
            foreach (Mirror mirror in mirrors)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData { origin = mirror.center, rotation = mirror.rotation, scale = 1.1f }, false);
        }

        /// <summary>A small bloom of frost at a point.</summary>
        private static void Frost(Vector3 at) {
            if (HakuAssets.mirrorRiseEffect) EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect, new EffectData { origin = at, scale = 1.2f }, false);
        }

        /// <summary>
        /// Panes and floor are removed here too, for when the state ends before Last runs.
        /// </summary>
        public override void OnExit() {
            foreach (Mirror mirror in mirrors)
                if (mirror.look) Destroy(mirror.look);
            mirrors.Clear();
            if (floor) Destroy(floor);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>The dome's rings as pane count and elevation: twelve on the ground, eight, then four.</summary>
        private static readonly (int count, float elevation)[] rings = {
            (12, 0f), (8, 35f), (4, 65f),
        };

        private struct Mirror {
            public GameObject look;
            public Vector3 center;
            public Quaternion rotation;
        }
    }

    /// <summary>The dragon, frozen in ice: ice creeps along it frame by frame, and it shatters.</summary>
    public class IceDragonLook : MonoBehaviour {

        /// <summary>How long it takes to be covered. Matches the freeze in <see cref="IceDragonHaku"/>.</summary>
        public float freezeTime = 0.4f;

        private readonly List<Transform> spine = new List<Transform>();
        private float age;
        private int frozen;
        private static Material ice;

        private void Start() {
            foreach (Transform part in transform) {
                // Only direct children whose names start with "Frame" count as spine frames.
                if (part.name.StartsWith("Frame")) spine.Add(part);
            }
            // in frame order, head first
            spine.Sort((a, b) => Index(a).CompareTo(Index(b)));

            var coat = Ice();
            foreach (var look in GetComponentsInChildren<Renderer>(true)) {
                if (look is ParticleSystemRenderer) continue;
                // When no ice material is found, the body keeps its own materials.
                if (!coat) continue;
                var mats = look.sharedMaterials;
                // sharedMaterials returns an array, so it is edited and then assigned back.
                for (int i = 0; i < mats.Length; i++) mats[i] = coat;
                look.sharedMaterials = mats;
            }
            foreach (var system in GetComponentsInChildren<ParticleSystem>()) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (var light in GetComponentsInChildren<Light>()) light.color = HakuBuffs.ice;
        }

        private static int Index(Transform frame) {
            // Substring(5) skips the "Frame" prefix. A name without a number sorts as 0.
            return int.TryParse(frame.name.Substring(5), out int n) ? n : 0;
        }

        private void Update() {
            age += Time.deltaTime;
            // Nothing is covered without frames or the effect asset.
            if (spine.Count == 0 || !HakuAssets.shatterQuietEffect) return;
            // frames are covered in order as the freeze goes on, every other one with a puff
            int covered = Mathf.Min(spine.Count, Mathf.CeilToInt(spine.Count * Mathf.Clamp01(age / Mathf.Max(0.05f, freezeTime))));
            while (frozen < covered) {
                // Only even-numbered frames puff.
                if (frozen % 2 != 1 && spine[frozen])
                    EffectManager.SpawnEffect(HakuAssets.shatterQuietEffect, new EffectData { origin = spine[frozen].position, scale = 1.1f }, false);
                frozen++;
            }
        }

        /// <summary>Every other frame shatters, the first one hardest, and the dragon is removed.</summary>
        public void Shatter() {
            for (int i = 0; i < spine.Count; i++) {
                if (!spine[i] || i % 2 == 1) continue;
                var prefab = i == 0 ? HakuAssets.shatterEffect : HakuAssets.shatterQuietEffect;
                if (prefab)
                    EffectManager.SpawnEffect(prefab, new EffectData { origin = spine[i].position, scale = i == 0 ? 3f : 1.8f }, false);
            }
            Destroy(gameObject);
        }

        /// <summary>The ice material the frames wear, taken from the mod's own prefabs, a solid ice or mirror frame one first. Null until one exists, and the body keeps its own then.</summary>
        internal static Material Ice() {
            // The material is cached once found; a null result is retried on the next call.
            if (ice) return ice;
            Material any = null;
            foreach (var prefab in new[] { HakuAssets.mirrorPrefab, HakuAssets.orbitNeedlePrefab,
                                           HakuAssets.swallowEffect, HakuAssets.iceNeedleEffect }) {
                if (!prefab) continue;
                foreach (var look in prefab.GetComponentsInChildren<Renderer>(true)) {
                    if (look is ParticleSystemRenderer) continue;
                    foreach (var mat in look.sharedMaterials) {
                        if (!mat) continue;
                        // A material named IceSolid or MirrorFrame wins at once. Otherwise the
                        // first material whose name contains "Ice" is kept.
                        if (mat.name.Contains("IceSolid") || mat.name.Contains("MirrorFrame")) return ice = mat;
                        if (!any && mat.name.Contains("Ice")) any = mat;
                    }
                }
            }
            return ice = any;
        }
    }
}
