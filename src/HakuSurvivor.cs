/*
 * Sets up a playable survivor and its AI master: body stats, glowing rim-lit materials, entity
 * state machines, four slot skills plus a separate dome skill bound to its own key, and global
 * game hooks. InitializeCharacter is the entry point. After the base call has filled the prefab,
 * model and asset bundle properties, it starts the helper modules and then runs the setup steps in
 * a fixed order, ending with AddHooks. Two static caches are shared: the rim ramp texture, built
 * once for every material, and the body index that IsHaku resolves on first use. Once hooked,
 * server damage events add needle points and chill the victim, and the stat hook slows chilled
 * bodies.
 */
using BepInEx.Configuration;
using EntityStates;
using HakuMod.Modules;
using HakuMod.Modules.Characters;
using HakuMod.Survivors.Haku.Components;
using HakuMod.Survivors.Haku.SkillStates;
using KizunaMod;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using static EntityStates.SerializableEntityStateType;

namespace HakuMod.Survivors.Haku
{
    public class HakuSurvivor : SurvivorBase<HakuSurvivor>
    {
        /// <summary>
        /// Every language token key below is this prefix plus a suffix, so HAKU_PREFIX + "NAME"
        /// yields "QUANENIA_HAKU_NAME".
        /// </summary>
        public const string HAKU_PREFIX = "QUANENIA_HAKU_";

        public override string assetBundleName => "hakubundle";
        public override string bodyName => "HakuBody";
        public override string masterName => "HakuMonsterMaster";
        public override string modelPrefabName => "mdlHaku";
        public override string displayPrefabName => "HakuDisplay";

        public override string survivorTokenPrefix => HAKU_PREFIX;

        /// <summary>
        /// Expression-bodied, so each read builds a new BodyInfo and loads the portrait and
        /// crosshair again; jumpCount 2 allows one extra air jump.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,

            bodyNameToken = HAKU_PREFIX + "NAME",
            subtitleNameToken = HAKU_PREFIX + "SUBTITLE",

            characterPortrait = assetBundle.LoadAsset<Texture>("texHakuIcon"),

            bodyColor = new Color(0.62f, 0.90f, 1f),

            sortPosition = 108,

            crosshair = Asset.LoadCrosshair("SimpleDot"),

            podPrefab = null,

            maxHealth = 110f,
            healthRegen = 2f,
            armor = 12f,

            damage = 12f,

            moveSpeed = 7.8f,

            jumpCount = 2,
        };
        /// <summary>
        /// Shared by every material that gets a rim; RimRamp fills it on first use and returns the
        /// same texture afterwards.
        /// </summary>
        private static Texture2D rimRamp;

