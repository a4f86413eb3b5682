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
        // The receiver is another registered character bonded to the registered giver.
        public static bool Receives(CharacterBody giver, CharacterBody receiver) =>
            giver && receiver && giver != receiver && Kizuna.Registered(giver) && Kizuna.Registered(receiver) &&
            Kizuna.Partners(giver, Kizuna.NameOf(receiver)).Contains(receiver);

        // Nothing here asks how long a gift lasts: giving one only ties the bond thread.
        public static void Give(CharacterBody giver, CharacterBody receiver, float seconds) => Kizuna.Thread(giver, receiver);
    }

    // World things the partners' effects can react to, each with its owner and reach. No partner effect
    // runs in this process, so nothing reacts and a marked thing is not kept.
    public static class KizunaReactions
    {
        public static void MarkThing(string name, Func<GameObject> owner, Transform anchor, float radius)
        {
        }
    }

    // Extra keybound skills a body shows in the library's skill list.
    public static class KizunaSkillList
    {
        // what the list shows of an entry here: its name and its key
        public class Entry
        {
            public string nameToken, keyLabel;
        }

        private static readonly Dictionary<string, Func<Entry[]>> lists = new Dictionary<string, Func<Entry[]>>();

        public static void Register(string bodyName, Func<Entry[]> entries) => lists[bodyName] = entries;

        public static Entry Key(Sprite icon, string nameToken, string descToken, Color color, string keyLabel) =>
            new Entry { nameToken = nameToken, keyLabel = keyLabel };

        // Asked each time, so a key label that changes with the config shows as it is now.
        public static Entry[] Entries(string bodyName) =>
            lists.TryGetValue(bodyName, out var entries) ? entries() ?? new Entry[0] : new Entry[0];
    }
}
