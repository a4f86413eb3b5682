// Stand-in for RoR2's damage path (DamageInfo, DamageReport, damage type enums, HealthComponent, GlobalEventManager,
// DotController): hits go through the hookable TakeDamageProcess with rejection, armor, NonLethal and death.
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, SlowOnHit = 8, Stun1s = 32, BypassBlock = 64, IgniteOnHit = 128,
        BleedOnHit = 1024, Silent = 2048, AOE = 131072, BypassOneShotProtection = 262144, FallDamage = 16777216, DoT = 1u << 26,
    }

    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32, DOT = 64 }

    public enum DamageColorIndex : byte { Default, Bleed, Heal, CritHeal, Item, Poison, DeathMark, WeakPoint, Fragile }

    public struct ProcChainMask { public uint mask; }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public GameObject attacker;
        public TeamIndex victimTeamIndex, attackerTeamIndex;
        public float damageDealt, combinedHealthBeforeDamage;
        public DamageTypeCombo damageType => damageInfo.damageType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim ? victim.gameObject : null);
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health;
        public bool godMode;
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Combined health here is health alone. This stub has no shield or barrier, while the
        /// game's HealthComponent adds both into these totals.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health;

        private void Awake() { if (!body) body = GetComponent<CharacterBody>(); }

        private void FixedUpdate()
        {
            if (NetworkServer.active && alive && body && body.regen > 0f && health < fullHealth)
                health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo != null) TakeDamageProcess(damageInfo);
        }

        public void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run(this, damageInfo);

        internal void TakeDamageProcessOrig(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo == null) return;
            bool bypassBlock = (damageInfo.damageType.damageType & DamageType.BypassBlock) != 0;
            if (godMode || (!bypassBlock && body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune))))
                damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            float armor = body ? body.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                damage *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            damage = Mathf.Max(0f, damage);

            // No one-shot protection step runs, so BypassOneShotProtection has no effect here. In
            // the game that protection can keep a player alive through a single large hit.
            float before = combinedHealth;
            health -= damage;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = Mathf.Min(1f, before);
            health = Mathf.Max(0f, health);
            if (damageInfo.force != Vector3.zero && body && body.characterMotor) body.characterMotor.ApplyForce(damageInfo.force, false, false);
            else if (damageInfo.force != Vector3.zero && body && body.rigidbody && !body.rigidbody.isKinematic) body.rigidbody.AddForce(damageInfo.force, ForceMode.Impulse);

            var report = new DamageReport(damageInfo, this, damage, before);
            if (body) body.OnTakeDamageServer(report);
            if (attackerBody) attackerBody.OnDamageDealt();
            if (!alive)
            {
                health = 0f;
                CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
                GameHost.Print($"death {gameObject.name}");
                GlobalEventManager.RaiseDeath(report);
                if (report.victimMaster) report.victimMaster.OnBodyDeath(body);
            }
            else if (report.damageDealt > 0f)
            {
                SetStateOnHurt hurt = GetComponent<SetStateOnHurt>();
                if (hurt) hurt.OnTakeDamageServer(report);
            }
            GlobalEventManager.RaiseDamageDealt(report);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            TakeDamage(new DamageInfo
            {
                damage = combinedHealth, position = transform.position, attacker = killerOverride, inflictor = inflictorOverride, procCoefficient = 0f,
                damageType = damageType | (DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection),
            });
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;
        public static GlobalEventManager instance
        {
            get
            {
                if (_instance) return _instance;
                var go = new GameObject("GlobalEventManager");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<GlobalEventManager>();
            }
        }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // No items in the stand-in: the only proc is the ignite damage type.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (!NetworkServer.active || damageInfo == null || !victim || damageInfo.procCoefficient <= 0f || !damageInfo.attacker) return;
            if ((damageInfo.damageType.damageType & DamageType.IgniteOnHit) != 0)
            {
                var dot = new InflictDotInfo { attackerObject = damageInfo.attacker, victimObject = victim, dotIndex = DotController.DotIndex.Burn, duration = 4f * damageInfo.procCoefficient, damageMultiplier = 1f };
                DotController.InflictDot(ref dot);
            }
        }

        /// <summary>
        /// The body is empty, so no on-hit-all effects ever run, whereas the game's OnHitAll
        /// triggers item effects on every hit.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
    }

    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison }

        private class Stack { public DotIndex dotIndex; public GameObject attacker; public float damage, interval, timer, remaining; }
        private List<Stack> stacks = new List<Stack>();
        public GameObject victimObject => gameObject;

        private void Awake() => stacks = new List<Stack>();

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;

        public static void InflictDot(ref InflictDotInfo info)
        {
            if (!NetworkServer.active || !info.victimObject || info.dotIndex == DotIndex.None) return;
            HealthComponent victim = info.victimObject.GetComponent<HealthComponent>();
            if (!victim || !victim.alive) return;
            DotController controller = FindDotController(info.victimObject) ?? info.victimObject.AddComponent<DotController>();
            CharacterBody attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            // There is no per-type lookup: every DoT other than Bleed takes the burn's 0.2 s
            // interval and 0.1 coefficient, while the game defines each DoT type separately.
            float interval = info.dotIndex == DotIndex.Bleed ? 0.25f : 0.2f;
            float coefficient = info.dotIndex == DotIndex.Bleed ? 0.2f : 0.1f;
            float perTick = coefficient * (attackerBody ? attackerBody.damage : 0f) * info.damageMultiplier;
            if (info.dotIndex == DotIndex.Burn && victim.body) victim.body.AddBuff(RoR2Content.Buffs.OnFire);
            controller.stacks.Add(new Stack { dotIndex = info.dotIndex, attacker = info.attackerObject, damage = perTick, interval = interval, remaining = info.duration });
        }

        public bool HasDotActive(DotIndex dotIndex) => stacks.Exists(s => s.dotIndex == dotIndex);

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            HealthComponent victim = GetComponent<HealthComponent>();
            for (int i = stacks.Count - 1; i >= 0 && i < stacks.Count; i--)
            {
                Stack s = stacks[i];
                s.timer += Time.fixedDeltaTime;
                s.remaining -= Time.fixedDeltaTime;
                while (s.timer >= s.interval && victim && victim.alive)
                {
                    s.timer -= s.interval;
                    victim.TakeDamage(new DamageInfo
                    {
                        attacker = s.attacker, inflictor = s.attacker, damage = s.damage, procCoefficient = 0f, crit = false,
                        position = victim.body ? victim.body.corePosition : transform.position,
                        damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.DOT),
                        damageColorIndex = DamageColorIndex.Item,
                    });
                }
                if (s.remaining <= 0f || !victim || !victim.alive)
                {
                    stacks.Remove(s);
                    if (s.dotIndex == DotIndex.Burn && !HasDotActive(DotIndex.Burn) && victim && victim.body) victim.body.RemoveBuff(RoR2Content.Buffs.OnFire);
                }
            }
        }
    }
}
