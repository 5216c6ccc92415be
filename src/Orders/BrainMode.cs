namespace TorvoNex.Orders
{
    /// <summary>What the brain is doing this moment, for the AI state driving the body.</summary>
    public enum BrainMode
    {
        /// <summary>
        /// First member, so a BrainMode field that is never assigned reads as Idle.
        /// </summary>
        Idle,
        Go,
        Fight,
        Cast
    }

    /// <summary>Why an interact order gave up (<see cref="HeroBrain.InteractFailed"/>).</summary>
    public enum InteractFailure
    {
        Unreachable,
        NoGold,
        CannotPay
    }
}
