using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    /// <summary>One hero. Owns the master; the body is whatever the master is currently in.</summary>
    public sealed class Hero
    {
        public int Id;
        /// <summary>Display names prefer this, so a body swap cannot change who the UI
        /// names.</summary>
        public SurvivorDef Survivor;

        // Network identities; the master reference is rebuilt from MasterId when missing
        // (see the Master property below).
        public NetworkInstanceId MasterId = NetworkInstanceId.Invalid;
        public BodyIndex BodyIndex = BodyIndex.None;

        CharacterMaster master;
        public CharacterMaster Master
        {
            get
            {
                // A destroyed or not-yet-resolved master reads as null here, so it is looked up
                // again from MasterId on each access until found.
                if (!master && MasterId != NetworkInstanceId.Invalid)
                {
                    GameObject obj = Util.FindNetworkObject(MasterId);
                    if (obj) master = obj.GetComponent<CharacterMaster>();
                }
                return master;
            }
            set
            {
                // Assigning null clears only the cached reference; MasterId is kept, so the next
                // read can find the same master again.
                master = value;
                if (master)
                {
                    NetworkIdentity id = master.GetComponent<NetworkIdentity>();
                    if (id) MasterId = id.netId;
                }
            }
        }
        public CharacterBody Body => Master ? Master.GetBody() : null;   // null while dead
        public GameObject BodyObject => Master ? Master.GetBodyObject() : null;
        public HealthComponent Health => Body ? Body.healthComponent : null;
        public bool HasBody => Body != null;
        public bool IsAlive => Health && Health.alive;
        public bool Exists => Master != null;

        public int JoinOrder;

        /// <summary>Synced order state.</summary>
        public byte NetStance;
        public byte NetOrderKind;
        public Vector3 NetOrderPoint;
        public byte NetQueued;
        /// <summary>Kills this run.</summary>
        public int Kills;
        public int Rank;
        /// <summary>
        /// The default has the low five bits set.
        /// </summary>
        public byte NetAutoMask = 31;
        /// <summary>Ability-cooldown memory.</summary>
        public readonly byte[] NetSkillCd = new byte[3];

        public HeroBrain Brain;

        public string DisplayName
        {
            get
            {
                // Name sources in order: survivor token, live body, body prefab token, then "?".
                if (Survivor && !string.IsNullOrEmpty(Survivor.displayNameToken))
                    return Plain(Language.GetString(Survivor.displayNameToken));
                CharacterBody b = Body;
                if (b) return Plain(b.GetDisplayName());
                if (Survivor && Survivor.bodyPrefab)
                {
                    CharacterBody cb = Survivor.bodyPrefab.GetComponent<CharacterBody>();
                    if (cb) return Plain(Language.GetString(cb.baseNameToken));
                }
                return "?";
            }
        }

        /// <summary>Strips decorative brackets and repairs known garbled names.</summary>
        internal static string Plain(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Trim runs last so whitespace left around removed brackets is dropped.
            return name.Replace("「", "").Replace("」", "").Replace("『", "").Replace("』", "")
                .Replace("И??адие", "Исчадие").Replace("V??oid", "Void").Trim();
        }

        /// <summary>
        /// While dead this falls back to the master's transform, and to the origin when there is no
        /// master.
        /// </summary>
        public Vector3 Position => Body ? Body.corePosition : (Master ? Master.transform.position : Vector3.zero);

        public override string ToString() => $"Hero#{Id}({(Survivor ? Survivor.cachedName : "?")})";
    }

    /// <summary>Lives on the master so attribution can find the hero regardless of which
    /// body it is currently in.</summary>
    public sealed class HeroMarker : MonoBehaviour
    {
        public Hero Hero;

        /// <summary>
        /// Masters without a HeroMarker are not heroes and yield null.
        /// </summary>
        public static Hero Of(CharacterMaster master)
        {
            if (!master) return null;
            HeroMarker marker = master.GetComponent<HeroMarker>();
            return marker ? marker.Hero : null;
        }
        public static Hero Of(CharacterBody body) => body ? Of(body.master) : null;
    }
}
