/*
 * Declares the mastery achievement, which the base mastery class checks against HakuBody and a
 * minimum difficulty coefficient. It has no server tracker. Unlockable builds and caches the
 * skin's unlock definition along with English and Spanish text.
 */
using HakuMod.Modules;
using HakuMod.Modules.Achievements;
using RoR2;
using RoR2.Achievements;
using System;
using UnityEngine;

namespace HakuMod.Survivors.Haku
{
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class HakuMastery : BaseMasteryAchievement
    {
        public const string identifier = "QuaneniaHakuClearGameMonsoon";
        public const string unlockableIdentifier = "Skins.Quanenia.Haku.Mastery";
        private static UnlockableDef unlockable;

        public override string RequiredCharacterBody => "HakuBody";

        /// <summary>
        /// The run's difficulty coefficient must reach 3 for the achievement to count.
        /// </summary>
        public override float RequiredDifficultyCoefficient => 3f;

        public static UnlockableDef Unlockable(string skinNameToken, Sprite icon)
        {
            // Later calls return the first def, so the token and icon from the first caller win.
            if (unlockable != null) return unlockable;

            unlockable = Modules.Content.CreateAndAddUnlockableDef(unlockableIdentifier, skinNameToken, icon);

            string nameToken = $"ACHIEVEMENT_{identifier.ToUpperInvariant()}";
            Modules.Language.Add(nameToken + "_NAME", "Haku: Mastery");
            Modules.Language.Add(nameToken + "_DESCRIPTION", "As Haku, beat the game or obliterate on Monsoon.");
            foreach (string language in new[] {"es-419", "es-ES"})
            {
                Modules.Language.Add($"{nameToken}_NAME", "Haku: Maestría", language);
                Modules.Language.Add($"{nameToken}_DESCRIPTION", "Con Haku, completa el juego o destrúyete en Monzón.",
                    language);
            }

            return unlockable;
        }
    }
}
