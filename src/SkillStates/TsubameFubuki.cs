/*
 * Fires eight homing shots from the two shoulder muzzles, or hands the whole cast to a struck
 * dome. The authority records reflect and inside on entry and serializes them. The server runs
 * Cast once fixedAge passes Release, or in OnExit if the state ends first. Targets are one body
 * under the crosshair or up to three distinct enemies in a 40 m, 40° cone, and shots are dealt out
 * round-robin across them.
 */
using EntityStates;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // the Swallows - eight homing shots from both shoulders, 250% each, spread over up to three targets
    public class TsubameFubuki : BaseSkillState
    {
        public bool reflect;
        public bool inside;
        private float duration;
        private bool cast;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = 0.65f;
            if (isAuthority)
            {
                // A dome struck by the aim within 40 m turns the skill into a dome reflect.
                reflect = MirrorDome.AimedBy(gameObject, GetAimRay(), 40f);
                if (reflect) DomeHud.Struck(gameObject);
                var bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                inside = bodyMachine && bodyMachine.state is InMirror;
            }
            StartAimMode(duration + 0.4f);
            PlayAnimation("Gesture, Override", isGrounded ? "SwallowThrow" : "SwallowAirThrow", "ThrowBomb.playbackRate", duration);
            Modules.StormVoice.Say(gameObject, HakuVoiceLines.Swallows, authority: true);
        }

        /// <summary>
        /// 7/21 of 0.65 s, about 0.22 s into the state.
        /// </summary>
        private float Release => duration * 7f / 21f;

        private void Cast()
        {
            Bonds.HakuKizuna.SwallowsCast(characterBody);
            if (reflect)
            {
                var dome = MirrorDome.Of(gameObject);
                // The dome reflects with a 20 coefficient, and no swallows are fired on this path.
                if (dome) dome.Reflect(characterBody, 20f, RollCrit(), 1f, DamageSource.Special);
                return;
            }
            var aim = GetAimRay();
            var team = GetTeam();
            var targets = new List<HurtBox>();
            var under = Targets.UnderCrosshair(gameObject, team, aim, 40f, 12f);
            // something under the crosshair: all eight shots hunt that one
            if (under) targets.Add(under);
            else
            {
                var search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(team), filterByLoS = true,
                    searchOrigin = aim.origin, searchDirection = aim.direction, sortMode = BullseyeSearch.SortMode.Angle, maxDistanceFilter = 40f, maxAngleFilter = 40f };
                search.RefreshCandidates();
                search.FilterOutGameObject(gameObject);
                // A body can have several hurtboxes; seen keeps only the first per
                // HealthComponent, so Take(3) yields up to three different enemies, best angle
                // first.
                var seen = new HashSet<HealthComponent>();
                targets = search.GetResults().Where(h => h && h.healthComponent && h.healthComponent.alive
                    && seen.Add(h.healthComponent)).Take(3).ToList();
            }
            // from inside the dome the shots fly out of the mirrors
            var sources = inside ? IceMirror.Of(gameObject).Select(m => m.Center).ToList() : new List<Vector3>();
            if (inside) sources.AddRange(Bonds.HakuKizuna.PartnerSources(characterBody));
            var origins = new[] { FindModelChild("Muzzle"), FindModelChild("MuzzleLeft") };
            for (int i = 0; i < 8; i++)
            {
                // Even shots use Muzzle and odd shots MuzzleLeft; a missing left muzzle falls back
                // to Muzzle, and a missing Muzzle to the body core.
                var muzzle = origins[i % 2] ? origins[i % 2] : origins[0];
                // Each shot is offset 0.25 m to its side and 0.15 m up in aim space, so the two
                // streams start apart.
                var from = sources.Count > 0
                    ? sources[i % sources.Count]
                    : (muzzle ? muzzle.position : characterBody.corePosition)
                      + Quaternion.LookRotation(aim.direction) * new Vector3((i % 2 == 0 ? 1f : -1f) * 0.25f, 0.15f, 0f);
                // With no target the shots are only visuals toward spread aim points and deal no
                // damage.
                if (targets.Count == 0)
                {
                    var end = Targets.AimPoint(gameObject, new Ray(aim.origin, Util.ApplySpread(aim.direction, 0, 12f, 1f, 1f)), 40f);
                    uint swing = (uint)i;
                    Later.Do(i * 0.06f, () => HakuShots.Visual(HakuShots.Look.Swallow, from, end, 0.3f, swing: swing));
                    continue;
                }
                // With three targets, the first two get three shots each and the third gets two.
                var target = targets[i % targets.Count];
                // Shots leave 0.06 s apart; flight is 0.3 s plus distance over 75, so a target 30
                // m away is reached 0.7 s after launch. Only the first and last shots are audible.
                HakuShots.Fire(characterBody, from, target, HakuShots.Look.Swallow,
                    new HakuShots.Shot { damageCoefficient = 2.5f, crit = RollCrit(), procCoefficient = 1f,
                        source = DamageSource.Special, earnsNeedle = true, hunts = true, radius = 3.5f, last = i == 7, quiet = i != 0 && i != 7 },
                    delay: i * 0.06f, flight: 0.3f + Vector3.Distance(from, target.transform.position) / 75f,
                    swing: (uint)i);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // cast stops a second Cast; the sound and flashes play on every copy, the damage only
            // on the server.
            if (!cast && fixedAge >= Release)
            {
                cast = true;
                Util.PlaySound(HakuSounds.iceThrow, gameObject);
                if (HakuAssets.sealFlashEffect)
                {                                                            // both shoulder guns
                    EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
                    EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "MuzzleLeft", false);
                }
                if (NetworkServer.active) Cast();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Covers leaving before Release; cast is set first so the shots are fired only once.
            if (!cast && NetworkServer.active)                  // never left loaded
            { cast = true; Cast(); }
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(reflect); writer.Write(inside); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); reflect = reader.ReadBoolean(); inside = reader.ReadBoolean(); }
    }
}
