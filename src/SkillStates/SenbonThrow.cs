using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    public class SenbonThrow : BaseSkillState
    {
        float duration;
        bool thrown;
        public int throwIndex;
        /// <summary>Whether the throw was aimed at a mirror dome: chosen when the throw
        /// starts and sent on to the server.</summary>
        public bool reflect;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: 0.45 s at attack speed 1.5 becomes 0.3 s, released at 0.09 s.
            duration = 0.45f / attackSpeedStat;                 // a faster hand throws sooner
            if (isAuthority)
                // Chosen where the throw starts, not where it lands.
                reflect = MirrorDome.AimedBy(gameObject, GetAimRay(), 50f);
            StartAimMode(duration + 0.5f);
            HakuAnimator.PlayThrow(GetModelAnimator(), throwIndex, duration, isGrounded);

            // Let the pose know a throw is on its way.
            ThrowPose pose = ThrowPose.Of(GetModelTransform());
            if (pose) pose.Throw(duration);
            StormVoice.Say(gameObject, HakuVoiceLines.Throw, 0.15f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Release when the hand comes forward, timed to the clip's length.
            if (!thrown && fixedAge >= duration * 0.3f)
            {
                thrown = true;
                Throw();
            }

            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        void Throw()
        {
            Util.PlayAttackSpeedSound(HakuSounds.senbonThrow, gameObject, attackSpeedStat);

            // Aimed at the dome: the dome throws back, on the server.
            if (reflect)
            {
                // Only the server makes the dome's shot, and only once, since Throw runs on every
                // copy.
                if (NetworkServer.active)
                {
                    MirrorDome dome = MirrorDome.Of(gameObject);
                    if (dome) dome.Reflect(characterBody, 1.56f, RollCrit(), 0.6f, DamageSource.Primary);
                }

                // The throw is still drawn, toward a point ahead.
                if (isAuthority)
                {
                    Visual(GetAimRay().GetPoint(12f));
                    DomeHud.Struck(gameObject);
                }
                return;
            }

            // Bullets are fired only by the authority, so each throw is counted once.
            if (!isAuthority) return;

            Ray aimRay = GetAimRay();
            bool earned = false;

            // Three shots per throw at 0.52 damage each, 1.56 in all, the same total the dome's
            // reflection uses.
            for (int i = 0; i < 3; i++)
            {
                // The first of the three stays close to the aim; the others spread wider.
                Vector3 shotDir = Util.ApplySpread(aimRay.direction, 0f, 1.2f * (i == 0 ? 0.2f : 1f), 1f, 1f, 0f, 0f);

                BulletAttack bullet = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aimRay.origin,
                    aimVector = shotDir,
                    minSpread = 0f,
                    maxSpread = 0f,
                    bulletCount = 1,
                    damage = 0.52f * damageStat,
                    procCoefficient = 0.6f,
                    force = 80f,
                    falloffModel = BulletAttack.FalloffModel.None,
                    maxDistance = 50f,
                    radius = 0.35f,
                    smartCollision = true,
                    isCrit = RollCrit(),
                    hitEffectPrefab = HakuAssets.hitSparkEffect,
                    tracerEffectPrefab = null,                   // senbon are tracer enough
                    muzzleName = "Muzzle",
                    damageType = HakuShots.TypeOf(DamageSource.Primary),
                };

                // Until a shot has struck something other than herself, each shot
                // carries the needle and is watched for that hit.
                if (!earned)
                {
                    DamageAPI.AddModdedDamageType(bullet, HakuDamage.needle);
                    bullet.hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit hit) =>
                    {
                        bool keepGoing = BulletAttack.defaultHitCallback.Invoke(attack, ref hit);

                        HealthComponent struck = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                        // Self hits do not count, so the needle carries on to the next shot.
                        if (struck && struck.gameObject != gameObject) earned = true;

                        return keepGoing;
                    };
                }

                bullet.Fire();

                // The drawn path is worked out apart from the bullet, along the same direction, to
                // at most 50.
                Vector3 landed = Targets.AimPoint(gameObject, new Ray(aimRay.origin, shotDir), 50f);

                Visual(landed, i);
            }
        }

        void Visual(Vector3 to, int senbon = 0)
        {
            bool left = throwIndex % 2 == 1;
            // Odd throw indices are left-hand throws; the right muzzle is the fallback, then the
            // body's core.
            Transform muzzle = FindModelChild(left ? "MuzzleLeft" : "Muzzle")
                            ?? FindModelChild("Muzzle");
            Vector3 from = muzzle ? muzzle.position : characterBody.corePosition;

            HakuShots.Visual(HakuShots.Look.Senbon, from, to, HakuShots.FlightTime(HakuShots.Look.Senbon, from, to));
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sent as one byte; throwIndex stays within 0 to 3, so nothing is lost.
            writer.Write((byte)throwIndex);
            writer.Write(reflect);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            throwIndex = reader.ReadByte();
            reflect = reader.ReadBoolean();
        }
    }
}
