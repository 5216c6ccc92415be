using System;
using System.Collections.Generic;
using RoR2;

namespace TorvoNex
{
    /// <summary>
    /// The mode's own texts by token, in English and Russian (<see cref="Strings.Register"/>).
    /// Answers in the game's current language: Russian when it is "ru", English otherwise,
    /// and the token itself when it is unknown.
    /// </summary>
    internal static class Loc
    {
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>();

        internal static void Add(string token, string english, string russian)
        {
            // A later Add for the same token replaces the earlier pair of texts.
            Texts[token] = new[] { english, russian };
        }

        internal static string Get(string token)
        {
            if (token == null || !Texts.TryGetValue(token, out string[] text)) return token;
            // An empty Russian text falls back to the English one, so a token added with English
            // only still shows text in Russian.
            return Russian && !string.IsNullOrEmpty(text[1]) ? text[1] : text[0];
        }

        /// <summary><see cref="Get"/> with string.Format arguments; a broken format shows unformatted.</summary>
        internal static string Format(string token, params object[] args)
        {
            string format = Get(token);
            // Arguments are formatted with the current culture.
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        private static bool Russian => Language.currentLanguageName == "ru";
    }
}
