// Stand-in for the game's own content that mods clone or load (LegacyResourcesAPI paths and Addressables keys):
// a stock survivor body "CommandoBody", the False Son boss as a plain body "FalseSonBossBody", crosshairs, the POI position indicator, Bandit2ShivProjectile, and
// RoR2Content.Buffs. Each is a minimal prefab built in code under Object.PrefabRoot with the components code reads.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)] internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the few names StockContent builds resolve here, and any other path gives null. The
        /// game loads any asset under its legacy resource paths.
        /// </summary>
        public static T Load<T>(string path) where T : Object => StockContent.Find(path) as T;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>
            /// This stub defines only these three stock buffs, while the game's RoR2Content.Buffs
            /// holds many more. ContentManager.FillCatalogs picks them up by reflection, so only
            /// these enter the buff catalog alongside modded ones.
            /// </summary>
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false);
            public static readonly BuffDef Immune = Make("bdImmune", false);
            public static readonly BuffDef OnFire = Make("bdOnFire", true);
            private static BuffDef Make(string name, bool debuff)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = debuff;
                return def;
            }
        }
    }

    internal static class StockContent
    {
        private static readonly Dictionary<string, Object> made = new Dictionary<string, Object>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            Func<string, Type, object> previous = Addressables.resolver;
            Addressables.resolver = (key, type) => key != null && key.StartsWith("RoR2/") ? Find(key) ?? previous?.Invoke(key, type) : previous?.Invoke(key, type);
        }

        // Legacy paths ("Prefabs/...") and addressable keys ("RoR2/Base/.../Name.prefab") are matched by the asset's name.
        internal static Object Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string name = key.Substring(key.LastIndexOf('/') + 1);
            if (name.EndsWith(".prefab")) name = name.Substring(0, name.Length - 7);
            if (made.TryGetValue(name, out Object found) && found) return found;
            // Any name ending in "Crosshair" gives a bare empty object, with no HUD components on
            // it. The game's crosshair prefabs carry their own UI controllers and graphics.
            Object built = name == "CommandoBody" ? Body()
                : name == "FalseSonBossBody" ? FalseSon()
                : name == "Bandit2ShivProjectile" ? Shiv()
                : name == "PoiPositionIndicator" ? Indicator()
                : name.EndsWith("Crosshair") && name.Length > 9 ? Prefab(name)
                : null;
            if (built) made[name] = built;
            return built;
        }

        private static GameObject Prefab(string name, Transform parent = null, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : Object.PrefabRoot, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static GameObject Body(string bodyName = "CommandoBody")
        {
            GameObject go = Prefab(bodyName);
            go.layer = LayerIndex.playerBody.intVal;
            go.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.82f;
            go.AddComponent<KinematicCharacterMotor>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME"; body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f; body.bodyColor = new Color(0.93f, 0.76f, 0.36f);
            body._defaultCrosshairPrefab = Find("Prefabs/Crosshair/StandardCrosshair") as GameObject;
            go.AddComponent<HealthComponent>().body = body;
            go.AddComponent<TeamComponent>();
            go.AddComponent<CharacterMotor>().body = body;
            var direction = go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<Interactor>();
            go.AddComponent<InteractionDriver>();
            var locator = go.AddComponent<ModelLocator>();

            var skills = go.AddComponent<SkillLocator>();
            GenericSkill Skill(string name) { var s = go.AddComponent<GenericSkill>(); s.skillName = name; return s; }
            skills.primary = Skill("FirePistol"); skills.secondary = Skill("FireFMJ"); skills.utility = Skill("Roll"); skills.special = Skill("Barrage");

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weapon };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(EntityStates.Commando.DeathState));
            death.idleStateMachine = new[] { weapon };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weapon };

            GameObject modelBase = Prefab("ModelBase", go.transform, new Vector3(0f, -0.91f, 0f));
            GameObject model = Prefab("mdlCommando", modelBase.transform);
            var animator = model.AddComponent<Animator>();
            var children = model.AddComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (name, at) in new[] { ("Head", new Vector3(0f, 1.6f, 0f)), ("Chest", new Vector3(0f, 1.2f, 0f)),
                         ("MuzzleLeft", new Vector3(-0.3f, 1.3f, 0.5f)), ("MuzzleRight", new Vector3(0.3f, 1.3f, 0.5f)) })
                pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = Prefab(name, model.transform, at).transform });
            children.transformPairs = pairs.ToArray();
            var group = model.AddComponent<HurtBoxGroup>();
            GameObject boxObject = Prefab("MainHurtbox", model.transform);
            boxObject.layer = LayerIndex.entityPrecise.intVal;
            var boxCollider = boxObject.AddComponent<CapsuleCollider>();
            boxCollider.center = new Vector3(0f, 0.91f, 0f); boxCollider.radius = 0.5f; boxCollider.height = 1.82f;
            var box = boxObject.AddComponent<HurtBox>();
            box.healthComponent = body.GetComponent<HealthComponent>(); box.isBullseye = true; box.hurtBoxGroup = group; box.indexInGroup = 0;
            group.hurtBoxes = new[] { box }; group.mainHurtBox = box; group.bullseyeCount = 1;
            model.AddComponent<CharacterModel>().body = body;
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            direction.targetTransform = modelBase.transform;
            direction.modelAnimator = animator;
            return go;
        }

        // The False Son boss: the plain stock body with his name, dying into his sky-jump death state.
        private static GameObject FalseSon()
        {
            GameObject go = Body("FalseSonBossBody");
            var body = go.GetComponent<CharacterBody>();
            // Only the name tokens and death state change here. Health, level scaling, colour,
            // skills and model all stay the stock Commando ones built by Body, unlike the game's
            // False Son boss.
            body.baseNameToken = "FALSESONBOSS_BODY_NAME"; body.subtitleNameToken = "FALSESONBOSS_BODY_SUBTITLE";
            go.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(EntityStates.FalseSonBoss.SkyJumpDeathState));
            return go;
        }

        private static GameObject Shiv()
        {
            GameObject go = Prefab("Bandit2ShivProjectile");
            go.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            go.AddComponent<SphereCollider>().radius = 0.2f;
            go.AddComponent<ProjectileController>().ghostPrefab = Prefab("Bandit2ShivGhost");
            go.AddComponent<ProjectileNetworkTransform>();
            go.AddComponent<TeamFilter>();
            go.AddComponent<ProjectileSimple>();
            go.AddComponent<ProjectileSingleTargetImpact>();
            go.AddComponent<ProjectileStickOnImpact>();
            Prefab("Knife", go.transform).AddComponent<TrailRenderer>();
            return go;
        }

        private static GameObject Indicator()
        {
            GameObject go = Prefab("PoiPositionIndicator");
            var indicator = go.AddComponent<PositionIndicator>();
            (indicator.insideViewObject = Prefab("InsideFrame", go.transform)).AddComponent<SpriteRenderer>();
            (indicator.outsideViewObject = Prefab("OutsideFrame", go.transform)).AddComponent<SpriteRenderer>();
            return go;
        }
    }
}
