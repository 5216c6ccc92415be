using System.Collections.Generic;

namespace TorvoNex.UI;

// A queue of short messages; whoever raises one only publishes the text, and the HUD's
// `ToastView` takes them one at a time.
internal static class Toast
{
    private struct Message
    {
        internal string text;
        internal bool error;
    }

    // Several messages raised at one instant play through each on its own beat instead of
    // each replacing the last; at most four wait at once.
    private static readonly Queue<Message> Pending = new();

    internal static void Show(string message) => Enqueue(message, false);

    // A refusal is heard as well as shown.
    internal static void Error(string message)
    {
        // Checked here as well as in `Enqueue`, so an empty refusal also makes no sound.
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        Enqueue(message, error: true);
        UiSound.Error();
    }

    private static void Enqueue(string message, bool error)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        Pending.Enqueue(new Message { text = message, error = error });
        // Overflow drops the oldest. Six messages raised at once leave the last four.
        while (Pending.Count > 4)
        {
            Pending.Dequeue();
        }
    }

    /// <summary>
    /// Each successful call removes one message; an empty queue yields null text and false.
    /// </summary>
    internal static bool TryTake(out string message, out bool error)
    {
        if (Pending.Count > 0)
        {
            Message next = Pending.Dequeue();
            message = next.text;
            error = next.error;
            return true;
        }
        message = null;
        error = false;
        return false;
    }

    internal static void Clear() => Pending.Clear();
}
