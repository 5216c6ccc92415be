using RoR2;

namespace TorvoNex.UI;

// A request for the item card; whoever wants an item explained only names it, and the HUD's
// `ItemCardView` takes the request and shows the card.
internal static class ItemCard
{
    /// <summary>
    /// Only the latest request is kept: a second Show before the view takes it replaces the first.
    /// </summary>
    private static ItemIndex pending = ItemIndex.None;

    internal static void Show(ItemIndex item) => pending = item;

    internal static bool TryTake(out ItemIndex item)
    {
        item = pending;
        pending = ItemIndex.None;
        return item != ItemIndex.None;
    }

    internal static void Clear() => pending = ItemIndex.None;
}
