// Stand-in for RoR2's attacks and queries (BlastAttack, BulletAttack, BullseyeSearch,
// Util): they act on the HurtBoxes of spawned bodies by plain geometry through the engine's physics queries.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { NeverHitSelf }

    internal static class AttackHelper
    {
        internal static bool Allowed(HealthComponent victim, GameObject attacker, TeamIndex team)
        {
            if (!victim || !victim.alive) return false;
            if (attacker && victim.gameObject == attacker) return false;
            return FriendlyFireManager.ShouldSplashHitProceed(victim, team);
        }

        internal static void Deal(DamageInfo info, HurtBox hurtBox, object modded)
        {
            DamageAPI.CopyModdedDamageTypes(modded, info);
            info.inflictedHurtbox = hurtBox;
            hurtBox.healthComponent.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, hurtBox.healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hurtBox.healthComponent.gameObject);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public float distanceSqr; }
        public struct Result { public HitPoint[] hitPoints; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position, bonusForce;
        public float radius = 1f, baseDamage, baseForce, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public bool crit;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        public Result Fire()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (!box || !box.healthComponent) continue;
                Vector3 point = c.ClosestPoint(position);
                var hit = new HitPoint { hurtBox = box, hitPosition = point, distanceSqr = (point - position).sqrMagnitude };
                if (!best.TryGetValue(box.healthComponent, out HitPoint old) || hit.distanceSqr < old.distanceSqr) best[box.healthComponent] = hit;
            }
            HitPoint[] hits = best.Values.Where(h => AttackHelper.Allowed(h.hurtBox.healthComponent, attacker, teamIndex))
                .OrderBy(h => h.distanceSqr).ToArray();
            // Only the server applies damage here, so a blast fired on a client hits nothing,
            // whereas the game's BlastAttack has a client report its hits to the server.
            if (NetworkServer.active)
                foreach (HitPoint hit in hits)
                {
                    float distance = Mathf.Sqrt(hit.distanceSqr);
                    float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                    Vector3 push = hit.hitPosition - position;
                    push = push.sqrMagnitude > 0f ? push.normalized : Vector3.up;
                    AttackHelper.Deal(new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, procCoefficient = procCoefficient,
                        position = hit.hitPosition, force = push * baseForce * falloff + bonusForce, damageType = damageType | DamageType.AOE,
                        damageColorIndex = damageColorIndex, procChainMask = procChainMask,
                    }, hit.hurtBox, this);
                }
            return new Result { hitPoints = hits };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }
        public class BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public GameObject owner, weapon, hitEffectPrefab, tracerEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage = 1f, force, procCoefficient = 1f, maxDistance = 200f, radius;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public string muzzleName = "";
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HitCallback hitCallback = defaultHitCallback;

        public float CalcFalloffFactor(float distance) => falloffModel == FalloffModel.DefaultBullet ? 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f : 1f;

        public void Fire()
        {
            for (uint i = 0; i < bulletCount; i++)
                FireSingle(Util.ApplySpread(aimVector, minSpread, maxSpread, 1f, 1f));
        }

        private void FireSingle(Vector3 direction)
        {
            direction = direction.sqrMagnitude > 0f ? direction.normalized : Vector3.forward;
            RaycastHit[] raw = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.UseGlobal)
                : Physics.RaycastAll(origin, direction, maxDistance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.UseGlobal);
            var seen = new HashSet<GameObject>();
            Vector3 end = origin + direction * maxDistance;
            foreach (RaycastHit r in raw.OrderBy(r => r.distance))
            {
                HurtBox box = r.collider ? r.collider.GetComponent<HurtBox>() : null;
                var hit = new BulletHit
                {
                    direction = direction, point = r.distance > 0f ? r.point : origin, surfaceNormal = r.normal, distance = r.distance, collider = r.collider,
                    hitHurtBox = box, entityObject = box && box.healthComponent ? box.healthComponent.gameObject : r.collider ? r.collider.gameObject : null,
                };
                if (hit.entityObject && !seen.Add(hit.entityObject)) continue;
                if (box && box.healthComponent && box.healthComponent.gameObject == owner) continue;
                end = hit.point;
                if (!hitCallback(this, ref hit)) break;
            }
            if (tracerEffectPrefab)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
        }

        private static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            bool keepGoing = hitInfo.collider && ((1 << hitInfo.collider.gameObject.layer) & LayerIndex.CommonMasks.bullet) == 0;
            if (bulletAttack.hitEffectPrefab)
                EffectManager.SpawnEffect(bulletAttack.hitEffectPrefab, new EffectData
                {
                    origin = hitInfo.point, rotation = hitInfo.surfaceNormal.sqrMagnitude > 0f ? Quaternion.LookRotation(hitInfo.surfaceNormal) : Quaternion.identity,
                }, true);
            HurtBox box = hitInfo.hitHurtBox;
            HealthComponent victim = box ? box.healthComponent : null;
            // As with blasts, no damage is dealt unless the server is active, whereas the game's
            // bullet callback reports a client's hits to the server.
            if (!NetworkServer.active || !victim || !FriendlyFireManager.ShouldDirectHitProceed(victim, TeamComponent.GetObjectTeam(bulletAttack.owner))) return keepGoing;
            AttackHelper.Deal(new DamageInfo
            {
                attacker = bulletAttack.owner, inflictor = bulletAttack.weapon, damage = bulletAttack.damage * bulletAttack.CalcFalloffFactor(hitInfo.distance),
                crit = bulletAttack.isCrit, procCoefficient = bulletAttack.procCoefficient, position = hitInfo.point, force = hitInfo.direction * bulletAttack.force,
                damageType = bulletAttack.damageType, damageColorIndex = bulletAttack.damageColorIndex, procChainMask = bulletAttack.procChainMask,
            }, box, bulletAttack);
            return keepGoing;
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true, filterByDistinctEntity;
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        public QueryTriggerInteraction queryTriggerInteraction;
        public CharacterBody viewer;
        private List<HurtBox> candidates = new List<HurtBox>();

        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float angle)>();
            foreach (HurtBox box in HurtBox.readOnlyBullseyesList)
            {
                if (!box || !box.healthComponent || !box.healthComponent.alive || !teamMaskFilter.HasTeam(box.teamIndex)) continue;
                Vector3 to = box.center - searchOrigin;
                float distance = to.magnitude;
                float angle = searchDirection.sqrMagnitude > 0f && distance > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (distance < minDistanceFilter || distance > maxDistanceFilter || angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, box.center, LayerIndex.world.mask, queryTriggerInteraction)) continue;
                found.Add((box, distance, angle));
            }
            IEnumerable<(HurtBox box, float distance, float angle)> sorted = sortMode == SortMode.Distance ? found.OrderBy(f => f.distance)
                : sortMode == SortMode.Angle ? found.OrderBy(f => f.angle)
                : sortMode == SortMode.DistanceAndAngle ? found.OrderBy(f => f.distance * f.angle) : (IEnumerable<(HurtBox, float, float)>)found;
            candidates = sorted.Select(f => f.box).ToList();
            if (filterByDistinctEntity) candidates = candidates.GroupBy(b => b.healthComponent).Select(g => g.First()).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(b => b.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0u;
            GameHost.Print($"sound {soundString}");
            // No sound is played here; the event name is printed and its string hash is returned
            // as the ID, whereas the game posts the event to its sound engine and returns that
            // engine's playing ID.
            return (uint)soundString.GetHashCode();
        }

        /// <summary>
        /// attackSpeedStat is ignored here, whereas the game's version also passes the attack speed
        /// to the sound engine.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        /// <summary>
        /// On the server this returns true for every identity, including null and objects owned by
        /// a client, whereas the game's check returns false for a missing identity and, on the
        /// server, is true only for objects that no client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => NetworkServer.active || (networkIdentity && networkIdentity.hasAuthority);

        /// <summary>
        /// effectOriginMaster is ignored here, so luck never rerolls the chance, whereas the game's
        /// CheckRoll uses the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
            percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;

        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            Vector3 up = Vector3.up, axis = Vector3.Cross(up, aimDirection);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
            float x = UnityEngine.Random.Range(minSpread, maxSpread), z = UnityEngine.Random.Range(0f, 360f);
            Vector3 spread = Quaternion.Euler(0f, 0f, z) * (Quaternion.Euler(x, 0f, 0f) * Vector3.forward);
            float yaw = Mathf.Atan2(spread.x, spread.z) * Mathf.Rad2Deg * spreadYawScale + bonusYaw;
            float pitch = Mathf.Atan2(-spread.y, spread.z) * Mathf.Rad2Deg * spreadPitchScale + bonusPitch;
            return Quaternion.AngleAxis(yaw, up) * (Quaternion.AngleAxis(pitch, axis.normalized) * aimDirection);
        }

        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                GameObject entity = box && box.healthComponent ? box.healthComponent.gameObject : hit.collider.gameObject;
                if (bodyObject && (entity == bodyObject || hit.collider.transform.IsChildOf(bodyObject.transform))) continue;
                hitInfo = hit;
                return true;
            }
            hitInfo = default;
            return false;
        }
    }
}
