using System.Collections.Generic;
using TorvoNex.Army;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// The heroes the commander has selected, and the ten control groups
    /// (group 0 is key 1, ..., group 9 is key 0).
    /// </summary>
    internal sealed class Selection
    {
        // Two recalls of the same group closer than this are a double press.
        private const float DoublePressTime = 0.35f;

        private readonly List<Hero> heroes = new List<Hero>(16);
        private readonly List<Hero>[] groups = new List<Hero>[10];
        /// <summary>
        /// -1 matches no group and -10 s lies far outside the double-press window, so the first
        /// recall is never taken as a double press.
        /// </summary>
        private int lastRecalled = -1;
        private float lastRecallTime = -10f;

        internal Selection()
        {
            for (int i = 0; i < groups.Length; i++) groups[i] = new List<Hero>(8);
        }

        internal int Count => heroes.Count;
        internal IReadOnlyList<Hero> Heroes => heroes;

        internal bool Contains(Hero hero) => hero != null && heroes.Contains(hero);

        internal void Set(IEnumerable<Hero> chosen)
        {
            var copy = new List<Hero>(chosen); // the argument may be this selection's own list
            heroes.Clear();
            // Add drops nulls and repeats, so a list naming a hero twice selects it once.
            Add(copy);
        }

        internal void Add(IEnumerable<Hero> chosen)
        {
            foreach (Hero h in chosen)
                if (h != null && !heroes.Contains(h)) heroes.Add(h);
        }

        internal void SetSingle(Hero hero)
        {
            heroes.Clear();
            if (hero != null) heroes.Add(hero);
        }

        internal void Toggle(Hero hero)
        {
            if (hero == null) return;
            // Remove returns false when the hero is absent, so an absent hero is added at the end
            // and a present one leaves.
            if (!heroes.Remove(hero)) heroes.Add(hero);
        }

        internal void Clear() => heroes.Clear();

        /// <summary>Middle of the selected heroes on foot; null when none is.</summary>
        internal Vector3? Center()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Hero h in heroes)
            {
                // Heroes without a body are left out of both the sum and the count; two heroes at
                // (0,0,0) and (4,0,2) give (2,0,1).
                if (h == null || !h.HasBody) continue;
                sum += h.Position;
                n++;
            }
            return n > 0 ? sum / n : (Vector3?)null;
        }

        /// <summary>
        /// d must be 0 to 9; any other value throws.
        /// </summary>
        internal IReadOnlyList<Hero> Group(int d) => groups[d];

        /// <summary>The group becomes the selection.</summary>
        internal void AssignGroup(int d)
        {
            groups[d].Clear();
            // The group gets its own copy, so later selection changes leave it alone.
            groups[d].AddRange(heroes);
        }

        /// <summary>The selection joins the group.</summary>
        internal void AddToGroup(int d)
        {
            foreach (Hero h in heroes)
                if (!groups[d].Contains(h)) groups[d].Add(h);
        }

        /// <summary>
        /// Selects the group's heroes that still exist. True on a quick second press of the
        /// same group (the camera then jumps to it); an empty group changes nothing.
        /// </summary>
        internal bool RecallGroup(int d, float now)
        {
            List<Hero> group = groups[d];
            // Dead heroes are pruned first, so a group whose heroes all died counts as empty and
            // leaves the selection and the double-press timing untouched.
            group.RemoveAll(h => h == null || !h.Exists);
            if (group.Count == 0) return false;
            Set(group);
            // Recalls at 10.0 s and 10.3 s return true, and at 10.0 s and 10.4 s false; the time
            // is stored on every recall, so a third quick press is a double press again.
            bool again = d == lastRecalled && now - lastRecallTime < DoublePressTime;
            lastRecalled = d;
            lastRecallTime = now;
            return again;
        }
    }

    /// <summary>Order state shared between the order and selection controllers.</summary>
    internal static class OrderState
    {
        /// <summary>An armed order (attack-move, patrol, ...) owns the next left click.</summary>
        internal static bool WantsLeftClick;
    }
}
