namespace TorvoNex.Army
{
    /// <summary>
    /// Whether a survivor can be recruited now (<see cref="ArmyService.Check"/>).
    /// No member is 0xFF: the barracks uses that as "not checked yet".
    /// </summary>
    internal enum RecruitStatus
    {
        /// <summary>
        /// Implicit values run 0 to 5 in declaration order, so none reaches 0xFF.
        /// </summary>
        Available,
        NeedGold,
        AlreadyOwned,
        ArmyFull,
        Locked,
        NotAllowed
    }
}
