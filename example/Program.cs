// The example: the host's part and no more. The stand-in loader loads the built plug-in from this
// program's folder, a run starts on a flat stage with the local player as HakuBody, and each line of
// standard input is one action; the program prints what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Console = System.Console;
using KizunaMod;
using RoR2;
using UnityEngine;

static class Program
{
    static CharacterBody player;
    // what the partners' mods keep: each Minato's kunai lying about, each Naruto's clones
    static readonly Dictionary<CharacterBody, List<Vector3>> kunai = new Dictionary<CharacterBody, List<Vector3>>();
    static readonly HashSet<CharacterBody> clones = new HashSet<CharacterBody>();

    static void Main()
    {
        GameHost.onPrint += line => Console.WriteLine($"{Time.time,6:0.00}  {line}");
        GlobalEventManager.onServerDamageDealt += report =>
        {
            var tag = HakuMod.Modules.DamageMeter.tag?.Invoke(report.damageInfo);
            GameHost.Print($"damage {Name(report.attackerBody)} -> {Name(report.victimBody)} {report.damageDealt:0.##}" + (tag != null ? $" [{tag}]" : ""));
        };
        GameHost.Boot(AppContext.BaseDirectory);
        player = GameHost.StartRun("HakuBody");
        // The player takes control once the spawn intro has played out, as in the game.
        var body = EntityStateMachine.FindByCustomName(player.gameObject, "Body");
        for (int i = 0; i < 500 && !body.IsInMainState(); i++) GameHost.Wait(0.02f);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try { Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"error: {e.Message}"); }
        }
    }

    static string Name(CharacterBody body) => body ? body.name.Replace("(Clone)", "") : "world";

    static Vector3 V(string[] w, int at) => at + 2 < w.Length
        ? new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]))
        : Vector3.zero;

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Do(string[] w)
    {
        var input = GameHost.input;
        switch (w[0])
        {
            case "primary": case "secondary": case "utility": case "special":
            case "interact": case "jump": case "sprint":
                Button(w[0], true);
                GameHost.Wait(0.02f);
                Button(w[0], false);
                break;
            case "hold": Button(w[1], true); break;
            case "release": Button(w[1], false); break;
            case "dome": Key(KeyCode.X); break;
            case "pad": GameHost.SetDPadUp(true); GameHost.Wait(0.02f); GameHost.SetDPadUp(false); break;
            case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
            case "aim": input.aim = V(w, 1).normalized; break;
            case "aimat": input.aim = (V(w, 1) - player.inputBank.aimOrigin).normalized; break;
            case "move": input.move = new Vector3(F(w[1]), 0f, F(w[2])); break;
            case "stop": input.move = Vector3.zero; break;
            case "wait": GameHost.Wait(F(w[1])); break;
            case "spawn":
                var team = w.Length > 5 ? (TeamIndex)Enum.Parse(typeof(TeamIndex), w[5], true) : TeamIndex.Monster;
                var name = w[1] == "enemy" ? "CommandoBody" : w[1];
                GameHost.Print($"spawned {Name(GameHost.Spawn(name, V(w, 2), team))}");
                break;
            case "partner":
                GameHost.CreatePartnerBody(w[1]);
                Kizuna.RegisterCharacter(w[1]);
                GameHost.Print($"spawned {Name(GameHost.SpawnWithMaster(w[1], V(w, 2), TeamIndex.Player))}");
                break;
            case "kunai":
                // the partner's mod shares a kunai lying at a point, as its place Minato.Kunai
                var thrower = Find(w[1]);
                if (!kunai.TryGetValue(thrower, out var lying)) kunai[thrower] = lying = new List<Vector3>();
                lying.Add(V(w, 2));
                Kizuna.RegisterPlaces("Minato.Kunai", body => kunai.TryGetValue(body, out var points) ? points : null);
                break;
            case "clone":
                // the partner's mod raises a clone, a minion of the partner's master, and marks it through its check
                var original = Find(w[1]);
                var clone = GameHost.SpawnWithMaster(w[1], V(w, 2), original.teamComponent.teamIndex, original.master);
                clones.Add(clone);
                Kizuna.RegisterCheck("NarutoShippuden.Clone", body => clones.Contains(body));
                GameHost.Print($"spawned a clone of {Name(original)}");
                break;
            case "signal":
                Kizuna.Raise(w[1], Find(w[2]), V(w, 3), w.Length > 6 ? Find(w[6]) : null);
                break;
            case "blast":
                // a partner's own attack at a point, with the library's wind mark if asked
                var by = Find(w[1]);
                var blast = new BlastAttack { attacker = by.gameObject, teamIndex = by.teamComponent.teamIndex, position = V(w, 2), radius = 4f, baseDamage = by.damage, procCoefficient = 1f };
                if (w.Length > 5 && w[5] == "wind") KizunaMarks.Mark(blast, KizunaMarks.wind);
                blast.Fire();
                break;
            case "anchor":
                // a partner holds out a named point (e.g. the orb)
                var anchor = new GameObject(w[2]).transform;
                anchor.position = V(w, 3);
                var holder = Find(w[1]);
                anchor.SetParent(holder.transform, true);
                (holder.GetComponent<KizunaMod.Components.KizunaAnchors>() ?? holder.gameObject.AddComponent<KizunaMod.Components.KizunaAnchors>()).Set(w[2], anchor);
                break;
            case "run":
                player = GameHost.StartRun(w[1], w.Length > 2 ? (DifficultyIndex)Enum.Parse(typeof(DifficultyIndex), w[2], true) : DifficultyIndex.Normal);
                break;
            case "win": GameHost.WinRun(); break;
            case "lose": GameHost.EndRun(false); break;
            case "stage": new GameObject("Stage").AddComponent<Stage>(); break;
            case "wall":
                // stage geometry: a box on the world layer at a point, of a size
                var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
                wall.transform.position = V(w, 1);
                wall.AddComponent<BoxCollider>().size = V(w, 4);
                break;
            case "hud":
                // the texts the player's HUD shows now
                foreach (var text in RoR2.UI.HUD.readOnlyInstanceList.SelectMany(h => h.GetComponentsInChildren<TMPro.TextMeshProUGUI>()))
                    if (!string.IsNullOrEmpty(text.text)) GameHost.Print($"hud {text.transform.parent.name}/{text.name}: {text.text}");
                // and the tooltips of its skill slots, in the current language
                foreach (var tip in RoR2.UI.HUD.readOnlyInstanceList.SelectMany(h => h.GetComponentsInChildren<RoR2.UI.TooltipProvider>()))
                    if (!string.IsNullOrEmpty(tip.titleToken))
                        GameHost.Print($"hud {tip.name} tooltip: {Language.GetString(tip.titleToken)}: {(tip.overrideBodyText != "" ? tip.overrideBodyText : Language.GetString(tip.bodyToken))}");
                break;
            case "combo":
                KizunaCombos.Run(w[1], player, Find(w[2]), V(w, 3));
                break;
            case "where":
                GameHost.Print($"at {Name(player)} {player.corePosition}");
                break;
            case "quit": Environment.Exit(0); break;
            default: GameHost.RunCommand(string.Join(" ", w)); break;
        }
    }

    static CharacterBody Find(string bodyName) => UnityEngine.Object.FindObjectsOfType<CharacterBody>()
        .FirstOrDefault(b => b.name.StartsWith(bodyName) && b != player);

    static void Button(string button, bool down)
    {
        var input = GameHost.input;
        switch (button)
        {
            case "primary": input.primary = down; break;
            case "secondary": input.secondary = down; break;
            case "utility": input.utility = down; break;
            case "special": input.special = down; break;
            case "interact": input.interact = down; break;
            case "jump": input.jump = down; break;
            case "sprint": input.sprint = down; break;
        }
    }

    static void Key(KeyCode key)
    {
        Input.SetKey(key, true);
        GameHost.Wait(0.02f);
        Input.SetKey(key, false);
    }
}
