using System.Linq;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace HakuMod.Tests
{
    // Jobs 13-19: the intro, the AI master, achievements, the HUD, voice and sound, cloth and pose, death.
    public class WorldTests
    {
        static CharacterModel Model(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<CharacterModel>();

        static GameObject Display() => SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab && s.bodyPrefab.name == "HakuBody").displayPrefab;

        static int Count(string start) => Game.Lines.Count(l => l.StartsWith(start));

        // Hidden, invincible and filmed until the skip point; move input ends it from 1.65 s on.
        [Fact]
        public void TheIntroPlaysOnSpawnAndInputSkipsItFromItsSkipPoint()
        {
            var haku = Game.Start();
            GameHost.input.move = Vector3.forward;
            Assert.Equal("HakuIntro", Game.State(haku));
            Assert.True(Model(haku).invisibilityCount > 0);
            Assert.True(haku.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            GameHost.Wait(0.1f);
            var rig = CameraRigController.readOnlyInstancesList.Single();
            Assert.True(rig.hasOverride);

            GameHost.Wait(1.45f);
            Assert.Equal("HakuIntro", Game.State(haku));
            Assert.True(Game.Saw("sound Play_Haku_Intro_0"));
            GameHost.Wait(0.2f);
            Assert.Equal("HakuMain", Game.State(haku));
            Assert.Equal(0, Model(haku).invisibilityCount);
            Assert.False(haku.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.False(rig.hasOverride);
        }

        // An AI Haku on the player's team fights an enemy with its skills.
        [Fact]
        public void TheAiMasterFightsWithItsSkills()
        {
            Game.Ready();
            var foe = Game.Foe(new Vector3(0f, 0f, 30f), 100000f);
            var ai = GameHost.Spawn("HakuMonsterMaster", new Vector3(0f, 0f, 12f), TeamIndex.Player);
            GameHost.Wait(14f);
            var sources = Game.Hits.Where(h => h.attackerBody == ai && h.victimBody == foe)
                .Select(h => h.damageInfo.damageType.damageSource).ToList();
            Assert.Contains(DamageSource.Primary, sources);
            Assert.Contains(DamageSource.Secondary, sources);
            Assert.Contains(DamageSource.Special, sources);
        }

        // Only a Monsoon win as Haku grants the masked skin; the False Son's death, seen as Haku, the kimono.
        [Fact]
        public void AchievementsGrantTheirSkins()
        {
            Game.Start(difficulty: DifficultyIndex.Normal);
            GameHost.WinRun();
            GameHost.Wait(0.1f);
            Assert.False(Game.Saw("unlock Skins.Quanenia.Haku.Mastery"));
            Game.Start(difficulty: DifficultyIndex.Hard);
            GameHost.WinRun();
            GameHost.Wait(0.1f);
            Assert.True(Game.Saw("unlock Skins.Quanenia.Haku.Mastery"));

            foreach (string body in new[] { "CommandoBody", "HakuBody" })
            {
                var player = Game.Start(body);
                Game.Hit(player, GameHost.Spawn("FalseSonBossBody", new Vector3(0f, 0f, 20f), TeamIndex.Monster), 1000f);
                GameHost.Wait(0.1f);
                Assert.Equal(body == "HakuBody", Game.Saw("unlock Skins.Quanenia.Haku.FalseSon"));
            }
        }

        // The dome slot counts mirrors, each mirror gets a pin, and inside one the prompt explains.
        [Fact]
        public void TheHudCountsMirrorsPinsThemAndPromptsInside()
        {
            var haku = Game.Ready();
            Game.Mirror(haku, new Vector3(0f, 0f, 12f));
            Game.Mirror(haku, new Vector3(0f, 0f, 3f));
            var hud = HUD.readOnlyInstanceList.Single();
            var count = hud.GetComponentsInChildren<TextMeshProUGUI>(true)
                .Single(t => t.name == "CooldownText" && t.transform.parent.name == "HakuDomeSlot");
            Assert.True(count.transform.parent.gameObject.activeInHierarchy);
            Assert.Equal("2/3", count.text);
            Assert.Equal(2, Object.FindObjectsOfType<PositionIndicator>().Count(p => p.targetTransform && p.targetTransform.name == "HakuMirrorMark"));

            Game.Interact();
            GameHost.input.aim = Vector3.back;
            GameHost.Wait(0.2f);
            Assert.Equal("InMirror", Game.State(haku));
            var context = hud.contextManager;
            string exit = "<style=cKeyBinding>Space</style> " + Language.GetString("QUANENIA_HAKU_MIRROR_EXIT");
            Assert.Equal(Language.GetString("QUANENIA_HAKU_MIRROR_AIM") + "   " + exit, context.descriptionTMP.text);
            Assert.Equal("", context.glyphTMP.text);
            GameHost.input.aim = Vector3.forward;
            GameHost.Wait(0.1f);
            Assert.Equal(Language.GetString("QUANENIA_HAKU_MIRROR_TRAVEL") + "   " + exit, context.descriptionTMP.text);
            Assert.NotEqual("", context.glyphTMP.text);
        }

        // Needle points, the skill list entry, the stage report by tag, hit stop; none of it for another body.
        [Fact]
        public void TheHudShowsNeedlesTheMeterReportsTheStageAndHitsStop()
        {
            Game.Start("CommandoBody");
            GameHost.Wait(0.1f);
            var hud = HUD.readOnlyInstanceList.Single();
            Assert.DoesNotContain(hud.GetComponentsInChildren<Transform>(), t => t.name == "HakuDomeSlot" || t.name == "PipHud");

            var entry = KizunaSkillList.Entries("HakuBody").Single();
            Assert.Equal("QUANENIA_HAKU_DOME_NAME", entry.nameToken);
            Assert.Equal("X / D-Pad Up", entry.keyLabel);

            var haku = Game.Ready();
            var animator = haku.modelLocator.modelTransform.GetComponent<Animator>();
            Game.Enemy(new Vector3(0f, 0f, 8f));
            GameHost.input.primary = true;
            for (int i = 0; i < 50 && Game.Hits.Count == 0; i++) GameHost.Wait(0.02f);
            GameHost.input.primary = false;
            Assert.Equal(0f, animator.speed);
            GameHost.Wait(0.5f);
            Assert.Equal(1f, animator.speed);

            hud = HUD.readOnlyInstanceList.Single();
            var points = hud.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "Points");
            Assert.Equal(IceNeedles.Count(haku).ToString(), points.text);
            Assert.Equal("1", points.text);

            new GameObject("Stage").AddComponent<Stage>();
            GameHost.Wait(0.02f);
            var report = Game.Lines.Single(l => l.Contains("[Haku] stage"));
            Assert.Contains("ice needles 1", report);
            Assert.Contains("untagged", report);

            // A new run counts its stages from one again, with none of the last run's hits.
            Game.Primary();
            GameHost.Wait(0.5f);
            Assert.Equal(2, IceNeedles.Count(haku));
            Game.Start();
            new GameObject("Stage").AddComponent<Stage>();
            GameHost.Wait(0.02f);
            report = Game.Lines.Single(l => l.Contains("[Haku] stage"));
            Assert.Contains("[Haku] stage 1: 0 damage in 0 hits", report);
            Assert.Contains("needles earned 0", report);
        }

        // The game's language switched from its console: the prompt and the dome's tooltip follow, with the
        // mod's texts written again into the game's table.
        [Fact]
        public void SwitchingTheLanguageSwitchesTheHudTexts()
        {
            var haku = Game.Ready();
            Game.Mirror(haku, new Vector3(0f, 0f, 3f));
            var hud = HUD.readOnlyInstanceList.Single();
            var tooltip = hud.GetComponentsInChildren<TooltipProvider>(true).Single(t => t.name == "HakuDomeSlot");
            Language.FindLanguageByName("es-419").SetStringByToken("QUANENIA_HAKU_MIRROR_ENTER", "");
            try
            {
                GameHost.RunCommand("language es-419");
                GameHost.Wait(0.1f);
                Assert.Equal("Entrar en el espejo", hud.contextManager.descriptionTMP.text);
                Assert.Contains("Maestría", tooltip.overrideBodyText);
            }
            finally { GameHost.RunCommand("language en"); }
            GameHost.Wait(0.1f);
            Assert.Equal("Go into the mirror", hud.contextManager.descriptionTMP.text);
            Assert.Contains("Mastery", tooltip.overrideBodyText);
        }

        // Hurt (once per 4 s), skill lines, dome ready, the lobby line, one death line; sounds by name.
        [Fact]
        public void TheVoiceSpeaksAndSoundsPlayByName()
        {
            var haku = Game.Ready();
            for (int i = 0; i < 2; i++)
            {
                haku.healthComponent.TakeDamage(new DamageInfo { damage = 40f, position = haku.corePosition, procCoefficient = 0f });
                GameHost.Wait(0.1f);
            }
            Assert.Equal(1, Count("sound Play_Haku_Hurt_"));

            Game.Secondary();
            GameHost.Wait(1f);
            Assert.True(Game.Saw("sound Play_Haku_Sensatsu_0"));
            Assert.True(Game.Saw("sound Play_HakuSfx_WaterRise_"));
            Game.Special();
            GameHost.Wait(1f);
            Assert.True(Game.Saw("sound Play_Haku_Swallows_0"));

            foreach (float x in new[] { -2f, 0f, 2f }) Game.Mirror(haku, new Vector3(x, 0f, 3f));
            GameHost.Wait(0.2f);
            Assert.Equal(1, Count("sound Play_Haku_DomeReady_0"));

            var display = Object.Instantiate(Display());
            GameHost.Wait(0.3f);
            Assert.True(Game.Saw("sound Play_Haku_Lobby_"));
            Object.Destroy(display);

            haku.healthComponent.Suicide();
            GameHost.Wait(1f);
            Assert.Equal(1, Count("sound Play_Haku_Death_0"));
        }

        // The cloth on the model and the display: each chain gets its DynamicBone, the eight pleats are
        // steered by their thighs and capped, and the obi is turned to hang.
        [Fact]
        public void ClothHangsTheObiAndItsPleatsFollowTheThighs()
        {
            var haku = Game.Start();
            var model = haku.modelLocator.modelTransform;
            foreach (var root in new[] { model.gameObject, Display() })
            {
                Assert.Equal(15, root.GetComponentsInChildren<DynamicBone>(true).Length);
                var follow = root.GetComponent<KimonoFollowLegs>();
                Assert.Equal(8, follow.chains.Length);
                Assert.Same(follow.chains, root.GetComponent<KimonoLimit>().chains);
                Assert.NotNull(root.GetComponent<ObiHang>());
            }
            GameHost.Wait(0.1f);
            // the obi hangs body-down, tilted back 12 degrees
            var obi = model.GetComponent<ObiHang>();
            Assert.InRange(Vector3.Angle(obi.end.position - obi.top.position, Quaternion.AngleAxis(12f, model.right) * Vector3.down), 0f, 2f);

            // the left thigh raised turns the four pleats that follow it, and not the right four
            var chains = model.GetComponent<KimonoFollowLegs>().chains;
            var before = chains.Select(c => c.targetLocal).ToArray();
            chains[0].thigh.localRotation = Quaternion.Euler(-40f, 0f, 0f);
            GameHost.Wait(0.02f);
            var turned = chains.Select((c, i) => Quaternion.Angle(before[i], c.targetLocal)).ToArray();
            Assert.All(turned.Take(4), a => Assert.True(a > 4f, $"{a}"));
            Assert.True(turned.Skip(4).Max() < turned.Take(4).Min(), string.Join(" ", turned));
        }

        // During a throw the chest and head turn toward the aim, and let go after it.
        [Fact]
        public void ThrowPoseTurnsTheHeadToTheAimDuringAThrow()
        {
            var haku = Game.Ready();
            var model = haku.modelLocator.modelTransform;
            var head = model.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith(" head"));
            GameHost.input.aim = new Vector3(0f, 0.6f, 1f).normalized;
            Game.Primary();
            GameHost.Wait(0.1f);
            float during = Quaternion.Angle(head.rotation, model.rotation);
            GameHost.Wait(2f);
            Assert.True(during > 3f, $"head turned {during}");
            Assert.True(Quaternion.Angle(head.rotation, model.rotation) < 0.5f);
        }

        // Death enters the Commando death state and the model goes limp.
        [Fact]
        public void DeathEntersTheDeathStateAndRagdolls()
        {
            var haku = Game.Ready();
            var ragdoll = haku.modelLocator.modelTransform.GetComponent<RagdollController>();
            Assert.NotEmpty(ragdoll.bones);
            haku.healthComponent.Suicide();
            GameHost.Wait(0.1f);
            Assert.Equal("DeathState", Game.State(haku));
            Assert.All(ragdoll.bones, b => Assert.False(b.GetComponent<Rigidbody>().isKinematic));
        }
    }
}