        /// <summary>
        /// Maps child renderer names on the model to materials passed through Lit. The eye gets rim
        /// 0 and so no Fresnel; the senbon get the strongest glow (0.3) and rim (1.2). This is also
        /// expression-bodied, so each read loads and alters the materials again.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[]
        {
            new CustomRendererInfo { childName = "HakuBody", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuBody")) },
            new CustomRendererInfo { childName = "HakuEye", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuEye"), 0.5f, 0f) },
            new CustomRendererInfo { childName = "HakuMask", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuMask"), 0.16f, 0.6f) },
            new CustomRendererInfo { childName = "HakuSenbon", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuSenbon"), 0.3f, 1.2f) },
            new CustomRendererInfo { childName = "HakuSkinHead", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuSkinHead")) },
            new CustomRendererInfo { childName = "HakuSkinKimono", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuSkinKimono")) },
            new CustomRendererInfo { childName = "HakuSkinPattern", material = Lit(Materials.LoadMaterial(assetBundle, "matHakuSkinPattern")) },
        };

        /// <summary>
        /// Changes the given material in place and returns it. A missing material comes back
        /// untouched. Otherwise emission is set to the glow value, and a positive rim value turns
        /// on Fresnel edge lighting, with rim as its boost.
        /// </summary>
        private static Material Lit(Material material, float glow = 0.16f, float rim = 0.9f)
        {
            if (!material) return material;
            // An existing emission texture is kept; without one, the albedo texture is reused, so
            // the glow follows the surface colours.
            if (!material.GetTexture("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
            Materials.SetEmission(material, glow);
            // Materials called with rim 0 or below, such as the eye, stop here with emission only.
            if (rim <= 0f) return material;
            material.EnableKeyword("FRESNEL_EMISSION");
            material.SetFloat("_FEON", 1f);
            // Every rim material samples the same cached ramp from RimRamp.
            material.SetTexture("_FresnelRamp", RimRamp());
            material.SetTexture("_FresnelMask", Texture2D.whiteTexture);
            material.SetFloat("_FresnelPower", 3.2f);
            material.SetFloat("_FresnelBoost", rim);
            return material;
        }
        //dark base with a pale glacial rim
        private static Texture2D RimRamp()
        {
            // Lazy cache: only the first call builds the texture.
            if (rimRamp) return rimRamp;
            // A 64-wide strip with no mipmaps; Clamp keeps samples past either end at the end
            // colours instead of wrapping black into pale.
            rimRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texHakuRim" };
            var deep = new Color(0.40f, 0.65f, 0.85f);
            var pale = new Color(0.86f, 0.95f, 1f);
            for (int i = 0; i < 64; i++)
            {
                // t runs from 0 at i = 0 to 1 at i = 63.
                float t = i / 63f;
                // Black up to t 0.45, then an eased blend to the deep blue by t 0.82. For i = 40,
                // t ≈ 0.635, which gives an InverseLerp of about 0.5 and a colour halfway between
                // black and deep.
                Color c = Color.Lerp(Color.black, deep, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.82f, t)));
                // Above t 0.85 the colour blends on toward pale, reaching it at i = 63; between
                // 0.82 and 0.85 it holds at deep.
                c = Color.Lerp(c, pale, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, t)));
                // All four rows are the same, so only the horizontal coordinate picks the colour.
                for (int k = 0; k < 4; k++) rimRamp.SetPixel(i, k, c);
            }
            // SetPixel only changes the CPU copy; Apply uploads it so the shader sees the ramp.
            rimRamp.Apply();
            return rimRamp;
        }

        public override UnlockableDef characterUnlockableDef => null;

        public override ItemDisplaysBase itemDisplays => null;

        //set in base classes
        public override AssetBundle assetBundle { get; protected set; }

        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            // Must run first: every later step reads bodyPrefab, assetBundle or the model, which
            // the base class assigns through the protected setters.
            base.InitializeCharacter();

            // The model and the lobby display use the same 1.17 scale so they match.
            characterModelObject.transform.localScale = Vector3.one * 1.17f;

            if (displayPrefab) displayPrefab.transform.localScale = Vector3.one * 1.17f;

            StormVoice.Init(new[] { HakuVoiceLines.resource, HakuSfx.resource });
            HakuDamage.Init();
            HakuStates.Init();
            HakuTokens.Init();
            HakuBuffs.Init(assetBundle);
            DomeMastery.Init();
            HakuAssets.Init(assetBundle);

            // State machines are created before skills, because each skill def names the machine
            // it runs on by string.
            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();
            AdditionalBodySetup();
            // The dome runs after the other skills, so its skill family is added after the four
            // slot families.
            InitializeDome();

            // Hooks come last, after the buffs they check have been set up by HakuBuffs.Init.
            AddHooks();
        }

        private void AdditionalBodySetup()
        {
            prefabCharacterBody.preferredInitialStateType = new SerializableEntityStateType(typeof(HakuIntro));
            // The death state is Commando's stock one; only the intro state is custom.
            bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(EntityStates.Commando.DeathState));
            Ragdoll.Setup(characterModelObject);

            bodyPrefab.AddComponent<IceNeedles>();
            bodyPrefab.AddComponent<MirrorController>();
            bodyPrefab.AddComponent<MirrorIndicator>();
            bodyPrefab.AddComponent<HakuVoice>();
            // ThrowPose goes on the model object, not the body prefab.
            characterModelObject.AddComponent<ThrowPose>();
            ClothPhysics.Setup(characterModelObject);

            if (displayPrefab)
            {
                // The lobby voice and the display's cloth exist only when a display prefab was
                // built.
                displayPrefab.AddComponent<HakuLobbyVoice>();
                ClothPhysics.Setup(displayPrefab);
            }

            // Both prefabs get their own SoundbankLoader with the same bank list; a missing
            // display prefab is skipped.
            foreach (GameObject prefab in new[] { bodyPrefab, displayPrefab })
                if (prefab) prefab.AddComponent<RoR2.WwiseUtils.SoundbankLoader>().soundbankStrings = HakuSounds.soundbanks;
        }

        public override void InitializeEntityStateMachines()
        {
            //clear existing state machines from your cloned body (probably commando)
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            // "Body" runs HakuMain after the SpawnTeleporterState entry state. The other names
            // must match the activationStateMachineName values below: primary and secondary use
            // Weapon, utility uses Slide, special uses Swallows, and the dome uses Dome. Separate
            // machines let those skills run alongside a Weapon skill.
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(HakuMain), typeof(SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Slide");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Swallows");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Dome");
        }

        public override void InitializeSkills()
        {
            // Removes the skills inherited from the cloned body before adding these.
            Skills.ClearGenericSkills(bodyPrefab);
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HAKU_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HAKU_PREFIX + "PASSIVE_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texHakuPassiveIcon"),
            };

            #region Primary

            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);

