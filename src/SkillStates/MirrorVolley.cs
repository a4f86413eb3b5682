/*
 * Briefly plays a throw that scales with attack speed. Once the state has run for a fifth of its
 * duration, every ice mirror shows its reflection on every side. On the server only, each mirror
 * and each partner source then fires a fan of three icicles at the nearest enemy within 20 units.
 * The authority returns to the main state when the duration ends.
 */
using System.Collections.Generic;
using EntityStates;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using HakuMod.Survivors.Haku.Bonds;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    public class MirrorVolley : BaseSkillState
    {
        private float duration;
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // Higher attack speed shortens the state: at 1.5 attack speed it lasts 0.45 / 1.5 =
            // 0.3 seconds.
            duration = 0.45f / attackSpeedStat;
        }

        public override void FixedUpdate ()
        {
	        base.FixedUpdate ();
            // The thrown flag keeps the throw to one call, at a fifth of the duration (0.06
            // seconds in that example).
            if (!thrown && fixedAge >= duration * 0.2f)
            {
	            thrown = true;
	            Throw();
            }

            if (isAuthority && fixedAge >= duration)
	        {
                outer.SetNextStateToMain();
	        }
        }

        private void Throw()
        {
            Util.PlayAttackSpeedSound(HakuSounds.senbonThrow, gameObject, attackSpeedStat);

            // every mirror reflects the throw. Local component work: runs on
            // the client too.
            foreach (var mirror in IceMirror.Of(gameObject))
                mirror.ReflectThrow();
            // Clients stop here, so only the server counts the volley and fires the shots.
            if (!NetworkServer.active) return;

            HakuStats.volleys++;

            var team = GetTeam();
            var centers = new List<Vector3>();
            // A mirror's shots start 0.3 units in front of its center, along its facing.
            foreach (var mirror in IceMirror.Of(gameObject)) centers.Add(mirror.Center + mirror.Facing * 0.3f);
            centers.AddRange(HakuKizuna.PartnerSources(characterBody));

            foreach (var center in centers)
            {
                var aim = Targets.Nearest(team, center, 20f);
                // A source with no enemy within range fires nothing.
                if (!aim) continue;

                // Crit is rolled once per source, so all three icicles from that source share it.
                var crit = RollCrit();
                // a tight fan of three thin icicles per source
                for (uint i = 0; i < 3; i++)
                {
                    // Only the first icicle of each fan (i == 0) earns a needle.
                    HakuShots.Fire(characterBody, center, aim, HakuShots.Look.Senbon, new HakuShots.Shot
                    {
                        damageCoefficient = 0.4f,
                        crit = crit,
                        procCoefficient = 0.6f,
                        source = DamageSource.Primary,
                        earnsNeedle = i == 0,
                        mark = HakuDamage.mirror,
                        marked = true
                    }, 0.03f * i, -1f, i);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
	        return InterruptPriority.Skill;
        }
    }
}
