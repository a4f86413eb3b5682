/*
 * Names the mod's sfx soundbank, as a bank name and as its .bnk resource, and lists its play
 * events per action, each action an array of numbered variants. HakuSounds passes each array to
 * StormVoice.Sfx together with one of the game's own events.
 */
namespace HakuMod.Survivors.Haku
{
    /// <summary>
    /// The mod's own sfx soundbank and the events it holds.
    /// </summary>
    public static class HakuSfx
    {
        public const string bank = "Haku_Sfx";
        /// <summary>
        /// The resource is the bank name with the .bnk extension, so renaming one means renaming
        /// the other.
        /// </summary>
        public const string resource = "Haku_Sfx.bnk";

        public static readonly string[] SenbonThrow = { "Play_HakuSfx_SenbonThrow_0", "Play_HakuSfx_SenbonThrow_1", "Play_HakuSfx_SenbonThrow_2" };
        public static readonly string[] SenbonHit = { "Play_HakuSfx_SenbonHit_0", "Play_HakuSfx_SenbonHit_1", "Play_HakuSfx_SenbonHit_2" };
        public static readonly string[] IceThrow = { "Play_HakuSfx_IceThrow_0", "Play_HakuSfx_IceThrow_1" };
        public static readonly string[] Ice = { "Play_HakuSfx_Ice_0", "Play_HakuSfx_Ice_1" };
        public static readonly string[] WaterRise = { "Play_HakuSfx_WaterRise_0", "Play_HakuSfx_WaterRise_1" };
        public static readonly string[] WaterHit = { "Play_HakuSfx_WaterHit_0", "Play_HakuSfx_WaterHit_1" };
        public static readonly string[] Flash = { "Play_HakuSfx_Flash_0", "Play_HakuSfx_Flash_1", "Play_HakuSfx_Flash_2" };
        public static readonly string[] Awake = { "Play_HakuSfx_Awake_0", "Play_HakuSfx_Awake_1" };
        public static readonly string[] Shatter = { "Play_HakuSfx_Shatter_0", "Play_HakuSfx_Shatter_1" };
    }
}
