using System.Collections.Generic;

namespace HakuMod.Modules
{
    // The mod's text per language, fed into the game's token tables (now, and again whenever the
    // game's languages are loaded or switched).
    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tokens = new Dictionary<string, Dictionary<string, string>>();
        private static bool hooked;

        public static void Add(string token, string text) => Add(token, text, "en");

        public static void Add(string token, string text, string language)
        {
            if (!tokens.TryGetValue(language, out var table)) tokens[language] = table = new Dictionary<string, string>();
            table[token] = text;
            if (!hooked)
            {
                hooked = true;
                RoR2.Language.onCurrentLanguageChanged += Apply;
            }
            RoR2.Language.FindLanguageByName(language)?.SetStringByToken(token, text);
        }

        // writes every token into each of the game's languages that exists
        public static void Apply()
        {
            foreach (var pair in tokens)
            {
                RoR2.Language language = RoR2.Language.FindLanguageByName(pair.Key);
                if (language == null) continue;
                foreach (var token in pair.Value) language.SetStringByToken(token.Key, token.Value);
            }
        }
    }
}
