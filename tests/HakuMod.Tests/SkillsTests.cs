/*
 * Tests Haku's skills by driving input and time and then reading hits, buffs, velocities and state
 * names. Needles reads the stack count of the needle buff, which is a shared resource: hits earn
 * stacks, Sensatsu spends them, movement melts them. Place and Wall set up the scene directly, and
 * each test then alternates input changes with waits so the game can update.
 */
using System.Collections.Generic;
using System.Linq;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using HakuMod.Survivors.Haku.SkillStates;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace HakuMod.Tests
{
    // Jobs 2, 3, 4, 11, 12: the senbon, the dive kick, Sensatsu, the ice needles and chill, the wall run.
    public class SkillsTests
    {
        static int Needles(CharacterBody haku) => haku.GetBuffCount(HakuBuffs.needleBuff);

        static void Place(CharacterBody body, Vector3 at)
        {
            body.transform.position = at;
            // Velocity is cleared so the move does not carry earlier motion into the next fall.
            body.characterMotor.velocity = Vector3.zero;
        }

        // A world wall (layer 11) whose near face is at z = 0.8, facing the player's spawn.
        static void Wall(float height = 30f)
        {
            var wall = new GameObject("Wall") { layer = 11 };
            // The centre sits at half the height so the wall stands on y = 0; its 20 m depth puts
            // the near face at 10.8 - 10.
            wall.transform.position = new Vector3(0f, height / 2f, 10.8f);
            wall.transform.localScale = new Vector3(10f, height, 20f);
            // A default unit box collider takes its size from the transform's scale.
            wall.AddComponent<BoxCollider>();
        }

        [Fact]
        public void SenbonThrowsThreeBulletsSteppedAndEarnsOneNeedle()
        {
            var haku = Game.Ready();
            var enemy = Game.Enemy(new Vector3(0f, 0f, 8f));
            var machine = EntityStateMachine.FindByCustomName(haku.gameObject, "Weapon");
            var model = haku.modelLocator.modelTransform.GetComponent<ChildLocator>();
            var left = model.FindChild("MuzzleLeft");
            // The left muzzle is moved 3 m so left-hand throws can be told apart by where their
            // effects start.
            left.position += Vector3.left * 3f;
            // Effects that already exist are recorded first so only new ones are counted.
            var seen = new HashSet<EffectComponent>(Object.FindObjectsOfType<EffectComponent>());
            var steps = new List<(int index, List<Vector3> from)>();
            GameHost.input.primary = true;
            // At most 120 steps of 0.02 s, 2.4 s in all, stopping once five throws have been
            // recorded.
            for (int t = 0; t < 120 && steps.Count < 5; t++)
            {
                GameHost.Wait(0.02f);
                // seen.Add is false for effects already counted, and ShotFlight keeps only the
                // shot effects.
                var fresh = Object.FindObjectsOfType<EffectComponent>().Where(e => seen.Add(e) && e.GetComponent<ShotFlight>()).ToList();
                if (fresh.Count > 0 && machine.state is SenbonThrow senbon)
                    steps.Add((senbon.throwIndex, fresh.Select(e => e.effectData.origin).ToList()));
                // The first throw alone gives three hits at 0.52× damage, one needle and chill.
                if (steps.Count == 1 && fresh.Count > 0)
                {
                    Assert.Equal(3, Game.On(enemy).Count);
                    Assert.All(Game.On(enemy), h => Assert.Equal(0.52f * haku.damage, h.damageDealt, 3));
                    Assert.Equal(1, Needles(haku));
                    Assert.True(enemy.HasBuff(HakuBuffs.chillBuff));
                }
            }
            GameHost.input.primary = false;
            // The throw index runs through four steps and wraps back to zero.
            Assert.Equal(new[] { 0, 1, 2, 3, 0 }, steps.Select(s => s.index));
            foreach (var (index, from) in steps)
            {
                Assert.Equal(3, from.Count);
                // Odd throws start at the moved left muzzle, and even throws never do.
                Assert.All(from, p => Assert.Equal(index % 2 == 1, Vector3.Distance(p, left.position) < 0.5f));
            }
        }

        [Fact]
        public void DiveKickBlastsEnemiesBelowForThreeAndAThird()
        {
            var haku = Game.Ready();
            var enemies = new[] { new Vector3(0f, 0f, 4f), new Vector3(2f, 0f, 3f), new Vector3(-2f, 0f, 3f) }.Select(p => Game.Enemy(p)).ToList();
            // Waiting first lets the enemies settle before the dive.
            GameHost.Wait(0.6f);
            // (0, -1, 1) points 45° below the horizon, steep enough for the dive.
            GameHost.input.aim = new Vector3(0f, -1f, 1f).normalized;
            Game.Jump();
            GameHost.Wait(0.2f);
            Game.Primary();
            GameHost.Wait(0.02f);
            Assert.Equal("DiveKick", Game.State(haku));
            GameHost.Wait(1.5f);
            foreach (var enemy in enemies)
                Assert.Equal(3.3f * haku.damage, Assert.Single(Game.On(enemy)).damageDealt, 3);
            // One needle per enemy hit, three in all.
            Assert.Equal(3, Needles(haku));
            Assert.Equal("HakuMain", Game.State(haku));
        }

        // The dive needs the aim 35° down, comes once per airtime, and its fall (even after the 2.5 s cap) does no damage.
        [Fact]
        public void OneDivePerAirtimeAimedDownAndNoFallDamageAfterIt()
        {
            var haku = Game.Ready();
            Place(haku, new Vector3(0f, 150f, 0f));
            // (0, -0.5, 1) is about 26.6° down, under the 35° the dive needs, so primary stays an
            // ordinary attack.
            GameHost.input.aim = new Vector3(0f, -0.5f, 1f).normalized;
            GameHost.Wait(0.1f);
            Game.Primary();
            GameHost.Wait(0.5f);
            Assert.Equal("HakuMain", Game.State(haku));
            GameHost.input.aim = new Vector3(0f, -1f, 1f).normalized;
            Game.Primary();
            GameHost.Wait(0.02f);
            Assert.Equal("DiveKick", Game.State(haku));
            // 3.3 s after the dive started the body is still airborne, past the 2.5 s cap, and a
            // second primary gives a senbon throw instead of another dive.
            GameHost.Wait(3.3f);
            Assert.False(haku.characterMotor.isGrounded);
            Game.Primary();
            GameHost.Wait(0.02f);
            Assert.Equal("HakuMain", Game.State(haku));
            Assert.Equal("SenbonThrow", Game.State(haku, "Weapon"));
            GameHost.Wait(4f);
            Assert.True(haku.characterMotor.isGrounded);
            // The long fall after the dive records no hit on her.
            Assert.Empty(Game.On(haku));

            // Landing gives the dive back.
            Game.Jump();
            GameHost.Wait(0.2f);
            Game.Primary();
            GameHost.Wait(0.02f);
            Assert.Equal("DiveKick", Game.State(haku));
            GameHost.Wait(1.5f);

            // Without a dive, the same fall hurts.
            Place(haku, new Vector3(0f, 150f, 0f));
            GameHost.Wait(4f);
            Assert.True(haku.characterMotor.isGrounded);
            Assert.Single(Game.On(haku));
        }

        [Fact]
        public void SensatsuBlastsCutsTheOtherCooldownsAndCashesTheNeedlesAsWaves()
        {
            var haku = Game.Ready();
            var enemy = Game.Enemy(new Vector3(0f, 0f, 8f));
            var special = haku.skillLocator.special;
            // Zero stock keeps the special on cooldown so a cut can be measured.
            special.stock = 0;
            IceNeedles.Add(haku, 10);
            float before = special.cooldownRemaining;
            Game.Secondary();
            // The no-needle test cuts 0.02 s, so the ten needles account for 1.00 s, 0.1 s per
            // needle.
            Assert.Equal(1.02f, before - special.cooldownRemaining, 2);
            Assert.Equal(0, Needles(haku));
            GameHost.Wait(1.5f);
            var hits = Game.On(enemy);
            // The blast itself has no tag and deals 4× damage; the ten waves at 0.5× are one per
            // needle spent.
            Assert.Equal(4f * haku.damage, Assert.Single(hits, h => Game.Tag(h) == null).damageDealt, 3);
            var waves = hits.Where(h => Game.Tag(h) == "Ice needles").ToList();
            Assert.Equal(10, waves.Count);
            Assert.All(waves, h => Assert.Equal(0.5f * haku.damage, h.damageDealt, 3));
            // The hits that land earn one needle back.
            Assert.Equal(1, Needles(haku));
        }

        [Fact]
        public void SensatsuWithoutNeedlesCutsNoCooldownsAndCashesNoWaves()
        {
            var haku = Game.Ready();
            Game.Enemy(new Vector3(0f, 0f, 8f));
            var special = haku.skillLocator.special;
            special.stock = 0;
            float before = special.cooldownRemaining;
            Game.Secondary();
            Assert.Equal(0.02f, before - special.cooldownRemaining, 2);
            GameHost.Wait(7f);
            Assert.DoesNotContain(Game.Hits, h => Game.Tag(h) == "Ice needles");
        }

        [Fact]
        public void NeedlesHoldWhileStillMeltAfterMovingAndChillSlows()
        {
            var haku = Game.Ready();
            var enemy = Game.Enemy(new Vector3(0f, 0f, 8f));
            GameHost.Wait(0.6f);
            float speed = enemy.moveSpeed;
            Game.Primary();
            GameHost.Wait(0.3f);
            Assert.Equal(1, Needles(haku));
            // Chill divides move speed by 1.25 and wears off within the next 1.5 s.
            Assert.Equal(speed / 1.25f, enemy.moveSpeed, 3);
            GameHost.Wait(1.5f);
            Assert.Equal(speed, enemy.moveSpeed, 3);

            // Standing still for 12 s more keeps the needle.
            GameHost.Wait(12f);
            Assert.Equal(1, Needles(haku));
            GameHost.input.move = Vector3.right;
            // Moving melts it between 7.8 s and 8.2 s after the move starts.
            GameHost.Wait(7.8f);
            Assert.Equal(1, Needles(haku));
            GameHost.Wait(0.4f);
            Assert.Equal(0, Needles(haku));
        }

        // An item proc (no skill source) and a damage-over-time tick neither chill nor earn; a self hit earns no needle.
        [Fact]
        public void OnlyDirectSkillHitsChillAndEarn()
        {
            var haku = Game.Ready();
            var enemy = Game.Enemy(new Vector3(0f, 0f, 8f));
            void Hit(CharacterBody victim, DamageTypeCombo type)
            {
                var info = new DamageInfo { attacker = haku.gameObject, damage = 1f, position = victim.corePosition, procCoefficient = 1f, damageType = type };
                // Every hit carries the needle damage type, so only the source and type fields
                // decide the outcome.
                info.AddModdedDamageType(HakuDamage.needle);
                victim.healthComponent.TakeDamage(info);
            }
            // A hit with no skill source leaves the enemy unchilled, and the count reads one.
            Hit(enemy, new DamageTypeCombo { damageType = DamageType.Generic });
            Assert.False(enemy.HasBuff(HakuBuffs.chillBuff));
            Assert.Equal(1, Needles(haku));
            // A damage-over-time tick with a primary source, and a hit on Haku herself, change
            // neither chill nor the count.
            Hit(enemy, new DamageTypeCombo { damageType = DamageType.DoT, damageSource = DamageSource.Primary });
            Hit(haku, new DamageTypeCombo { damageSource = DamageSource.Primary });
            Assert.False(enemy.HasBuff(HakuBuffs.chillBuff));
            Assert.Equal(1, Needles(haku));
            // Any skill source counts, not only primary: a utility hit chills and adds a needle.
            Hit(enemy, new DamageTypeCombo { damageSource = DamageSource.Utility });
            Assert.True(enemy.HasBuff(HakuBuffs.chillBuff));
            Assert.Equal(2, Needles(haku));
        }

        [Fact]
        public void HeldJumpClingsToAWallAndPushingInRunsUpIt()
        {
            var haku = Game.Ready();
            Wall();
            GameHost.input.jump = true;
            GameHost.Wait(0.5f);
            float y = haku.transform.position.y;
            GameHost.Wait(1f);
            Assert.False(haku.characterMotor.isGrounded);
            // Holding jump keeps her off the ground at the same height to within 0.1 m.
            Assert.Equal(y, haku.transform.position.y, 1);

            GameHost.input.move = Vector3.forward;
            GameHost.Wait(0.5f);
            // moveSpeed already includes the sprint multiplier while sprinting, so it is applied
            // only when she is not.
            float sprint = haku.moveSpeed * (haku.isSprinting ? 1f : haku.sprintingSpeedMultiplier);
            // Pushing into the wall climbs at 1.25 times sprint speed.
            Assert.Equal(1.25f * sprint, haku.characterMotor.velocity.y, 1);
        }

        // An air jump against a wall is kept, letting go of jump lets her fall, and topping a wall lifts her onto it.
        [Fact]
        public void AnAirJumpAtAWallIsKeptAndTheClimbTopsTheWall()
        {
            var haku = Game.Ready();
            Wall(4f);
            Game.Jump();
            GameHost.Wait(0.1f);
            Game.Jump();
            // The second jump, made against the wall, leaves the jump count at one.
            Assert.Equal(1, haku.characterMotor.jumpCount);
            GameHost.input.jump = true;
            GameHost.Wait(0.5f);
            GameHost.input.jump = false;
            GameHost.Wait(1f);
            Assert.True(haku.characterMotor.isGrounded);
            // Releasing jump ends the cling, and she lands back under 1 m.
            Assert.True(haku.transform.position.y < 1f);

            Game.Jump();
            GameHost.input.jump = true;
            GameHost.input.move = Vector3.forward;
            GameHost.Wait(2f);
            Assert.True(haku.characterMotor.isGrounded);
            // Feet near the 4 m top and z past the wall's near face at 0.8 show that she finished
            // on top of it.
            Assert.True(haku.footPosition.y > 3.9f && haku.transform.position.z > 1f);
        }

        [Fact]
        public void SprintIsHeldBackWhileAttackingOffAim()
        {
            var haku = Game.Ready();
            GameHost.input.sprint = true;
            GameHost.input.primary = true;
            // Moving right is 90° off the forward aim, too far off to sprint while attacking.
            GameHost.input.move = Vector3.right;
            GameHost.Wait(0.3f);
            Assert.False(haku.isSprinting);
            // (1, 0, 2) is about 26.6° off the aim, close enough to allow sprinting.
            GameHost.input.move = new Vector3(1f, 0f, 2f).normalized;
            GameHost.Wait(0.1f);
            Assert.True(haku.isSprinting);
            GameHost.input.primary = false;
            GameHost.input.move = Vector3.right;
            // With the attack released, sprinting holds even while moving sideways.
            GameHost.Wait(1.5f);
            Assert.True(haku.isSprinting);
        }
    }
}
