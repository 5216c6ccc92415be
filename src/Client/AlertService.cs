/*
 * Watches a list of heroes each frame and raises an alert when one dies or drops to low health. It
 * keeps a small per-hero State keyed by hero Id. Raise records where and when the last alert
 * happened, then logs it, shows a toast and pings the spot, and plays a sound on death. State
 * entries for heroes no longer in the list are pruned once the dictionary outgrows the list.
 */
using TorvoNex.Army;
using TorvoNex.UI;
using RoR2;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// Raises an alert when a soldier dies or falls to low health.
    /// Died is a warning, low is a heads up.
    /// </summary>
    internal sealed class AlertService
    {
        /// <summary>
        /// Per-hero state keyed by Id, created the first time Tick sees a hero.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, State> states =
            new System.Collections.Generic.Dictionary<int, State>();
        /// <summary>
        /// Reused buffer of ids to drop, since entries can't be removed while the dictionary is
        /// being enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<int> stale =
            new System.Collections.Generic.List<int>();
        /// <summary>
        /// Hysteresis: the low flag is set below 22% health and cleared only above 45%, so health
        /// hovering around 22% raises one alert, not many.
        /// </summary>
        private const float LowHealth = 0.22f;
        private const float Rearm = 0.45f;
        /// <summary>
        /// Seconds between alerts for one hero; it gates only the low-health alert, since deaths
        /// always raise.
        /// </summary>
        private const float MinGap = 4f;

        internal Vector3 LastPosition { get; private set; }
        internal float LastTime { get; private set; } = -100f;
        internal bool HasAlert { get; private set; }

        /// <summary>
        /// LastPosition and LastTime are kept across a reset.
        /// </summary>
        internal void Reset() { states.Clear(); HasAlert = false; }

        internal void Tick(System.Collections.Generic.IReadOnlyList<Hero> heroes)
        {
            if (!Settings.Alerts.Value) return;
            // Unscaled time keeps MinGap in real seconds even when game time is slowed or paused.
            float now = Time.unscaledTime;
            for (int i = 0; i < heroes.Count; i++)
            {
                Hero hero = heroes[i];
                if (!states.TryGetValue(hero.Id, out State st))
                    states[hero.Id] = st = new State();

                CharacterBody body = hero.Body;
                bool alive = hero.IsAlive;
                // Fires only on the alive-to-dead transition, so a death raises once.
                if (st.wasAlive && !alive && body)
                    Raise(hero, st, now, died: true, position: body.corePosition);
                else if (alive && body && body.healthComponent)
                {
                    HealthComponent hc = body.healthComponent;
                    // Clamping to 1 avoids dividing by zero when full health reads 0.
                    float max = Mathf.Max(1f, hc.fullCombinedHealth);
                    float frac = hc.combinedHealth / max;
                    if (!st.low && frac < LowHealth && now - st.lastAlert > MinGap)
                    {
                        st.low = true;
                        Raise(hero, st, now, died: false, position: body.corePosition);
                    }
                    else if (st.low && frac > Rearm) st.low = false;
                }
                // A tick without a body leaves wasAlive true, so a death seen once the body is
                // back still raises.
                st.wasAlive = alive || !body;
            }

            // Pruning scans only when there are more than four extra entries. For example, with 3
            // heroes it waits for 8 states.
            if (states.Count > heroes.Count + 4)
            {
                stale.Clear();
                foreach (System.Collections.Generic.KeyValuePair<int, State> kv in states)
                {
                    bool found = false;
                    for (int i = 0; i < heroes.Count && !found; i++) found = heroes[i].Id == kv.Key;
                    if (!found) stale.Add(kv.Key);
                }
                foreach (int id in stale) states.Remove(id);
            }
        }

        private void Raise(Hero hero, State s, float now, bool died, Vector3 position)
        {
            // Set by both kinds of alert, so a death also holds off a low-health alert for MinGap.
            s.lastAlert = now;
            LastPosition = position;
            LastTime = now;
            HasAlert = true;
            string who = hero.DisplayName;
            Plugin.Log.LogInfo($"Alert: {hero} {(died ? "has fallen" : "is nearly dead")} at {position:0}");
            Toast.Show(Loc.Format(died ? "TORVONEX_ALERT_DIED" : "TORVONEX_ALERT_LOWHP", who));
            Feedback.Ping(position,
                died ? new Color(1f, 0.15f, 0.15f, 1f) : new Color(1f, 0.6f, 0.1f, 1f),
                died ? 2.6f : 1.8f);
            if (died)
            {
                // A bell you can hear without looking: the game's warning sound.
                try { Util.PlaySound("Play_UI_insufficient_funds", RoR2Application.instance ? RoR2Application.instance.gameObject : null); }
                catch (System.Exception) { }
            }
        }

        private sealed class State
        {
            internal bool low;
            internal bool wasAlive = true;
            internal float lastAlert = -100f;
        }
    }
}
