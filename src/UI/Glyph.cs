namespace TorvoNex.UI
{
    // The app's own glyphs, in GlyphArt.Render's order; sprite caches are indexed by the value.
    internal enum Glyph
    {
        AttackMove,
        Stop,
        Hold,
        Focus,
        Retreat,
        Patrol,
        Rally,
        Formation,
        Aggressive,
        Defensive,
        Passive,
        Teleporter,
        OrbitalStrike,
        Medic,
        WarCry,
        Mark,
        Move,
        Attack,
        Follow,
        Interact,
        Select,
        ChevronDown,
        Coin,
        Person,
        Clock,
        Chest,
        Cancel,
        SeekEnemies,
        SeekChests,
        Help,
        /// <summary>Number of glyphs; also "no glyph".</summary>
        Count
    }
}
