/*
 * Base for Haku's side of a Bond finisher. Subclasses raise mirrors into the shared mirrors list,
 * then fire needle waves and strikes from them. They end with LastBurst, which breaks the mirrors
 * and clears the list. FixedUpdate keeps the body held and facing the target on every tick, and
 * switches the sealing pose to its hold once Seal's 0.3 s start has passed. Blasts fire only on
 * authority, while sounds and visuals play everywhere. NeedleWaves paces itself against
 * Since("needles") and fixedAge, so it has to be called again on each tick until its waves and
 * queued hits are spent.
 */
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using R2API;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>
    /// Haku's half of a Bond finisher.
    /// </summary>
    public abstract class HakuKizunaPart : KizunaPart {
        /// <summary>
        /// Every mirror raised through Raise is added here. LastBurst and OnExit empty it, and
        /// NeedleWaves and RippleAll read from it.
        /// </summary>
        protected readonly System.Collections.Generic.List<Mirror> mirrors =
            new System.Collections.Generic.List<Mirror>();
        private bool sealing;
        /// <summary>
        /// A negative value means no switch to the hold pose is pending.
        /// </summary>
        private float holdAt = -1f;
        /// <summary>
        /// Counts the waves NeedleWaves has already thrown, and decides when the next one is due.
        /// </summary>
        private int wavesFired;
        /// <summary>
        /// The fixedAge times at which queued needle waves deal their damage.
        /// </summary>
        private readonly System.Collections.Generic.List<float> waveHits =
            new System.Collections.Generic.List<float>();

        /// <summary>
        /// A raised mirror. look stays null when no prefab is loaded, and it is nulled once the
        /// mirror is broken. center and rotation still place effects in either case.
        /// </summary>
        protected class Mirror {
            public GameObject look;
            public Vector3 center;
            public Quaternion rotation;
            public float scale;
        }

        /// <summary>Haku drops in.</summary>
        protected Vector3 Arrive(Vector3 feet) {
            // Read before Appear moves the body, so frost rises at both the departure point and
            // the landing point. The method returns the position that Appear reports.
            Vector3 departed = characterBody.footPosition;
            Vector3 arrived = Appear(feet);
            Frost(departed, 1.2f);
            Frost(arrived, 1.2f);
            Util.PlaySound(HakuSounds.flash, gameObject);
            if (HakuAssets.sealFlashEffect)
                EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
            return arrived;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null)
                return;
            Hold();
            Face(target - characterBody.footPosition);
            // holdAt is reset so that SealHold plays only once per Seal call.
            if (sealing && holdAt >= 0f && fixedAge >= holdAt) {
                holdAt = -1f;
                PlayAnimation("Gesture, Override", "SealHold");
            }
        }

        /// <summary>A mirror whose face meets <paramref name="facing"/>, growing in
        /// place.</summary>
        protected Mirror Raise(Vector3 center, Vector3 facing, Vector3 up,
            float scale, float delay) {
            // A near-zero facing falls back to forward. up is then flattened against facing. If up
            // was parallel to facing, forward is flattened instead, so that LookRotation always
            // gets a usable up.
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : forward;
            up = Vector3.ProjectOnPlane(up, facing);
            if (up.sqrMagnitude < 0.0001f)
                up = Vector3.ProjectOnPlane(forward, facing);
            Quaternion rotation = Quaternion.LookRotation(facing, up.normalized);
            Mirror built = new Mirror { center = center, rotation = rotation, scale = scale };
            if (HakuAssets.mirrorPrefab) {
                // The prefab's pivot is set 1.7 × scale below the face along the mirror's up axis,
                // so the face sits on center. For example, a scale of 2 puts the pivot 3.4 units
                // down. Center undoes this same offset.
                built.look = Object.Instantiate(HakuAssets.mirrorPrefab,
                    center - rotation * Vector3.up * (1.7f * scale), rotation);
                built.look.transform.localScale = Vector3.one * scale;
                // The mirror grows from 0.02 of its size over 0.3 s, starting after the given
                // delay.
                Components.ScaleIn grow = built.look.AddComponent<Components.ScaleIn>();
                grow.duration = 0.3f;
                grow.startScale = 0.02f;
                grow.delay = delay;
            }
            mirrors.Add(built);
            return built;
        }

        /// <summary>A mirror that faces a point, reading as the target sees it.</summary>
        protected Mirror RaiseToward(Vector3 center, Vector3 lookAt, float scale, float delay) {
            Vector3 toward = lookAt - center;
            // When the direction is nearly vertical (|y| > 0.95), world up would be almost
            // parallel to it, so forward serves as up instead.
            Vector3 up = Mathf.Abs(toward.normalized.y) > 0.95f ? forward : Vector3.up;
            return Raise(center, toward, up, scale, delay);
        }

        /// <summary>The usual ring of mirrors about the target.</summary>
        protected void RaiseRing(float lookHeight = -1f) {
            int count = KizunaCombos.HakuMirrorCount(combo);
            float scale = combo["mirrorScale"];
            for (int i = 0; i < count; i++) {
                Vector3 at = KizunaCombos.HakuMirror(combo, target, forward, i);
                // Level with the target unless a look height is given, so no mirror
                // tilts toward one above or below.
                Vector3 look = lookHeight < 0f
                    ? new Vector3(target.x, at.y, target.z)
                    : target + Vector3.up * lookHeight;
                // The staggered delays make the ring grow one mirror at a time. With 8 mirrors,
                // the last one starts 0.28 s after the first.
                RaiseToward(at, look, scale, 0.04f * i);
            }
            Risen();
        }

        /// <summary>The moment the cage goes up - the awakening that carries it.</summary>
        protected void Risen() {
            Util.PlaySound(HakuSounds.awake, gameObject);
            Util.PlaySound(HakuSounds.ice, gameObject);
            PlayAnimation("Gesture, Override", "Raise", "ThrowBomb.playbackRate", 0.9f, 0f);
            Modules.StormVoice.Say(gameObject, HakuVoiceLines.Dome, 1f, true);
        }

        /// <summary>
        /// The ripple is placed at the mirror's stored center and rotation, and its size is
        /// multiplied by the mirror's scale. The default 1.1 on a scale-2 mirror gives 2.2.
        /// </summary>
        protected static void Ripple(Mirror mirror, float scale = 1.1f) {
            if (mirror == null || !HakuAssets.rippleEffect) return;
            EffectManager.SpawnEffect(HakuAssets.rippleEffect,
                new EffectData { origin = mirror.center, rotation = mirror.rotation, scale = scale * mirror.scale }, false);
        }

        /// <summary>Every mirror's visible surface.</summary>
        protected void RippleAll(float scale = 1.1f) {
            foreach (Mirror m in mirrors)
                Ripple(m, scale);
        }

        protected static void Burst(Mirror mirror, bool loud, float scale = 1.3f) {
            // Mirrors that are already broken are skipped. Nulling look afterwards makes any later
            // Burst or Center call see the mirror as gone.
            if (mirror == null || !mirror.look) return;
            GameObject fx = loud ? HakuAssets.shatterEffect : HakuAssets.shatterQuietEffect;
            if (fx)
                EffectManager.SpawnEffect(fx,
                    new EffectData { origin = mirror.look.transform.position
                        + mirror.rotation * Vector3.up * (1.7f * mirror.scale), scale = scale }, false);
            Object.Destroy(mirror.look);
            mirror.look = null;
        }

        /// <summary>Where a mirror's face is.</summary>
        protected static Vector3 Center(Mirror mirror) {
            // While the look exists, its live transform and lossyScale are used, so a mirror that
            // has been moved reports where its face is now. Once it is gone, the stored center is
            // used.
            return mirror.look
                ? mirror.look.transform.position
                    + mirror.look.transform.rotation * Vector3.up * (1.7f * mirror.look.transform.lossyScale.y)
                : mirror.center;
        }
        /// <summary>The frost rising at a point.</summary>
        protected static void Frost(Vector3 at, float scale = 1.2f) {
            if (HakuAssets.mirrorRiseEffect)
                EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect,
                    new EffectData { origin = at, scale = scale }, false);
        }

        /// <summary>The sealing stance, held after a short start.</summary>
        protected void Seal() {
            sealing = true;
            PlayAnimation("Gesture, Override", "SealStart", "ThrowBomb.playbackRate", 0.3f, 0f);
            // FixedUpdate switches to SealHold once fixedAge reaches this time.
            holdAt = fixedAge + 0.3f;
            if (HakuAssets.sealFlashEffect)
                EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
            Util.PlaySound(HakuSounds.iceThrow, gameObject);
            Util.PlaySound(HakuSounds.ice, gameObject);
        }

        /// <summary>Waves of senbon thrown from the mirrors, each striking the target
        /// a moment after it leaves.</summary>
        protected void NeedleWaves() {
            int waves = Mathf.RoundToInt(combo["needleWaves"]);
            float gap = combo["needleGap"];
            // The while loop throws every wave that is due, so one long step can fire several.
            // Wave k is due once Since("needles") reaches k × gap.
            while (wavesFired < waves && mirrors.Count > 0 && Since("needles") >= wavesFired * gap) {
                // Mirrors are shared across the waves, with at least one per wave. With 8 mirrors
                // and 4 waves, two mirrors throw per wave.
                int perWave = Mathf.Max(1, Mathf.CeilToInt(mirrors.Count / (float)waves));
                for (int n = 0; n < perWave; n++) {
                    // The index strides by the wave count. Wave 0 uses mirrors 0 and 4, and wave 1
                    // uses mirrors 1 and 5.
                    Mirror m = mirrors[(wavesFired + n * waves) % mirrors.Count];
                    HakuShots.Visual(HakuShots.Look.IceNeedle, Center(m),
                        target + Vector3.up + Random.insideUnitSphere * 1.2f, 0.18f);
                }
                if (wavesFired % 2 == 0)
                    Util.PlaySound(HakuSounds.iceThrow, gameObject);
                // The hit lands once the needles arrive.
                waveHits.Add(fixedAge + 0.18f);
                wavesFired++;
            }
            // The list is walked backwards so that RemoveAt does not skip entries. Every due hit
            // plays its sound, but Strike deals damage only on authority.
            for (int i = waveHits.Count - 1; i >= 0; i--)
                if (fixedAge >= waveHits[i]) {
                    waveHits.RemoveAt(i);
                    Util.PlaySound(HakuSounds.senbonHit, gameObject);
                    Strike(target + Vector3.up, combo["needleRadius"],
                        combo["needleDamage"], 0.5f, false);
                }
        }

        /// <summary>One blast of <paramref name="coefficient"/> at a point, wearing
        /// Haku's mirror and needle marks.</summary>
        protected void Strike(Vector3 at, float radius, float coefficient,
            float proc = 1f, bool stun = false) {
            // Non-authority instances return here, so only authority deals damage. Damage is
            // damageStat × coefficient with no force. The blast carries both the mirror and the
            // needle damage marks.
            if (!isAuthority) return;
            DamageTypeCombo type = DamageTypeCombo.GenericSpecial;
            if (stun) type.damageType |= DamageType.Stun1s;
            BlastAttack blast = FinalBlast(type);
            blast.position = at;
            blast.radius = radius;
            blast.baseDamage = damageStat * coefficient;
            blast.baseForce = 0f;
            blast.procCoefficient = proc;
            DamageAPI.AddModdedDamageType(blast, HakuDamage.mirror);
            DamageAPI.AddModdedDamageType(blast, HakuDamage.needle);
            blast.Fire();
        }

        /// <summary>Every mirror throws senbon at the target and breaks; a final
        /// stunning blast follows.</summary>
        protected void LastBurst(bool enton = false) {
            // Every mirror throws a needle. Mirrors at indices 0, 3, 6 and so on shatter with an
            // effect, and only mirror 0 is loud. The rest vanish silently. With 7 mirrors, 0
            // bursts loudly and 3 and 6 burst quietly.
            for (int i = 0; i < mirrors.Count; i++) {
                Mirror m = mirrors[i];
                HakuShots.Visual(HakuShots.Look.IceNeedle, Center(m), target + Vector3.up, 0.15f);
                if (i == 0 || i % 3 == 0)
                    Burst(m, i == 0);
                else if (m.look) {
                    Object.Destroy(m.look);
                    m.look = null;
                }
            }
            // Clearing the list here leaves nothing for OnExit to destroy.
            mirrors.Clear();
            Util.PlaySound(HakuSounds.shatter, gameObject);
            // Visuals and sound have already played on every instance. The final blast comes only
            // from authority, taking its position and radius from FinalBlast, with force 1000, a
            // long stun, an optional enton mark and the dome mark.
            if (!isAuthority) return;
            DamageTypeCombo type = DamageTypeCombo.GenericSpecial;
            type.damageType |= DamageType.Stun1s;
            BlastAttack blast = FinalBlast(type);
            blast.baseForce = 1000f;
            KizunaMarks.Mark(blast, KizunaMarks.longStun);
            if (enton)
                KizunaMarks.Mark(blast, KizunaMarks.enton);
            DamageAPI.AddModdedDamageType(blast, HakuDamage.dome);
            blast.Fire();
        }

        /// <summary>Clears the mirrors left standing.</summary>
        public override void OnExit() {
            // Mirrors that were never burst would otherwise stay in the scene after the state
            // ends.
            foreach (Mirror m in mirrors)
                if (m.look)
                    Object.Destroy(m.look);
            mirrors.Clear();
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }
    }
}
