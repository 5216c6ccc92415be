// What an order is called and which glyph it shows, in one place.
using TorvoNex.Orders;

namespace TorvoNex.UI
{
    /// <summary>
    /// Maps order kinds and stances to the names and glyphs shown for them. Names are looked up
    /// through Loc from fixed keys; stance keys are built from a prefix plus the stance's word.
    /// </summary>
    internal static class OrderLooks
    {
        internal static string Name(OrderKind kind)
        {
            switch (kind)
            {
                case OrderKind.Move: return Loc.Get("TORVONEX_ORDER_MOVE");
                case OrderKind.AttackMove: return Loc.Get("TORVONEX_ORDER_ATTACKMOVE");
                case OrderKind.Attack: return Loc.Get("TORVONEX_ORDER_ATTACK");
                case OrderKind.Hold: return Loc.Get("TORVONEX_ORDER_HOLD");
                case OrderKind.Follow: return Loc.Get("TORVONEX_ORDER_FOLLOW");
                case OrderKind.Retreat: return Loc.Get("TORVONEX_ORDER_RETREAT");
                case OrderKind.Patrol: return Loc.Get("TORVONEX_ORDER_PATROL");
                case OrderKind.Interact: return Loc.Get("TORVONEX_ORDER_INTERACT");
                case OrderKind.Cast: return Loc.Get("TORVONEX_ORDER_CAST");
                case OrderKind.SeekEnemies: return Loc.Get("TORVONEX_ORDER_SEEKENEMIES");
                case OrderKind.SeekChests: return Loc.Get("TORVONEX_ORDER_SEEKCHESTS");
                // Unlisted kinds get an empty name, not a lookup.
                default: return "";
            }
        }

        /// <summary>The app's own glyph for the order, or false if it has none.</summary>
        internal static bool Glyph(OrderKind kind, out Glyph glyph)
        {
            switch (kind)
            {
                case OrderKind.Move: glyph = UI.Glyph.Move; return true;
                case OrderKind.AttackMove: glyph = UI.Glyph.AttackMove; return true;
                case OrderKind.Attack: glyph = UI.Glyph.Attack; return true;
                case OrderKind.Hold: glyph = UI.Glyph.Hold; return true;
                case OrderKind.Follow: glyph = UI.Glyph.Follow; return true;
                case OrderKind.Retreat: glyph = UI.Glyph.Retreat; return true;
                case OrderKind.Patrol: glyph = UI.Glyph.Patrol; return true;
                case OrderKind.Interact: glyph = UI.Glyph.Interact; return true;
                case OrderKind.Cast: glyph = UI.Glyph.Focus; return true;
                case OrderKind.SeekEnemies: glyph = UI.Glyph.SeekEnemies; return true;
                case OrderKind.SeekChests: glyph = UI.Glyph.SeekChests; return true;
                default: glyph = UI.Glyph.Stop; return false;
            }
        }

        /// <summary>
        /// For example, Passive builds the key TORVONEX_STANCE_PASSIVE.
        /// </summary>
        internal static string StanceName(Stance stance) => Loc.Get("TORVONEX_STANCE_" + StanceKey(stance));

        private static string StanceKey(Stance stance)
        {
            switch (stance)
            {
                case Stance.Defensive: return "DEFENSIVE";
                case Stance.Passive: return "PASSIVE";
                // Any stance other than Defensive or Passive is named as aggressive.
                default: return "AGGRESSIVE";
            }
        }
    }
}
