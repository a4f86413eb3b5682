/*
 * Exercises the ice-mirror kit in a scripted run. Each test sets fields on GameHost.input,
 * advances time with GameHost.Wait, then reads back state-machine names, buffs, recorded hits and
 * the interaction prompt. The helpers follow one order: set the input, wait a short step so the
 * game reads it, act, then wait again before asserting. Partner and Gift build the ally case in a
 * fixed order: start, create the partner body, bond it if asked, ready the run, spawn the AI Haku,
 * then issue haku_gift commands that read the player's current aim.
 */
using System.Linq;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace HakuMod.Tests
{
    // Jobs 5, 6 and 21: placing ice mirrors, riding them (in, travel, out, the volley from inside), and an
    // ally Haku's mirrors with a bonded partner as the guest, driven by haku_gift.
    public class MirrorTests
    {
        // What an enemy's search finds around the body.
        static bool Targetable(CharacterBody body)
        {
            // A 5 m radius with a 180° angle makes the cone a full sphere around the body's own
            // core, so direction never matters and only whether the body is a candidate decides
            // the result.
            var search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Monster), searchOrigin = body.corePosition,
                searchDirection = Vector3.up, maxDistanceFilter = 5f, maxAngleFilter = 180f };
            // BullseyeSearch gathers candidates only here; GetResults without this call has
            // nothing to filter.
            search.RefreshCandidates();
            // Results are hurtboxes, so the match goes through the shared HealthComponent rather
            // than the body itself.
            return search.GetResults().Any(h => h.healthComponent == body.healthComponent);
        }

        /// <summary>
        /// Null when no ContextManager exists, because FirstOrDefault on an empty sequence gives
        /// the default.
        /// </summary>
        static string Prompt() => Object.FindObjectsOfType<ContextManager>().Select(c => c.descriptionTMP.text).FirstOrDefault();

        static string Text(string token) => Language.GetString("QUANENIA_HAKU_" + token);

        // A run as a bonded partner (another mod's body), with an ally Haku, the AI master, on the player's team.
        static CharacterBody Partner(string name, bool bonded, out CharacterBody haku)
        {
            Game.Start();
            GameHost.CreatePartnerBody(name);
            if (bonded) Kizuna.RegisterCharacter(name);
            var player = Game.Ready(name);
            // Placed 4 m to the side on the player's team so it is an ally; the half-second wait
            // lets the spawned master take control before any command.
            haku = GameHost.Spawn("HakuMonsterMaster", new Vector3(-4, 0, 0), TeamIndex.Player);
            GameHost.Wait(0.5f);
            return player;
        }

        // The ally's mirror where the player aims (haku_gift puts it 8 m along the aim, on the ground).
        static IceMirror Gift(CharacterBody player, CharacterBody haku, Vector3 aim)
        {
            // The aim is set before the command because haku_gift places the mirror along the
            // player's aim; the 0.1 s wait lets the body pick the new aim up.
            GameHost.input.aim = aim.normalized;
            GameHost.Wait(0.1f);
            GameHost.RunCommand("haku_gift mirror");
            GameHost.Wait(0.3f);
            // Last() takes the newest mirror, relying on IceMirror.Of listing mirrors oldest
            // first, as the eviction test also expects.
            return IceMirror.Of(haku.gameObject).Last();
        }

        // Walks about 4.5 m forward: the mirror 8 m ahead is then within reach.
        static void WalkUp()
        {
            GameHost.input.aim = Vector3.forward;
            GameHost.input.move = Vector3.forward;
            GameHost.Wait(0.65f);
            // Clearing the move stops the walk short of the mirror; the extra 0.1 s lets the body
            // settle before the prompt is read.
            GameHost.input.move = Vector3.zero;
            GameHost.Wait(0.1f);
        }

        [Fact]
        public void UtilityPlacesMirrorsAndTheSeventhBurstsTheOldest()
        {
            var p = Game.Ready();
            var near = Game.Enemy(new Vector3(2, 0, 10));
            var far = Game.Enemy(new Vector3(7, 0, 10));
            var first = Game.Mirror(p, new Vector3(0, 0, 10));
            // Five more at z = 20, 3 m apart from x = -3 to -15, far from both enemies, so only
            // the first mirror can hit anything when it bursts.
            for (int i = 1; i < 6; i++) Game.Mirror(p, new Vector3(-3 * i, 0, 20));
            Assert.Equal(6, IceMirror.Of(p.gameObject).Count);
            Assert.Empty(Game.Hits);

            // The seventh placement goes past the cap of six, so the oldest mirror is removed and
            // bursts.
            Game.Mirror(p, new Vector3(-20, 0, 20));
            var mirrors = IceMirror.Of(p.gameObject);
            Assert.Equal(6, mirrors.Count);
            Assert.DoesNotContain(first, mirrors);
            var burst = Assert.Single(Game.Hits);
            // The near enemy is 2 m from the burst mirror at (0, 0, 10) and is hit; the far one at
            // 7 m is not, which bounds the burst radius between those distances.
            Assert.Equal(near, burst.victimBody);
            Assert.Equal("Mirror burst", Game.Tag(burst));
            Assert.Equal(1.5f * p.damage, burst.damageDealt, 3);
            Assert.Empty(Game.On(far));
        }

        [Fact]
        public void InteractEntersAMirrorUtilityTravelsJumpLeaves()
        {
            var p = Game.Ready();
            // Placed behind the player so Targetable has an enemy-team search to fail once the
            // player is hidden.
            var enemy = Game.Enemy(new Vector3(0, 0, -3));
            var a = Game.Mirror(p, new Vector3(0, 0, 4));
            var b = Game.Mirror(p, new Vector3(8, 0, 4));
            Assert.True(Targetable(p));

            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.Equal("InMirror", Game.State(p));
            Assert.Equal(1, p.modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount);
            Assert.False(Targetable(p));
            Assert.True(p.HasBuff(HakuBuffs.mirrorBuff) && p.HasBuff(RoR2Content.Buffs.HiddenInvincibility));

            // Stock is captured so the test can show that travelling between mirrors costs no
            // utility charge.
            int stock = p.skillLocator.utility.stock;
            Game.AimAt(p, b.Center);
            GameHost.Wait(0.3f);
            Game.Utility();
            GameHost.Wait(0.1f);
            Assert.Equal("InMirror", Game.State(p));
            Assert.True(Vector3.Distance(p.transform.position, b.InsidePoint) < 1.5f);
            Assert.Equal(stock, p.skillLocator.utility.stock);
            // Travel adds no mirror and keeps the original order.
            Assert.Equal(new[] { a, b }, IceMirror.Of(p.gameObject));

            Game.Jump();
            GameHost.Wait(0.1f);
            // Jump leaves: the body is visible and targetable again while still invincible and
            // locked out.
            Assert.Equal("ExitMirror", Game.State(p));
            Assert.Equal(0, p.modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount);
            Assert.True(p.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && p.HasBuff(HakuBuffs.lockoutBuff));
            Assert.True(Targetable(p));
            // After about 1.1 s the exit has ended and invincibility is gone, but the lockout
            // still holds, so it outlasts the exit.
            GameHost.Wait(1f);
            Assert.Equal("HakuMain", Game.State(p));
            Assert.False(p.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(p.HasBuff(HakuBuffs.lockoutBuff));
        }

        [Fact]
        public void PrimaryInsideFiresAVolleyFromEveryMirrorWithAnEnemyNear()
        {
            var p = Game.Ready();
            Game.Mirror(p, new Vector3(0, 0, 4));
            Game.Mirror(p, new Vector3(8, 0, 4));
            // Roughly 28 m from either enemy, this mirror has no enemy near it and fires nothing.
            Game.Mirror(p, new Vector3(-25, 0, 10));
            var e1 = Game.Enemy(new Vector3(3, 0, 8));
            var e2 = Game.Enemy(new Vector3(10, 0, 3));
            GameHost.input.aim = Vector3.forward;
            GameHost.Wait(0.1f);
            Game.Interact();
            GameHost.Wait(0.3f);
            Assert.Equal("InMirror", Game.State(p));
            // Baseline, so the assertion measures only what the volley earns.
            int needles = p.GetBuffCount(HakuBuffs.needleBuff);

            Game.Primary();
            GameHost.Wait(0.5f);
            Assert.True(Game.Saw("state HakuBody(Clone) Weapon MirrorVolley"));
            // Six hits, three per enemy, and two needles gained, matching the two mirrors that
            // have an enemy within reach: e1 is 5 m from the mirror at (0, 0, 4) and e2 about 2.2
            // m from the one at (8, 0, 4).
            Assert.Equal(6, Game.Hits.Count);
            Assert.All(Game.Hits, h => Assert.Equal("Mirror volleys", Game.Tag(h)));
            Assert.All(Game.Hits, h => Assert.Equal(0.4f * p.damage, h.damageDealt, 3));
            Assert.Equal(3, Game.On(e1).Count);
            Assert.Equal(3, Game.On(e2).Count);
            Assert.Equal(needles + 2, p.GetBuffCount(HakuBuffs.needleBuff));
        }

        [Fact]
        public void WhileLockedOutTheMirrorSaysWaitAndRefusesEntry()
        {
            var p = Game.Ready();
            Game.Mirror(p, new Vector3(0, 0, 4));
            GameHost.Wait(0.1f);
            // Before any use the prompt offers entry.
            Assert.Equal(Text("MIRROR_ENTER"), Prompt());
            Game.Interact();
            GameHost.Wait(0.3f);
            // Jumping out starts the lockout; 0.8 s is enough for the exit state to finish.
            Game.Jump();
            GameHost.Wait(0.8f);
            // Brought back to the origin so the mirror at (0, 0, 4) is again in front and in
            // reach.
            TeleportHelper.TeleportBody(p, Vector3.zero);
            GameHost.input.aim = Vector3.forward;
            GameHost.Wait(0.1f);

            Assert.Equal(Text("MIRROR_WAIT"), Prompt());
            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.Equal("HakuMain", Game.State(p));

            // About 4.5 s after the jump in all, the lockout has expired and a cooldown-refresh
            // sound has played.
            GameHost.Wait(3.5f);
            Assert.False(p.HasBuff(HakuBuffs.lockoutBuff));
            Assert.True(Game.Saw("sound Play_UI_cooldownRefresh"));
            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.Equal("InMirror", Game.State(p));
        }

        // Out by itself: after 6 s, when the stop is gone, or on an interact with no other mirror aimed at.
        [Fact]
        public void TheMirrorLetsGoAfterSixSecondsWhenItBreaksOrOnAnUnaimedStep()
        {
            // Each call readies a fresh body, places one mirror 4 m ahead and enters it.
            IceMirror Enter(out CharacterBody body)
            {
                body = Game.Ready();
                var mirror = Game.Mirror(body, new Vector3(0, 0, 4));
                Game.Interact();
                GameHost.Wait(0.3f);
                Assert.Equal("InMirror", Game.State(body));
                return mirror;
            }

            Enter(out var p);
            // With the 0.3 s inside Enter, this is 5.6 s in the mirror; 0.5 s more reaches 6.1 s
            // and past the limit.
            GameHost.Wait(5.3f);
            Assert.Equal("InMirror", Game.State(p));
            GameHost.Wait(0.5f);
            Assert.Equal("ExitMirror", Game.State(p));

            // Shattering with false ends the stay and produces no hits.
            Enter(out p).Shatter(false);
            GameHost.Wait(0.1f);
            Assert.Equal("ExitMirror", Game.State(p));
            Assert.Empty(Game.Hits);

            Enter(out p);
            // Aiming backward leaves no other mirror in the aim, so the interact exits instead of
            // travelling.
            GameHost.input.aim = Vector3.back;
            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.Equal("ExitMirror", Game.State(p));
        }

        [Fact]
        public void GiftLimitLeavesTheAllySixMirrorsAndMirrorPutsOneWhereThePlayerAims()
        {
            var p = Partner("SasukeShippudenBody", true, out var haku);
            GameHost.RunCommand("haku_gift limit");
            GameHost.Wait(0.5f);
            var mirrors = IceMirror.Of(haku.gameObject);
            Assert.Equal(6, mirrors.Count);
            // Six mirrors 3 m apart from z = 11 to z = 26, while the log reports seven placed, so
            // the cap has dropped the first one.
            Assert.Equal(11f, mirrors[0].transform.position.z, 2);
            Assert.Equal(26f, mirrors[5].transform.position.z, 2);
            Assert.True(Game.Saw("log haku_gift: 7 mirror(s)"));

            var aimed = Gift(p, haku, new Vector3(1, 0, 1));
            // The aim (1, 0, 1) normalised times 8 m gives 8 / √2 ≈ 5.66 on x and z.
            Assert.True(Vector3.Distance(new Vector3(5.66f, 0, 5.66f), aimed.transform.position) < 0.05f);
            // The added mirror still leaves six, so the cap applies to gifted mirrors too.
            Assert.Equal(6, IceMirror.Of(haku.gameObject).Count);
        }

        [Fact]
        public void ABondedPartnerStepsIntoTheAllysMirrorAndOut()
        {
            var p = Partner("SasukeShippudenBody", true, out var haku);
            var mirror = Gift(p, haku, Vector3.forward);
            WalkUp();
            Assert.Equal(Text("MIRROR_GUEST_ENTER"), Prompt());

            Game.Interact();
            GameHost.Wait(0.3f);
            Assert.Equal("GuestInMirror", Game.State(p));
            // Guests are hidden from enemies like Haku herself.
            Assert.False(Targetable(p));
            Assert.True(Vector3.Distance(p.transform.position, mirror.InsidePoint) < 1.5f);
            // While a guest is inside, every ally mirror has its own position indicator.
            Assert.Equal(IceMirror.Of(haku.gameObject).Count, Object.FindObjectsOfType<PositionIndicator>().Length);

            Game.Jump();
            GameHost.Wait(0.1f);
            Assert.Equal("GuestExit", Game.State(p));
            Assert.True(p.HasBuff(HakuBuffs.lockoutBuff));
            GameHost.Wait(0.5f);
            // Placed just above the mirror's outside point so it is in reach; entry is refused
            // because the lockout from the exit is still on.
            TeleportHelper.TeleportBody(p, mirror.OutsidePoint + Vector3.up);
            GameHost.Wait(0.1f);
            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.Equal("GenericCharacterMain", Game.State(p));
        }

        [Fact]
        public void AnUnbondedBodyCannotStepInAndGiftNeedsAnAllyHaku()
        {
            var p = Partner("StrangerBody", false, out var haku);
            Gift(p, haku, Vector3.forward);
            WalkUp();
            // An unbonded body gets no interactable even in reach of the mirror.
            Assert.Null(p.GetComponent<InteractionDriver>().currentInteractable);
            Game.Interact();
            GameHost.Wait(0.3f);
            Assert.Equal("GenericCharacterMain", Game.State(p));

            // A fresh run without a partner or an ally Haku, so the command must refuse.
            Game.Ready();
            GameHost.RunCommand("haku_gift limit");
            GameHost.Wait(0.1f);
            Assert.True(Game.Saw("log haku_gift: needs a player and an ally Haku"));
            // The m => m predicate uses Unity's object truth test, so destroyed mirrors still in
            // the list count as absent.
            Assert.DoesNotContain(IceMirror.all, m => m);
        }

        [Fact]
        public void GiftDomeRaisesHisDomeAndKillKillsHim()
        {
            Partner("SasukeShippudenBody", true, out var haku);
            GameHost.RunCommand("haku_gift limit");
            GameHost.Wait(0.5f);
            GameHost.RunCommand("haku_gift dome");
            GameHost.Wait(0.3f);
            Assert.True(Game.Saw("state HakuBody(Clone) Dome RaiseDome"));
            Assert.Single(Object.FindObjectsOfType<MirrorDome>());

            GameHost.RunCommand("haku_gift kill");
            GameHost.Wait(1f);
            Assert.False(haku.healthComponent.alive);
            Assert.True(Game.Saw("death HakuBody(Clone)"));
            // The ally's death removes all of its mirrors.
            Assert.Empty(IceMirror.Of(haku.gameObject));
        }
    }
}
