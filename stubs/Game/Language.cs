// Stand-in for RoR2.Language: a token table per language; lookups fall back to English, then to the token itself;
// the console command `language <name>` switches the current language.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>();
        public static readonly Language english = new Language("en", "English");
        public static Language currentLanguage { get; private set; } = english;
        public static string currentLanguageName => currentLanguage != null ? currentLanguage.name : "";
        public static event Action onCurrentLanguageChanged;

        public readonly string name;
        public readonly string selfName;
        /// <summary>
        /// Every language here starts with no strings and gains them only through SetStringByToken,
        /// whereas the game fills each table from the language files on disk.
        /// </summary>
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        static Language()
        {
            foreach (var (code, self) in new[] { ("es-419", "Español (Latinoamérica)"), ("es-ES", "Español (España)"), ("fr", "Français"),
                         ("de", "Deutsch"), ("it", "Italiano"), ("pt-BR", "Português (Brasil)"), ("ru", "Русский"), ("tr", "Türkçe"),
                         ("ja", "日本語"), ("ko", "한국어"), ("zh-CN", "简体中文") })
                new Language(code, self);
        }

        private Language(string name, string selfName)
        {
            this.name = name; this.selfName = selfName;
            languagesByName[name] = this;
        }

        public static Language FindLanguageByName(string languageName) =>
            languageName != null && languagesByName.TryGetValue(languageName, out Language l) ? l : null;

        public static string GetString(string token) => currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out string s)) return s;
            return this != english ? english.GetLocalizedStringByToken(token) : token;
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        [ConCommand(commandName = "language", helpText = "Switches the game's language: language <name>.")]
        private static void CCLanguage(ConCommandArgs args)
        {
            string name = args.Count > 0 ? args[0] : "";
            Language language = FindLanguageByName(name);
            if (language == null)
            {
                Debug.Log($"No language named \"{name}\"; the language stays {currentLanguageName}.");
                return;
            }
            currentLanguage = language;
            onCurrentLanguageChanged?.Invoke();
        }
    }
}
