using BepInEx.Configuration;
using RoR2;
using Rewired;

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

        // The pad's binding is the D-pad's up, read from the local user's pads through their Rewired
        // player, as the game reads its input.
        public static bool DPadPressed(LocalUser user, bool justPressed)
        {
            if (user == null || user.inputPlayer == null) return false;
            foreach (Joystick joystick in user.inputPlayer.controllers.Joysticks)
            {
                IGamepadTemplate pad = joystick.GetTemplate<IGamepadTemplate>();
                if (pad != null && (justPressed ? pad.dPad.up.justPressed : pad.dPad.up.value)) return true;
            }
            return false;
        }

        // The key's name for the HUD, with the pad's direction joined to it.
        public static string KeyLabel(string keyName, bool withPad)
        {
            return withPad ? keyName + " / D-Pad Up" : keyName;
        }
    }
}
