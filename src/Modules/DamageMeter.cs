using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace HakuMod.Modules
{
    // A damage log per stage: what the character's hits dealt, split by tag, logged when the next
    // stage begins.
    public static class DamageMeter
    {
        public static Func<DamageInfo, string> tag;
        public static Func<string> stageNote;
        public static Func<CharacterBody, string> bodyNote;

        private static string label;
        private static Func<CharacterBody, bool> isMine;
        private static readonly Dictionary<string, float> byTag = new Dictionary<string, float>();
        private static int hits;
        private static int stage;
        private static string lastNote = "";

        public static void Init(string label, Func<CharacterBody, bool> isMine)
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            Stage.onServerStageBegin += OnServerStageBegin;
            // each run counts its stages from one, with only its own hits; calling the note drops its counts
            Run.onRunStartGlobal += _ => { stage = hits = 0; byTag.Clear(); lastNote = ""; stageNote?.Invoke(); };
            DamageMeter.label = label;
            DamageMeter.isMine = isMine;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (report == null || report.damageInfo == null || !report.attackerBody || !isMine(report.attackerBody)) return;
            string key = tag?.Invoke(report.damageInfo) ?? "untagged";
            byTag.TryGetValue(key, out float sum);
            byTag[key] = sum + report.damageDealt;
            hits++;
            // the body is gone by the time the next stage begins, so its note is kept from its last hit
            lastNote = bodyNote != null ? bodyNote(report.attackerBody) : "";
        }

        private static void OnServerStageBegin(Stage newStage)
        {
            // the first stage has no previous one to report
            if (stage++ == 0) return;
            float total = byTag.Values.Sum();
            string line = $"[{label}] stage {stage - 1}: {total:0} damage in {hits} hits";
            line += lastNote;
            foreach (var pair in byTag.OrderByDescending(p => p.Value))
                line += $"\n    {pair.Key}: {pair.Value:0} ({(total > 0f ? pair.Value * 100f / total : 0f):0}%)";
            // called once: the note resets its own counters
            if (stageNote != null) line += stageNote();
            Log.Info(line);
            byTag.Clear();
            hits = 0;
            lastNote = "";
        }
    }
}
