/*
 * Starts the plug-in once and checks that the survivor's body, state machines, skills, skins,
 * buffs, AI master, achievements, language strings and config are all registered in the game's
 * catalogs.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace HakuMod.Tests
{
    // The loader starts the plug-in, which registers the survivor and all its content.
    public class StartTests
    {
        [Fact]
        public void TheStartRegistersTheSurvivor()
        {
            Game.Start();
            var prefab = BodyCatalog.FindBodyPrefab("HakuBody");
            var body = prefab.GetComponent<CharacterBody>();
            // Health, regen, armor, damage and move speed, compared in that order.
            Assert.Equal(new[] { 110f, 2f, 12f, 12f, 7.8f }, new[] { body.baseMaxHealth, body.baseRegen, body.baseArmor, body.baseDamage, body.baseMoveSpeed });
            Assert.Equal(2, body.baseJumpCount);

            var machines = prefab.GetComponents<EntityStateMachine>().Select(m => m.customName);
            // The order of the machines matters, because GetComponents returns them in their order
            // on the prefab.
            Assert.Equal(new[] { "Body", "Weapon", "Slide", "Swallows", "Dome" }, machines);

            var skills = prefab.GetComponents<GenericSkill>();
            Assert.Equal(5, skills.Length);
            var dome = skills.Single(s => s.skillName == "HakuDome");
            Assert.True(dome.hideInCharacterSelect);
            var locator = prefab.GetComponent<SkillLocator>();
            Assert.Equal("HakuSenbon", locator.primary.skillFamily.variants[0].skillDef.skillName);
            Assert.Equal("HakuTsubameFubuki", locator.special.skillFamily.variants[0].skillDef.skillName);

            var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
            Assert.Equal(3, skins.Length);
            // Two of the three skins need an unlock.
            Assert.Equal(2, skins.Count(s => s.unlockableDef));

            foreach (var buff in new[] { "HakuIceNeedles", "HakuChill", "HakuMirrorLockout", "HakuInMirror" })
                Assert.NotEqual(BuffIndex.None, BuffCatalog.FindBuffIndex(buff));

            Assert.NotNull(MasterCatalog.FindMasterPrefab("HakuMonsterMaster"));
            Assert.NotNull(AchievementManager.GetAchievementDef("QuaneniaHakuClearGameMonsoon"));
            Assert.NotNull(AchievementManager.GetAchievementDef("QuaneniaHakuClearMeridianEvent"));

            Assert.Equal("Haku", Language.english.GetLocalizedStringByToken("QUANENIA_HAKU_NAME"));
            Assert.Equal("Makyō Hyōshō", Language.FindLanguageByName("es-419").GetLocalizedStringByToken("QUANENIA_HAKU_DOME_NAME"));
            // The es-ES string must be a translation, not the raw token echoed back.
            Assert.NotEqual("QUANENIA_HAKU_DOME_NAME", Language.FindLanguageByName("es-ES").GetLocalizedStringByToken("QUANENIA_HAKU_DOME_NAME"));

            // The config file is read from BepInEx's config folder, so it must exist after the
            // start.
            var config = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.Quanenia.HakuMod.cfg"));
            Assert.Contains("Dome key = X", config);
        }
    }
}
