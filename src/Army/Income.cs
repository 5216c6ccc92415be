/*
 * Tracks the estate's shared gold, which is stored on the run's HcState, and a rolling record of
 * recent grants. Gold changes only on the server: Add scales each grant by the gold multiplier,
 * caps the total, logs it in the income window and raises OnGoldGained; TrySpend debits the
 * estate. ResetForNewRun clears the window and, on the server, restores starting gold.
 * IncomePerMinute trims and sums that window.
 */
using System;
using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    // Gold is ESTATE-level: it lives on HcState.

    internal static class Economy
    {
        /// <summary>
        /// Pairs of Time.time and the amount granted, in grant order, so the oldest entry is always
        /// at the head for trimming.
        /// </summary>
        private static readonly Queue<KeyValuePair<float, uint>> Income = new Queue<KeyValuePair<float, uint>>();

        // Floating-text hook for any source that already knows WHERE its gold was earned (kills
        // pass the body's position).
        internal static event Action<uint, Vector3?> OnGoldGained;

        /// <summary>
        /// Null when no run is active, so Gold then reads 0 and every server-side change returns
        /// early.
        /// </summary>
        private static HcState State => TorvoNexRun.Instance != null ? TorvoNexRun.Instance.State : null;

        internal static uint Gold => State ? State.Gold : 0u;

        internal static void ResetForNewRun()
        {
            Income.Clear();
            HcState s = State;
            if (s != null && NetworkServer.active)
            {
                // A negative starting-gold rule is clamped to 0 before the unsigned cast.
                s.ServerSetGold((uint)Mathf.Max(0, LobbyRules.StartingGold));
                s.ServerSetBought(0);
                s.ServerPublishSettings();
            }
        }

        /// <summary>Grants gold to the estate and to the income window. Returns what was
        /// actually banked (0 when the multiplier zeroed it out).</summary>
        internal static uint Add(uint amount, Vector3? at = null, bool applyMultiplier = true)
        {
            HcState s = State;
            if (!NetworkServer.active || s == null || amount == 0) return 0;
            uint granted = amount;
            // For example, 10 gold at multiplier 1.5 gives 15, while at 0.04 it rounds to 0, and
            // the method returns before anything is logged or announced.
            if (applyMultiplier) granted = (uint)Mathf.Max(0, Mathf.RoundToInt(amount * Settings.GoldMultiplier.Value));
            if (granted == 0) return 0;
            // The sum is done in 64 bits so a large grant saturates at uint.MaxValue instead of
            // wrapping.
            ulong total = (ulong)s.Gold + granted;
            s.ServerSetGold(total > uint.MaxValue ? uint.MaxValue : (uint)total);
            Income.Enqueue(new KeyValuePair<float, uint>(Time.time, granted));
            if (applyMultiplier) RunStats.AddGold(granted);
            OnGoldGained?.Invoke(granted, at);
            return granted;
        }

        internal static bool TrySpend(uint amount)
        {
            HcState s = State;
            if (!NetworkServer.active || s == null) return false;
            // No partial debit: if the estate is short, nothing changes and the call reports
            // failure.
            if (s.Gold < amount) return false;
            s.ServerSetGold(s.Gold - amount);
            return true;
        }

        internal static float IncomePerMinute()
        {
            float now = Time.time;
            while (Income.Count > 0 && now - Income.Peek().Key > 60f) Income.Dequeue();
            float sum = 0f;
            foreach (KeyValuePair<float, uint> entry in Income) sum += entry.Value;
            // This is the sum of the last 60 seconds, so it is already per minute and needs no
            // scaling.
            return sum;
        }
    }
}
