/*
 * Defines an achievement that unlocks a skin when the player, as Haku, defeats the False Son. The
 * client half watches the body requirement and switches server tracking on or off with it. The
 * server half subscribes to the boss's death event and grants the achievement when it fires.
 * Unlockable creates the unlock definition and its text once and caches it.
 */
using HakuMod.Modules.Achievements;
using HakuMod.Survivors.Haku;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using System;
using BepInEx.Configuration;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    /// Rewards five lunar coins, has no prerequisite, and uses the nested class as its server
    /// tracker.
    /// </summary>
    [RegisterAchievement(identifier, unlockableIdentifier, null, 5u, typeof(HakuFalseSonServerAchievement))]
    public class HakuFalseSon : BaseAchievement
    {
        public const string identifier = "QuaneniaHakuClearMeridianEvent";
        public const string unlockableIdentifier = "Skins.Quanenia.Haku.FalseSon";
        private static UnlockableDef unlockable;

        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("HakuBody");
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // The base call runs first when the requirement is met and last when it is broken, so
            // tracking is only live while the body is Haku.
            SetServerTracked(true);
        }

        public override void OnBodyRequirementBroken()
        {
            SetServerTracked(false);
            base.OnBodyRequirementBroken();
        }

        private class HakuFalseSonServerAchievement : BaseServerAchievement
        {
            public override void OnInstall()
            {
                base.OnInstall();
                // Subscribing on install and unsubscribing on uninstall keeps the handler from
                // outliving the tracker.
                EntityStates.FalseSonBoss.SkyJumpDeathState.falseSonDeathEvent += OnFalseSonDefeated;
            }

            public override void OnUninstall()
            {
                base.OnUninstall();
                EntityStates.FalseSonBoss.SkyJumpDeathState.falseSonDeathEvent -= OnFalseSonDefeated;
            }

            void OnFalseSonDefeated()
            {
                Grant();
            }
        }

        public static UnlockableDef Unlockable(string skinNameToken, Sprite icon)
        {
            // Returns the cached def on later calls and ignores the new token and icon, so the
            // language entries are added once.
            if (unlockable != null) return unlockable;
            unlockable = Modules.Content.CreateAndAddUnlockableDef(unlockableIdentifier, skinNameToken, icon);

            // The name key becomes "ACHIEVEMENT_QUANENIAHAKUCLEARMERIDIANEVENT_NAME", and the
            // description key ends in "_DESCRIPTION".
            string nameToken = $"ACHIEVEMENT_{identifier.ToUpperInvariant()}";
            Modules.Language.Add(nameToken + "_NAME", "Haku: First Encounter");
            Modules.Language.Add(nameToken + "_DESCRIPTION", "As Haku, defeat the False Son.");
            foreach (string language in new[] {"es-419", "es-ES"})
            {
                Modules.Language.Add($"{nameToken}_NAME", "Haku: Primer encuentro", language);
                Modules.Language.Add($"{nameToken}_DESCRIPTION", "Con Haku, derrota al Falso Hijo.",
                    language);
            }

            return unlockable;
        }
    }
}
