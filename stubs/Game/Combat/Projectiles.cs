// Stand-in for RoR2.Projectile: ProjectileManager spawns the prefab with its owner, damage and team; ProjectileSimple
// flies it forward; the impact components strike the first enemy HurtBox or world surface they touch.
using RoR2.Audio;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Audio
{
    public class LoopSoundDef : ScriptableObject { public string startSoundName, stopSoundName; }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager _instance;
        public static ProjectileManager instance
        {
            get
            {
                if (_instance) return _instance;
                var go = new GameObject("ProjectileManager");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<ProjectileManager>();
            }
        }

        public void FireProjectile(FireProjectileInfo info)
        {
            if (!NetworkServer.active || !info.projectilePrefab) return;
            Quaternion rotation = info.rotation.x == 0f && info.rotation.y == 0f && info.rotation.z == 0f && info.rotation.w == 0f ? Quaternion.identity : info.rotation;
            GameObject go = Instantiate(info.projectilePrefab, info.position, rotation);
            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller) { controller.owner = info.owner; controller.procChainMask = info.procChainMask; }
            TeamFilter team = go.GetComponent<TeamFilter>();
            if (team) team.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            ProjectileDamage damage = go.GetComponent<ProjectileDamage>();
            if (damage) { damage.damage = info.damage; damage.force = info.force; damage.crit = info.crit; damage.damageColorIndex = info.damageColorIndex; }
        }
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner, ghostPrefab;
        public float procCoefficient = 1f;
        public string startSound;
        public LoopSoundDef flightSoundLoop;
        public bool allowPrediction = true;
        public ProcChainMask procChainMask;

        private void Start()
        {
            Util.PlaySound(startSound, gameObject);
            if (flightSoundLoop) Util.PlaySound(flightSoundLoop.startSoundName, gameObject);
        }

        internal void Strike(HurtBox box)
        {
            HealthComponent victim = box ? box.healthComponent : null;
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            if (!NetworkServer.active || !victim || !damage || !FriendlyFireManager.ShouldDirectHitProceed(victim, TeamComponent.GetObjectTeam(owner))) return;
            var info = new DamageInfo
            {
                attacker = owner, inflictor = gameObject, damage = damage.damage, crit = damage.crit, force = transform.forward * damage.force, position = transform.position,
                procCoefficient = procCoefficient, damageType = damage.damageType, damageColorIndex = damage.damageColorIndex, procChainMask = procChainMask, inflictedHurtbox = box,
            };
            victim.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }

        // The first enemy hurtbox or world surface within the projectile's collider (or half a unit) of its position.
        internal bool Touching(out HurtBox hit)
        {
            hit = null;
            SphereCollider sphere = GetComponent<SphereCollider>();
            float reach = sphere ? sphere.radius * Mathf.Max(transform.lossyScale.x, 0.01f) : 0.5f;
            bool world = false;
            foreach (Collider c in Physics.OverlapSphere(transform.position, reach, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (!box) { world |= c.gameObject.layer == LayerIndex.world.intVal; continue; }
                if (box.healthComponent && box.healthComponent.alive && box.healthComponent.gameObject != owner
                    && FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, TeamComponent.GetObjectTeam(owner))) { hit = box; return true; }
            }
            return world;
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
    }

    public class TeamFilter : NetworkBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        private float stopwatch;

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (NetworkServer.active && stopwatch > lifetime) { Destroy(gameObject); return; }
            Rigidbody body = GetComponent<Rigidbody>();
            if (body && !body.isKinematic) body.velocity = transform.forward * desiredForwardSpeed;
            else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
        public string hitSoundString, enemyHitSoundString;
        public bool destroyOnWorld = true, destroyWhenNotAlive = true;
        private bool alive = true;

        private void FixedUpdate()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            if (!alive || !NetworkServer.active || !controller || !controller.Touching(out HurtBox hit)) return;
            if (!hit && !destroyOnWorld) return;
            controller.Strike(hit);
            Util.PlaySound(hit ? enemyHitSoundString : hitSoundString, gameObject);
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position }, true);
            alive = false;
            Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
        public float blastRadius = 1f, blastDamageCoefficient = 1f, blastProcCoefficient = 1f, lifetime = 5f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public bool destroyOnEnemy = true, destroyOnWorld;
        private float stopwatch;
        private bool exploded;

        private void FixedUpdate()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            if (exploded || !NetworkServer.active || !controller) return;
            stopwatch += Time.fixedDeltaTime;
            bool touching = controller.Touching(out HurtBox hit);
            if (stopwatch < lifetime && !(touching && (hit ? destroyOnEnemy : destroyOnWorld))) return;
            exploded = true;
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            var blast = new BlastAttack
            {
                attacker = controller.owner, inflictor = gameObject, teamIndex = TeamComponent.GetObjectTeam(controller.owner), position = transform.position,
                radius = blastRadius, falloffModel = falloffModel, baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                baseForce = damage ? damage.force : 0f, crit = damage && damage.crit, procCoefficient = blastProcCoefficient,
                damageType = damage ? damage.damageType : DamageTypeCombo.Generic,
            };
            blast.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileNetworkTransform : NetworkBehaviour { public bool allowClientsideCollision; }
    public class ProjectileStickOnImpact : MonoBehaviour { }
    public class ProjectileDotZone : MonoBehaviour { }
    public class ProjectileSteerTowardTarget : MonoBehaviour { }
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }
}
