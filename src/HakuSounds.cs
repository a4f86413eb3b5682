using HakuMod.Modules;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    /// The sound event to play for each action: one of the mod's own, or the game's fallback.
    /// </summary>
    public static class HakuSounds
    {
        // The game's soundbanks this mod uses.
        public static readonly string[] soundbanks = { "char_Merc", "char_Mage", "char_bandit2" };

        /// <summary>
        /// Each property picks one of the mod's own variants or falls back to the game event named
        /// here. The fallback's soundbank must be one listed in soundbanks.
        /// </summary>
        public static string senbonThrow => StormVoice.Sfx(HakuSfx.SenbonThrow, "Play_bandit2_m2_alt_throw");
        public static string senbonHit => StormVoice.Sfx(HakuSfx.SenbonHit, "Play_bandit2_m2_impact");
        public static string iceThrow => StormVoice.Sfx(HakuSfx.IceThrow, "Play_mage_m2_iceSpear_shoot");
        public static string ice => StormVoice.Sfx(HakuSfx.Ice, "Play_mage_shift_wall_build");
        public static string shatter => StormVoice.Sfx(HakuSfx.Shatter, "Play_mage_shift_wall_explode");
        public static string waterRise => StormVoice.Sfx(HakuSfx.WaterRise, "Play_mage_m2_iceSpear_charge");
        public static string waterHit => StormVoice.Sfx(HakuSfx.WaterHit, "Play_mage_m2_iceSpear_impact");
        public static string flash => StormVoice.Sfx(HakuSfx.Flash, "Play_bandit2_shift_exit");
        /// <summary>
        /// This uses the same fallback event as ice.
        /// </summary>
        public static string awake => StormVoice.Sfx(HakuSfx.Awake, "Play_mage_shift_wall_build");
    }
}
