// Stand-in for RoR2's bodies and masters (CharacterBody, CharacterMaster, MinionOwnership, BodyCatalog, teams, HurtBox,
// ModelLocator, CharacterModel, ChildLocator, CharacterDeathBehavior, SetStateOnHurt, LayerIndex, death and stun states):
// stats from base + level with R2API's coefficients, server-side buffs and timed buffs, team filtering.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Imitates RoR2's character bodies, masters, teams, hurtboxes and death and stun handling
    /// closely enough for code to run against them. Stats come only from base and level values plus
    /// two of R2API's hook arguments, buffs change only on the server, and team checks compare
    /// TeamComponent values.
    /// </summary>
    public enum BodyIndex { None = -1 }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1 }

        public class TimedBuff { public BuffIndex buffIndex; public float timer, totalDuration; internal BuffDef def; }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject _defaultCrosshairPrefab, preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Transform aimOriginTransform, coreTransform;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public uint skinIndex { get; set; }
        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }

        private Dictionary<BuffDef, int> buffCounts = new Dictionary<BuffDef, int>();
        private bool statsDirty, _isSprinting;
        private float aimTimer, outOfCombatStopwatch = 100f, outOfDangerStopwatch = 100f;
        private GameObject _masterObject;
        private HealthComponent _health; private TeamComponent _team; private CharacterMotor _motor; private CharacterDirection _direction;
        private InputBankTest _input; private SkillLocator _skills; private ModelLocator _model; private Rigidbody _rigidbody;

        public GameObject masterObject { get => _masterObject; set => _masterObject = value; }
        public CharacterMaster master => _masterObject ? _masterObject.GetComponent<CharacterMaster>() : null;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public HealthComponent healthComponent => _health ? _health : (_health = GetComponent<HealthComponent>());
        public TeamComponent teamComponent => _team ? _team : (_team = GetComponent<TeamComponent>());
        public CharacterMotor characterMotor => _motor ? _motor : (_motor = GetComponent<CharacterMotor>());
        public CharacterDirection characterDirection => _direction ? _direction : (_direction = GetComponent<CharacterDirection>());
        public InputBankTest inputBank => _input ? _input : (_input = GetComponent<InputBankTest>());
        public SkillLocator skillLocator => _skills ? _skills : (_skills = GetComponent<SkillLocator>());
        public ModelLocator modelLocator => _model ? _model : (_model = GetComponent<ModelLocator>());
        public Rigidbody rigidbody => _rigidbody ? _rigidbody : (_rigidbody = GetComponent<Rigidbody>());
        public HurtBoxGroup hurtBoxGroup { get { Transform m = modelLocator ? modelLocator.modelTransform : null; return m ? m.GetComponent<HurtBoxGroup>() : null; } }
        public HurtBox mainHurtBox
        {
            get
            {
                HurtBoxGroup g = hurtBoxGroup;
                if (g && g.mainHurtBox) return g.mainHurtBox;
                return modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponentInChildren<HurtBox>(true) : null;
            }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition { get { Vector3 p = transform.position; if (characterMotor) p.y -= characterMotor.capsuleHeight * 0.5f; return p; } }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;
        public bool isSprinting { get => _isSprinting; set { if (_isSprinting != value) { _isSprinting = value; statsDirty = true; } } }
        public bool shouldAim => aimTimer > 0f && !isSprinting;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;

        private void Awake()
        {
            buffCounts = new Dictionary<BuffDef, int>();
            timedBuffs = new List<TimedBuff>();
            RecalculateStats();
        }

        private void Start()
        {
            RecalculateStats();
            CharacterMaster m = master;
            if (m) m.OnBodyStart(this);
        }

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer -= dt; outOfCombatStopwatch += dt; outOfDangerStopwatch += dt;
            if (NetworkServer.active)
                for (int i = timedBuffs.Count - 1; i >= 0; i--)
                {
                    if (i >= timedBuffs.Count) continue;
                    TimedBuff t = timedBuffs[i];
                    t.timer -= dt;
                    if (t.timer > 0f) continue;
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(t.def ? t.def : BuffCatalog.GetBuffDef(t.buffIndex));
                }
            if (statsDirty) RecalculateStats();
            TempVisualEffectAPI.UpdateBody(this);
        }

        /// <summary>
        /// Items are not counted here, and of R2API's hook arguments only moveSpeedReductionMultAdd
        /// and damageMultAdd are applied. The health, regen, attack-speed, crit and armor additions
        /// that the library and the game fold in are ignored, and jump power and jump count stay at
        /// their base values.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Invoke(this, args);
            float l = level - 1f, oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * l;
            regen = baseRegen + levelRegen * l;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * l) / (1f + args.moveSpeedReductionMultAdd);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + levelDamage * l) * (1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed + levelAttackSpeed * l;
            crit = baseCrit + levelCrit * l;
            armor = baseArmor + levelArmor * l;
            HealthComponent h = healthComponent;
            if (!h || !NetworkServer.active) return;
            if (maxHealth > oldMax && (h.alive || oldMax <= 0f)) h.health += maxHealth - oldMax;
            h.health = Mathf.Min(h.health, maxHealth);
        }

        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(duration, aimTimer);
        public bool RollCrit() => Util.CheckRoll(crit, master);
        public void OnSkillActivated(GenericSkill skill) { if (skill && skill.isCombatSkill) outOfCombatStopwatch = 0f; }
        public void OnTakeDamageServer(DamageReport damageReport) { outOfCombatStopwatch = 0f; if (damageReport.damageDealt > 0f) outOfDangerStopwatch = 0f; }
        internal void OnDamageDealt() => outOfCombatStopwatch = 0f;

        public void SetBodyStateToPreferredInitialState()
        {
            Type type = preferredInitialStateType.stateType;
            if (type == null || type == typeof(Uninitialized)) return;
            EntityStateMachine body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (body) body.SetNextState(EntityStateCatalog.InstantiateState(type));
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef && buffCounts.TryGetValue(buffDef, out int n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef, GetBuffCount(buffDef) + 1); }
        public void RemoveBuff(BuffDef buffDef) { if (GetBuffCount(buffDef) > 0) SetBuffCount(buffDef, GetBuffCount(buffDef) - 1); }
        public void SetBuffCount(BuffIndex buffType, int newCount) => SetBuffCount(BuffCatalog.GetBuffDef(buffType), newCount);

        /// <summary>
        /// Changes are only stored in the dictionary and marked dirty for the next stat pass, and
        /// increases are printed through GameHost. Nothing is sent to clients, unlike the game,
        /// which keeps buff counts in sync across the network.
        /// </summary>
        private void SetBuffCount(BuffDef buffDef, int newCount)
        {
            if (!buffDef || !NetworkServer.active) return;
            int old = GetBuffCount(buffDef);
            newCount = Math.Max(0, newCount);
            if (newCount == old) return;
            buffCounts[buffDef] = newCount;
            statsDirty = true;
            if (newCount > old) GameHost.Print($"buff {gameObject.name} {buffDef.name} x{newCount}");
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || !NetworkServer.active) return;
            TimedBuff existing = buffDef.canStack ? null : timedBuffs.Find(t => t.def == buffDef);
            if (existing != null) { existing.timer = Mathf.Max(existing.timer, duration); existing.totalDuration = Mathf.Max(existing.totalDuration, duration); return; }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration, def = buffDef });
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].def == buffDef) { timedBuffs.RemoveAt(i); RemoveBuff(buffDef); }
        }

        // removes the stack of the buff with the least time left
        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            int oldest = -1;
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].def == buffDef && (oldest < 0 || timedBuffs[i].timer < timedBuffs[oldest].timer)) oldest = i;
            if (oldest < 0) return;
            timedBuffs.RemoveAt(oldest);
            RemoveBuff(buffDef);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool destroyOnBodyDeath = true;
        public event Action<CharacterBody> onBodyStart;
        private GameObject bodyInstanceObject;

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        /// <summary>
        /// The body is only instantiated here and never passed to NetworkServer.Spawn, unlike the
        /// game, which spawns it over the network before it is used.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!NetworkServer.active || !bodyPrefab) return null;
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            GameObject go = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = go.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            TeamComponent team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            CharacterDirection direction = go.GetComponent<CharacterDirection>();
            if (direction) direction.forward = rotation * Vector3.forward;
            bodyInstanceObject = go;
            if (playerCharacterMasterController && !body.preferredPodPrefab) body.SetBodyStateToPreferredInitialState();
            return body;
        }

        public void OnBodyStart(CharacterBody body) => onBodyStart?.Invoke(body);

        public void OnBodyDeath(CharacterBody body)
        {
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; internal set; }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            var all = new List<GameObject> { StockContent.Find("Prefabs/CharacterBodies/CommandoBody") as GameObject,
                StockContent.Find("Prefabs/CharacterBodies/FalseSonBossBody") as GameObject };
            foreach (GameObject prefab in newBodyPrefabs ?? Array.Empty<GameObject>()) if (prefab && !all.Exists(p => p.name == prefab.name)) all.Add(prefab);
            bodyPrefabs = all.ToArray();
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                CharacterBody body = bodyPrefabs[i] ? bodyPrefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p && p.name == bodyName);
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;
        public static string GetBodyName(BodyIndex bodyIndex) { GameObject p = GetBodyPrefab(bodyIndex); return p ? p.name : null; }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = 31 };
        public static readonly TeamMask allButNeutral = new TeamMask { a = 30 };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0) a &= (byte)~(1 << (int)teamIndex); }
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) { TeamMask m = allButNeutral; m.RemoveTeam(teamIndex); return m; }
    }

    public class TeamComponent : NetworkBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { _teamIndex = value; if (GetComponent<CharacterBody>()) gameObject.layer = (value == TeamIndex.Player ? LayerIndex.playerBody : LayerIndex.enemyBody).intVal; }
        }
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent t = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return t ? t.teamIndex : TeamIndex.None;
        }
    }

    public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }

    public static class FriendlyFireManager
    {
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldHit(victim, attackerTeamIndex);
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldHit(victim, attackerTeamIndex);
        private static bool ShouldHit(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            TeamIndex victimTeam = TeamComponent.GetObjectTeam(victim.gameObject);
            return friendlyFireMode != FriendlyFireMode.Off || attackerTeamIndex == TeamIndex.None || victimTeam != attackerTeamIndex;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        private LayerIndex(int value) => intVal = value;
        public static readonly LayerIndex defaultLayer = new LayerIndex(0), playerBody = new LayerIndex(8), enemyBody = new LayerIndex(9),
            debris = new LayerIndex(10), world = new LayerIndex(11), pickups = new LayerIndex(12), projectile = new LayerIndex(13),
            entityPrecise = new LayerIndex(14), noCollision = new LayerIndex(15), fakeActor = new LayerIndex(16), ragdoll = new LayerIndex(17);
        public static class CommonMasks { public static readonly LayerMask bullet = (1 << 11) | (1 << 14); }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal }
        private static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        public static readonly ReadOnlyCollection<HurtBox> readOnlyBullseyesList = bullseyes.AsReadOnly();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        public Collider collider { get; private set; }
        public TeamIndex teamIndex => TeamComponent.GetObjectTeam(healthComponent ? healthComponent.gameObject : null);
        public Vector3 center => collider ? collider.bounds.center : transform.position;

        // A hurtbox without a collider (a placeholder model) gets a sphere around its body's core.
        private void Awake()
        {
            collider = GetComponent<Collider>();
            if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>();
            if (collider) return;
            CharacterBody body = healthComponent ? healthComponent.GetComponent<CharacterBody>() : null;
            var sphere = gameObject.AddComponent<SphereCollider>();
            sphere.radius = body ? Mathf.Max(1f, body.radius * 1.5f) : 1f;
            if (body) sphere.center = transform.InverseTransformPoint(body.corePosition);
            collider = sphere;
            if (gameObject.layer == 0) gameObject.layer = LayerIndex.entityPrecise.intVal;
        }
        private void OnEnable() { if (isBullseye) bullseyes.Add(this); }
        private void OnDisable() => bullseyes.Remove(this);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        private int _deactivator;
        public int hurtBoxesDeactivatorCounter
        {
            get => _deactivator;
            set
            {
                bool wasOn = _deactivator <= 0;
                _deactivator = value;
                if (wasOn == (value <= 0)) return;
                HurtBox[] boxes = hurtBoxes != null && hurtBoxes.Length > 0 ? hurtBoxes : GetComponentsInChildren<HurtBox>(true);
                foreach (HurtBox box in boxes) if (box) box.gameObject.SetActive(value <= 0);
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] private Transform _modelTransform;
        public Transform modelBaseTransform;
        public Transform modelTransform { get => _modelTransform; set => _modelTransform = value; }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        [Serializable] public struct LightInfo { public Light light; public Color defaultColor; }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public bool autoPopulateLightInfos = true;
        public int invisibilityCount;
        private bool shown = true;

        private void Awake()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (autoPopulateLightInfos && baseLightInfos.Length == 0)
                baseLightInfos = Array.ConvertAll(GetComponentsInChildren<Light>(true), l => new LightInfo { light = l, defaultColor = l.color });
        }

        private void Start()
        {
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer)
                {
                    if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
                    info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
                }
        }

        /// <summary>
        /// Only renderer visibility follows invisibilityCount here. Overlays, skins and the
        /// per-frame material updates of the game's CharacterModel are not applied.
        /// </summary>
        private void LateUpdate()
        {
            bool show = invisibilityCount <= 0;
            if (show == shown) return;
            shown = show;
            foreach (RendererInfo info in baseRendererInfos) if (info.renderer) info.renderer.enabled = show;
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        public void OnDeath()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            HurtBoxGroup group = body ? body.hurtBoxGroup : null;
            if (group) group.hurtBoxesDeactivatorCounter++;
            EntityStateMachine machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            EntityState state = EntityStateCatalog.InstantiateState(deathState.stateType ?? typeof(GenericCharacterDeath));
            if (machine && state != null) machine.SetNextState(state);
            foreach (EntityStateMachine idle in idleStateMachine) if (idle && idle != machine) idle.SetNextState(new Idle());
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true, canBeFrozen = true;

        /// <summary>
        /// Only the one-second stun flag is acted on, so a stun always lasts 1 second here. The
        /// game's component also freezes, shocks and reacts to heavy hits, and none of that happens
        /// in this stub.
        /// </summary>
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if ((damageReport.damageInfo.damageType.damageType & DamageType.Stun1s) != 0) SetStun(1f);
        }

        /// <summary>
        /// Stunning here ignores canBeFrozen and any hit threshold. It only needs canBeStunned and
        /// a Body machine that accepts the interrupt, and the other listed machines are set to Idle
        /// only when that interrupt is taken.
        /// </summary>
        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            EntityStateMachine machine = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine && machine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun))
                foreach (EntityStateMachine idle in idleStateMachine) if (idle && idle != machine) idle.SetNextState(new Idle());
        }
    }

    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = Array.Empty<Transform>();
        public MonoBehaviour[] componentsToDisableOnRagdoll = Array.Empty<MonoBehaviour>();
        public Animator animator;

        public void BeginRagdoll(Vector3 force)
        {
            Animator a = animator ? animator : GetComponent<Animator>();
            if (a) a.enabled = false;
            foreach (MonoBehaviour c in componentsToDisableOnRagdoll) if (c) c.enabled = false;
            foreach (Transform bone in bones)
            {
                if (!bone) continue;
                Collider collider = bone.GetComponent<Collider>();
                if (collider) collider.enabled = true;
                Rigidbody rigidbody = bone.GetComponent<Rigidbody>();
                if (rigidbody) { rigidbody.isKinematic = false; rigidbody.velocity = force / Mathf.Max(1f, rigidbody.mass * bones.Length); }
            }
        }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }
}

