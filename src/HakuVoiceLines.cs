/*
 * Names the voice soundbank, as a bank name and as its .bnk resource, and lists the play events
 * for each moment Haku speaks, with one array of numbered variants per moment.
 */
namespace HakuMod.Survivors.Haku
{
    /// <summary>
    /// The voice soundbank and the events it holds.
    /// </summary>
    public static class HakuVoiceLines
    {
        public const string bank = "Haku_Voices";
        public const string resource = "Haku_Voices.bnk";

        /// <summary>
        /// Throw holds four variants, Lobby three, and Mirror and Hurt two each. Every other group
        /// holds a single event, leaving nothing to choose between.
        /// </summary>
        public static readonly string[] Throw = { "Play_Haku_Throw_0", "Play_Haku_Throw_1", "Play_Haku_Throw_2", "Play_Haku_Throw_3" };
        public static readonly string[] Sensatsu = { "Play_Haku_Sensatsu_0" };
        public static readonly string[] Swallows = { "Play_Haku_Swallows_0" };
        public static readonly string[] Mirror = { "Play_Haku_Mirror_0", "Play_Haku_Mirror_1" };
        public static readonly string[] Dome = { "Play_Haku_Dome_0" };
        public static readonly string[] Dance = { "Play_Haku_Dance_0" };
        public static readonly string[] DomeReady = { "Play_Haku_DomeReady_0" };
        public static readonly string[] Intro = { "Play_Haku_Intro_0" };
        public static readonly string[] Lobby = { "Play_Haku_Lobby_0", "Play_Haku_Lobby_1", "Play_Haku_Lobby_2" };
        public static readonly string[] Hurt = { "Play_Haku_Hurt_0", "Play_Haku_Hurt_1" };
        public static readonly string[] Death = { "Play_Haku_Death_0" };
    }
}
