/*
 * Added to an IceMirror only on the server, through Begin. Over 0.4 s the mirror eases from where
 * it stood to its slot on a 6 m ring about core. It then circles at 70°/s facing inward, firing a
 * senbon volley each second until 4 s have passed. After that it eases back home and removes
 * itself. The component also removes itself early if the mirror is gone or leaving, or if haku is
 * null.
 */
using HakuMod.Survivors.Haku.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>
    /// Carries a mirror round a ring about a point, firing senbon, then brings it home.
    /// </summary>
    public class MirrorOrbit : MonoBehaviour {
        private IceMirror mirror;
        private CharacterBody haku;
        private Vector3 core, home;
        private Quaternion homeRotation;
        private float startAngle, age, nextVolley = 0.4f;
        private const float duration = 4f, travel = 0.4f, radius = 6f, turnSpeed = 70f, volleyGap = 1f, holdReach = 8f;

        public static void Begin(IceMirror mirror, CharacterBody haku, Vector3 core,
            int index, int count) {
            if (!NetworkServer.active || !mirror) return;
            MirrorOrbit orbit = mirror.gameObject.AddComponent<MirrorOrbit>();
            orbit.mirror = mirror;
            orbit.haku = haku;
            orbit.core = core;
            orbit.home = mirror.transform.position;
            orbit.homeRotation = mirror.transform.rotation;
            // Mirrors are spaced evenly around the ring. Index 1 of 4 starts at 90°. Max keeps a
            // count of zero from dividing by zero.
            orbit.startAngle = 360f * index / Mathf.Max(1, count);
        }

        private void OnRing(float angle, out Vector3 foot, out Quaternion rotation) {
            Vector3 outward = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            // The offset between the mirror's face and its pivot is subtracted, so that the face,
            // not the pivot, lands on the ring. The rotation faces back toward core.
            foot = core + outward * radius - (mirror.Center - transform.position);
            rotation = Quaternion.LookRotation(-outward);
        }

        private void FixedUpdate() {
            if (!mirror || mirror.Going || !haku) {
                Destroy(this);
                return;
            }
            age += Time.fixedDeltaTime;
            float angle = startAngle + turnSpeed * age;
            OnRing(angle, out Vector3 foot, out Quaternion rotation);

            if (age < travel) {
                // Position eases with smoothstep, while rotation turns linearly with t.
                float t = age / travel, s = t * t * (3f - 2f * t);
                transform.position = Vector3.Lerp(home, foot, s);
                transform.rotation = Quaternion.Slerp(homeRotation, rotation, t);
            } else if (age < duration) {
                transform.position = foot;
                transform.rotation = rotation;
                // Volleys fall due at 0.4, 1.4, 2.4 and 3.4 s, so at most four fire before the
                // return starts.
                if (age >= nextVolley) {
                    nextVolley += volleyGap;
                    Volley();
                }
            } else if (age < duration + travel) {
                float t = (age - duration) / travel, s = t * t * (3f - 2f * t);
                transform.position = Vector3.Lerp(foot, home, s);
                transform.rotation = Quaternion.Slerp(rotation, homeRotation, t);
            } else {
                transform.position = home;
                transform.rotation = homeRotation;
                Destroy(this);
            }
        }

        /// <summary>Three senbon from the mirror at the enemy nearest the core.</summary>
        private void Volley() {
            // Targets the enemy nearest core within 8 units. With none in reach, the volley is
            // skipped. Crit is rolled once for all three needles, and only the first needle earns
            // a needle mark.
            HurtBox target = Targets.Nearest(Targets.TeamOf(haku), core, holdReach);
            if (!target) return;
            bool crit = haku.RollCrit();
            for (int i = 0; i < 3; i++)
                HakuShots.Fire(haku, mirror.Center + mirror.Facing * 0.3f, target, HakuShots.Look.Senbon,
                    new HakuShots.Shot {
                        damageCoefficient = 0.4f, crit = crit, procCoefficient = 0.6f,
                        source = DamageSource.Primary, earnsNeedle = i == 0,
                        mark = HakuDamage.mirror, marked = true
                    }, 0.03f * i, -1f, (uint)i);
            // A ripple on the mirror's face.
            if (HakuAssets.rippleEffect)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData {
                    origin = mirror.Center, rotation = mirror.transform.rotation, scale = 1f
                }, true);
        }
    }
}
