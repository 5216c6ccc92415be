namespace TorvoNex.Army
{
    /// <summary>
    /// The part a survivor plays in the army (<see cref="HeroRoles"/>); hero profiles name the same roles.
    /// </summary>
    internal enum HeroRole
    {
        /// <summary>
        /// Generic is the enum default, value zero.
        /// </summary>
        Generic,
        Ranged,
        Assassin,
        Tank,
        Melee,
        Caster,
        Sniper,
        Support,
        Summoner
    }
}
