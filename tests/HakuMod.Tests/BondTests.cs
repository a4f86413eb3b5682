/*
 * Checks Haku's bonds with partner characters from other mods, with the tests playing the partner
 * mods' part. Each test readies Haku through Game.Ready and spawns a registered partner through
 * Partner. It then raises the partner's named Kizuna signals, or registers places and checks for
 * it, and lets simulated time pass with GameHost.Wait. Finally it reads the damage recorded by
 * Game.On. Hits are told apart by attacking body through By, so damage credited to Haku and damage
 * credited to the partner are counted separately.
 */
using System.Collections.Generic;
using System.Linq;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Bonds;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace HakuMod.Tests
{
    // The bonds. Partners are other mods; the tests act for them through KizunaMod's calls.
    public class BondTests
    {
        /// <summary>
        /// Three steps in this order: create the partner's body, register that body name with
        /// Kizuna, then spawn it with a master on the player team at the given point. Tests later
        /// rely on that master, as the clone test does with naruto.master.
        /// </summary>
        static CharacterBody Partner(string body, Vector3 at)
        {
            GameHost.CreatePartnerBody(body);
            Kizuna.RegisterCharacter(body);
            return GameHost.SpawnWithMaster(body, at, TeamIndex.Player);
        }

        // In through the mirror beside her, then one primary: MirrorVolley.
        static void VolleyFromInside()
        {
            Game.Interact();
            GameHost.Wait(1f);
            // The one-second wait before the primary gives the entry time to finish. The 1.5 s
            // after it lets the volley reach targets 12 u away.
            Game.Primary();
            GameHost.Wait(1.5f);
        }

        /// <summary>
        /// Compares the report's attacking body with the given one by reference, so hits from Haku
        /// and from a partner are never mixed.
        /// </summary>
        static bool By(DamageReport h, CharacterBody attacker) => h.attackerBody == attacker;

        /// <summary>
        /// Two cuts raised at the same instant must give a single needle. A third cut just after
        /// one second gives the second. The test thus pins the rate to one needle per second rather
        /// than one per cut.
        /// </summary>
        [Fact]
        public void ZabuzaChilledCutGivesOneNeedleASecond()
        {
            var haku = Game.Ready();
            var zabuza = Partner("ZabuzaBody", new Vector3(3, 0, 0));
            Kizuna.Raise("Zabuza.ChilledCut", zabuza, Vector3.forward * 5);
            Kizuna.Raise("Zabuza.ChilledCut", zabuza, Vector3.forward * 5);
            Assert.Equal(1, IceNeedles.Count(haku));
            GameHost.Wait(1.02f); // a step past the second: summed float steps may fall short of exactly 1 s
            Kizuna.Raise("Zabuza.ChilledCut", zabuza, Vector3.forward * 5);
            Assert.Equal(2, IceNeedles.Count(haku));
        }

        /// <summary>
        /// The Rasengan lands on an enemy at (1,0,9). The mirror at (0,0,8) is about 1.4 u from it,
        /// and the one at (8,0,9) is 7 u off. Exactly one hit credited to Naruto is expected, of 3
        /// × naruto.damage within two decimals, and the enemy must be chilled.
        /// </summary>
        [Fact]
        public void RasenganBurstsHerMirrorsNearItsTarget()
        {
            var haku = Game.Ready();
            var naruto = Partner("NarutoShippudenBody", new Vector3(3, 0, 0));
            Game.Mirror(haku, new Vector3(0, 0, 8));
            Game.Mirror(haku, new Vector3(8, 0, 9)); // 7 u off: in the blast's reach, not the Rasengan's
            var enemy = Game.Enemy(new Vector3(1, 0, 9));
            Kizuna.Raise("NarutoShippuden.Rasengan", naruto, enemy.corePosition, enemy);
            GameHost.Wait(0.1f);
            var hits = Game.On(enemy).Where(h => By(h, naruto)).ToList();
            Assert.Single(hits);
            Assert.Equal(3f * naruto.damage, hits[0].damageInfo.damage, 2);
            Assert.True(enemy.HasBuff(HakuBuffs.chillBuff));
            // the same mirror waits 4 s before it bursts again
            Kizuna.Raise("NarutoShippuden.Rasengan", naruto, enemy.corePosition, enemy);
            GameHost.Wait(0.1f);
            // Still one hit in all: the second Rasengan comes only 0.1 s after the first, well
            // inside the 4 s wait.
            Assert.Single(Game.On(enemy), h => By(h, naruto));
        }

        /// <summary>
        /// Twelve needles are stocked, but only ten hits may come, each 0.4 × sasuke.damage and
        /// credited to Sasuke rather than Haku. The count left afterwards is 12 − 10 = 2.
        /// </summary>
        [Fact]
        public void SasukeFinisherFiresAtMostTenNeedleShards()
        {
            var haku = Game.Ready();
            var sasuke = Partner("SasukeShippudenBody", new Vector3(2, 0, 0));
            var enemy = Game.Enemy(new Vector3(2, 0, 10));
            IceNeedles.Add(haku, 12);
            Kizuna.Raise("SasukeShippuden.Finisher", sasuke, enemy.corePosition);
            GameHost.Wait(1.5f);
            var hits = Game.On(enemy).Where(h => By(h, sasuke)).ToList();
            Assert.Equal(10, hits.Count);
            Assert.All(hits, h => Assert.Equal(0.4f * sasuke.damage, h.damageInfo.damage, 2));
            // the ten are spent: a second finisher has two left
            Assert.Equal(2, IceNeedles.Count(haku));
        }

        /// <summary>
        /// Amaterasu is aimed at the mirror's Center. Haku then enters that mirror and fires, and
        /// at least one of her hits on the enemy 12 u past it must carry the DoT flag.
        /// </summary>
        [Fact]
        public void AmaterasuLightsHerMirrorAndItsShotsBurn()
        {
            var haku = Game.Ready();
            var sasuke = Partner("SasukeMangekyouBody", new Vector3(3, 0, 0));
            var mirror = Game.Mirror(haku, new Vector3(0, 0, 2));
            var enemy = Game.Enemy(new Vector3(0, 0, 14));
            Kizuna.Raise("SasukeMangekyou.Amaterasu", sasuke, mirror.Center);
            VolleyFromInside();
            Assert.Contains(Game.On(enemy), h => By(h, haku) && (h.damageInfo.damageType.damageType & DamageType.DoT) != 0);
        }

        /// <summary>
        /// Three mirrors at x = −4, 0 and 4 on z = 6, with Haku aimed at the enemy and X pressed,
        /// raise the dome. Two blows reach its center in the same instant. Half a second later
        /// Sasuke must have exactly as many hits as the dome has slots, so the second blow adds
        /// nothing.
        /// </summary>
        [Fact]
        public void SusanooBlowIsReflectedByHerDome()
        {
            var haku = Game.Ready();
            var sasuke = Partner("SasukeRinneganBody", new Vector3(3, 0, 0));
            for (int i = 0; i < 3; i++) Game.Mirror(haku, new Vector3(-4 + 4 * i, 0, 6));
            var enemy = Game.Enemy(new Vector3(0, 0, 12));
            Game.AimAt(haku, enemy.corePosition);
            Game.Key(KeyCode.X);
            GameHost.Wait(1.5f);
            var dome = MirrorDome.Of(haku.gameObject);
            Assert.NotNull(dome);
            Kizuna.Raise("SasukeRinnegan.SusanooBlow", sasuke, dome.transform.position);
            // a second blow within half a second is not reflected again
            Kizuna.Raise("SasukeRinnegan.SusanooBlow", sasuke, dome.transform.position);
            GameHost.Wait(0.5f);
            Assert.Equal(dome.slots.Length, Game.On(enemy).Count(h => By(h, sasuke)));
        }

        /// <summary>
        /// Four mirrors stand on z = 8: three at x = −6, −2 and 2, and one at x = 6. The first pull
        /// must give three of them a MirrorOrbit and the second the fourth, for 4 in all. After a
        /// second, Haku's mirror-typed damage must reach the enemy.
        /// </summary>
        [Fact]
        public void ChibakuDrawsThreeMirrorsIntoOrbit()
        {
            var haku = Game.Ready();
            var sasuke = Partner("SasukeRinneganBody", new Vector3(3, 0, 0));
            for (int i = 0; i < 3; i++) Game.Mirror(haku, new Vector3(-6 + 4 * i, 0, 8));
            Game.Mirror(haku, new Vector3(6, 0, 8));
            Assert.Equal(4, IceMirror.Of(haku.gameObject).Count);
            var enemy = Game.Enemy(new Vector3(0, 0, 12));
            Kizuna.Raise("SasukeRinnegan.Chibaku", sasuke, enemy.corePosition);
            Assert.Equal(3, IceMirror.Of(haku.gameObject).Count(m => m.GetComponent<MirrorOrbit>()));
            // a second pull takes only the mirror still free
            Kizuna.Raise("SasukeRinnegan.Chibaku", sasuke, enemy.corePosition);
            Assert.Equal(4, IceMirror.Of(haku.gameObject).Count(m => m.GetComponent<MirrorOrbit>()));
            GameHost.Wait(1f);
            Assert.Contains(Game.On(enemy), h => By(h, haku) && DamageAPI.HasModdedDamageType(h.damageInfo, HakuDamage.mirror));
        }

        /// <summary>
        /// The wind blast is built by hand and marked with KizunaMarks.wind, acting for the sage
        /// mod's attack, and the victim already carries chill for 5 s. The blast itself deals
        /// baseDamage 1 with no falloff. A pillar is recognized by a hit of exactly 2.5 ×
        /// sage.damage credited to the sage, compared by plain float equality.
        /// </summary>
        [Fact]
        public void SageWindOnAChilledVictimRaisesPillarsAndGivesANeedle()
        {
            var haku = Game.Ready();
            var sage = Partner("NarutoSageBody", new Vector3(3, 0, 0));
            var enemy = Game.Enemy(new Vector3(0, 0, 10));
            enemy.AddTimedBuff(HakuBuffs.chillBuff, 5f);
            var wind = new BlastAttack
            {
                attacker = sage.gameObject, teamIndex = TeamIndex.Player, position = enemy.corePosition, radius = 2f,
                baseDamage = 1f, falloffModel = BlastAttack.FalloffModel.None, damageType = DamageTypeCombo.Generic,
            };
            KizunaMarks.Mark(wind, KizunaMarks.wind);
            wind.Fire();
            Assert.Contains(Game.On(enemy), h => By(h, sage) && h.damageInfo.damage == 2.5f * sage.damage);
            Assert.Equal(1, IceNeedles.Count(haku));
            // the same victim in the same 2 s window: no second pillar, no second needle
            wind.Fire();
            Assert.Single(Game.On(enemy), h => By(h, sage) && h.damageInfo.damage == 2.5f * sage.damage);
            Assert.Equal(1, IceNeedles.Count(haku));
        }

        /// <summary>
        /// Game.Hit here lets the enemy hurt Haku by 100. The nearer Sasuke, 3 u off, must take 30
        /// flagged NonLethal, and Haku keeps 100 − 30 = 70. The one spawned with GameHost.Spawn 12
        /// u away must take nothing.
        /// </summary>
        [Fact]
        public void ThirtyPercentOfHerDamageGoesNonLethalToTheNearestSasuke()
        {
            var haku = Game.Ready();
            var near = Partner("SasukeShippudenBody", new Vector3(3, 0, 0));
            var far = GameHost.Spawn("SasukeShippudenBody", new Vector3(12, 0, 0), TeamIndex.Player);
            var enemy = Game.Enemy(new Vector3(0, 0, 10));
            Game.Hit(enemy, haku, 100f);
            var shared = Assert.Single(Game.On(near));
            Assert.Equal(30f, shared.damageInfo.damage, 2);
            Assert.True((shared.damageInfo.damageType.damageType & DamageType.NonLethal) != 0);
            Assert.Empty(Game.On(far));
            Assert.Equal(70f, Assert.Single(Game.On(haku)).damageInfo.damage, 2);
            // nothing is shared while she cannot be hurt (in a mirror)
            haku.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            Game.Hit(enemy, haku, 100f);
            Assert.Single(Game.On(near));
        }

        /// <summary>
        /// The handler is subscribed before the cast, so the signal raised during the special is
        /// collected. Some signal must name Haku as its source, with a partner spawned and an enemy
        /// 10 u ahead.
        /// </summary>
        [Fact]
        public void SwallowsCastRaisesItsSignal()
        {
            var haku = Game.Ready();
            var got = new List<Kizuna.Signal>();
            Kizuna.On("Haku.Swallows", got.Add);
            Partner("NarutoSixPathsBody", new Vector3(3, 0, 0));
            Game.Enemy(new Vector3(0, 0, 10));
            Game.Special();
            GameHost.Wait(1.5f);
            Assert.Contains(got, s => s.source == haku);
        }

        /// <summary>
        /// The test hangs a child named Orb 2 u above the sage, then expects six mirror-typed hits.
        /// The log must show the thread from NarutoSixPathsBody to HakuBody.
        /// </summary>
        [Fact]
        public void SixPathsOrbIsAPartnerSource()
        {
            var haku = Game.Ready();
            var sage = Partner("NarutoSixPathsBody", new Vector3(3, 0, 0));
            var orb = new GameObject("Orb").transform;
            orb.SetParent(sage.transform, false);
            orb.localPosition = Vector3.up * 2f;
            Game.Mirror(haku, new Vector3(0, 0, 2));
            var enemy = Game.Enemy(new Vector3(0, 0, 14));
            VolleyFromInside();
            // three icicles from the mirror and three from the orb
            Assert.Equal(6, Game.On(enemy).Count(h => By(h, haku) && DamageAPI.HasModdedDamageType(h.damageInfo, HakuDamage.mirror)));
            Assert.True(Game.Saw("log Kizuna thread NarutoSixPathsBody -> HakuBody"));
        }

        // A kunai a bonded Minato shares is a stop: from inside a mirror the utility passes her there, with no
        // stock spent and no mirror placed, and she comes out from there.
        [Fact]
        public void MinatoKunaiIsAStopFromInsideAMirror()
        {
            // The places hook returns the kunai only for this Minato and null for any other body.
            // The stock is read after she is inside the mirror, so only the utility's own cost is
            // compared. After Jump she must be in ExitMirror within 3 u past the kunai along z.
            var haku = Game.Ready();
            var minato = Partner("MinatoBody", new Vector3(3, 0, 0));
            var kunai = new Vector3(0, 0, 15);
            Kizuna.RegisterPlaces("Minato.Kunai", b => b == minato ? new List<Vector3> { kunai } : null);
            Game.Mirror(haku, new Vector3(0, 0, 2));
            Game.Interact();
            GameHost.Wait(1f);
            int stock = haku.skillLocator.utility.stock;
            Game.AimAt(haku, kunai);
            Game.Utility();
            GameHost.Wait(0.5f);
            Assert.Equal(kunai.z, haku.corePosition.z, 2);
            Assert.Equal(stock, haku.skillLocator.utility.stock);
            Assert.Single(IceMirror.Of(haku.gameObject));
            Game.Jump();
            GameHost.Wait(0.1f);
            Assert.Equal("ExitMirror", Game.State(haku));
            Assert.InRange(haku.corePosition.z, kunai.z, kunai.z + 3f);
        }

        // A clone of her bonded Naruto, a minion of his master, is a volley source within 30 u of her only.
        [Fact]
        public void NarutoClonesNearHerAreVolleySources()
        {
            // Both clones share naruto.master and pass the registered Clone check. Measured from
            // the mirror at (0,0,2) she is inside, the near clone at (2,0,12) is √104 ≈ 10.2 u
            // away and the far one 40 u, one on each side of the 30 u limit. farEnemy stands 6 u
            // beyond the far clone and must take nothing.
            var haku = Game.Ready();
            var naruto = Partner("NarutoShippudenBody", new Vector3(3, 0, 0));
            var near = GameHost.SpawnWithMaster("NarutoShippudenBody", new Vector3(2, 0, 12), TeamIndex.Player, naruto.master);
            var far = GameHost.SpawnWithMaster("NarutoShippudenBody", new Vector3(0, 0, -38), TeamIndex.Player, naruto.master);
            Kizuna.RegisterCheck("NarutoShippuden.Clone", b => b == near || b == far);
            Game.Mirror(haku, new Vector3(0, 0, 2));
            var enemy = Game.Enemy(new Vector3(0, 0, 14));
            var farEnemy = Game.Enemy(new Vector3(0, 0, -44));
            VolleyFromInside();
            // three icicles from the mirror and three from the near clone; none from the one 40 u off
            Assert.Equal(6, Game.On(enemy).Count(h => By(h, haku) && DamageAPI.HasModdedDamageType(h.damageInfo, HakuDamage.mirror)));
            Assert.Empty(Game.On(farEnemy));
            Assert.True(Game.Saw("log Kizuna thread NarutoShippudenBody -> HakuBody"));
        }

        // Each combo half: Haku plays her part and its final (long-stunning) blast damages the target.
        [Fact]
        public void EachComboHalfPlaysAndItsFinalBlastHits()
        {
            // The same sequence is repeated for each of the eight names: a fresh Haku, a Sasuke
            // partner and a foe with 100000 health 12 u ahead. Run must return 1, and 0.1 s later
            // her state must be the combo name plus "Haku". After the combo's own duration, some
            // hit of hers must carry longStun, with the combo name as the failure message.
            foreach (var combo in new[] { "IceDragon", "ThousandReflections", "IceSong", "MirrorFireball", "MirrorAmaterasu", "CrystalRasengan", "TruthReflected", "IceMoon" })
            {
                var haku = Game.Ready();
                var partner = Partner("SasukeShippudenBody", new Vector3(3, 0, 0));
                var enemy = Game.Foe(new Vector3(0, 0, 12), 100000f);
                Assert.Equal(1, KizunaCombos.Run(combo, haku, partner, enemy.footPosition));
                GameHost.Wait(0.1f);
                Assert.Equal(combo + "Haku", Game.State(haku));
                GameHost.Wait(KizunaCombos.Get(combo).duration);
                Assert.True(Game.On(enemy).Any(h => By(h, haku) && KizunaMarks.Has(h.damageInfo, KizunaMarks.longStun)), combo);
            }
        }
    }
}
