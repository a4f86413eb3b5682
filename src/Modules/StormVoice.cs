using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace HakuMod.Modules
{
    // The mod's own soundbanks: voice lines and sfx, with the game's sounds as fallback.
    public static class StormVoice
    {
        private static bool sfxLoaded;

        // loads the banks from the plugin's folder; the sfx bank is the one named "...Sfx..."
        public static void Init(string[] bankFiles)
        {
            foreach (string file in bankFiles)
            {
                string path = Path.Combine(HakuPlugin.folder ?? "", file);
                if (!File.Exists(path))
                {
                    Log.Warning($"soundbank {file} not found beside the plugin");
                    continue;
                }
                AKRESULT result = AkSoundEngine.LoadBank(path, out uint _);
                if (result != AKRESULT.AK_Success)
                {
                    Log.Warning($"soundbank {file} failed to load: {result}");
                    continue;
                }
                if (file.IndexOf("sfx", StringComparison.OrdinalIgnoreCase) >= 0) sfxLoaded = true;
            }
        }

        // one of the mod's variants when its sfx bank is loaded, else the game's event
        public static string Sfx(string[] variants, string fallbackEvent)
        {
            if (!sfxLoaded || variants == null || variants.Length == 0) return fallbackEvent;
            return variants[UnityEngine.Random.Range(0, variants.Length)];
        }

        // One random line on the speaker, with the given probability. With authority the owning copy
        // alone decides (and the line is heard by all); bodies without authority stay silent.
        public static void Say(GameObject speaker, string[] lines, float chance = 1f, bool authority = false)
        {
            if (!speaker || lines == null || lines.Length == 0) return;
            if (authority)
            {
                CharacterBody body = speaker.GetComponent<CharacterBody>();
                if (body && !body.hasEffectiveAuthority) return;
            }
            if (chance < 1f && UnityEngine.Random.value >= chance) return;
            VoiceBox.Play(speaker, lines[UnityEngine.Random.Range(0, lines.Length)]);
        }
    }

    // One voice line at a time per speaker: a new line cuts the last.
    public static class VoiceBox
    {
        private static readonly Dictionary<GameObject, uint> playing = new Dictionary<GameObject, uint>();

        public static void Play(GameObject speaker, string eventName)
        {
            // forget speakers destroyed meanwhile
            var gone = new List<GameObject>();
            foreach (GameObject key in playing.Keys) if (!key) gone.Add(key);
            foreach (GameObject key in gone) playing.Remove(key);
            Hush(speaker);
            uint id = AkSoundEngine.PostEvent(eventName, speaker);
            if (id != 0) playing[speaker] = id;
        }

        public static void Hush(GameObject speaker)
        {
            if (speaker is null || !playing.TryGetValue(speaker, out uint id)) return;
            AkSoundEngine.StopPlayingID(id);
            playing.Remove(speaker);
        }
    }
}
