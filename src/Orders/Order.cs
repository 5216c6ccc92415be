using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Orders
{
    /// <summary>One hero's assignment. Point orders carry a world
    /// position, Attack/Follow/Interact carry a target object and its
    /// network id.</summary>
    public sealed class Order
    {
        public OrderKind Kind;
        public Vector3 Point;        // any point order: Move/AttackMove/Retreat/Cast; Patrol first stop
        public Vector3 Point2;       // Patrol second stop
        public Vector3 Mark;
        public GameObject Target;    // Attack/Follow/Interact
        public NetworkInstanceId TargetId;
        public bool Focus;           // Attack: focus the target
        public float Issued;         // Time.time when the brain adopted it
        /// <summary>True for errand jobs the brain installs itself.</summary>
        public bool Errand;
        internal bool patrolToSecond; // which patrol leg the hero is on (flips at arrival)
        internal float startedAt;     // 0 = not timing yet (first movement tick starts the clock)
        /// <summary>True for brain-installed jobs (loot errands); false for
        /// player orders.</summary>
        internal bool auto;
        /// <summary>Reach verdict for the current movement job, resolved once
        /// per point order.</summary>
        internal bool reachKnown;
        internal Vector3 reach;

        // Fight latch: set once the hero is going to fight FOR this order;
        // engagedAt is where.
        internal bool engaged;
        internal Vector3 engagedAt;
        /// <summary>Times an Attack order's target proved out of reach; the
        /// order gives up after a few. Brain-owned.</summary>
        internal int unreachableStrikes;

        /// <summary>
        /// Hold counts as a point order because its point is the ground where the hero stood. Stop
        /// does not, although it is given the same kind of point. ToString prints the point only
        /// for these kinds.
        /// </summary>
        public bool HasPoint
        {
            get
            {
                return Kind == OrderKind.Move || Kind == OrderKind.AttackMove
                    || Kind == OrderKind.Retreat || Kind == OrderKind.Patrol
                    || Kind == OrderKind.Hold || Kind == OrderKind.Cast;
            }
        }

        /// <summary>Readable summary for diagnostics.</summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case OrderKind.Attack:
                case OrderKind.Follow:
                case OrderKind.Interact:
                    // When the target is destroyed or missing, its network id is printed instead.
                    return string.Format("{0}({1})", Kind, Target ? Target.name : TargetId.ToString());
                case OrderKind.Cast:
                    return string.Format("Cast(slot {0} at {1:0})", Slot, Point);
                default:
                    return HasPoint ? string.Format("{0}({1:0})", Kind, Point) : Kind.ToString();
            }
        }

        /// <summary>The spot the hero is walking toward — Move/AttackMove/
        /// Retreat/Cast point, the current Patrol stop, or the target's live
        /// position for Attack/Follow/Interact. Zero when there's nothing to
        /// path to.</summary>
        public Vector3 Destination()
        {
            switch (Kind)
            {
                case OrderKind.Move:
                case OrderKind.AttackMove:
                case OrderKind.Retreat:
                case OrderKind.Cast:
                    return Point;
                case OrderKind.Patrol:
                    return patrolToSecond ? Point2 : Point;
                case OrderKind.Attack:
                case OrderKind.Follow:
                case OrderKind.Interact:
                    // Once the target object is gone, the stored Point serves as the destination.
                    return Target ? Target.transform.position : Point;
                default:
                    // Hold, Stop, None and the seek and heal kinds return zero, which a caller
                    // cannot tell apart from the world origin.
                    return Vector3.zero;
            }
        }

        public Order Clone()
        {
            // This is a shallow copy. The clone shares the Target reference but gets its own
            // patrol leg, timers, reach verdict, fight latch and strike count.
            return (Order)MemberwiseClone();
        }

        /// <summary>
        /// -1 means no ability slot.
        /// </summary>
        public int Slot = -1;           // OrderKind.Cast — ability slot 0-3
        /// <summary>Distance budget for errand trips; PlanSeekTrip sets it
        /// from the chest's distance.</summary>
        internal float walkBudget = 45f;
        internal float lostAt = -1f;
    }

    /// <summary>
    /// The replicable order description, written and read by
    /// <see cref="Write"/>/<see cref="Read"/>; entity refs travel as
    /// network ids.
    /// </summary>
    public sealed class OrderCommand
    {
        public OrderKind Kind;
        public Vector3 Point;
        public Vector3 Point2;
        public NetworkInstanceId TargetId;
        public bool Queue;               // append vs replace
        public bool Focus;
        public Stance? NewStance;        // set when the same message changes the stance
        public byte Formation;           // deployment shape rides with the order
        public bool SetAutoSlot;         // toggle an auto-fire slot instead of
        public bool AutoValue;           // issuing an order (SetAutoSlot)
        public bool SetRally;            // set the retreat home instead

        // --- serialization (explicit field order = wire order) ---
        public int[] HeroIds = new int[0];

        public int Slot = -1;           // OrderKind.Cast — ability slot 0-3

        /// <summary>
        /// Read must take the fields in exactly this order and width. Changing one side alone
        /// misreads every later field.
        /// </summary>
        public void Write(NetworkWriter w)
        {
            w.WritePackedUInt32((uint)HeroIds.Length);
            foreach (int id in HeroIds) w.WritePackedUInt32((uint)id);
            w.Write((byte)Kind);
            w.Write(Point);
            w.Write(Point2);
            w.Write(TargetId);
            // Sent as a signed byte, so -1 (no slot) survives the trip; slots only need 0-3.
            w.Write((sbyte)Slot);
            w.Write(Queue);
            w.Write(Focus);
            w.Write(NewStance.HasValue);
            // The stance byte is written even when there is no stance, which keeps the message
            // length fixed. Read discards it when the flag is false.
            w.Write((byte)NewStance.GetValueOrDefault());
            w.Write(Formation);
            w.Write(SetAutoSlot);
            w.Write(AutoValue);
            w.Write(SetRally);
        }

        public static OrderCommand Read(NetworkReader r)
        {
            var o = new OrderCommand();
            int n = (int)r.ReadPackedUInt32();
            // A count above int.MaxValue arrives negative after the cast and is caught by n < 0.
            // The 256 cap bounds the array allocated for a bad message, and the caller gets null
            // instead of a command.
            if (n < 0 || n > 256) return null;   // malformed — drop it
            o.HeroIds = new int[n];
            for (int i = 0; i < n; i++) o.HeroIds[i] = (int)r.ReadPackedUInt32();
            o.Kind = (OrderKind)r.ReadByte();
            o.Point = r.ReadVector3();
            o.Point2 = r.ReadVector3();
            o.TargetId = r.ReadNetworkId();
            o.Slot = r.ReadSByte();
            o.Queue = r.ReadBoolean();
            o.Focus = r.ReadBoolean();
            bool hasStance = r.ReadBoolean();
            var st = (Stance)r.ReadByte();
            o.NewStance = hasStance ? st : (Stance?)null;
            o.Formation = r.ReadByte();
            o.SetAutoSlot = r.ReadBoolean();
            o.AutoValue = r.ReadBoolean();
            o.SetRally = r.ReadBoolean();
            return o;
        }
    }
}
