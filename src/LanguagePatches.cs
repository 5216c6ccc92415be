using HarmonyLib;
using RoR2;

namespace TorvoNex {
    /// <summary>
    /// The game's own text lookup answers the mod's tokens through <see cref="Loc"/>, so the
    /// game's UI (the game-mode picker, the lobby rules) shows them in the current language.
    /// </summary>
    [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
    internal static class LanguagePatches {
        static bool Prefix(string token, ref string __result) {
            string text = Loc.Get(token);
            // Loc hands back the token itself when it has no text for it, so unknown tokens go on
            // to the game's own lookup.
            if (text == token) return true;
            __result = text;
            return false;
        }
    }
}
