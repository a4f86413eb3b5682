// Stand-in for KizunaMod, the bond library (another mod): a small working replacement written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    // A combo: its keyed values and its mark times (seconds from the start). Both partners share one.
    public class KizunaCombo
    {
        public readonly string name;
        public readonly float duration;
        private readonly Dictionary<string, float> values, marks;

        public KizunaCombo(string name, Dictionary<string, float> values, Dictionary<string, float> marks)
        {
            this.name = name;
            this.values = values;
            this.marks = marks;
            duration = (marks.Count > 0 ? marks.Values.Max() : 0f) + 0.5f;
        }

        // A value, else the time of the mark of that name; a missing key is logged and reads 0.
        public float this[string key]
        {
            get
            {
                if (values.TryGetValue(key, out float value) || marks.TryGetValue(key, out value)) return value;
                Debug.LogWarning("Kizuna combo " + name + " has no value " + key);
                return 0f;
            }
        }

        public float Mark(string mark) => marks.TryGetValue(mark, out float at) ? at : float.NaN;
    }

    public static class KizunaCombos
    {
        // Every combo's values start from `common`. Row: name | values | marks (seconds).
        private const string common = "hakuSide 2.5, standDistance 6, mirrorScale 1, mirrorCount 8, ringRadius 5, ringHeight 1.7, " +
            "needleWaves 3, needleGap 0.2, needleRadius 4, needleDamage 1, finalRadius 10, finalDamage 6";
        private static readonly string[] table =
        {
            "IceDragon | domeRadius 10, impactRadius 10, impactDamage 4, needleWaves 4, needleDamage 1.2, finalRadius 14, finalDamage 8 | freeze 1, impact 1.6, needles 1.9, burst 3",
            "ThousandReflections | mirrorCount 12, ringRadius 6 | burst 2.8",
            "IceSong | echo 0.8, echoGap 0.15, echoRadius 3, echoDamage 0.8 | song 2.2, implode 2.6, burst 3",
            "MirrorFireball | mirrorCount 6, bounce 0.6, bounceGap 0.25, needleWaves 4 | close 2.5, needles 2.7, burst 3.7",
            "MirrorAmaterasu | mirrorCount 9, lowCount 5, highHeight 6, beam 1.2, beamGap 0.15, finalDamage 7 | eye 0.8, shatter 3",
            "CrystalRasengan | towerCount 6, towerRadius 3, topHeight 12, climb 0.4, climbGap 0.15, needleWaves 5, mirrorScale 0.8 | freeze 1.6, dive 2, impact 2.6, burst 3.4",
            "TruthReflected | mirrorCount 10 | burst 3",
            "IceMoon | mirrorCount 10, pull 0.8, pullGap 0.08, pullTime 0.6, moonRadius 3, moonHeight 14, needleWaves 4 | freeze 2.2, impact 2.6, burst 3.4",
        };

        private static Dictionary<string, KizunaCombo> combos;

        public static KizunaCombo Get(string name)
        {
            if (combos == null)
            {
                combos = new Dictionary<string, KizunaCombo>();
                foreach (string row in table)
                {
                    string[] cells = row.Split('|');
                    var values = Pairs(common);
                    foreach (var pair in Pairs(cells[1])) values[pair.Key] = pair.Value;
                    string name0 = cells[0].Trim();
                    combos[name0] = new KizunaCombo(name0, values, Pairs(cells[2]));
                }
            }
            return combos.TryGetValue(name, out KizunaCombo combo) ? combo : null;
        }

        private static Dictionary<string, float> Pairs(string cell)
        {
            var pairs = new Dictionary<string, float>();
            foreach (string item in cell.Split(','))
            {
                string[] kv = item.Trim().Split(' ');
                if (kv.Length == 2) pairs[kv[0]] = float.Parse(kv[1], CultureInfo.InvariantCulture);
            }
            return pairs;
        }

        // Starts the combo: each of a and b that has a part registered for it plays its part, facing from a
        // toward the target, with the other as partner. Gives how many parts started.
        public static int Run(string combo, CharacterBody a, CharacterBody b, Vector3 target)
        {
            KizunaCombo data = Get(combo);
            if (data == null || !a || !b) { Debug.LogWarning("Kizuna combo " + combo + " cannot run"); return 0; }
            Vector3 forward = Flat(target - a.footPosition);
            int started = 0;
            foreach (var (body, other) in new[] { (a, b), (b, a) })
            {
                Type type = Kizuna.PartOf(combo, Kizuna.NameOf(body));
                EntityStateMachine machine = type != null ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
                if (!machine) continue;
                var part = (KizunaPart)Activator.CreateInstance(type);
                part.combo = data;
                part.target = target;
                part.forward = forward;
                part.partner = other;
                if (!machine.SetInterruptState(part, InterruptPriority.Frozen)) continue;
                started++;
                GameObject charge = Kizuna.ChargeEffect(body);
                if (charge)
                    EffectManager.SpawnEffect(charge, new EffectData { origin = body.corePosition, rootObject = body.gameObject }, true);
            }
            if (started > 0) Kizuna.Thread(a, b);
            return started;
        }

        internal static Vector3 Frame(Vector3 target, Vector3 forward, float side, float ahead, float up)
        {
            Vector3 flat = Flat(forward);
            return target + Vector3.Cross(Vector3.up, flat) * side + flat * ahead + Vector3.up * up;
        }

        private static Vector3 Flat(Vector3 forward)
        {
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        // A point `radius` out from the target at `degrees` from forward, `height` above it.
        private static Vector3 Around(Vector3 target, Vector3 forward, float degrees, float radius, float height) =>
            target + Quaternion.AngleAxis(degrees, Vector3.up) * Flat(forward) * radius + Vector3.up * height;

        public static int HakuMirrorCount(KizunaCombo combo) => Mathf.RoundToInt(combo["mirrorCount"]);

        // The ring about the target, its mirrors standing on the ground half a step off forward.
        public static Vector3 HakuMirror(KizunaCombo combo, Vector3 target, Vector3 forward, int i)
        {
            int n = Mathf.Max(1, HakuMirrorCount(combo));
            return Around(target, forward, 360f * (i + 0.5f) / n, combo["ringRadius"], combo["ringHeight"] * combo["mirrorScale"]);
        }

        // The fireball bounces at a steady beat; bounce k of a ring of n hits a mirror across the
        // ring from the last, and bounce n (past every mirror) is its fall onto the target.
        public static float FireballBounce(KizunaCombo combo, int bounce) => combo["bounce"] + combo["bounceGap"] * bounce;

        public static int FireballMirror(KizunaCombo combo, int bounce)
        {
            int n = HakuMirrorCount(combo);
            if (bounce >= n) return n;
            // even rings zigzag to the opposite side; odd rings step by n/2, which visits every mirror
            return n % 2 == 0 ? bounce / 2 + (bounce % 2) * (n / 2) : bounce * (n / 2) % n;
        }

        public static int AmaterasuMirrorCount(KizunaCombo combo) => Mathf.RoundToInt(combo["mirrorCount"]);

        // The first lowCount mirrors ring the target at the ground; the rest ring it high, closer in.
        public static Vector3 AmaterasuMirror(KizunaCombo combo, Vector3 target, Vector3 forward, int i)
        {
            int low = Mathf.RoundToInt(combo["lowCount"]), high = Mathf.Max(1, AmaterasuMirrorCount(combo) - low);
            return i < low
                ? Around(target, forward, 360f * (i + 0.5f) / Mathf.Max(1, low), combo["ringRadius"], combo["ringHeight"] * combo["mirrorScale"])
                : Around(target, forward, 360f * (i - low) / high + 45f, combo["ringRadius"] * 0.5f, combo["highHeight"]);
        }

        public static float AmaterasuBeam(KizunaCombo combo, int i) => combo["beam"] + combo["beamGap"] * i;

        // The moon comes down from moonHeight until it rests on the target at the impact.
        public static Vector3 MoonAt(KizunaCombo combo, Vector3 target, float age)
        {
            float t = Mathf.Clamp01(age / Mathf.Max(0.05f, combo["impact"]));
            return target + Vector3.up * Mathf.Lerp(combo["moonHeight"], combo["moonRadius"], t * t);
        }

        public static int TowerCount(KizunaCombo combo) => Mathf.RoundToInt(combo["towerCount"]);

        // The tower winds up over the target in thirds of a turn, its top at topHeight.
        public static Vector3 TowerMirror(KizunaCombo combo, Vector3 target, Vector3 forward, int i) =>
            Around(target, forward, 120f * i, combo["towerRadius"], combo["topHeight"] * (i + 1) / Mathf.Max(1, TowerCount(combo)));

        public static Vector3 TowerOut(KizunaCombo combo, Vector3 forward, int i) =>
            Quaternion.AngleAxis(120f * i, Vector3.up) * Flat(forward);

        public static float TowerClimb(KizunaCombo combo, int i) => combo["climb"] + combo["climbGap"] * i;
    }
}