public class ChildLocator : MonoBehaviour
{
    [Serializable] public struct NameTransformPair { public string name; public Transform transform; }

    public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
    public int Count => transformPairs.Length;

    // A name not in the pairs is looked up among the descendants and added, so a placeholder model works.
    public int FindChildIndex(string childName)
    {
        int i = Array.FindIndex(transformPairs, p => p.name == childName);
        if (i >= 0 || string.IsNullOrEmpty(childName)) return i;
        Transform found = Search(transform, childName);
        if (!found) return -1;
        Array.Resize(ref transformPairs, transformPairs.Length + 1);
        transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = childName, transform = found };
        return transformPairs.Length - 1;
    }
    public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));

    private static Transform Search(Transform parent, string childName)
    {
        foreach (Transform child in parent)
        {
            if (child.name == childName) return child;
            Transform deeper = Search(child, childName);
            if (deeper) return deeper;
        }
        return null;
    }
}

namespace EntityStates
{
    public class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 4f;
        public virtual bool shouldAutoDestroy => true;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f); }
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            Transform model = modelLocator ? modelLocator.modelTransform : null;
            RoR2.RagdollController ragdoll = model ? model.GetComponent<RoR2.RagdollController>() : null;
            if (ragdoll) ragdoll.BeginRagdoll(Vector3.zero);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && shouldAutoDestroy && fixedAge > bodyPreservationDuration) Destroy(gameObject);
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates.Commando
{
    public class DeathState : GenericCharacterDeath { }
}
