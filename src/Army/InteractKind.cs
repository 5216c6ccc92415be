namespace TorvoNex.Army
{
    /// <summary>
    /// What an interactable is to a hero (<see cref="Interactables.KindOf"/>); the names are
    /// matched by <c>hc_find kind:&lt;name&gt;</c>.
    /// </summary>
    internal enum InteractKind
    {
        Other,
        Teleporter,
        Unsupported,
        Barrel,
        Portal,
        Printer,
        Lunar,
        Shrine,
        Drone,
        Chest,
        Shop
    }
}
