/*
 * Simulates a vessel drifting over an endless sea with islands and collectable motes. Islands come
 * from a hashed grid of cells around the vessel's cell: Chart adds missing ones, prunes far ones
 * unless found or kept, and stocks near ones with shore motes. Motes float free on the current or
 * sit at an offset from their island. Step moves, sinks and respawns them, and Locate turns them
 * into bobbing world positions for aiming, reeling and catching. Drift integrates the vessel in
 * 0.05 s substeps against current drag and island shores, and Write/Read round-trip this state
 * with island geometry rebuilt from ids.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zenrolix.Rules;

public sealed class EtherSea
{
    public const float GrappleRange = 8.5f;

    /// <summary>
    /// Farthest distance from the aim origin at which TryAim and AimKind accept a mote; they
    /// compare it squared.
    /// </summary>
    public const float GrabRange = 28f;

    /// <summary>
    /// Largest distance a mote may sit from the aim ray and still be picked.
    /// </summary>
    public const float GrabSlack = 2.4f;

    public const float GrabCatch = 1.5f;

    /// <summary>
    /// Height added to the deck origin in BuildPose, above the scaled wave height.
    /// </summary>
    public const float Hover = 0.15f;

    /// <summary>
    /// Text given to every generated island, the fixed start island included.
    /// </summary>
    public const string IsleDiscovery = "a remnant on the island remembers the way out";

    /// <summary>
    /// Drag rate toward the current while drifting; with k = 1 - exp(-grip*step), a 0.05 s substep
    /// gives k ≈ 0.0124.
    /// </summary>
    public const float WaterGrip = 0.25f;

    /// <summary>
    /// Drag rate toward zero velocity while anchored; a 0.05 s substep gives k ≈ 0.095, about eight
    /// times the water grip.
    /// </summary>
    public const float AnchorGrip = 2f;

    /// <summary>
    /// Speed cap applied in every Drift substep, so one substep moves the vessel at most 0.45
    /// units.
    /// </summary>
    public const float VesselMax = 9f;

    /// <summary>
    /// Shared damping: scales wave slope into lean, wave height into deck height, and hull size
    /// into the shore collision radius.
    /// </summary>
    private const float Ride = 0.85f;

    /// <summary>
    /// Clamp on each lean component, in slope units, applied after scaling by Ride.
    /// </summary>
    private const float MaxLean = 0.07f;

    /// <summary>
    /// Offset of the four wave samples around the pose point; the slopes divide by twice this span.
    /// </summary>
    private const float RideSpan = 4f;

    /// <summary>
    /// Edge of one grid cell; CellOf rounds a coordinate to the nearest multiple of it.
    /// </summary>
    public const float IsleCell = 420f;

    /// <summary>
    /// A cell holds an island when its hashed unit value is below this, so about 62% of eligible
    /// cells do.
    /// </summary>
    public const float IsleChance = 0.62f;

    /// <summary>
    /// Chart fills cells up to this many away on each axis: a 7 by 7 block around the vessel's
    /// cell.
    /// </summary>
    private const int ChartCells = 3;

    /// <summary>
    /// Pruning starts only past this many cells, so islands between 3 and 5 cells away stay without
    /// being regenerated.
    /// </summary>
    private const int DropCells = 5;

    /// <summary>
    /// Ground stays flat at Top out to this share of the radius.
    /// </summary>
    public const float PlateauShare = 0.84f;

    /// <summary>
    /// Ground slopes down to BeachDepth at this share of the radius; beyond it Ground reports no
    /// island.
    /// </summary>
    public const float BeachShare = 1.05f;

    public const float BeachDepth = -0.8f;

    /// <summary>
    /// Collision radius share, just inside the beach so the hull stops short of the plateau edge.
    /// </summary>
    private const float ShoreShare = 0.98f;

    private const float DiscoverReach = 36f;

    /// <summary>
    /// Free ether motes the constructor makes before charting.
    /// </summary>
    private const int FloatEther = 16;

    private const int FloatAsh = 10;

    /// <summary>
    /// Share of the current that free motes follow, in Step and when Ahead picks their new spot.
    /// </summary>
    private const float FloatShare = 0.5f;

    /// <summary>
    /// Free resting motes farther than this from the vessel are moved ahead of it again.
    /// </summary>
    private const float FloatFar = 240f;

    /// <summary>
    /// Resting height of a mote above Aether.Height before the bob is added.
    /// </summary>
    private const float FloatLift = 0.35f;

    /// <summary>
    /// Only islands within this distance of the vessel get shore motes in Chart.
    /// </summary>
    private const float StockRange = 760f;

    /// <summary>
    /// Islands held now; position in this list has no meaning, lookups go through Find by id.
    /// </summary>
    private readonly List<Isle> _isles = new();

    /// <summary>
    /// Indices into this list are what Nearest, TryAim, Reel and Consume trade in; Chart's
    /// RemoveAll shifts them, so an index is only good until the next Chart that drops an island.
    /// </summary>
    private readonly List<Spark> _sparks = new();

    /// <summary>
    /// Fixed seed, so mote phases, scatter and respawn spots repeat from run to run for the same
    /// call sequence.
    /// </summary>
    private readonly Random _rng = new(90210);

    private float _vx;

    private float _vz;

    /// <summary>
    /// Count of discoveries; TryDiscover uses its parity to hand out shrine numbers.
    /// </summary>
    private int _found;

    /// <summary>
    /// Sentinel no cell can match, so the first Chart call always rebuilds the ring.
    /// </summary>
    private int _chartX = int.MinValue;

    private int _chartZ = int.MinValue;

    /// <summary>
    /// Builds the opening sea at the origin: fixed motes near the start, random free motes out to
    /// 140 units, then a forced Chart, which puts the first island one cell east and leaves the
    /// other cells near the origin empty.
    /// </summary>
    public EtherSea()
    {
        AddOpen(4f, 1.2f);
        AddOpen(2f, 1f);
        AddOpen(-1.5f, -2f);
        AddOpen(0f, -8f);
        AddAsh(0f, -5f);
        // CountKind counts only free motes, so with four fixed ether motes this adds twelve
        // scattered ones.
        while (CountKind(MoteKind.Ether) < FloatEther)
        {
            Scatter(16f, 140f, out float fx, out float fz);
            AddOpen(fx, fz);
        }
        // One ash mote already exists, so nine more are scattered here.
        while (CountKind(MoteKind.Ash) < FloatAsh)
        {
            Scatter(18f, 140f, out float fx, out float fz);
            AddAsh(fx, fz);
        }
        Chart(force: true);
    }

    public int LivingIsles
    {
        get
        {
            int n = 0;
            foreach (Isle i in _isles) if (i.Alive) n++;
            return n;
        }
    }

    public int IslesFound => _found;

    public float VesselX { get; private set; }

    public float VesselZ { get; private set; }

    public float SpeedX => _vx;

    public float SpeedZ => _vz;

    /// <summary>
    /// True above 0.2 units per second, compared squared against 0.04 to skip the root.
    /// </summary>
    public bool Gliding => _vx * _vx + _vz * _vz > 0.04f;

    /// <summary>
    /// Set by Shores on every Drift substep: true while the vessel is within 0.3 of any island's
    /// solid edge.
    /// </summary>
    public bool Aground { get; private set; }

    /// <summary>
    /// Splits the elapsed time into substeps of at most 0.05 s, e.g. 0.12 s runs 0.05, 0.05, 0.02,
    /// with time fixed across them. Each substep eases velocity toward the set, adds push as an
    /// acceleration, caps speed, moves, then resolves shores.
    /// </summary>
    public void Drift(float pushX, float pushZ, bool anchored, float hull, float time, float seconds)
    {
        // Zero or negative time leaves position, velocity and Aground as they were.
        if (seconds <= 0f) return;
        float left = seconds;
        while (left > 0f)
        {
            float step = MathF.Min(0.05f, left);
            left -= step;
            // Anchored drift targets zero velocity with the stronger anchor grip and ignores the
            // current.
            float setX = 0f, setZ = 0f, grip = AnchorGrip;
            if (!anchored)
            {
                (setX, setZ) = Water(VesselX, VesselZ, time);
                grip = WaterGrip;
            }
            // Exponential easing, so the step size changes how fast velocity converges but never
            // makes it overshoot the set.
            float k = 1f - MathF.Exp(-grip * step);
            _vx += (setX - _vx) * k + pushX * step;
            _vz += (setZ - _vz) * k + pushZ * step;
            float speed = MathF.Sqrt(_vx * _vx + _vz * _vz);
            // Scales both components alike, keeping heading; e.g. speed 12 becomes 9, a factor of
            // 0.75.
            if (speed > VesselMax) { _vx *= VesselMax / speed; _vz *= VesselMax / speed; }
            VesselX += _vx * step;
            VesselZ += _vz * step;
            // Runs after each move so the vessel is pushed back out before the next substep moves
            // it again.
            Shores(hull);
        }
    }

    /// <summary>
    /// Instant velocity change with no cap; the next Drift substep caps it.
    /// </summary>
    public void Push(float dvx, float dvz)
    {
        _vx += dvx;
        _vz += dvz;
    }

    /// <summary>
    /// Moves the vessel with zero velocity and charts at once, so islands around the new spot exist
    /// before the next Step.
    /// </summary>
    public void Settle(float x, float z)
    {
        VesselX = x;
        VesselZ = z;
        _vx = 0f;
        _vz = 0f;
        Chart(force: true);
    }

    /// <summary>
    /// Returns EtherCurrent.Flow plus a pull toward the centre of the nearest living island whose
    /// edge is within 70 units. The pull is 0.605 at or inside the edge and falls linearly to 0 at
    /// 70, e.g. 35 units from the edge gives 0.3025.
    /// </summary>
    public (float ex, float ez) Water(float x, float z, float time)
    {
        EtherCurrent.Flow(x, z, time, out float ex, out float ez);
        Isle? near = null;
        float nearDist = 70f, centre = 0f;
        foreach (Isle isle in _isles)
        {
            if (!isle.Alive) continue;
            float toCentre = MathF.Sqrt((isle.X - x) * (isle.X - x) + (isle.Z - z) * (isle.Z - z));
            float d = toCentre - isle.Radius;
            if (d >= nearDist) continue;
            nearDist = d;
            near = isle;
            centre = toCentre;
        }
        // With no island in reach, or the point at a centre where no direction exists, only the
        // current is returned.
        if (near == null || centre < 0.001f) return (ex, ez);
        float pull = 0.605f * (1f - MathF.Max(0f, nearDist) / 70f);
        return (ex + (near.X - x) / centre * pull, ez + (near.Z - z) / centre * pull);
    }

    /// <summary>
    /// Solid radius is 0.98*Radius + 0.85*hull; e.g. Radius 40 and hull 2 give 40.9, grounding
    /// below 41.2. Inside the solid radius the vessel is put back on its edge and the inward part
    /// of its velocity is removed.
    /// </summary>
    private void Shores(float hull)
    {
        bool aground = false;
        foreach (Isle isle in _isles)
        {
            if (!isle.Alive) continue;
            float dx = VesselX - isle.X, dz = VesselZ - isle.Z;
            float centre = MathF.Sqrt(dx * dx + dz * dz);
            float solid = isle.Radius * ShoreShare + hull * Ride;
            if (centre >= solid + 0.3f) continue;
            aground = true;
            // Outside the solid radius the vessel only counts as aground; at the exact centre
            // there is no outward direction, so it is left in place.
            if (centre >= solid || centre < 0.001f) continue;
            float nx = dx / centre, nz = dz / centre;
            VesselX = isle.X + nx * solid;
            VesselZ = isle.Z + nz * solid;
            float into = _vx * nx + _vz * nz;
            // The normal points outward, so a negative dot product is motion into the island;
            // sliding along the shore and moving away are kept.
            if (into < 0f) { _vx -= into * nx; _vz -= into * nz; }
        }
        Aground = aground;
    }

    /// <summary>
    /// Pose at the origin from waves alone, usable without any sea instance.
    /// </summary>
    public static Pose Raft(float time) => BuildPose(0f, 0f, time);

    public Pose PoseAt(float time) => BuildPose(VesselX, VesselZ, time);

    /// <summary>
    /// Local to world: each axis vector in the pose is scaled by its local coordinate and added to
    /// the origin.
    /// </summary>
    public static void ToWorld(Pose pose, float lx, float ly, float lz,
        out float wx, out float wy, out float wz)
    {
        wx = pose.OriginX + pose.Xx * lx + pose.Yx * ly + pose.Zx * lz;
        wy = pose.OriginY + pose.Xy * lx + pose.Yy * ly + pose.Zy * lz;
        wz = pose.OriginZ + pose.Xz * lx + pose.Yz * ly + pose.Zz * lz;
    }

    /// <summary>
    /// World to deck: because BuildPose makes the axes orthonormal, projecting onto each axis (the
    /// transpose) undoes ToWorld.
    /// </summary>
    public static void ToDeck(Pose pose, float wx, float wy, float wz,
        out float lx, out float ly, out float lz)
    {
        float dx = wx - pose.OriginX, dy = wy - pose.OriginY, dz = wz - pose.OriginZ;
        lx = pose.Xx * dx + pose.Xy * dy + pose.Xz * dz;
        ly = pose.Yx * dx + pose.Yy * dy + pose.Yz * dz;
        lz = pose.Zx * dx + pose.Zy * dy + pose.Zz * dz;
    }

    /// <summary>
    /// Builds the deck frame from five wave samples: the centre counts twice in the height average,
    /// and opposite samples give the slopes along x and z.
    /// </summary>
    private static Pose BuildPose(float x, float z, float time)
    {
        float east = Aether.Height(x + RideSpan, z, time);
        float west = Aether.Height(x - RideSpan, z, time);
        float fore = Aether.Height(x, z + RideSpan, time);
        float aft = Aether.Height(x, z - RideSpan, time);
        float here = (2f * Aether.Height(x, z, time) + east + west + fore + aft) / 6f;

        // Example: an east-west height difference of 1 gives 1/8*0.85 ≈ 0.106, clamped to 0.07.
        float pitch = System.Math.Clamp((east - west) / (2f * RideSpan) * Ride, -MaxLean, MaxLean);
        float roll = System.Math.Clamp((fore - aft) / (2f * RideSpan) * Ride, -MaxLean, MaxLean);

        // Normal of the plane with slopes pitch and roll, normalized; it becomes the deck's Y
        // axis.
        float len = 1f / MathF.Sqrt(pitch * pitch + 1f + roll * roll);
        float fx = -pitch * len, fy = len, fz = -roll * len;

        // Unit vector at right angles to the normal with no z part; it becomes the deck's X axis.
        float rl = 1f / MathF.Sqrt(fy * fy + fx * fx);
        float rgx = fy * rl, rgy = -fx * rl, rgz = 0f;

        // Cross product of the X and Y axes gives the Z axis, unit length as both inputs are unit
        // and at right angles.
        float ux = rgy * fz - rgz * fy;
        float uy = rgz * fx - rgx * fz;
        float uz = rgx * fy - rgy * fx;

        return new Pose(x, here * Ride + Hover, z, rgx, rgy, rgz, fx, fy, fz, ux, uy, uz);
    }

    /// <summary>
    /// Same substep split as Drift; Step may chart on any substep when the vessel's cell changes.
    /// </summary>
    public void Advance(float seconds, float time)
    {
        if (seconds <= 0f) return;
        float left = seconds;
        while (left > 0f)
        {
            float step = MathF.Min(0.05f, left);
            left -= step;
            Step(step, time);
        }
    }

    /// <summary>
    /// Reports the highest ground among living islands whose beach reach holds the point, with y =
    /// 0 and id = 0 when none does. On equal heights the first island in the list wins.
    /// </summary>
    public bool Ground(float x, float z, out float y, out int id)
    {
        y = 0f;
        id = 0;
        bool any = false;
        foreach (Isle isle in _isles)
        {
            if (!isle.Alive) continue;
            float dx = x - isle.X, dz = z - isle.Z;
            float reach = isle.Radius * BeachShare;
            float d2 = dx * dx + dz * dz;
            if (d2 > reach * reach) continue;
            float floor = GroundAt(isle, MathF.Sqrt(d2));
            if (any && floor <= y) continue;
            y = floor;
            id = isle.Id;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Flat Top on the plateau, then linear down to BeachDepth. Example: Radius 40 gives Top 3.4
    /// and plateau 33.6; at r = 37.8, t = 4.2/8.4 = 0.5 and height 1.3.
    /// </summary>
    private static float GroundAt(Isle isle, float r)
    {
        float plateau = isle.Radius * PlateauShare;
        if (r <= plateau)
        {
            return isle.Top;
        }
        float t = System.Math.Clamp((r - plateau) / (isle.Radius * (BeachShare - PlateauShare)), 0f, 1f);
        return isle.Top + (BeachDepth - isle.Top) * t;
    }

    /// <summary>
    /// Closest locatable mote of any kind within range; because only greater distances are skipped,
    /// a later mote at an equal distance takes over.
    /// </summary>
    public bool Nearest(float x, float y, float z, float range, float time, out int index,
        out float distanceSquared)
    {
        index = -1;
        distanceSquared = range * range;
        for (int i = 0; i < _sparks.Count; i++)
        {
            if (!Locate(_sparks[i], time, out float sx, out float sy, out float sz)) continue;
            float dx = sx - x, dy = sy - y, dz = sz - z;
            float distSq = dx * dx + dy * dy + dz * dz;
            if (distSq > distanceSquared) continue;
            distanceSquared = distSq;
            index = i;
        }
        return index >= 0;
    }

    /// <summary>
    /// Same search as Nearest, limited to ether motes.
    /// </summary>
    public bool NearestEther(float x, float y, float z, float range, float time, out int index,
        out float distanceSquared)
    {
        index = -1;
        distanceSquared = range * range;
        for (int i = 0; i < _sparks.Count; i++)
        {
            Spark spark = _sparks[i];
            if (spark.Kind != MoteKind.Ether) continue;
            if (!Locate(spark, time, out float sx, out float sy, out float sz)) continue;
            float dx = sx - x, dy = sy - y, dz = sz - z;
            float distSq = dx * dx + dy * dy + dz * dz;
            if (distSq > distanceSquared) continue;
            distanceSquared = distSq;
            index = i;
        }
        return index >= 0;
    }

    /// <summary>
    /// Picks along the ray among motes of one kind, reads the mote's position, then consumes it;
    /// the position is taken before consumption, and along is the distance along the normalized
    /// ray.
    /// </summary>
    public bool TryCatch(float ox, float oy, float oz, float dx, float dy, float dz, float time,
        MoteKind kind, out bool shore, out float x, out float y, out float z, out float along)
    {
        shore = false;
        x = y = z = 0f;
        along = 0f;
        if (!AimKind(ox, oy, oz, dx, dy, dz, time, kind, out int index, out float t)) return false;
        if (!Locate(_sparks[index], time, out x, out y, out z)) return false;
        shore = Consume(index);
        along = t;
        return true;
    }

    /// <summary>
    /// Kills the mote and starts a 16 s respawn wait; it does not check liveness, so consuming a
    /// dead mote restarts its wait. An index outside the list throws from the List indexer.
    /// </summary>
    public bool Consume(int index)
    {
        Spark spark = _sparks[index];
        bool shore = spark.Shore;
        spark.Alive = false;
        spark.Lifted = false;
        spark.Wait = 16f;
        return shore;
    }

    public bool SparkAt(int index, float time, out float x, out float y, out float z) =>
        Locate(_sparks[index], time, out x, out y, out z);

    /// <summary>
    /// Ray pick: normalizes the direction, then keeps motes within GrabRange of the origin, at
    /// least 0.8 ahead, and within GrabSlack of the ray, choosing the one nearest along it.
    /// Example: direction (1,0,0) and a mote at (3,1,0) give advance 3 and squared offset 10 - 9 =
    /// 1, within 5.76.
    /// </summary>
    public bool TryAim(float ox, float oy, float oz, float dx, float dy, float dz, float time,
        out int index, out float along)
    {
        index = -1;
        along = 0f;
        float len = dx * dx + dy * dy + dz * dz;
        // A zero-length direction has no ray to pick along.
        if (len < 1e-8f) return false;
        float inv = 1f / MathF.Sqrt(len);
        dx *= inv;
        dy *= inv;
        dz *= inv;

        float bestAlong = float.MaxValue;
        const float closest = GrabSlack * GrabSlack;
        const float reach = GrabRange * GrabRange;
        for (int i = 0; i < _sparks.Count; i++)
        {
            if (!Locate(_sparks[i], time, out float sx, out float sy, out float sz)) continue;
            float wx = sx - ox, wy = sy - oy, wz = sz - oz;
            float wq = wx * wx + wy * wy + wz * wz;
            if (wq > reach) continue;
            float advance = wx * dx + wy * dy + wz * dz;
            // Skips motes behind the origin or almost at it.
            if (advance < 0.8f) continue;
            if (wq - advance * advance > closest) continue;
            if (advance >= bestAlong) continue;
            bestAlong = advance;
            index = i;
            along = advance;
        }
        return index >= 0;
    }

    /// <summary>
    /// Pulls a living mote toward the target, moving at most speed*seconds and never past the
    /// target. Example: speed 20, 0.1 s and gap 5 move it 2 units. It reports caught once the gap
    /// is within catchRange, without moving or consuming it.
    /// </summary>
    public bool Reel(int index, float tx, float ty, float tz, float speed, float seconds,
        float time, float catchRange, out bool caught)
    {
        caught = false;
        // Zero seconds is allowed and only refreshes the hold.
        if (index < 0 || index >= _sparks.Count || seconds < 0f) return false;
        Spark spark = _sparks[index];
        if (!spark.Alive || !Locate(spark, time, out float sx, out float sy, out float sz))
            return false;

        // Detaches a shore mote into a free one at its world position. Y is stored without the bob
        // so Locate reproduces the same height, and later respawns place it ahead of the vessel,
        // not on the shore.
        if (spark.IsleId != 0 || !spark.Lifted)
        {
            spark.X = sx;
            spark.Z = sz;
            spark.Y = sy - Bob(spark, time);
            spark.IsleId = 0;
            spark.Lifted = true;
        }
        // Keeps Step from sinking the mote until 0.3 s after the last reel call.
        spark.Hold = 0.3f;
        sy = spark.Y + Bob(spark, time);

        float dx = tx - sx, dy = ty - sy, dz = tz - sz;
        float gap = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (gap <= catchRange)
        {
            caught = true;
            return true;
        }
        float advance = MathF.Min(MathF.Max(0f, speed) * seconds, gap);
        if (gap > 0.001f && advance > 0f)
        {
            spark.X += dx / gap * advance;
            spark.Y += dy / gap * advance;
            spark.Z += dz / gap * advance;
        }
        return true;
    }

    /// <summary>
    /// Frame whose X, Y and Z axes are given as world vectors (Xx, Xy, Xz and so on) around a world
    /// origin.
    /// </summary>
    public readonly struct Pose
    {
        public Pose(float originX, float originY, float originZ,
            float xx, float xy, float xz, float yx, float yy, float yz,
            float zx, float zy, float zz)
        {
            OriginX = originX;
            OriginY = originY;
            OriginZ = originZ;
            Xx = xx;
            Xy = xy;
            Xz = xz;
            Yx = yx;
            Yy = yy;
            Yz = yz;
            Zx = zx;
            Zy = zy;
            Zz = zz;
        }

        public float OriginX { get; }

        public float OriginY { get; }

        public float OriginZ { get; }

        public float Xx { get; }

        public float Xy { get; }

        public float Xz { get; }

        public float Yx { get; }

        public float Yy { get; }

        public float Yz { get; }

        public float Zx { get; }

        public float Zy { get; }

        public float Zz { get; }
    }

    public enum MoteKind { Ether, Ash }

    public readonly struct SparkView
    {
        public SparkView(float x, float y, float z, bool shore, MoteKind kind)
        {
            X = x;
            Y = y;
            Z = z;
            Shore = shore;
            Kind = kind;
        }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }

        public bool Shore { get; }

        public MoteKind Kind { get; }
    }

    /// <summary>
    /// Supply is always "ash"; the optional arguments default to a top of 2.5, no shrine and not
    /// found.
    /// </summary>
    public readonly struct IsleView
    {
        public IsleView(float x, float z, float radius, int ash, string discovery,
            int id = 0, float top = 2.5f, int shrine = -1, bool found = false)
        {
            Id = id;
            X = x;
            Z = z;
            Radius = radius;
            Ash = ash;
            Discovery = discovery;
            Supply = "ash";
            Top = top;
            Shrine = shrine;
            Found = found;
        }

        public float X { get; }

        public float Z { get; }

        public float Radius { get; }

        public int Id { get; }

        public int Ash { get; }

        public string Discovery { get; }

        public string Supply { get; }

        public float Top { get; }

        public int Shrine { get; }

        public bool Found { get; }
    }

    /// <summary>
    /// Kept or Found islands are never pruned by Chart and are the only ones Write saves.
    /// </summary>
    private sealed class Isle
    {
        public int Id;

        public float X, Z, Radius, Top;

        public int Ash;

        public bool Found, Kept, Alive = true;

        public string Discovery = "";

        public int Shrine = -1;
    }

    /// <summary>
    /// IsleId 0 marks a free mote whose X and Z are world coordinates; any other id makes X and Z
    /// offsets from that island's centre. Y is used only while Lifted.
    /// </summary>
    private sealed class Spark
    {
        public int IsleId;

        public float X, Z, Y, Phase;

        public bool Shore;

        public MoteKind Kind;

        public float Wait;

        public bool Lifted;

        public float Hold;

        public bool Alive = true, Respawn = true;
    }

    /// <summary>
    /// One substep: chart if the cell changed, move living free motes, then count down and respawn
    /// dead ones.
    /// </summary>
    private void Step(float step, float time)
    {
        Chart(force: false);

        foreach (Spark spark in _sparks)
        {
            if (spark.Alive && spark.IsleId == 0)
            {
                if (spark.Lifted)
                {
                    // A lifted mote waits out its hold, then sinks 3 units per second until it
                    // reaches resting height and floats again.
                    spark.Hold -= step;
                    if (spark.Hold <= 0f)
                    {
                        spark.Y -= 3f * step;
                        if (spark.Y <= Aether.Height(spark.X, spark.Z, time) + FloatLift)
                            spark.Lifted = false;
                    }
                }
                else
                {
                    EtherCurrent.Flow(spark.X, spark.Z, time, out float ex, out float ez);
                    spark.X += ex * FloatShare * step;
                    spark.Z += ez * FloatShare * step;

                    // Free motes left far behind are moved back ahead so the vessel keeps meeting
                    // them.
                    if (Far(spark.X, spark.Z, FloatFar)) Ahead(spark, time);
                }
            }

            // Living motes and those that no longer respawn are done for this substep.
            if (spark.Alive || !spark.Respawn) continue;

            spark.Wait -= step;
            if (spark.Wait > 0f) continue;

            if (spark.IsleId == 0)
            {
                Ahead(spark, time);
                spark.Alive = true;
            }
            else
            {
                // A shore mote whose island is gone stops respawning for good; it stays in the
                // list until its island's id is pruned.
                Isle? isle = Find(spark.IsleId);
                if (isle == null || !isle.Alive)
                {
                    spark.Respawn = false;
                    continue;
                }
                // Writes offsets from the island centre, matching the meaning of a nonzero IsleId.
                Shoreline(isle, out spark.X, out spark.Z);
                spark.Alive = true;
            }
        }
    }

    private bool Far(float x, float z, float range) =>
        (x - VesselX) * (x - VesselX) + (z - VesselZ) * (z - VesselZ) > range * range;

    /// <summary>
    /// Puts a free mote 60 to 170 units from the vessel, against the flow of the water relative to
    /// the vessel, within about ±0.9 rad, so it drifts toward it. Below 0.2 relative speed the
    /// heading is random.
    /// </summary>
    private void Ahead(Spark spark, float time)
    {
        EtherCurrent.Flow(VesselX, VesselZ, time, out float cx, out float cz);
        float wx = cx * FloatShare - _vx;
        float wz = cz * FloatShare - _vz;
        float len = MathF.Sqrt(wx * wx + wz * wz);
        float heading = len > 0.2f
            ? MathF.Atan2(-wz, -wx)
            : Rand() * (2f * MathF.PI);
        heading += (Rand() - 0.5f) * 1.8f;
        float distance = 60f + Rand() * 110f;
        spark.X = VesselX + MathF.Cos(heading) * distance;
        spark.Z = VesselZ + MathF.Sin(heading) * distance;
        spark.Lifted = false;
    }

    /// <summary>
    /// Rounds to the nearest cell, so cell 0 spans about -210 to 210; e.g. x = 650 gives 1.55, cell
    /// 2.
    /// </summary>
    private static int CellOf(float v) => (int)MathF.Round(v / IsleCell);

    /// <summary>
    /// Adds missing islands in the 7 by 7 block, prunes far ones with their motes, then, unless
    /// stock is false, gives three shore motes to each island within StockRange that has none.
    /// </summary>
    private void Chart(bool force, bool stock = true)
    {
        int cx = CellOf(VesselX), cz = CellOf(VesselZ);
        if (!force && cx == _chartX && cz == _chartZ) return;
        _chartX = cx;
        _chartZ = cz;

        for (int dx = -ChartCells; dx <= ChartCells; dx++)
            for (int dz = -ChartCells; dz <= ChartCells; dz++)
            {
                int id = IdOf(cx + dx, cz + dz);
                // Existing islands are kept, so re-charting never duplicates one or rerolls its
                // state.
                if (Find(id) != null) continue;
                Isle? isle = Generate(cx + dx, cz + dz);
                if (isle != null) _isles.Add(isle);
            }

        // Drop an isle only once the water has carried it well away: an
        // isle just astern must not vanish the instant it is out of the ring,
        // or it flickers as it falls behind.
        for (int i = _isles.Count - 1; i >= 0; i--)
        {
            Isle isle = _isles[i];
            CellsOf(isle.Id, out int icx, out int icz);
            bool due = !isle.Found && !isle.Kept &&
                       (System.Math.Abs(icx - cx) > DropCells ||
                        System.Math.Abs(icz - cz) > DropCells);
            if (!due) continue;
            _sparks.RemoveAll(s => s.IsleId == isle.Id);
            _isles.RemoveAt(i);
        }

        // Read passes false because loaded motes are already in the list; islands without motes
        // get them on a later Chart that runs this step.
        if (!stock) return;
        foreach (Isle isle in _isles)
        {
            if (Far(isle.X, isle.Z, StockRange) ||
                _sparks.Exists(s => s.IsleId == isle.Id)) continue;
            for (int i = 0; i < 3; i++) AddShore(isle);
        }
    }

    /// <summary>
    /// Packs a cell into one id, unique and at least 1 for cells -2048..2047, so 0 stays free for
    /// loose motes; e.g. (1,0) gives 2049*4096 + 2048 + 1 = 8394753.
    /// </summary>
    private static int IdOf(int cx, int cz) => (cx + 2048) * 4096 + (cz + 2048) + 1;

    /// <summary>
    /// Inverse of IdOf for ids it produced; e.g. 8394753 gives 8394752/4096 = 2049 and remainder
    /// 2048, so cell (1,0).
    /// </summary>
    private static void CellsOf(int id, out int cx, out int cz)
    {
        cx = (id - 1) / 4096 - 2048;
        cz = (id - 1) % 4096 - 2048;
    }

    /// <summary>
    /// Deterministic per cell, so Read can rebuild an island from its id alone. Cell (1,0) is the
    /// fixed start island; other cells next to the origin stay empty; the rest hash to presence, a
    /// jittered position, radius 18 to 48 and ash 2 to 4.
    /// </summary>
    private static Isle? Generate(int cx, int cz)
    {
        if (cx == 1 && cz == 0)
            return Make(cx, cz, 430f, 0f, 40f, 3);

        if (System.Math.Abs(cx) <= 1 && System.Math.Abs(cz) <= 1)
            return null;
        if (Unit(Hash(cx, cz, 1)) >= IsleChance) return null;

        // Jitter of ±0.3 cell moves the centre up to 126 units from the cell centre on each axis.
        float x = (cx + (Unit(Hash(cx, cz, 2)) - 0.5f) * 0.6f) * IsleCell;
        float z = (cz + (Unit(Hash(cx, cz, 3)) - 0.5f) * 0.6f) * IsleCell;
        float radius = 18f + Unit(Hash(cx, cz, 4)) * 30f;
        int ash = 2 + (int)(Unit(Hash(cx, cz, 5)) * 3f);
        return Make(cx, cz, x, z, radius, ash);
    }

    /// <summary>
    /// Top grows with size: Radius 40 gives 3.4.
    /// </summary>
    private static Isle Make(int cx, int cz, float x, float z, float radius, int ash) => new()
    {
        Id = IdOf(cx, cz),
        X = x,
        Z = z,
        Radius = radius,
        Top = 2f + 0.035f * radius,
        Ash = ash,
        Discovery = IsleDiscovery,
    };

    /// <summary>
    /// Mixes cell and salt into 32 bits with wrapping multiplies and shifts; each salt gives a
    /// separate value per property of the same cell.
    /// </summary>
    private static uint Hash(int cx, int cz, int salt)
    {
        uint h = unchecked((uint)(cx * -1918454973 ^ cz * -669632447 ^ salt * -887442657 ^ 90210));
        h ^= h >> 15;
        h *= 0x2C1B3C6DU;
        h ^= h >> 12;
        h *= 0x297A2D39U;
        h ^= h >> 15;
        return h;
    }

    /// <summary>
    /// Low 24 bits over 2^24 give a float in [0, 1) that never reaches 1.
    /// </summary>
    private static float Unit(uint h) => (h & 0xFFFFFF) / (float)0x1000000;

    /// <summary>
    /// Finds the nearest unfound living island whose centre is within its radius plus 36, marks it
    /// found, and hands out its ash once by zeroing it. The 1st, 3rd, 5th and 7th discoveries get
    /// shrines 0 to 3; e.g. the third gives (3-1)/2 = 1, while even ones and those past the seventh
    /// keep the shrine they had.
    /// </summary>
    public bool TryDiscover(float x, float z, out int ash, out string discovery, out int shrine, out int id)
    {
        ash = 0;
        discovery = "";
        shrine = -1;
        id = 0;
        Isle? hit = null;
        float best = float.MaxValue;
        foreach (Isle isle in _isles)
        {
            if (!isle.Alive || isle.Found) continue;
            float dx = isle.X - x, dz = isle.Z - z;
            float reach = isle.Radius + DiscoverReach;
            float d2 = dx * dx + dz * dz;
            if (d2 > reach * reach || d2 >= best) continue;
            best = d2;
            hit = isle;
        }
        if (hit == null) return false;

        _found++;
        hit.Found = true;
        bool first = _found % 2 == 1;
        if (first && (_found + 1) / 2 <= 4) hit.Shrine = (_found - 1) / 2;

        ash = hit.Ash;
        discovery = hit.Discovery;
        shrine = hit.Shrine;
        id = hit.Id;
        hit.Ash = 0;
        return true;
    }

    /// <summary>
    /// Record order is vessel, found count, island entries, then motes, and Read must follow it
    /// exactly. Islands keep only id, shrine and a flag byte (1 found, 2 kept); motes are saved in
    /// full except Hold.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write(VesselX);
        w.Write(VesselZ);
        w.Write(_vx);
        w.Write(_vz);
        w.Write(_found);

        int kept = 0;
        // The count goes first so the reader knows how many entries follow.
        foreach (Isle isle in _isles) if (isle.Found || isle.Kept) kept++;
        w.Write(kept);
        foreach (Isle isle in _isles)
        {
            if (!isle.Found && !isle.Kept) continue;
            w.Write(isle.Id);
            w.Write((sbyte)isle.Shrine);
            w.Write((byte)((isle.Found ? 1 : 0) | (isle.Kept ? 2 : 0)));
        }

        w.Write(_sparks.Count);
        foreach (Spark s in _sparks)
        {
            w.Write(s.IsleId);
            w.Write(s.X);
            w.Write(s.Y);
            w.Write(s.Z);
            w.Write(s.Phase);
            w.Write(s.Shore);
            w.Write((byte)s.Kind);
            w.Write(s.Alive);
            w.Write(s.Respawn);
            w.Write(s.Wait);
            w.Write(s.Lifted);
        }
    }

    /// <summary>
    /// Rebuilds state from Write's layout: saved islands are regenerated from their ids, then motes
    /// are restored as written with Hold at its default 0, and a forced Chart fills the ring
    /// without restocking shores.
    /// </summary>
    public void Read(BinaryReader r)
    {
        VesselX = r.ReadSingle();
        VesselZ = r.ReadSingle();
        _vx = r.ReadSingle();
        _vz = r.ReadSingle();
        _found = r.ReadInt32();

        _isles.Clear();
        int isles = r.ReadInt32();
        for (int i = 0; i < isles; i++)
        {
            int id = r.ReadInt32();
            int shrine = r.ReadSByte();
            int flags = r.ReadByte();
            CellsOf(id, out int cx, out int cz);
            Isle? isle = Generate(cx, cz);
            // An id whose cell generates nothing is dropped, together with its flags.
            if (isle == null) continue;
            isle.Found = (flags & 1) != 0;
            isle.Kept = (flags & 2) != 0;
            // Regeneration restores the starting ash, so a found island is emptied again here.
            if (isle.Found) isle.Ash = 0;
            isle.Shrine = shrine;
            _isles.Add(isle);
        }

        _sparks.Clear();
        int sparks = r.ReadInt32();
        for (int i = 0; i < sparks; i++)
        {
            _sparks.Add(new Spark
            {
                IsleId = r.ReadInt32(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                Z = r.ReadSingle(),
                Phase = r.ReadSingle(),
                Shore = r.ReadBoolean(),
                Kind = (MoteKind)r.ReadByte(),
                Alive = r.ReadBoolean(),
                Respawn = r.ReadBoolean(),
                Wait = r.ReadSingle(),
                Lifted = r.ReadBoolean(),
            });
        }

        Chart(force: true, stock: false);
    }

    /// <summary>
    /// The view list skips motes that cannot be located, so its positions do not line up with mote
    /// indices.
    /// </summary>
    public void FillSparks(float time, List<SparkView> into)
    {
        into.Clear();
        foreach (Spark spark in _sparks)
        {
            if (!Locate(spark, time, out float sx, out float sy, out float sz)) continue;
            into.Add(new SparkView(sx, sy, sz, spark.Shore, spark.Kind));
        }
    }

    public void FillIsles(List<IsleView> into)
    {
        into.Clear();
        foreach (Isle isle in _isles)
        {
            if (!isle.Alive) continue;
            into.Add(View(isle));
        }
    }

    private static IsleView View(Isle isle) =>
        new(isle.X, isle.Z, isle.Radius, isle.Ash, isle.Discovery, isle.Id, isle.Top,
            isle.Shrine, isle.Found);

    /// <summary>
    /// Unknown ids are ignored; a kept island is never pruned and is always saved.
    /// </summary>
    public void Keep(int id)
    {
        Isle? isle = Find(id);
        if (isle != null) isle.Kept = true;
    }

    /// <summary>
    /// Returns the island even if it is not alive, unlike FillIsles.
    /// </summary>
    public bool TryFindIsle(int id, out IsleView view)
    {
        Isle? isle = Find(id);
        view = isle == null ? default : View(isle);
        return isle != null;
    }

    private void AddShore(Isle isle)
    {
        var spark = new Spark
        {
            IsleId = isle.Id,
            Phase = Rand() * (2f * MathF.PI),
            Shore = true,
        };
        Shoreline(isle, out spark.X, out spark.Z);
        _sparks.Add(spark);
    }

    /// <summary>
    /// Offsets 1.04 to 1.16 radii from the island centre at a random angle, outside the collision
    /// radius; callers add the centre.
    /// </summary>
    private void Shoreline(Isle isle, out float x, out float z)
    {
        float angle = Rand() * (2f * MathF.PI);
        float r = isle.Radius * (1.04f + 0.12f * Rand());
        x = MathF.Cos(angle) * r;
        z = MathF.Sin(angle) * r;
    }

    /// <summary>
    /// Random point in a ring around the world origin, not the vessel, radius uniform in [near,
    /// far).
    /// </summary>
    private void Scatter(float near, float far, out float x, out float z)
    {
        float angle = Rand() * (2f * MathF.PI);
        float r = near + Rand() * (far - near);
        x = MathF.Cos(angle) * r;
        z = MathF.Sin(angle) * r;
    }

    /// <summary>
    /// Counts free motes only; shore motes are left out.
    /// </summary>
    private int CountKind(MoteKind kind)
    {
        int n = 0;
        foreach (Spark s in _sparks)
            if (s.IsleId == 0 && s.Kind == kind) n++;
        return n;
    }

    private void AddAsh(float x, float z) => _sparks.Add(new Spark
    { X = x, Z = z, Phase = Rand() * (2f * MathF.PI), Kind = MoteKind.Ash });

    private void AddOpen(float x, float z) => _sparks.Add(new Spark
    { X = x, Z = z, Phase = Rand() * (2f * MathF.PI), Kind = MoteKind.Ether });

    /// <summary>
    /// TryAim's pick restricted to one mote kind, with the same range, slack and nearest-along
    /// rules.
    /// </summary>
    private bool AimKind(float ox, float oy, float oz, float dx, float dy, float dz, float time,
        MoteKind kind, out int index, out float along)
    {
        index = -1;
        along = 0f;
        float len = dx * dx + dy * dy + dz * dz;
        if (len < 1e-8f) return false;
        float inv = 1f / MathF.Sqrt(len);
        dx *= inv;
        dy *= inv;
        dz *= inv;

        float bestAlong = float.MaxValue;
        const float closest = GrabSlack * GrabSlack;
        const float reach = GrabRange * GrabRange;
        for (int i = 0; i < _sparks.Count; i++)
        {
            Spark spark = _sparks[i];
            if (spark.Kind != kind) continue;
            if (!Locate(spark, time, out float sx, out float sy, out float sz)) continue;
            float wx = sx - ox, wy = sy - oy, wz = sz - oz;
            float wq = wx * wx + wy * wy + wz * wz;
            if (wq > reach) continue;
            float advance = wx * dx + wy * dy + wz * dz;
            if (advance < 0.8f) continue;
            if (wq - advance * advance > closest) continue;
            if (advance >= bestAlong) continue;
            bestAlong = advance;
            index = i;
            along = advance;
        }
        return index >= 0;
    }

    /// <summary>
    /// Bob of ±0.12 with a period of about 3.7 s, offset per mote by its phase.
    /// </summary>
    private static float Bob(Spark spark, float time)
    {
        return MathF.Sin(time * 1.7f + spark.Phase) * 0.12f;
    }

    /// <summary>
    /// Dead motes, and shore motes whose island is missing or not alive, give false with zeros.
    /// Otherwise a lifted mote uses its stored Y and a resting one sits 0.35 above the waves, both
    /// plus the bob.
    /// </summary>
    private bool Locate(Spark spark, float time, out float x, out float y, out float z)
    {
        x = y = z = 0f;
        if (!spark.Alive) return false;

        if (spark.IsleId == 0)
        {
            x = spark.X;
            z = spark.Z;
        }
        else
        {
            Isle? isle = Find(spark.IsleId);
            if (isle == null || !isle.Alive) return false;
            x = isle.X + spark.X;
            z = isle.Z + spark.Z;
        }
        y = (spark.Lifted ? spark.Y : Aether.Height(x, z, time) + FloatLift) + Bob(spark, time);
        return true;
    }

    private Isle? Find(int id)
    {
        foreach (Isle isle in _isles) if (isle.Id == id) return isle;
        return null;
    }

    private float Rand() => (float)_rng.NextDouble();
}
