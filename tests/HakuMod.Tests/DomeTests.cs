/*
 * Drives Haku's special, her mirror dome and its mastery through the test host. Helpers place
 * mirrors, aim and press X, then read hits by their Game.Tag, the HUD's dome slot texts and the
 * dome's own state. Damage figures are multiples of 12, her damage before mastery, as the mastery
 * test shows with 12 × 1.04 at level 1.
 */
using System.Linq;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using HakuMod.Survivors.Haku.SkillStates;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace HakuMod.Tests
{
    // Jobs 7-10: Tsubame Fubuki, the dome (raise, hold, burst, reflect, dance) and its mastery.
    public class DomeTests
    {
        /// <summary>
        /// Two mirror points at z = 6 on either side and one at z = 3. Three is the fewest that
        /// raise a dome, as the second test checks.
        /// </summary>
        static readonly Vector3[] three = { new Vector3(4, 0, 6), new Vector3(-4, 0, 6), new Vector3(0, 0, 3) };

        /// <summary>
        /// MirrorDome.Of gives null when no dome stands, as the second test shows, so a caller gets
        /// null if X raised nothing within 0.1 s.
        /// </summary>
        static MirrorDome Raise(CharacterBody p, Vector3 at, params Vector3[] mirrors)
        {
            foreach (var point in mirrors) Game.Mirror(p, point);
            Game.AimAt(p, at);
            Game.Key(KeyCode.X);
            GameHost.Wait(0.1f);
            return MirrorDome.Of(p.gameObject);
        }

        /// <summary>
        /// Damage dealt to the victim by hits with the given tag, in recorded order. The tests
        /// compare these sequences element by element.
        /// </summary>
        static float[] Damage(CharacterBody victim, string tag) =>
            Game.On(victim).Where(h => Game.Tag(h) == tag).Select(h => h.damageDealt).ToArray();

        /// <summary>
        /// Searches the last HUD instance, inactive children included, for the HakuDomeSlot child
        /// and then the named text under it. First throws if either is missing.
        /// </summary>
        static string HudText(string name)
        {
            var slot = HUD.readOnlyInstanceList.Last().GetComponentsInChildren<Transform>(true).First(t => t.name == "HakuDomeSlot");
            return slot.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == name).text;
        }

        /// <summary>
        /// With no target the cast only logs its state and hits nothing. After 9 s, aimed at the
        /// foe, eight hits of 2.5 × 12 = 30 each are expected, in that exact sequence.
        /// </summary>
        [Fact]
        public void TsubameFubukiSendsEightSwallowsAtOneTargetAndOnlyVisualsWithoutOne()
        {
            var p = Game.Ready();
            Game.Special();
            GameHost.Wait(1f);
            Assert.Contains("state HakuBody(Clone) Swallows TsubameFubuki", Game.Lines);
            Assert.Empty(Game.Hits);

            var e = Game.Foe(new Vector3(0, 0, 12));
            GameHost.Wait(9f);
            Game.AimAt(p, e.corePosition);
            Game.Special();
            GameHost.Wait(1.5f);
            Assert.Equal(Enumerable.Repeat(2.5f * 12f, 8), Game.On(e).Select(h => h.damageDealt));
        }

        /// <summary>
        /// Two mirrors show "2/3" in the HUD, and X raises nothing while both stay. The third
        /// mirror and the pad raise a dome that takes all three and chills the foe. Teleported 40 u
        /// away, the foe must end up within 17 u of the dome. About 7.8 s after raising there is no
        /// dome damage yet, and by 9 s there are 24 hits of 0.4 × 12 = 4.8. Six mirrors then give a
        /// Bonus of 1.3.
        /// </summary>
        [Fact]
        public void TwoMirrorsRaiseNothingThreeRaiseADomeThatHoldsAndBurstsAndSixGiveItABonus()
        {
            var p = Game.Ready();
            var e = Game.Foe(new Vector3(0, 0, 10));
            foreach (var point in three.Take(2)) Game.Mirror(p, point);
            GameHost.Wait(0.1f);
            Assert.Equal("2/3", HudText("CooldownText"));
            Game.Key(KeyCode.X);
            GameHost.Wait(0.1f);
            Assert.Null(MirrorDome.Of(p.gameObject));
            Assert.Equal(2, IceMirror.Of(p.gameObject).Count());

            // raised here by the pad's D-pad binding; the other tests raise it by the key
            Game.Mirror(p, three[2]);
            Game.AimAt(p, e.corePosition);
            Game.Pad();
            GameHost.Wait(0.1f);
            var dome = MirrorDome.Of(p.gameObject);
            Assert.NotNull(dome);
            Assert.Empty(IceMirror.Of(p.gameObject));
            Assert.True(e.HasBuff(HakuBuffs.chillBuff));

            TeleportHelper.TeleportBody(e, new Vector3(0, 0, 40));
            GameHost.Wait(0.1f);
            Assert.InRange(Vector3.Distance(e.corePosition, dome.transform.position), 0f, 17f);

            GameHost.Wait(7.6f);
            Assert.True(e.HasBuff(HakuBuffs.chillBuff));
            Assert.Empty(Damage(e, "Dome"));
            GameHost.Wait(1.2f);
            Assert.Equal(Enumerable.Repeat(0.4f * 12f, 24), Damage(e, "Dome"));

            DomeController.SkillOf(p).Reset();
            var six = Raise(p, e.corePosition, three.Concat(new[] { new Vector3(6, 0, 2), new Vector3(-6, 0, 2), new Vector3(0, 0, -4) }).ToArray());
            Assert.Equal(1.3f, six.Bonus, 3);
        }

        /// <summary>
        /// With no one held, a shot at the far floor mirror hurts nothing. With the foe at (3,0,12)
        /// held, the same shot returns 24 dome hits of 1.56 × 0.1 × 12 ≈ 1.872 and nothing else.
        /// The swallows' 20× return is 2 × 12 = 24 per hit, and Sensatsu's 4× is 0.4 × 12 = 4.8,
        /// counted only after the first 48 hits.
        /// </summary>
        [Fact]
        public void StrikingTheDomeReflectsOnlyWhileItHoldsSomeone()
        {
            var p = Game.Ready();
            var dome = Raise(p, new Vector3(0, 0, 12), three);
            var glass = dome.slots[0].center;            // the far floor mirror, straight ahead
            Game.AimAt(p, glass);
            Game.Primary();
            GameHost.Wait(0.6f);
            Assert.Empty(Game.Hits);

            var e = Game.Foe(new Vector3(3, 0, 12));
            GameHost.Wait(0.1f);
            Game.AimAt(p, glass);
            Game.Primary();
            GameHost.Wait(0.8f);
            Assert.Equal(Enumerable.Repeat(1.56f * 0.1f * 12f, 24), Damage(e, "Dome"), new Near());
            Assert.Equal(24, Game.On(e).Count);

            Game.Special();                               // the swallows, spent as one 20x return
            GameHost.Wait(1.2f);
            Assert.Equal(24, Game.On(e).Count(h => Game.Tag(h) == "Dome" && Mathf.Approximately(h.damageDealt, 2f * 12f)));
            Assert.Equal(48, Game.On(e).Count);

            Game.Secondary();                             // Sensatsu: its blast, and a 4x return
            GameHost.Wait(1.2f);
            Assert.Equal(24, Game.On(e).Skip(48).Count(h => Game.Tag(h) == "Dome" && Mathf.Approximately(h.damageDealt, 0.4f * 12f)));
        }

        /// <summary>
        /// Interacting at slot 6 puts her in MirrorDance within 0.04 s. By 2.8 s the dance must
        /// give 48 dome hits of 0.3 × 12 = 3.6, an ExitMirror and the lockout buff. A second
        /// interaction 0.5 s later must neither dance nor add hits.
        /// </summary>
        [Fact]
        public void InteractingWithTheDomeDancesThenLocksOut()
        {
            var p = Game.Ready();
            var e = Game.Foe(new Vector3(0, 0, 12));
            var dome = Raise(p, e.corePosition, three);
            Game.AimAt(p, dome.slots[6].center);               // the floor mirror just behind her
            Game.Interact();
            GameHost.Wait(0.04f);
            Assert.Equal("MirrorDance", Game.State(p));
            GameHost.Wait(2.8f);
            Assert.Equal(Enumerable.Repeat(0.3f * 12f, 48), Damage(e, "Dome"), new Near());
            Assert.Contains("state HakuBody(Clone) Body ExitMirror", Game.Lines);
            Assert.True(p.HasBuff(HakuBuffs.lockoutBuff));

            GameHost.Wait(0.5f);
            Game.Interact();
            GameHost.Wait(0.1f);
            Assert.NotEqual("MirrorDance", Game.State(p));
            Assert.Equal(48, Damage(e, "Dome").Length);

            // a dance with a slot out of range, or with no dome, sets her down where she stands
            Assert.True(dome);
            foreach (var dance in new[] { new MirrorDance { domeObject = dome.gameObject, entry = -1 }, new MirrorDance() })
            {
                TeleportHelper.TeleportBody(p, new Vector3(6, 0, 0));
                GameHost.Wait(0.1f);
                // Setting the dance at Death priority on the Body machine makes it replace
                // whatever state is running. The wait is the full 2.8 s with a dome and 0.06 s
                // without one, and her x must stay within 0.5 of 6 either way.
                EntityStateMachine.FindByCustomName(p.gameObject, "Body").SetInterruptState(dance, EntityStates.InterruptPriority.Death);
                GameHost.Wait(dance.domeObject ? 2.8f : 0.06f);
                Assert.Equal(6f, p.footPosition.x, 0.5f);
            }
        }

        /// <summary>
        /// Her own 50-damage hit must add no experience, leaving the 25 over. Damage follows 12 ×
        /// (1 + 0.04 × level): 12.48 at level 1 and 12 × 2.6 = 31.2 at the cap of 40, where the
        /// dome's cooldown scale is 1/1.5.
        /// </summary>
        [Fact]
        public void DomeMasteryLevelsFromDamageUpToFullHealthNotSelfHarmRaisesItAndStopsAtForty()
        {
            var p = Game.Ready();
            var small = Game.Foe(new Vector3(0, 0, 10), 3000f);
            Game.Hit(p, small, 1e6f);                          // counts as 3000: 150, one level (125) and 25 over
            Game.Hit(p, p, 50f);
            GameHost.Wait(0.1f);
            Assert.Equal(1, DomeMastery.Level(p));
            Assert.Equal(25f, DomeMastery.Of(p).experience, 3);
            Assert.Equal(12f * 1.04f, p.damage, 3);
            Assert.Equal("  Lv1", DomeMastery.HudSuffix(p));
            Assert.Equal("X / D-Pad Up  Lv1", HudText("SkillKeyText"));

            var big = Game.Foe(new Vector3(0, 0, -10), 1e8f);
            Game.Hit(p, big, 1e7f);                            // far past the 63500 that 40 levels cost
            GameHost.Wait(0.1f);
            Assert.Equal(40, DomeMastery.Level(p));
            Assert.Equal(12f * 2.6f, p.damage, 3);
            Assert.Equal(1f / 1.5f, DomeController.SkillOf(p).cooldownScale, 3);
        }

        /// <summary>
        /// Floats within 1e-3 count as equal. A constant hash keeps values that compare equal
        /// hashing alike.
        /// </summary>
        class Near : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 1e-3f;
            public int GetHashCode(float f) => 0;
        }
    }
}
