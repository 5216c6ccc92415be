// Stand-in for Risk of Rain 2 (RoR2): teams, team membership, team money and friendly fire.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte {
        None = -1,
        Neutral = 0,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = NewLists();
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = NewReadOnly();
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());

        private TeamIndex _teamIndex = TeamIndex.None;

        public CharacterBody body { get; private set; }

        private static List<TeamComponent>[] NewLists() {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        private static ReadOnlyCollection<TeamComponent>[] NewReadOnly() {
            var lists = new ReadOnlyCollection<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new ReadOnlyCollection<TeamComponent>(members[i]);
            return lists;
        }

        public TeamIndex teamIndex {
            get => _teamIndex;
            set {
                if (_teamIndex == value) return;
                Unregister();
                _teamIndex = value;
                if (isActiveAndEnabled) Register();
            }
        }

        private void Register() {
            if (_teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            if (!members[(int)_teamIndex].Contains(this)) members[(int)_teamIndex].Add(this);
        }

        private void Unregister() {
            foreach (List<TeamComponent> list in members) list.Remove(this);
        }

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable() => Register();
        private void OnDisable() => Unregister();
        private void OnDestroy() => Unregister();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return noMembers;
            return readOnlyMembers[(int)teamIndex];
        }

        public static TeamIndex GetObjectTeam(GameObject gameObject) {
            TeamComponent component = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return component ? component.teamIndex : TeamIndex.None;
        }
    }

    public partial class TeamManager : MonoBehaviour
    {
        private static TeamManager _instance;

        public static TeamManager instance {
            get {
                if (!_instance) {
                    var holder = new GameObject("TeamManager");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<TeamManager>();
                }
                return _instance;
            }
        }

        private void Awake() {
            if (!_instance) _instance = this;
        }

        public void GiveTeamMoney(TeamIndex teamIndex, uint money) {
            var receivers = new List<CharacterMaster>();
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList) {
                if (master && master.teamIndex == teamIndex && master.isPlayerControlled) receivers.Add(master);
            }
            if (receivers.Count == 0) return;
            uint share = (uint)Mathf.CeilToInt(money / (float)receivers.Count);
            foreach (CharacterMaster master in receivers) master.GiveMoney(share);
        }
    }

    public static partial class FriendlyFireManager
    {
        /// <summary>
        /// This stub has only two modes. The game also has a FreeForAll mode.
        /// </summary>
        public enum FriendlyFireMode {
            Off,
            FriendlyFire
        }

        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;
    }
}
