using BepInEx.Configuration;
using RoR2;

namespace HakuMod.Modules
{
    public static class Config
    {
        // the plugin's config file, set by the plugin
        public static ConfigFile file;

        public static ConfigEntry<T> BindAndOptions<T>(string section, string key, T defaultValue, string description)
        {
            // Risk of Options would also list the entry in the game's settings; that mod isn't a
            // dependency here, so only the config entry is bound.
            return file.Bind(section, key, defaultValue, description);
        }

        public static bool GetKeyPressed(KeyboardShortcut shortcut)
        {
            return shortcut.IsDown();
        }

        // The pad's D-pad would count too; it is read through Rewired, which this process lacks (no
        // gamepad), so only the key casts.
        public static bool DPadPressed(LocalUser user, bool justPressed)
        {
            return false;
        }

        // The key's name for the HUD; with a pad the D-pad's glyph would join it, but no pad is bound
        // here (see DPadPressed).
        public static string KeyLabel(string keyName, bool withPad)
        {
            return keyName;
        }
    }
}
