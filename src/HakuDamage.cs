/*
 * Reserves five modded damage types, which let Haku's hits be recognized later. Is tests a damage
 * info for one type and returns false on null. Tag turns a hit into a label for four of the types
 * and returns null for the rest.
 */
using R2API;
using RoR2;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    ///     Custom damage types defined in <seealso cref="Init"/>.
    /// </summary>
    public static class HakuDamage
    {
        public static DamageAPI.ModdedDamageType needle,
            cashed,
            dome,
            shatter,
            mirror;

        /// <summary>
        ///     Reserves the damage types.
        /// </summary>
        public static void Init()
        {
            needle = DamageAPI.ReserveDamageType();
            cashed = DamageAPI.ReserveDamageType();
            dome = DamageAPI.ReserveDamageType();
            shatter = DamageAPI.ReserveDamageType();
            mirror = DamageAPI.ReserveDamageType();
        }

        public static bool Is(DamageInfo? damageInfo, DamageAPI.ModdedDamageType type)
        {
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, type);
        }

        public static string? Tag(DamageInfo damageInfo)
        {
            // The checks run in order, so a hit carrying both cashed and dome is tagged "Ice
            // needles". The needle type has no label.
            if (Is(damageInfo, cashed)) return "Ice needles";
            if (Is(damageInfo, dome)) return "Dome";
            if (Is(damageInfo, shatter)) return "Mirror burst";
            if (Is(damageInfo, mirror)) return "Mirror volleys";
            return null;
        }
    }
}
