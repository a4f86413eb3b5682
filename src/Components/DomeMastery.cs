/*
 * Turns damage that Haku deals into a mastery level, kept on her master and shown as a hidden
 * stacking buff on her body. Init must run first: it creates the buff and hooks the damage event
 * and the stat hook. On the server, each damage report feeds Gain, and FixedUpdate copies the
 * level into the buff count. Level, the scales, HudSuffix and Tooltip all read that buff count,
 * not the field.
 */
using HakuMod.Modules;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    public class DomeMastery : MonoBehaviour
    {
        public const int maxLevel = 40;
        public const float damageShare = 0.05f;   // of the damage Haku deals
        public const float levelBase = 125f;      // needed at level 0...
        public const float levelStep = 75f;       // ...growing by this per level
        /// <summary>
        /// At the top level of 40 this adds 40 × 0.04 = +160% damage.
        /// </summary>
        public const float damagePerLevel = 0.04f;
        public const float rechargePerLevel = 0.0125f;
        /// <summary>
        /// 40 × 0.0125 is exactly 0.5, so the recharge bonus reaches this cap only at the top
        /// level.
        /// </summary>
        public const float maxRechargeBonus = 0.5f;
        public static BuffDef levelBuff;
        /// <summary>
        /// Leftover experience toward the next level; Gain subtracts the cost of each level it
        /// completes.
        /// </summary>
        public float experience;
        public int level;
        private CharacterMaster master;

        public static void Init()
        {
            levelBuff = Content.CreateAndAddBuff("HakuMastery", null, Color.white, true, false);
            levelBuff.isHidden = true;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        private static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (HakuSurvivor.IsHaku(sender)) args.damageMultAdd += Level(sender) * damagePerLevel;
        }

        public static int Level(CharacterBody body)
        {
            // This is 0 before Init has created the buff, and 0 for a missing body.
            return body && levelBuff ? body.GetBuffCount(levelBuff) : 0;
        }

        public static float DamageScale(CharacterBody body)
        {
            return 1f + Level(body) * damagePerLevel;
        }

        public static float RechargeScale(CharacterBody body)
        {
            return 1f + Mathf.Min(maxRechargeBonus, Level(body) * rechargePerLevel);
        }

        public static float Needed(int level)
        {
            // Level 0 needs 125 experience, level 1 needs 200, and level 10 needs 125 + 750 = 875.
            return levelBase + levelStep * level;
        }

        public static DomeMastery Of(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            // Only the server gets a component. It lives on the master, not the body, so its
            // experience outlasts any one body.
            if (!master || !NetworkServer.active) return null;
            DomeMastery mastery = master.GetComponent<DomeMastery>();
            if (!mastery)
            {
                mastery = master.gameObject.AddComponent<DomeMastery>();
                mastery.master = master;
            }
            return mastery;
        }

        private static CharacterBody Owner(CharacterBody attacker)
        {
            if (!attacker) return null;
            if (HakuSurvivor.IsHaku(attacker)) return attacker;
            CharacterMaster master = attacker.master;
            // A minion's damage counts only when its owner's current body is Haku.
            CharacterMaster owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            CharacterBody body = owner ? owner.GetBody() : null;
            return HakuSurvivor.IsHaku(body) ? body : null;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageDealt <= 0f || !report.victim) return;
            CharacterBody body = Owner(report.attackerBody);
            // Self-hits give nothing, whether Haku hits herself or a minion hits itself or her.
            if (!body || body == report.victimBody || report.attackerBody == report.victimBody) return;
            DomeMastery mastery = Of(body);
            // Overkill is cut off: 1000 damage to a victim with 200 combined health gives 200 ×
            // 0.05 = 10 experience.
            if (mastery) mastery.Gain(Mathf.Min(report.damageDealt, report.victim.fullCombinedHealth) * damageShare);
        }

        private void Gain(float amount)
        {
            if (level >= maxLevel) return;
            experience += amount;
            // One large gain can cross several levels. At the top level, any leftover experience
            // stays and is never spent.
            while (level < maxLevel && experience >= Needed(level))
            {
                experience -= Needed(level);
                level++;
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!master) master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (!HakuSurvivor.IsHaku(body)) return;
            // The stat hook and the display read this buff count, so a new level takes effect only
            // once this update has run.
            if (body.GetBuffCount(levelBuff) != level) body.SetBuffCount(levelBuff.buffIndex, level);
        }

        public static string HudSuffix(CharacterBody body)
        {
            int level = Level(body);
            return level <= 0 ? "" : "  Lv" + level;
        }

        public static string Tooltip(CharacterBody body)
        {
            int level = Level(body);
            bool spanish = RoR2.Language.currentLanguageName != null && RoR2.Language.currentLanguageName.StartsWith("es");
            string description = RoR2.Language.GetString("QUANENIA_HAKU_DOME_DESCRIPTION");
            // Level 5 gives (1.2 − 1) × 100 = 20 here.
            int damage = Mathf.RoundToInt((DamageScale(body) - 1f) * 100f);
            int recharge = Mathf.RoundToInt((RechargeScale(body) - 1f) * 100f);
            string mastery = spanish
                ? string.Format("<style=cIsUtility>Maestría {0}/{1}</style>: <style=cIsDamage>+{2}% de daño</style> en todo tu kit y la cúpula se recarga un {3}% más rápido. Sube con el daño que haces en la partida.", level, maxLevel, damage, recharge)
                : string.Format("<style=cIsUtility>Mastery {0}/{1}</style>: <style=cIsDamage>+{2}% damage</style> in your whole kit and the dome recharges {3}% faster. It grows with the damage you deal this run.", level, maxLevel, damage, recharge);
            return description + "\n\n" + mastery;
        }
    }
}
