using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    /// <summary>
    /// A dive that starts with a short upward bounce, flies down and forward at a fixed speed, and
    /// bursts on landing. The landing then holds the body until it runs out or a skill cuts it
    /// short.
    /// </summary>
    public class DiveKick : BaseSkillState
    {
        private const float startDuration = 0.2f;
        private const float landDuration = 0.45f;
        private const float minimumRecover = 0.15f;
        private const float contactRadius = 1.8f;

        private Vector3 direction;
        private bool diving;
        private bool landed;
        private float landAge;

        public override void OnEnter()
        {
            base.OnEnter();

            // the direction is decided by the authority and sent along with
            // the state, so every side flies the same path.
            if (isAuthority)
            {
                var forward = characterDirection ? characterDirection.forward : transform.forward;
                forward.y = 0f;
                // The flat forward is scaled by 0.45 before down is added. The path
                // therefore drops more than it advances, about 66 degrees below the horizontal
                // (atan(1/0.45)).
                direction = (forward.normalized * 0.45f + Vector3.down).normalized;

                // the dive ends any running combo.
                SkillCancel.CancelCombo(gameObject);
            }

            PlayCrossfade("FullBody, Override", "DiveStart", "Roll.playbackRate", startDuration, 0.05f);
            Util.PlaySound(HakuSounds.iceThrow, gameObject);

            StormVoice.Say(gameObject, HakuVoiceLines.Throw, 1f, true);

            // a small bounce up, then the fall. The head follows the look.
            LaunchFlight.Begin(characterBody, true);
            StartAimMode(1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The landed branch returns before any velocity write, so once down the motor is never
            // pushed again.
            if (landed)
            {
                // on the ground: wait out the landing
                landAge += Time.fixedDeltaTime;

                // Only the authority may leave the state. The landing age still counts on the
                // client so the animation stays in step.
                if (isAuthority)
                {
                    // a requested skill may cut the landing short after the minimum.
                    if (landAge >= landDuration || (landAge >= minimumRecover && SkillCancel.Requested(skillLocator, inputBank, true)))
                    {
                        outer.SetNextStateToMain();
                    }
                }
                return;
            }

            if (!diving && fixedAge >= startDuration)
            {
                diving = true;
                PlayCrossfade("FullBody, Override", "DiveFall", 0.05f);
            }

            // A missing motor reads as not grounded, so the client never plays the landing pose
            // for a body without one.
            var grounded = characterMotor && characterMotor.isGrounded;

            if (!isAuthority)
            {
                // the client only shows the land: never writes the position of
                // a body the owner drives.
                if (diving && grounded) LandVisuals();
                return;
            }

            if (!characterMotor) return;

            // Before startDuration (0.2 s) the body rises at 1.5 units per second, which is the
            // small bounce before the fall.
            if (!diving)
            {
                characterMotor.velocity = Vector3.up * 1.5f;
                return;
            }

            // diving forward and down at a fixed speed.
            characterMotor.velocity = direction * 38f;

            // The grounded test is ignored for the first 0.25 s so the ground left at the start
            // cannot end the dive. The 2.5 s cap lands the dive even if it never touches anything.
            if ((grounded && fixedAge > 0.25f) || Targets.EnemyNear(gameObject, GetTeam(), characterBody.footPosition, contactRadius) || fixedAge > 2.5f)
            {
                Land();
            }
        }

        /// <summary>
        /// Authority only. The blast hits every enemy within 5 units for the full 3.3 times damage,
        /// with no falloff.
        /// </summary>
        private void Land()
        {
            // the blast goes off at the point of impact and carries the
            // needle damage type.
            var impact = characterBody.footPosition;
            // Zeroing velocity here stops the fixed 38 units per second dive from carrying into
            // the landing.
            characterMotor.velocity = Vector3.zero;

            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = impact,
                radius = 5f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damageStat * 3.3f,
                baseForce = 800f,
                bonusForce = Vector3.up * 400f,
                crit = RollCrit(),
                damageType = HakuShots.TypeOf(DamageSource.Primary),
                procCoefficient = 1f,
            };
            // The needle type is added after the damage type is set, so the blast carries both.
            R2API.DamageAPI.AddModdedDamageType(attack, HakuDamage.needle);
            attack.Fire();

            // a burst of splinters at the impact.
            if (HakuAssets.shatterEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData
                {
                    origin = impact,
                    scale = 2.5f
                }, true);
            }
            ShakeEmitter.CreateSimpleShakeEmitter(impact, new Wave { amplitude = 2.5f, frequency = 25f, cycleOffset = 0f }, 0.3f, 25f, true);

            LandVisuals();
        }

        /// <summary>
        /// Everything the impact shows, in one place, so it plays on whichever
        /// side reaches the ground first.
        /// </summary>
        private void LandVisuals()
        {
            // The guard lets the authority's Land and the client's grounded check both call this
            // while the landing plays only once.
            if (landed) return;
            landed = true;
            PlayCrossfade("FullBody, Override", "DiveLand", "Roll.playbackRate", 0.9f, 0.04f);
        }

        public override void OnExit()
        {
            if (!landed)
            {
                // interrupted before the ground: clear the dive pose.
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // While airborne, only priority skills can interrupt. Once landed, anything can.
            return landed ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // OnEnter sets direction only on the authority. Other sides read it from this write,
            // which must stay in step with OnDeserialize.
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
    }
}
