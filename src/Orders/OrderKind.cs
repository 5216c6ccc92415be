namespace TorvoNex.Orders
{
    /// <summary>What an order asks of a hero. Sent as a byte (0 = no order); the values
    /// stay below 32 because the roster packs stance * 32 + kind.</summary>
    public enum OrderKind
    {
        /// <summary>
        /// Idle shares this value, so a switch cannot list both, and ToString may print either
        /// name.
        /// </summary>
        None = 0,
        /// <summary>No order: the same value as <see cref="None"/>.</summary>
        Idle = 0,
        Move = 1,
        AttackMove = 2,
        Attack = 3,
        Stop = 4,
        Hold = 5,
        Follow = 6,
        Retreat = 7,
        Patrol = 8,
        Interact = 9,
        Cast = 10,
        SeekEnemies = 11,
        SeekChests = 12,
        /// <summary>
        /// Stance is at most 2, so the packed byte tops out at 2 * 32 + 31 = 95. A Defensive Patrol
        /// packs as 1 * 32 + 8 = 40.
        /// </summary>
        HealLead = 13
    }

    /// <summary>How readily a hero starts a fight. Sent as a byte; names build the
    /// TORVONEX_STANCE_* tokens.</summary>
    public enum Stance
    {
        /// <summary>Chase anything seen.</summary>
        Aggressive = 0,
        /// <summary>Fight near the post, then return.</summary>
        Defensive = 1,
        /// <summary>Never start a fight.</summary>
        Passive = 2
    }
}
