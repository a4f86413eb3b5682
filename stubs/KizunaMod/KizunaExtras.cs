// Stand-in for KizunaMod, the bond library (another mod): a small working replacement written from its callers.
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    // Damage marks the partners' attacks carry, each a modded damage type reserved at first use.
    public static class KizunaMarks
    {
        private static DamageAPI.ModdedDamageType? windType, longStunType, entonType;

        public static DamageAPI.ModdedDamageType wind => windType ?? (windType = DamageAPI.ReserveDamageType()).Value;
        public static DamageAPI.ModdedDamageType longStun => longStunType ?? (longStunType = DamageAPI.ReserveDamageType()).Value;
        public static DamageAPI.ModdedDamageType enton => entonType ?? (entonType = DamageAPI.ReserveDamageType()).Value;

        public static void Mark(BlastAttack blast, DamageAPI.ModdedDamageType mark) => DamageAPI.AddModdedDamageType(blast, mark);

        public static bool Has(DamageInfo info, DamageAPI.ModdedDamageType mark) => info != null && DamageAPI.HasModdedDamageType(info, mark);
    }

    // Gifts between bonded characters: a giver's power lent to a partner for a while.
    public static class KizunaGifts
    {
        private static readonly Dictionary<(CharacterBody giver, CharacterBody receiver), float> until =
            new Dictionary<(CharacterBody, CharacterBody), float>();

        // The receiver is another registered character bonded to the registered giver.
        public static bool Receives(CharacterBody giver, CharacterBody receiver) =>
            giver && receiver && giver != receiver && Kizuna.Registered(giver) && Kizuna.Registered(receiver) &&
            Kizuna.Partners(giver, Kizuna.NameOf(receiver)).Contains(receiver);

        public static void Give(CharacterBody giver, CharacterBody receiver, float seconds)
        {
            if (!giver || !receiver) return;
            List<(CharacterBody, CharacterBody)> gone = new List<(CharacterBody, CharacterBody)>();
            foreach (var key in until.Keys) if (!key.giver || !key.receiver) gone.Add(key);
            foreach (var key in gone) until.Remove(key);
            until[(giver, receiver)] = Time.fixedTime + seconds;
            Kizuna.Thread(giver, receiver);
        }

        // Until when the gift lasts (fixed time); 0 if none was given.
        public static float Until(CharacterBody giver, CharacterBody receiver) =>
            until.TryGetValue((giver, receiver), out float end) ? end : 0f;
    }

    // World things the partners' effects can react to, each with its owner and reach.
    public static class KizunaReactions
    {
        public class Thing
        {
            public string name;
            public Func<GameObject> owner;
            public Transform anchor;
            public float radius;
            public GameObject Owner => owner != null ? owner() : null;
        }

        private static readonly List<Thing> things = new List<Thing>();

        public static void MarkThing(string name, Func<GameObject> owner, Transform anchor, float radius)
        {
            things.RemoveAll(thing => !thing.anchor);
            if (anchor) things.Add(new Thing { name = name, owner = owner, anchor = anchor, radius = radius });
        }

        // The living things of that name whose reach covers the point.
        public static List<Thing> Near(string name, Vector3 point)
        {
            things.RemoveAll(thing => !thing.anchor);
            return things.FindAll(thing => thing.name == name &&
                (thing.anchor.position - point).sqrMagnitude <= thing.radius * thing.radius);
        }
    }

    // Extra keybound skills a body shows in the library's skill list.
    public static class KizunaSkillList
    {
        public class Entry
        {
            public Sprite icon;
            public string nameToken, descToken, keyLabel;
            public Color color;
        }

        private static readonly Dictionary<string, Func<Entry[]>> lists = new Dictionary<string, Func<Entry[]>>();

        public static void Register(string bodyName, Func<Entry[]> entries) => lists[bodyName] = entries;

        public static Entry Key(Sprite icon, string nameToken, string descToken, Color color, string keyLabel) =>
            new Entry { icon = icon, nameToken = nameToken, descToken = descToken, color = color, keyLabel = keyLabel };

        // Asked each time, so a key label that changes with the config shows as it is now.
        public static Entry[] Entries(string bodyName) =>
            lists.TryGetValue(bodyName, out var entries) ? entries() ?? new Entry[0] : new Entry[0];
    }
}
