/*
 * Casts a water seal at a point the authority picks: a dome struck by the aim, else a target under
 * the crosshair, else the aim point. The authority also fills point, reflect and inside, and
 * OnSerialize and OnDeserialize carry them, so the server's Cast works from the same values. Cast
 * schedules one blast, lets a struck dome reflect, then cashes the body's ice needles into
 * staggered smaller bursts at the same point, launched from mirrors while the Body machine is in
 * InMirror.
 */
using EntityStates;
using HakuMod.Survivors.Haku.Components;
using R2API;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    public class Sensatsu : BaseSkillState
    {
        public Vector3 point;
        public bool reflect;
        public bool inside;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Scales with attack speed: at 1.0 the state lasts 0.55 s, at 1.1 it lasts 0.5 s; the
            // animation below runs for 1.6 times this.
            duration = 0.55f / attackSpeedStat;
            if (isAuthority)
            {
                var aim = GetAimRay();
                // A found dome takes priority over any target and sets both point and reflect.
                var dome = MirrorDome.AimedBy(gameObject, aim, 46f);
                reflect = dome;
                var bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                // inside is true only while the Body state machine is in InMirror, and Cast then
                // launches the needles from mirror positions.
                inside = bodyMachine && bodyMachine.state is InMirror;
                if (dome) { point = dome.transform.position + Vector3.up * 1.2f; DomeHud.Struck(gameObject); }
                else
                {
                    // aimed at something -> burst on it
                    var aimed = Targets.UnderCrosshair(gameObject, GetTeam(), aim, 30f, 12f);
                    point = aimed ? aimed.transform.position : Targets.AimPoint(gameObject, aim, 30f);
                }
                // holding needles: every other skill gets a second of recharge
                if (IceNeedles.Count(characterBody) > 0 && skillLocator)
                {
                    // The secondary slot is not in this list; null slots are skipped by the check
                    // below.
                    foreach (var rechargeable in new[] { skillLocator.primary, skillLocator.utility,
                        skillLocator.special, DomeController.SkillOf(characterBody) })
                        if (rechargeable) rechargeable.RunRecharge(1f);
                }
            }
            StartAimMode(duration + 0.4f);
            PlayAnimation("Gesture, Override", "Seal", "ThrowBomb.playbackRate", duration * 1.6f);
            Util.PlaySound(HakuSounds.waterRise, gameObject);
            Modules.StormVoice.Say(gameObject, HakuVoiceLines.Sensatsu, authority: true);
            if (HakuAssets.sealFlashEffect)
                EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "MuzzleLeft", false);
            // Damage is applied only on the server; the sound, voice and flash above play on every
            // copy.
            if (NetworkServer.active) Cast();
        }

        private void Cast()
        {
            HakuStats.sensatsus++;
            // A struck dome widens the radius from 6 m to 8.8 m, for the main blast and every
            // needle burst.
            float radius = reflect ? 8.8f : 6f;
            if (HakuAssets.sensatsuEffect)
                EffectManager.SpawnEffect(HakuAssets.sensatsuEffect,
                    new EffectData { origin = point, scale = radius }, true);
            // Copied into locals so the deferred callbacks never read this state, which may have
            // exited by then; haku is rechecked in each callback in case the body is gone.
            var haku = characterBody; var at = point; bool crit = RollCrit(); bool intoDome = reflect;
            Later.Do(0.5f, () =>
            {
                if (!haku) return;
                var blast = new BlastAttack
                {
                    attacker = haku.gameObject, inflictor = haku.gameObject,
                    teamIndex = Targets.TeamOf(haku), attackerFiltering = AttackerFiltering.NeverHitSelf,
                    position = at, radius = radius, falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = 4f * haku.damage, baseForce = 200f, crit = crit,
                    damageType = HakuShots.TypeOf(DamageSource.Secondary), procCoefficient = 1f,
                };
                DamageAPI.AddModdedDamageType(blast, HakuDamage.needle);
                blast.Fire();
                if (HakuAssets.waterHitSound) EffectManager.SimpleSoundEffect(HakuAssets.waterHitSound.index, at, true);
                if (intoDome)
                {
                    var d = MirrorDome.Of(haku.gameObject);
                    if (d) d.Reflect(haku, 4f, crit, 1f, DamageSource.Secondary);
                }
            });

            int cashed = IceNeedles.Cash(haku);
            if (cashed <= 0) return;
            HakuStats.needlesCashed += cashed;
            int waves = Mathf.Min(12, cashed);
            // Total needle damage is half a coefficient per needle, spread over at most 12 waves:
            // 20 needles give 12 waves of about 0.83 each, 10 in all, and 5 needles give 5 waves
            // of 0.5.
            float perWave = 0.5f * cashed / waves;       // ~: each seed lands half its coef
            // from inside the dome the needles fly out of mirrors, so nobody gets
            // stabbed in the back. Ours, and Kizuna's partner's, wherever it stands.
            var sources = inside ? IceMirror.Of(gameObject).Select(m => m.Center).ToList() : new System.Collections.Generic.List<Vector3>();
            if (inside) sources.AddRange(Bonds.HakuKizuna.PartnerSources(haku));
            for (int wave = 0; wave < waves; wave++)
            {
                int index = wave;
                // Wave w launches at 0.3 + 0.05w seconds and its burst lands 0.2 s later, so with
                // 12 waves the hits run from 0.5 s to 1.05 s.
                Later.Do(0.3f + wave * 0.05f, () =>
                {
                    if (!haku) return;
                    // Sources are used round-robin; with none, the wave index turns a point 1.2 m
                    // out from the body core by 47° per wave, raised 0.4 m.
                    var from = sources.Count > 0
                        ? sources[index % sources.Count]
                        : haku.corePosition + Quaternion.Euler(0f, index * 47f, 0f) * Vector3.forward * 1.2f + Vector3.up * 0.4f;
                    HakuShots.Visual(HakuShots.Look.IceNeedle, from, at, 0.2f);
                    float arrive = 0.2f;
                    Later.Do(arrive, () =>
                    {
                        if (!haku) return;
                        // Each burst rolls its own crit and carries half the proc coefficient and
                        // no force, unlike the main blast.
                        var burst = new BlastAttack
                        {
                            attacker = haku.gameObject, inflictor = haku.gameObject,
                            teamIndex = Targets.TeamOf(haku), attackerFiltering = AttackerFiltering.NeverHitSelf,
                            position = at, radius = radius, falloffModel = BlastAttack.FalloffModel.None,
                            baseDamage = perWave * haku.damage, baseForce = 0f, crit = haku.RollCrit(),
                            damageType = HakuShots.TypeOf(DamageSource.Secondary), procCoefficient = 0.5f,
                        };
                        DamageAPI.AddModdedDamageType(burst, HakuDamage.cashed);
                        burst.Fire();
                    });
                });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(point); writer.Write(reflect); writer.Write(inside); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); point = reader.ReadVector3(); reflect = reader.ReadBoolean(); inside = reader.ReadBoolean(); }
    }
}
