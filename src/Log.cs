/*
 * Sends messages through one static sink that every level method checks on each call. Once Init
 * stores a ManualLogSource, Info, Warning and Error write to BepInEx at the same level. Until then
 * they write to UnityEngine.Debug. ErrorAssetBundle only builds a missing-asset message and hands
 * it to Error.
 */
using BepInEx.Logging;
using UnityEngine;

namespace HakuMod
{
    // The plugin's BepInEx logger; before Init (or without the plugin) lines go to Unity's log.
    public static class Log
    {
        private static ManualLogSource logSource;

        public static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        public static void Info(string message)
        {
            if (logSource != null) logSource.LogInfo(message);
            else Debug.Log(message);
        }

        public static void Warning(string message)
        {
            if (logSource != null) logSource.LogWarning(message);
            else Debug.LogWarning(message);
        }

        public static void Error(string message)
        {
            if (logSource != null) logSource.LogError(message);
            else Debug.LogError(message);
        }

        public static void ErrorAssetBundle(string assetName, string bundleName)
        {
            Error($"failed to load asset {assetName}: it isn't in asset bundle {bundleName}");
        }
    }
}
