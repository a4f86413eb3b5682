using System;
using System.Collections.Generic;
using System.Linq;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HakuMod.Tests
{
    // The game as the tests drive it: the stand-in host boots the loader once per process (which starts
    // the plug-in from the test folder), and each test starts a fresh run with the player as Haku.
    public static class Game
    {
        static bool booted;
        public static readonly List<string> Lines = new List<string>();
        public static readonly List<DamageReport> Hits = new List<DamageReport>();

        public static CharacterBody Start(string body = "HakuBody", DifficultyIndex difficulty = DifficultyIndex.Normal)
        {
            if (!booted)
            {
                booted = true;
                GameHost.onPrint += Lines.Add;
                GlobalEventManager.onServerDamageDealt += Hits.Add;
                GameHost.Boot(AppContext.BaseDirectory);
            }
            GameHost.input = new PlayerInput { aim = Vector3.forward };
            var player = GameHost.StartRun(body, difficulty);
            Lines.Clear();
            Hits.Clear();
            return player;
        }

        // Past the intro, so the body is in its main state and the skills run; with no crits, so every hit
        // is its plain coefficient.
        public static CharacterBody Ready(string body = "HakuBody")
        {
            var player = Start(body);
            player.baseCrit = 0f;
            player.RecalculateStats();
            GameHost.Wait(4f);
            Lines.Clear();
            Hits.Clear();
            return player;
        }

        public static CharacterBody Enemy(Vector3 at) => GameHost.Spawn("CommandoBody", at, TeamIndex.Monster);

        // An enemy with that much health, so it lives through the test.
        public static CharacterBody Foe(Vector3 at, float health = 5000f)
        {
            var foe = Enemy(at);
            foe.baseMaxHealth = health;
            foe.RecalculateStats();
            return foe;
        }

        public static void Hit(CharacterBody attacker, CharacterBody victim, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition });

        public static void AimAt(CharacterBody body, Vector3 point) => GameHost.input.aim = (point - body.inputBank.aimOrigin).normalized;

        // The utility aimed at a spot on the ground, waiting for a stock first; returns the new mirror.
        public static IceMirror Mirror(CharacterBody body, Vector3 spot)
        {
            for (int i = 0; i < 300 && body.skillLocator.utility.stock == 0; i++) GameHost.Wait(0.02f);
            AimAt(body, spot);
            Utility();
            GameHost.Wait(0.3f);
            return IceMirror.Of(body.gameObject).Last();
        }

        static void Press(Action<PlayerInput, bool> button)
        {
            button(GameHost.input, true);
            GameHost.Wait(0.02f);
            button(GameHost.input, false);
        }

        public static void Primary() => Press((i, d) => i.primary = d);
        public static void Secondary() => Press((i, d) => i.secondary = d);
        public static void Utility() => Press((i, d) => i.utility = d);
        public static void Special() => Press((i, d) => i.special = d);
        public static void Interact() => Press((i, d) => i.interact = d);
        public static void Jump() => Press((i, d) => i.jump = d);

        public static void Key(KeyCode key) => Press((_, down) => Input.SetKey(key, down));
        public static void Pad() => Press((_, down) => GameHost.SetDPadUp(down));

        public static string Tag(DamageReport r) => Modules.DamageMeter.tag?.Invoke(r.damageInfo);

        public static List<DamageReport> On(CharacterBody victim) => Hits.Where(h => h.victimBody == victim).ToList();

        public static bool Saw(string start) => Lines.Any(l => l.StartsWith(start));

        public static string State(CharacterBody body, string machine = "Body") =>
            EntityStateMachine.FindByCustomName(body.gameObject, machine).state?.GetType().Name;
    }
}
