// Stand-in for KizunaMod, the bond library (another mod): a small working replacement written from its callers.
using System;
using System.Collections.Generic;
using KizunaMod.Components;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    public static class Kizuna
    {
        // How far apart two partners may stand and still be bonded.
        public const float range = 60f;

        public class Signal
        {
            public CharacterBody source;
            public CharacterBody other;
            public Vector3 point;
        }

        // each registered character's charge effect, shown when it starts its part
        private static readonly Dictionary<string, GameObject> characters = new Dictionary<string, GameObject>();
        private static readonly Dictionary<(string combo, string body), Type> parts = new Dictionary<(string, string), Type>();
        private static readonly Dictionary<string, Func<CharacterBody, bool>> checks = new Dictionary<string, Func<CharacterBody, bool>>();
        private static readonly Dictionary<string, List<Action<Signal>>> handlers = new Dictionary<string, List<Action<Signal>>>();
        private static readonly Dictionary<string, Func<CharacterBody, List<Vector3>>> places = new Dictionary<string, Func<CharacterBody, List<Vector3>>>();
        private static readonly Dictionary<string, GameObject> shared = new Dictionary<string, GameObject>();

        // Combos are started by their callers here, so whether a body is charged is never asked.
        public static void RegisterCharacter(string bodyName, Func<CharacterBody, bool> isCharged = null, GameObject chargeEffect = null)
        {
            characters[bodyName] = chargeEffect;
        }

        public static bool Registered(CharacterBody body) => body && characters.ContainsKey(NameOf(body));

        internal static GameObject ChargeEffect(CharacterBody body) =>
            characters.TryGetValue(NameOf(body), out GameObject effect) ? effect : null;

        public static void RegisterPart<T>(string comboName, string bodyName) where T : KizunaPart, new()
        {
            parts[(comboName, bodyName)] = typeof(T);
        }

        internal static Type PartOf(string comboName, string bodyName) =>
            parts.TryGetValue((comboName, bodyName), out Type type) ? type : null;

        public static void RegisterCheck(string name, Func<CharacterBody, bool> check) => checks[name] = check;

        // An unknown check, or no body, answers false.
        public static bool Check(string name, CharacterBody body) =>
            body && checks.TryGetValue(name, out var check) && check(body);

        public static void On(string signal, Action<Signal> handler)
        {
            if (!handlers.TryGetValue(signal, out var list)) handlers[signal] = list = new List<Action<Signal>>();
            list.Add(handler);
        }

        // Every handler of the signal gets it; one that throws is logged and the rest still run.
        public static void Raise(string signal, CharacterBody source, Vector3 point, CharacterBody other = null)
        {
            if (!handlers.TryGetValue(signal, out var list)) return;
            Signal raised = new Signal { source = source, other = other, point = point };
            foreach (Action<Signal> handler in list.ToArray())
            {
                try { handler(raised); }
                catch (Exception e) { Debug.LogError("Kizuna signal " + signal + ": " + e); }
            }
        }

        public static void RegisterPlaces(string name, Func<CharacterBody, List<Vector3>> find) => places[name] = find;

        public static List<Vector3> Places(string name, CharacterBody body) =>
            body && places.TryGetValue(name, out var find) ? find(body) ?? new List<Vector3>() : new List<Vector3>();

        public static void Share(string name, GameObject prefab) => shared[name] = prefab;

        public static GameObject Shared(string name) => shared.TryGetValue(name, out GameObject prefab) && prefab ? prefab : null;

        // The living bodies of that character on the same team as `of`, within range, `of` left out.
        public static List<CharacterBody> Partners(CharacterBody of, string partnerBodyName)
        {
            List<CharacterBody> found = new List<CharacterBody>();
            if (!of || !of.teamComponent) return found;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == of || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent) continue;
                if (body.teamComponent.teamIndex != of.teamComponent.teamIndex || !Is(body, partnerBodyName)) continue;
                if ((body.corePosition - of.corePosition).sqrMagnitude > range * range) continue;
                found.Add(body);
            }
            return found;
        }

        public static void Thread(CharacterBody giver, CharacterBody receiver)
        {
            if (!giver || !receiver) return;
            Debug.Log("Kizuna thread " + NameOf(giver) + " -> " + NameOf(receiver));
        }

        public static bool Is(CharacterBody body, string bodyName)
        {
            if (!body) return false;
            BodyIndex index = BodyCatalog.FindBodyIndex(bodyName);
            return (index != BodyIndex.None && body.bodyIndex == index) || NameOf(body) == bodyName;
        }

        // The body's prefab name: an instance's "(Clone)" suffix is dropped.
        public static string NameOf(CharacterBody body)
        {
            string name = body.gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone >= 0 ? name.Substring(0, clone).Trim() : name;
        }

        // The partner's named transform: from its KizunaAnchors, else a child of that name at any depth.
        public static Transform Anchor(GameObject partnerBody, string name)
        {
            if (!partnerBody) return null;
            KizunaAnchors anchors = partnerBody.GetComponent<KizunaAnchors>();
            Transform found = anchors ? anchors.Find(name) : null;
            return found ? found : Child(partnerBody.transform, name);
        }

        private static Transform Child(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform deeper = Child(child, name);
                if (deeper) return deeper;
            }
            return null;
        }

        // The point dropped onto the world below it (looking from `up` above to `down` below), else onto y = 0.
        public static Vector3 Ground(Vector3 point, float up, float down)
        {
            if (Physics.Raycast(point + Vector3.up * up, Vector3.down, out RaycastHit hit, up + down,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return new Vector3(point.x, 0f, point.z);
        }
    }
}
