// Stand-in for Wwise (AkSoundEngine, AKRESULT) and RoR2.WwiseUtils.SoundbankLoader: banks load when their file exists
// in a base path or the plug-in folders, or when they are stock bank names; posted events are recorded, not heard.
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_BankAlreadyLoaded = 68, AK_FileNotFound = 66 }

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0u;
    private static readonly Dictionary<string, uint> loadedBanks = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> stockBanks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Init", "Music", "char_Merc", "char_Mage", "char_bandit2", "char_Commando", "char_Huntress" };
    private static uint nextPlayingId = 1;

    private static bool BankExists(string name)
    {
        if (stockBanks.Contains(Path.GetFileNameWithoutExtension(name)) || File.Exists(name)) return true;
        var folders = new List<string>();
        if (!string.IsNullOrEmpty(BepInEx.Paths.PluginPath)) folders.Add(BepInEx.Paths.PluginPath);
        foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            if (!string.IsNullOrEmpty(info.Location)) folders.Add(Path.GetDirectoryName(info.Location));
        foreach (string folder in folders)
            if (File.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, name + ".bnk"))) return true;
        return false;
    }

    public static AKRESULT LoadBank(string in_pszString, out uint out_bankID)
    {
        out_bankID = 0u;
        if (string.IsNullOrEmpty(in_pszString)) return AKRESULT.AK_Fail;
        if (loadedBanks.TryGetValue(in_pszString, out out_bankID)) return AKRESULT.AK_BankAlreadyLoaded;
        if (!BankExists(in_pszString)) return AKRESULT.AK_FileNotFound;
        out_bankID = GetIDFromString(Path.GetFileNameWithoutExtension(in_pszString));
        loadedBanks[in_pszString] = out_bankID;
        return AKRESULT.AK_Success;
    }

    public static uint GetIDFromString(string in_pszString)
    {
        if (string.IsNullOrEmpty(in_pszString)) return 0u;
        uint hash = 2166136261u;
        foreach (char c in in_pszString.ToLowerInvariant()) { hash *= 16777619u; hash ^= (byte)c; }
        return hash;
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (string.IsNullOrEmpty(in_pszEventName)) return AK_INVALID_PLAYING_ID;
        // No sound plays here: the event name is only logged and a counting id is returned, while
        // Wwise plays the event on the given game object.
        GameHost.Print($"sound {in_pszEventName}");
        return nextPlayingId++;
    }

    /// <summary>
    /// Does nothing in this stub, while Wwise stops the playing instance with this id.
    /// </summary>
    public static void StopPlayingID(uint in_playingID) { }
}

namespace RoR2.WwiseUtils
{
    public class SoundbankLoader : MonoBehaviour
    {
        public string[] soundbankStrings = Array.Empty<string>();

        private void Start()
        {
            foreach (string bank in soundbankStrings)
            {
                AKRESULT result = AkSoundEngine.LoadBank(bank, out _);
                if (result != AKRESULT.AK_Success && result != AKRESULT.AK_BankAlreadyLoaded) Debug.LogWarning($"Soundbank {bank} failed to load: {result}");
            }
        }
    }
}
