/*
 * Turns an asset bundle into a registered survivor in a fixed order. Initialize stores the
 * singleton and runs InitializeCharacter, which loads the bundle and reads bodyInfo and
 * customRendererInfos once. It then clones the stock body with those stats, swaps in the bundle's
 * model, wires its CharacterModel and a hurtbox, and queues the body in Content. SurvivorBase then
 * builds the lobby display and a SurvivorDef from the same cached info and renderers. The
 * state-machine, skill, skin and master steps are left to the subclass, which calls them itself.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace HakuMod.Modules.Characters
{
    /// <summary>
    /// T is the subclass itself, so each character type gets its own static instance.
    /// </summary>
    public abstract class CharacterBase<T> where T : CharacterBase<T>, new()
    {
        public static T instance;

        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string masterName { get; }

        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract ItemDisplaysBase itemDisplays { get; }

        /// <summary>
        /// The subclass backs these with storage; this class sets them only inside
        /// InitializeCharacter, in the order they are built.
        /// </summary>
        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }

        /// <summary>
        /// Cached by InitializeCharacter; SurvivorBase reads them again for the display and the
        /// SurvivorDef.
        /// </summary>
        protected BodyInfo info;
        protected CustomRendererInfo[] renderers;

        public virtual void Initialize()
        {
            // Set before InitializeCharacter, so the overrides it calls can already reach
            // instance.
            instance = this as T;
            InitializeCharacter();
        }

        // Builds and registers the prefabs only; the subclass calls the other Initialize* methods.
        public virtual void InitializeCharacter()
        {
            // The bundle comes first: bodyInfo and customRendererInfos load from it.
            string path = Path.Combine(HakuPlugin.folder ?? "", assetBundleName);
            // With no plugin folder, Path.Combine gives the bare bundle name as a relative path.
            assetBundle = AssetBundle.LoadFromFile(path);
            // Throwing here stops before any prefab or content is made.
            if (!assetBundle) throw new FileNotFoundException($"asset bundle {assetBundleName} not found", path);

            // Both getters build anew (materials, crosshair) on each read, so each is read once here.
            info = bodyInfo;
            renderers = customRendererInfos;
            bodyPrefab = CreateBodyPrefab(info);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();

            // LoadAsset gives null for a missing model name, and CreateModel turns that into an
            // exception.
            characterModelObject = CreateModel(bodyPrefab, assetBundle.LoadAsset<GameObject>(modelPrefabName));
            prefabCharacterModel = SetupCharacterModel(characterModelObject, prefabCharacterBody, renderers);
            SetupHurtBoxes(characterModelObject, bodyPrefab);

            // Queued only after the model and hurtbox are in place; the pack takes it when the
            // game loads content.
            Content.AddBody(bodyPrefab);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();

        // a clone of the stock survivor body, its stats and tokens from the BodyInfo
        private static GameObject CreateBodyPrefab(BodyInfo info)
        {
            GameObject stock = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!stock) throw new System.InvalidOperationException("the stock CommandoBody to clone wasn't found");
            // The clone is named info.bodyName and networked (third argument true). It carries the
            // stock components that the later steps look up, such as ModelLocator, HealthComponent
            // and CharacterDirection.
            GameObject prefab = PrefabAPI.InstantiateClone(stock, info.bodyName, true);

            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = info.bodyNameToken;
            body.subtitleNameToken = info.subtitleNameToken;
            body.portraitIcon = info.characterPortrait;
            body.bodyColor = info.bodyColor;
            body._defaultCrosshairPrefab = info.crosshair;
            body.preferredPodPrefab = info.podPrefab;

            body.baseMaxHealth = info.maxHealth;
            body.baseRegen = info.healthRegen;
            body.baseArmor = info.armor;
            body.baseDamage = info.damage;
            body.baseMoveSpeed = info.moveSpeed;
            body.baseJumpCount = info.jumpCount;
            // level stats as the stock survivors have them
            body.levelMaxHealth = info.maxHealth * 0.3f;
            body.levelRegen = info.healthRegen * 0.2f;
            body.levelDamage = info.damage * 0.2f;
            body.levelArmor = 0f;
            return prefab;
        }

        // replaces the cloned model with the bundle's one, under the same model base
        private static GameObject CreateModel(GameObject prefab, GameObject modelAsset)
        {
            if (!modelAsset) throw new System.InvalidOperationException("the character's model isn't in its asset bundle");
            ModelLocator locator = prefab.GetComponent<ModelLocator>();
            Transform old = locator.modelTransform;
            // The parent is the locator's model base, else the old model's parent, else the prefab
            // root.
            Transform parent = locator.modelBaseTransform ? locator.modelBaseTransform : old ? old.parent : prefab.transform;
            // DestroyImmediate removes the old model now, before the new one is placed under the
            // same parent.
            if (old) Object.DestroyImmediate(old.gameObject);

            // Passing false keeps local coordinates; position and rotation are then zeroed so the
            // model sits exactly on its base.
            GameObject model = Object.Instantiate(modelAsset, parent, false);
            model.name = modelAsset.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            locator.modelTransform = model.transform;

            Animator animator = model.GetComponent<Animator>();
            CharacterDirection direction = prefab.GetComponent<CharacterDirection>();
            // The old animator went with the destroyed model, so the direction is pointed at the
            // new one when both exist.
            if (direction && animator) direction.modelAnimator = animator;
            return model;
        }

        /// <summary>
        /// Called for the body model and, with body null, for the lobby display; both get the same
        /// renderer list.
        /// </summary>
        internal static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body, CustomRendererInfo[] renderers)
        {
            ChildLocator children = model.GetComponent<ChildLocator>();
            if (!children) children = model.AddComponent<ChildLocator>();
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;

            var infos = new List<CharacterModel.RendererInfo>();
            // Null renderers act as an empty list, leaving baseRendererInfos empty.
            foreach (CustomRendererInfo custom in renderers ?? new CustomRendererInfo[0])
            {
                // Renderers are matched by ChildLocator name. A locator added just above has no
                // entries, so every lookup through it fails and is logged.
                Transform child = children.FindChild(custom.childName);
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer)
                {
                    Log.Error($"{model.name}: no renderer on child {custom.childName}");
                    continue;
                }
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = custom.material,
                    ignoreOverlays = custom.ignoreOverlays,
                });
            }
            // Holds only the renderers that were found, in the order given.
            characterModel.baseRendererInfos = infos.ToArray();
            return characterModel;
        }

        // one capsule hurtbox on the model, so attacks can hit the body
        private static void SetupHurtBoxes(GameObject model, GameObject prefab)
        {
            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            if (!group) group = model.AddComponent<HurtBoxGroup>();
            // A group that already has hurtboxes from the bundle is kept as it is.
            if (group.hurtBoxes != null && group.hurtBoxes.Length > 0) return;

            GameObject box = new GameObject("MainHurtbox");
            box.transform.SetParent(model.transform, false);
            box.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider capsule = box.AddComponent<CapsuleCollider>();
            // A Y-axis capsule (direction 1), 1.8 tall and centred at 0.9, spans local heights 0
            // to 1.8, with its ends rounded by the 0.4 radius.
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            capsule.direction = 1;

            HurtBox hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = prefab.GetComponent<HealthComponent>();
            // The only box is both the bullseye and the main hurtbox, matching bullseyeCount 1 and
            // indexInGroup 0 below.
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;

            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
        }
    }

    /// <summary>
    /// Adds a lobby model and a SurvivorDef after the base build.
    /// </summary>
    public abstract class SurvivorBase<T> : CharacterBase<T> where T : SurvivorBase<T>, new()
    {
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }
        public abstract GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            // The base runs first: the display needs the bundle and cached renderers, and the
            // SurvivorDef needs bodyPrefab and info.
            base.InitializeCharacter();
            displayPrefab = CreateDisplayPrefab();
            RegisterSurvivor();
        }

        // the lobby model: a copy of the bundle's display, null when the bundle has none
        private GameObject CreateDisplayPrefab()
        {
            GameObject asset = displayPrefabName != null ? assetBundle.LoadAsset<GameObject>(displayPrefabName) : null;
            if (!asset)
            {
                Log.Warning($"no display prefab {displayPrefabName} in {assetBundleName}: the lobby shows no model");
                return null;
            }
            // Cloned without network registration (false), unlike the body.
            GameObject display = PrefabAPI.InstantiateClone(asset, displayPrefabName, false);
            SetupCharacterModel(display, null, renderers);
            return display;
        }

        private void RegisterSurvivor()
        {
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            // Every "Body" substring is removed, so "ExampleBody" becomes "Example".
            survivor.cachedName = bodyName.Replace("Body", "");
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.primaryColor = info.bodyColor;
            survivor.displayNameToken = info.bodyNameToken;
            // Token keys are the prefix plus a fixed suffix; for example, prefix "X_" gives
            // "X_DESCRIPTION", "X_OUTRO_FLAVOR" and "X_OUTRO_FAILURE".
            survivor.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivor.desiredSortPosition = info.sortPosition;
            survivor.unlockableDef = characterUnlockableDef;
            Content.AddSurvivor(survivor);
        }
    }

    /// <summary>
    /// Stats and display data read once by InitializeCharacter; unset stats keep the defaults below
    /// (110 health, 12 damage, 7 speed, one jump).
    /// </summary>
    public class BodyInfo
    {
        public string bodyName;
        public string bodyNameToken;
        public string subtitleNameToken;
        public Texture characterPortrait;
        public Color bodyColor = Color.white;
        public int sortPosition = 100;
        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 110f;
        public float healthRegen = 1f;
        public float armor;
        public float damage = 12f;
        public float moveSpeed = 7f;
        public int jumpCount = 1;
    }

    /// <summary>
    /// One renderer to set up: childName is looked up in the model's ChildLocator, and material
    /// becomes its default.
    /// </summary>
    public class CustomRendererInfo
    {
        public string childName;
        public Material material;
        public bool ignoreOverlays;
    }

    // item display rules per item; this character has none (null)
    public abstract class ItemDisplaysBase
    {
    }
}