            var senbon = Skills.CreateSkillDef<SlotSteppedSkillDef>(new SkillDefInfo
            (
                "HakuSenbon",
                HAKU_PREFIX + "PRIMARY_SENBON_NAME",
                HAKU_PREFIX + "PRIMARY_SENBON_DESCRIPTION",
                assetBundle.LoadAsset<Sprite>("texHakuPrimaryIcon"),
                new SerializableEntityStateType(typeof(HakuPrimary)),
                "Weapon",
                true
            ));
            // The step count follows the length of HakuPrimary.throws, so adding a throw there
            // adds a combo step.
            senbon.stepCount = HakuPrimary.throws.Length;
            senbon.stepGraceDuration = 0.6f;

            Skills.AddPrimarySkills(bodyPrefab, senbon);
            #endregion

            #region Secondary

            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);

            // A single charge on a 6 s recharge; mustKeyPress means holding the button does not
            // recast it, and sprinting neither cancels it nor is cancelled by it.
            var sensatsu = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HakuSensatsu",
                skillNameToken = HAKU_PREFIX + "SECONDARY_SENSATSU_NAME",
                skillDescriptionToken = HAKU_PREFIX + "SECONDARY_SENSATSU_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texHakuSecondaryIcon"),

                activationState = new SerializableEntityStateType(typeof(Sensatsu)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = 6f,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                mustKeyPress = true,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });

            Skills.AddSecondarySkills(bodyPrefab, sensatsu);
            #endregion

            #region Utility

            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);

            // Three charges that recharge one at a time every 4 s. fullRestockOnAssign starts the
            // skill with all three, and as a non-combat skill it does not mark the user as in
            // combat.
            var mirror = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HakuIceMirror",
                skillNameToken = HAKU_PREFIX + "UTILITY_MIRROR_NAME",
                skillDescriptionToken = HAKU_PREFIX + "UTILITY_MIRROR_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texHakuUtilityIcon"),

                activationState = new SerializableEntityStateType(typeof(PlaceMirror)),
                activationStateMachineName = "Slide",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = 4f,
                baseMaxStock = 3,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                fullRestockOnAssign = true,
                mustKeyPress = true,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });

            Skills.AddUtilitySkills(bodyPrefab, mirror);

            #endregion

            #region Special

            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            // Runs on its own Swallows machine, so it does not occupy the Weapon machine that
            // primary and secondary share.
            var fubuki = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HakuTsubameFubuki",
                skillNameToken = HAKU_PREFIX + "SPECIAL_TSUBAME_NAME",
                skillDescriptionToken = HAKU_PREFIX + "SPECIAL_TSUBAME_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texHakuSpecialIcon"),

                activationState = new SerializableEntityStateType(typeof(TsubameFubuki)),
                activationStateMachineName = "Swallows",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = 9f,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                mustKeyPress = true,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });

            Skills.AddSpecialSkills(bodyPrefab, fubuki);

            #endregion
        }

        public override void InitializeSkins()
        {
            HakuSkins.Init(prefabCharacterModel, displayPrefab, assetBundle.LoadAsset<Sprite>("texMainSkin"));
        }

        public override void InitializeCharacterMaster()
        {
            HakuAI.Init(bodyPrefab, masterName);
        }

        private void InitializeDome()
        {
            // An extra skill family outside the four standard slots; the dome is cast through its
            // own key rather than a slot button.
            var family = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "HakuDome", true);
            // 40 s recharge with one charge, full on assign, running on the Dome state machine.
            var domeDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HakuDome",
                skillNameToken = HAKU_PREFIX + "DOME_NAME",
                skillDescriptionToken = HAKU_PREFIX + "DOME_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texHakuDomeIcon"),

                activationState = new SerializableEntityStateType(typeof(RaiseDome)),
                activationStateMachineName = "Dome",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = 40f,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                fullRestockOnAssign = true,
                mustKeyPress = true,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });
            Skills.AddSkillsToFamily(family.skillFamily, domeDef);

            // The controller reuses the skill's icon, so the HUD and the skill list show the same
            // sprite.
            DomeController.icon = domeDef.icon;
            // Bound through the config with X as the default key; the description states the rule
            // that three nearby mirrors are needed.
            DomeController.key = Config.BindAndOptions(
                "Dome",
                "Dome key",
                new KeyboardShortcut(KeyCode.X),
                "Raises the dome of ice mirrors (Makyo Hyosho) once 3 of his mirrors stand near him");
            bodyPrefab.AddComponent<DomeController>();
            DomeHud.Init();

            // The entry is built inside a lambda, so KeyText is read each time the list calls it
            // and shows the current binding.
            KizunaSkillList.Register(bodyName, () => new[]
            {
                KizunaSkillList.Key(domeDef.icon, HAKU_PREFIX + "DOME_NAME", HAKU_PREFIX + "DOME_DESCRIPTION",
                    DomeController.color, DomeController.KeyText()),
            });
            // Points come from the needle count of the given body; pips and filled are both fixed
            // at 0.
            PipHud.Register(new PipHud.Source
            {
                bodyName = bodyName,
                pips = 0,
                filled = _ => 0,
                points = IceNeedles.Count,
                color = new Color(0.62f, 0.90f, 1f),
                slot = 1,
            });
        }

        /// <summary>
        /// R2API divides speed by 1 + the summed reductions, so chill alone gives 7.8 / 1.25 =
        /// 6.24.
        /// </summary>
        private static void GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender.HasBuff(HakuBuffs.chillBuff)) args.moveSpeedReductionMultAdd += 0.25f;
        }

        //every landed needle (not the cashed copies) sticks one pip on its attacker's needle count; direct skill hits chill the victim
        private static void OnServerDamageDealt(DamageReport report)
        {
            // Runs only on the server, only for a Haku attacker and only with a victim body.
            if (!NetworkServer.active || report == null || !IsHaku(report.attackerBody) || !report.victimBody) return;
            var info = report.damageInfo;
            // Self-damage never adds needles or chill.
            if (info == null || report.attackerBody == report.victimBody) return;
            //ignite/bleed ticks aren't hits: no needle
            if ((info.damageType.damageType & DamageType.DoT) != 0) return;
            // Only damage tagged with one of the four skill-slot sources counts as direct.
            bool direct = (info.damageType.damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0;
            // Needle counting does not depend on direct: any Haku hit tagged as needle and not
            // cashed adds one point to the attacker.
            if (HakuDamage.Is(info, HakuDamage.needle) && !HakuDamage.Is(info, HakuDamage.cashed)) Components.IceNeedles.Add(report.attackerBody, 1);
            // Chill needs a live victim and a registered buff; each direct hit re-applies it for
            // 1.5 s.
            if (direct && report.victim && report.victim.alive && HakuBuffs.chillBuff) report.victimBody.AddTimedBuff(HakuBuffs.chillBuff, 1.5f);
        }

        /// <summary>
        /// Stays None until IsHaku finds the body in the catalog.
        /// </summary>
        private static BodyIndex hakuBodyIndex = BodyIndex.None;
        public static bool IsHaku(CharacterBody body)
        {
            // A failed or early lookup leaves the index at None, so the lookup is tried again on
            // the next call.
            if (hakuBodyIndex == BodyIndex.None && CharacterBase<HakuSurvivor>.instance != null)
                hakuBodyIndex = BodyCatalog.FindBodyIndex(CharacterBase<HakuSurvivor>.instance.bodyName);
            // A null body or one with no index gives false, so an unresolved index never matches.
            return body && body.bodyIndex != BodyIndex.None && body.bodyIndex == hakuBodyIndex;
        }

        private void AddHooks()
        {
            // Both are static events, so the handlers apply to every body and filter for Haku
            // themselves.
            RecalculateStatsAPI.GetStatCoefficients += GetStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            // IsHaku picks which bodies the meter tracks; the per-body note appends the current
            // needle count and the number of mirrors owned by that body.
            DamageMeter.Init("Haku", IsHaku);
            DamageMeter.tag = HakuDamage.Tag;
            DamageMeter.stageNote = HakuStats.Report;
            DamageMeter.bodyNote = body => $", ice needles {IceNeedles.Count(body)}, mirrors {IceMirror.Of(body.gameObject).Count}";

            // Hit stop applies only to bodies that pass IsHaku.
            HitStop.Init(IsHaku);

            MirrorPrompt.Init();

            Bonds.HakuKizuna.Init();
        }
    }
}
