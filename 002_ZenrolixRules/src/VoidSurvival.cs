/*
 * Builds and steps the vessel: a hull of triangles and squares on an exact integer lattice, the
 * bodies aboard, the filament that pays for new sections, and the clock that drives everything.
 * Each vertex is interned once and sections refer to it by index, so neighbouring sections share
 * indices and EdgeUse can tell rim edges (one user) from interior edges (two). Placing a section
 * goes through TryChoose or TryChooseAt to pick an open edge, then Candidate and Outward to build
 * a shape beyond it that overlaps nothing, then Commit to pay and add it. Advance moves each body
 * once, and runs the beast, stations and shades in quarter-second substeps.
 */
using System;
using System.Collections.Generic;

namespace Zenrolix.Rules;

public sealed partial class VoidSurvival
{
    public const float Sqrt3 = 1.7320508f;
    /// <summary>
    /// The start point is the centroid of the first starting triangle, whose corners are (0,0),
    /// (2,0) and (1, Sqrt3). The partner start and the filament point are the centroids of the
    /// third and sixth starting triangles.
    /// </summary>
    public const float StartX = 1f;
    public const float StartZ = 0.57735026f;
    public const float PartnerX = -1f;
    public const float PartnerZ = 0.57735026f;
    public const float ResourceX = 1f;
    public const float ResourceZ = -0.57735026f;
    public const float GatherRange = 2f;
    /// <summary>
    /// Edge matches the starting spoke: vertex (4,0,0,0) lies at x 2.
    /// </summary>
    public const float Edge = 2f;
    public const float LatticeSpacing = 2f;
    public const float FitRange = 2f;
    public const float AimReach = 1.6f;
    public const int HexSides = 6;
    public const float FilamentRespawn = 10f;
    public const int GatherYield = 2;
    public const float MoveSpeed = 5.2f;
    public const int MaxHealth = 100;
    public const int MaxIntegrity = 100;
    public const int PlatformAfflictionDamage = 25;
    public const int WardedPlatformAfflictionDamage = 10;
    public const int IntegrityRestore = 30;
    public const int CraftCost = 1;
    public const int SectionHealthMax = 700;
    public const int SectionBite = 350;
    public const float RepairRange = 4f;
    /// <summary>
    /// Loosh drained per second of movement, taken from the shared pool for each moving body: five
    /// seconds of walking cost one loosh.
    /// </summary>
    public const float MoveDrainPerSecond = 0.2f;
    public const float ReformTime = 10f;
    public const int ReformHealth = 40;
    public const float FallenWait = 45f;
    public const float RaiseTime = 3f;
    public const float RaiseReach = 1.8f;
    public const int RaiseHealth = 60;
    /// <summary>
    /// The RaisedBy marker for a raising done by the beast.
    /// </summary>
    public const int NessId = -1;
    public const float HungerInterval = 4f;
    public const int HungerDamage = 3;
    public const int SustainHeal = 1;
    public const int GenerateYield = 6;
    public const int ChartAshCost = 1;
    public const int ChartEtherCost = 1;
    public const int LeadId = 1;

    /// <summary>
    /// Counts time while the filament is gone. Advance resets it once the filament is back.
    /// </summary>
    private float _respawnClock;

    /// <summary>
    /// A copy of one section for drawing or previewing: corner indices plus world positions, with
    /// Wear as health over maximum. For triangles, D and its position carry no corner, and a
    /// preview gives -1 for corners not yet interned.
    /// </summary>
    public readonly struct TileShape
    {
        public TileShape(
            bool square,
            int a,
            int b,
            int c,
            int d,
            float ax,
            float az,
            float bx,
            float bz,
            float cx,
            float cz,
            float dx,
            float dz,
            float wear)
        {
            Square = square;
            A = a;
            B = b;
            C = c;
            D = d;
            Ax = ax;
            Az = az;
            Bx = bx;
            Bz = bz;
            Cx = cx;
            Cz = cz;
            Dx = dx;
            Dz = dz;
            Wear = wear;
        }

        public bool Square { get; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public float Ax { get; }
        public float Az { get; }
        public float Bx { get; }
        public float Bz { get; }
        public float Cx { get; }
        public float Cz { get; }
        public float Dx { get; }
        public float Dz { get; }
        public float Wear { get; }
    }

    private readonly List<bool> _tileCore = new List<bool>();
    private readonly List<bool> _tilePlated = new List<bool>();
    private readonly List<Station> _tileStation = new List<Station>();
    /// <summary>
    /// Tools every new vessel starts with. ReadCraft replaces this set on load.
    /// </summary>
    private readonly HashSet<Tool> _tools = new HashSet<Tool> { Tool.Tear, Tool.Tether, Tool.Build, Tool.Lance };
    private readonly List<Vert> _verts = new List<Vert>();
    /// <summary>
    /// Maps each point to its index in _verts, so one position always has one index. Removing
    /// sections never removes entries.
    /// </summary>
    private readonly Dictionary<Vert, int> _index = new Dictionary<Vert, int>();
    private readonly List<Tile> _tiles = new List<Tile>();
    private readonly List<int> _tileHp = new List<int>();
    private readonly List<Body> _bodies = new List<Body>();

    public Zenrolix Beast { get; } = new Zenrolix();
    public ShadeSwarm Shades { get; } = new ShadeSwarm();
    public DebrisField Debris { get; } = new DebrisField();

    public VoidSurvival()
    {
        // The lead is added before anything else, at the start point.
        _bodies.Add(new Body(LeadId, StartX, StartZ));
        PlatformIntegrity = MaxIntegrity;
        FilamentPresent = true;
        FilamentHeld = 0;
        WardActive = false;

        // The hexagon is six triangles fanned out from the origin. Rot60 turns the spoke each
        // time: (4,0,0,0) at x 2, then (2,0,0,2) at (1, Sqrt3), and so on around, giving a hexagon
        // of radius 2.
        var apex = Intern(new Vert(0, 0, 0, 0));
        var ring = new int[HexSides];
        var spoke = new Vert(4, 0, 0, 0);
        for (var i = 0; i < HexSides; i++)
        {
            ring[i] = Intern(spoke);
            spoke = Rot60(spoke);
        }

        for (var i = 0; i < HexSides; i++)
        {
            // Starting sections are marked core, which keeps stations off them and stops them
            // being dismantled.
            AddTile(new Tile(false, apex, ring[i], ring[(i + 1) % HexSides], -1), SectionHealthMax, true, Station.None);
        }

        // Recount sets TriangleCount to 6, SquareCount to 0 and SectionHealth to 4200.
        Recount();
    }

    public IReadOnlyList<Body> Bodies => _bodies;
    /// <summary>
    /// Lead is whichever body is first in the list. Join appends, Leave refuses LeadId, and Read
    /// keeps the saved order.
    /// </summary>
    public Body Lead => _bodies[0];
    public float BodyX => Lead.X;
    public float BodyZ => Lead.Z;
    public int BodyHealth => Lead.Health;
    public int PlatformIntegrity { get; private set; }
    public bool FilamentPresent { get; private set; }
    public int FilamentHeld { get; private set; }
    public bool WardActive { get; private set; }
    public int TriangleCount { get; private set; }
    public int SquareCount { get; private set; }
    public int SectionHealth { get; private set; }
    public int Ether { get; private set; }
    public int Ash { get; private set; }
    public int Loosh { get; private set; }
    public int Scales { get; private set; }
    public bool Charted { get; private set; }
    public bool Hungry => Loosh <= 0;
    public int TileCount => _tiles.Count;
    public int VertexCount => _verts.Count;

    public bool Landed
    {
        get => Lead.Landed;
        set => Lead.Landed = value;
    }

    public bool PlatformDestroyed => _tiles.Count == 0;
    public bool BodyInsideSafeArea => Inside(Lead);
    /// <summary>
    /// A body counts as inside when its point lies within or on any section.
    /// </summary>
    public bool Inside(Body body) => OnSurface(body.X, body.Z);

    public Body? FindBody(int id)
    {
        foreach (var body in _bodies)
        {
            if (body.Id == id)
            {
                return body;
            }
        }

        return null;
    }

    /// <summary>
    /// Attach a companion: a body of its own aboard, with its own health and its own feet.
    /// Id 1 is the lead body.
    /// </summary>
    public Body Join(int id)
    {
        // Joining with an Id already present returns that body unchanged, so repeated joins add
        // nothing.
        var existing = FindBody(id);
        if (existing != null)
        {
            return existing;
        }

        // Companions start at the partner point, the centroid of the third starting triangle.
        var body = new Body(id, PartnerX, PartnerZ);
        _bodies.Add(body);
        return body;
    }

    /// <summary>
    /// The lead cannot leave, and an unknown Id returns false.
    /// </summary>
    public bool Leave(int id)
    {
        if (id == LeadId)
        {
            return false;
        }

        var body = FindBody(id);
        return body != null && _bodies.Remove(body);
    }

    public float Extent
    {
        get
        {
            var extent = 0f;
            // Every interned vertex counts, including those of removed sections, since vertices
            // are never dropped.
            foreach (var vert in _verts)
            {
                World(vert, out var x, out var z);
                extent = Math.Max(extent, MathF.Sqrt((x * x) + (z * z)));
            }

            return extent;
        }
    }

    public float HullRadius => Extent + Edge;

    public List<TileShape> Tiles()
    {
        var shapes = new List<TileShape>(_tiles.Count);
        for (var i = 0; i < _tiles.Count; i++)
        {
            // Wear is current health over the section's own maximum: a plated section at 1400
            // reads 1400/2100, about 0.67.
            shapes.Add(Shape(_tiles[i], (float)_tileHp[i] / TileMax(i)));
        }

        return shapes;
    }

    /// <summary>What the next click will fuse, without fusing it.</summary>
    public bool Preview(bool square, out TileShape shape)
        => Select(square, out shape, out _, out _);

    /// <summary>True if the world point is already paid for: it stands on the platform.</summary>
    public bool OnSurface(float x, float z)
    {
        foreach (var tile in _tiles)
        {
            if (Covers(tile, x, z))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Voluntary motion: only movement spends loosh.</summary>
    public void NoteMoving() => Lead.Moved = true;

    public void Move(float dx, float dz) => Move(Lead, dx, dz);

    public void Move(Body body, float dx, float dz)
    {
        body.X += dx;
        body.Z += dz;
        // Moves with a squared length below 1e-8 do not count as walking, so they cost no loosh.
        if ((dx * dx) + (dz * dz) > 1e-8f)
        {
            body.Moved = true;
        }
    }

    public void Place(float x, float z) => Place(Lead, x, z);

    public void Place(Body body, float x, float z)
    {
        // Placing moves a body without marking movement, so it costs no loosh.
        body.X = x;
        body.Z = z;
    }

    /// <summary>
    /// Time passes for the whole vessel: the beast circles, gnaws and bites whoever
    /// is out in the water, the stations work, and the filament grows back on its own.
    /// Stepped so a long pause cannot skip through the beast's states.
    /// </summary>
    public void Advance(float seconds)
    {
        if (seconds <= 0f)
        {
            return;
        }

        // Bodies advance once with the whole interval, since their clocks carry remainders. The
        // beast, stations and shades run in steps of at most 0.25 s: 1.1 s becomes four steps of
        // 0.25 and one of 0.1.
        foreach (var body in _bodies)
        {
            AdvanceBody(body, seconds);
        }

        var left = seconds;
        while (left > 0f)
        {
            var step = MathF.Min(0.25f, left);
            left -= step;
            StepZenrolix(step);
            StepCraft(step);
            GatherDrops();
            Shades.Step(this, step);
        }

        // The respawn clock takes the whole interval, and a missing filament returns after
        // FilamentRespawn (10 s). Any overshoot is discarded.
        if (!FilamentPresent)
        {
            _respawnClock += seconds;
            if (_respawnClock >= FilamentRespawn)
            {
                _respawnClock = 0f;
                FilamentPresent = true;
            }
        }
        else
        {
            _respawnClock = 0f;
        }
    }

    private void AdvanceBody(Body body, float seconds)
    {
        if (body.Gone)
        {
            // A fallen diver is brought back to the surface first, through Debris.Surface.
            if (body.Diving)
            {
                Debris.Surface(body);
            }

            // A fallen body's movement flag and WasRaised are cleared on every advance. An ongoing
            // raising freezes the fade clock, while a cancelled one lets it run in the same call.
            body.Moved = false;
            body.WasRaised = false;
            if (body.RaisedBy != 0 && StepRaise(body, seconds))
            {
                return;
            }

            body.Faded += seconds;
            if (body.Faded < ReformAfter(body))
            {
                return;
            }

            // Reforming needs no helper. After the wait set by ReformAfter, the body comes back
            // with ReformHealth (40) at its start point: the lead at StartX and StartZ, any other
            // body at the partner point.
            body.Faded = 0f;
            body.Health = ReformHealth;
            body.X = body.Id == LeadId ? StartX : PartnerX;
            body.Z = body.Id == LeadId ? StartZ : PartnerZ;
            body.Adrift = false;
            body.Exposure = 0f;
            return;
        }

        if (body.Moved)
        {
            // Movement builds up a debt for each body, and whole units leave the shared Loosh
            // pool. At 0.2 per second, 5 s of movement brings the debt to 1.0 and one loosh goes.
            // The 1e-4 allowance lets 0.2 added five times count as a whole unit despite float
            // rounding.
            body.MoveDebt += MoveDrainPerSecond * seconds;
            var whole = (int)MathF.Floor(body.MoveDebt + 1e-4f);
            if (whole > 0)
            {
                body.MoveDebt -= whole;
                Loosh = Math.Max(0, Loosh - whole);
            }
        }

        body.Moved = false;
        // Each HungerInterval (4 s) alive heals 1 while any loosh remains, or costs 3 when the
        // pool is empty. A long advance applies every whole interval: 10 s gives two ticks and
        // carries 2 s over.
        body.HungerClock += seconds;
        while (body.HungerClock >= HungerInterval)
        {
            body.HungerClock -= HungerInterval;
            if (Loosh > 0)
            {
                body.Health = Math.Min(100, body.Health + SustainHeal);
            }
            else if (body.Health > 0)
            {
                body.Health = Math.Max(0, body.Health - HungerDamage);
            }
        }
    }

    public bool TryGather() => TryGather(Lead);

    public bool TryGather(Body body)
    {
        if (!FilamentPresent)
        {
            return false;
        }

        // The body must be within GatherRange (2) of the filament point. Success gives GatherYield
        // (2) and starts the respawn wait.
        var dx = body.X - ResourceX;
        var dz = body.Z - ResourceZ;
        if ((dx * dx) + (dz * dz) > (GatherRange * GatherRange))
        {
            return false;
        }

        FilamentPresent = false;
        FilamentHeld += GatherYield;
        return true;
    }

    /// <summary>
    /// Both choose the edge from the lead's position, without an aim point.
    /// </summary>
    public bool TryCraft() => TryPlace(false);

    public bool TryFit() => TryPlace(true);

    public bool PreviewAt(bool square, float aimX, float aimZ, out TileShape shape)
        => PreviewAt(Lead, square, aimX, aimZ, out shape);

    public bool PreviewAt(Body builder, bool square, float aimX, float aimZ, out TileShape shape)
        => TryChooseAt(builder, square, aimX, aimZ, out shape, out _, out _);

    public bool TryPlaceAt(bool square, float aimX, float aimZ) => TryPlaceAt(Lead, square, aimX, aimZ);

    public bool TryPlaceAt(Body builder, bool square, float aimX, float aimZ)
    {
        // The choice is made in full before anything is paid, so a failed choice spends nothing.
        if (!TryChooseAt(builder, square, aimX, aimZ, out var shape, out var corner, out var extra))
        {
            return false;
        }

        return Commit(square, shape, corner, extra);
    }

    public bool TryRemoveAt(float x, float z)
    {
        // Among the sections covering the point, the one whose centroid is nearest wins. Unlike
        // TryDismantle, this removes core sections and sections under bodies alike, and grants
        // nothing back.
        var pick = -1;
        var nearest = float.MaxValue;
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (!Covers(_tiles[i], x, z))
            {
                continue;
            }

            Centroid(_tiles[i], out var gx, out var gz);
            var d = ((gx - x) * (gx - x)) + ((gz - z) * (gz - z));
            if (d < nearest)
            {
                nearest = d;
                pick = i;
            }
        }

        if (pick < 0)
        {
            return false;
        }

        RemoveTile(pick);
        Recount();
        return true;
    }

    private bool TryPlace(bool square)
    {
        if (!Select(square, out var shape, out var corner, out var fuller))
        {
            return false;
        }

        return Commit(square, shape, corner, fuller);
    }

    private bool Commit(bool square, TileShape shape, Vert corner, Vert extra)
    {
        // Payment comes first. New corners are interned only after it succeeds, so a refused
        // placement adds no vertices.
        if (!SpendFilament())
        {
            return false;
        }

        var third = Intern(corner);
        var fourth = square ? Intern(extra) : -1;
        // The new section takes the open edge's two vertex indices as A and B, followed by the new
        // corner or corners.
        AddTile(new Tile(square, shape.A, shape.B, third, fourth), SectionHealthMax, core: false, Station.None);
        Recount();
        return true;
    }

    /// <summary>
    /// What the next click should produce. For a square, the edge a triangle would
    /// take is skipped first; only if nothing else fits is it tried after all.
    /// </summary>
    private bool Select(bool square, out TileShape shape, out Vert corner, out Vert extra)
    {
        // For a square, the edge a triangle would take is found first and skipped. If no other
        // edge fits, the square is tried again with nothing skipped.
        var skipLo = -1;
        var skipHi = -1;
        if (square && TryChoose(square: false, -1, -1, out var choice, out _, out _))
        {
            skipLo = Math.Min(choice.A, choice.B);
            skipHi = Math.Max(choice.A, choice.B);
        }

        if (TryChoose(square, skipLo, skipHi, out shape, out corner, out extra))
        {
            return true;
        }

        return square && skipLo >= 0 && TryChoose(square: true, -1, -1, out shape, out corner, out extra);
    }

    private bool SpendFilament()
    {
        if (FilamentHeld < 1)
        {
            return false;
        }

        // Every fused section lights the ward and restores IntegrityRestore (30) integrity, capped
        // at MaxIntegrity, so 85 becomes 100.
        FilamentHeld -= CraftCost;
        WardActive = true;
        if (PlatformIntegrity < MaxIntegrity)
        {
            PlatformIntegrity = Math.Min(MaxIntegrity, PlatformIntegrity + IntegrityRestore);
        }

        return true;
    }

    /// <summary>
    /// The open edge nearest the lead body within fit range, ties going to the
    /// lowest pair of vertices; the edge between skipLo and skipHi is passed over.
    /// </summary>
    private bool TryChoose(bool square, int skipLo, int skipHi, out TileShape shape, out Vert corner, out Vert extra)
    {
        shape = default;
        corner = default;
        extra = default;
        var found = false;
        var bestReach = float.MaxValue;
        var bestLo = 0;
        var bestHi = 0;
        // Reach is compared squared: FitRange 2 means edge midpoints within 2 of the lead.
        var reach = FitRange * FitRange;

        foreach (var owner in _tiles)
        {
            for (var i = 0; i < owner.Count; i++)
            {
                var from = owner.At(i);
                var to = owner.At((i + 1) % owner.Count);
                var lo = Math.Min(from, to);
                var hi = Math.Max(from, to);
                // Only rim edges used by exactly one section qualify, and only if Candidate can
                // build a valid shape beyond them. The skipped edge is matched by its sorted
                // vertex pair.
                if (lo == skipLo && hi == skipHi || EdgeUse(lo, hi) != 1 || !Candidate(owner, from, to, square, out var candidate, out var c1, out var e1))
                {
                    continue;
                }

                World(_verts[from], out var ax, out var az);
                World(_verts[to], out var bx, out var bz);
                var dx = ((ax + bx) * 0.5f) - BodyX;
                var dz = ((az + bz) * 0.5f) - BodyZ;
                var distance = (dx * dx) + (dz * dz);
                if (distance > reach)
                {
                    continue;
                }

                // Distances within 1e-4 count as equal, and the lower vertex pair then wins, so
                // the choice depends neither on list order nor on float noise.
                var better = !found || distance < bestReach - 1e-4f;
                var tied = Math.Abs(distance - bestReach) <= 1e-4f
                           && (lo < bestLo || (lo == bestLo && hi < bestHi));
                if (better || tied)
                {
                    found = true;
                    bestReach = distance;
                    bestLo = lo;
                    bestHi = hi;
                    shape = candidate;
                    corner = c1;
                    extra = e1;
                }
            }
        }

        return found;
    }

    private bool TryChooseAt(Body builder, bool square, float aimX, float aimZ, out TileShape shape, out Vert corner, out Vert extra)
    {
        shape = default;
        corner = default;
        extra = default;
        var found = false;
        var bestPointer = float.MaxValue;
        var bestLo = 0;
        var bestHi = 0;
        // Two limits apply: the edge midpoint must lie within FitRange of the builder and within
        // AimReach (1.6) of the aim point. Among those, the edge nearest the aim wins, with the
        // same tie rule as TryChoose.
        const float playerReach = FitRange * FitRange;
        const float aimReach = AimReach * AimReach;

        foreach (var owner in _tiles)
        {
            for (var i = 0; i < owner.Count; i++)
            {
                var from = owner.At(i);
                var to = owner.At((i + 1) % owner.Count);
                var lo = Math.Min(from, to);
                var hi = Math.Max(from, to);
                if (EdgeUse(lo, hi) != 1)
                {
                    continue;
                }

                if (!Candidate(owner, from, to, square, out var candidate, out var c1, out var e1))
                {
                    continue;
                }

                World(_verts[from], out var ax, out var az);
                World(_verts[to], out var bx, out var bz);
                var midX = (ax + bx) * 0.5f;
                var midZ = (az + bz) * 0.5f;
                var playerDistance = ((midX - builder.X) * (midX - builder.X)) + ((midZ - builder.Z) * (midZ - builder.Z));
                if (playerDistance > playerReach)
                {
                    continue;
                }

                var pointerDistance = ((midX - aimX) * (midX - aimX)) + ((midZ - aimZ) * (midZ - aimZ));
                if (pointerDistance > aimReach)
                {
                    continue;
                }

                var better = !found || pointerDistance < bestPointer - 1e-4f;
                var tied = Math.Abs(pointerDistance - bestPointer) <= 1e-4f
                           && (lo < bestLo || (lo == bestLo && hi < bestHi));
                if (better || tied)
                {
                    found = true;
                    bestPointer = pointerDistance;
                    bestLo = lo;
                    bestHi = hi;
                    shape = candidate;
                    corner = c1;
                    extra = e1;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The shape an outer edge of <paramref name="owner"/> would become,
    /// without committing it. The new corner lies on the side away from the
    /// owner, so the new section never overlaps the one being extended.
    /// </summary>
    private bool Candidate(Tile owner, int from, int to, bool square, out TileShape shape, out Vert corner, out Vert extra)
    {
        shape = default;
        corner = default;
        extra = default;

        var a = _verts[from];
        var b = _verts[to];
        var edge = b - a;
        // The new corner or corners are placed beyond the edge. The shape is then refused if a
        // section of the same kind already has those corners, or if it would overlap any section's
        // interior.
        if (!Outward(owner, a, b, square, edge, out var c, out var d))
        {
            return false;
        }

        corner = c;
        extra = d;
        if (Duplicates(square, a, b, c, d))
        {
            return false;
        }

        if (Overlaps(square, a, b, c, d))
        {
            return false;
        }

        int third;
        // Corners already interned report their index. New ones report -1 until Commit interns
        // them.
        if (_index.TryGetValue(c, out var existing))
        {
            third = existing;
        }
        else
        {
            third = -1;
        }

        int fourth;
        if (square && _index.TryGetValue(d, out var fourthExisting))
        {
            fourth = fourthExisting;
        }
        else
        {
            fourth = -1;
        }

        shape = ShapeOf(square, from, to, third, fourth, a, b, c, d);
        return true;
    }

    private bool Outward(Tile owner, Vert a, Vert b, bool square, Vert edge, out Vert c, out Vert d)
    {
        c = default;
        d = default;
        // The owner's centroid fixes which side of the edge is inside.
        Centroid(owner, out var midX, out var midZ);
        if (!square)
        {
            // Turning the edge 60 degrees either way about a gives the two possible apexes of an
            // equilateral triangle on it. If one is already a corner of the owner, the other is
            // used; otherwise the one farther from the owner's centroid is used.
            var left = a + Rot60(edge);
            var right = a + RotM60(edge);
            var leftOwned = Owns(owner, left);
            var rightOwned = Owns(owner, right);
            if (leftOwned == rightOwned)
            {
                World(left, out var lx, out var lz);
                World(right, out var rx, out var rz);
                var dl = ((lx - midX) * (lx - midX)) + ((lz - midZ) * (lz - midZ));
                var dr = ((rx - midX) * (rx - midX)) + ((rz - midZ) * (rz - midZ));
                c = dl >= dr ? left : right;
            }
            else
            {
                c = leftOwned ? right : left;
            }

            return true;
        }

        // Rot90 gives a perpendicular of the edge's length. A positive dot product with the
        // direction toward the centroid means it points inward, so it is negated. Then c = b +
        // perpendicular and d = a + perpendicular, so a, b, c, d run around the square in order.
        var perpendicular = Rot90(edge);
        World(perpendicular, out var px, out var pz);
        World(a, out var ax, out var az);
        World(b, out var bx, out var bz);
        var mx = (ax + bx) * 0.5f;
        var mz = (az + bz) * 0.5f;

        // Orient it away from the owner's interior.
        var side = (px * (midX - mx)) + (pz * (midZ - mz));
        if (side > 0f)
        {
            perpendicular = new Vert(-perpendicular.M, -perpendicular.N, -perpendicular.P, -perpendicular.Q);
        }

        c = b + perpendicular;
        d = a + perpendicular;
        return true;
    }

    /// <summary>
    /// A duplicate needs the same kind and all corners present in one existing section, in any
    /// order.
    /// </summary>
    private bool Duplicates(bool square, Vert a, Vert b, Vert c, Vert d)
    {
        foreach (var tile in _tiles)
        {
            if (tile.Square != square)
            {
                continue;
            }

            if (square)
            {
                if (Has(tile, a) && Has(tile, b) && Has(tile, c) && Has(tile, d))
                {
                    return true;
                }
            }
            else if (Has(tile, a) && Has(tile, b) && Has(tile, c))
            {
                return true;
            }
        }

        return false;
    }

    private bool Overlaps(bool square, Vert a, Vert b, Vert c, Vert d)
    {
        Span<Vert> candidate = square ? stackalloc Vert[4] { a, b, c, d } : stackalloc Vert[3] { a, b, c };
        foreach (var tile in _tiles)
        {
            if (InteriorOverlap(candidate, tile))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any of three tests marks an overlap: a candidate corner strictly inside the section, a
    /// section corner strictly inside the candidate, or two edges crossing at interior points.
    /// Shared edges are skipped and touching boundaries are allowed, so neighbours can share sides
    /// and corners.
    /// </summary>
    private bool InteriorOverlap(ReadOnlySpan<Vert> poly, Tile tile)
    {
        for (var i = 0; i < poly.Length; i++)
        {
            World(poly[i], out var px, out var pz);
            if (Covers(tile, px, pz) && !OnBoundary(tile, px, pz))
            {
                return true;
            }
        }

        for (var i = 0; i < tile.Count; i++)
        {
            World(_verts[tile.At(i)], out var tx, out var tz);
            if (CoversVerts(poly, tx, tz) && !OnBoundaryVerts(poly, tx, tz))
            {
                return true;
            }
        }

        for (var i = 0; i < poly.Length; i++)
        {
            var p0 = poly[i];
            var p1 = poly[(i + 1) % poly.Length];
            for (var j = 0; j < tile.Count; j++)
            {
                var q0 = _verts[tile.At(j)];
                var q1 = _verts[tile.At((j + 1) % tile.Count)];
                if (SameEdge(p0, p1, q0, q1))
                {
                    continue;
                }

                if (ProperCross(p0, p1, q0, q1))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A point is covered when no two edges put it on opposite sides. Cross products within 1e-4
    /// count as on the edge, so boundary points are covered. The test works for convex sections in
    /// either winding.
    /// </summary>
    private bool Covers(Tile tile, float x, float z)
    {
        var sign = 0;
        for (var i = 0; i < tile.Count; i++)
        {
            World(_verts[tile.At(i)], out var ax, out var az);
            World(_verts[tile.At((i + 1) % tile.Count)], out var bx, out var bz);
            var cross = ((bx - ax) * (z - az)) - ((bz - az) * (x - ax));
            if (cross > 1e-4f)
            {
                if (sign < 0)
                {
                    return false;
                }

                sign = 1;
            }
            else if (cross < -1e-4f)
            {
                if (sign > 0)
                {
                    return false;
                }

                sign = -1;
            }
        }

        return true;
    }

    /// <summary>
    /// Same test as Covers, applied to a candidate's list of corners.
    /// </summary>
    private static bool CoversVerts(ReadOnlySpan<Vert> poly, float x, float z)
    {
        var sign = 0;
        for (var i = 0; i < poly.Length; i++)
        {
            World(poly[i], out var ax, out var az);
            World(poly[(i + 1) % poly.Length], out var bx, out var bz);
            var cross = ((bx - ax) * (z - az)) - ((bz - az) * (x - ax));
            if (cross > 1e-4f)
            {
                if (sign < 0)
                {
                    return false;
                }

                sign = 1;
            }
            else if (cross < -1e-4f)
            {
                if (sign > 0)
                {
                    return false;
                }

                sign = -1;
            }
        }

        return true;
    }

    /// <summary>
    /// A point is on the boundary when it is nearly collinear with an edge and lies within that
    /// edge's span, as checked by Within.
    /// </summary>
    private bool OnBoundary(Tile tile, float x, float z)
    {
        for (var i = 0; i < tile.Count; i++)
        {
            World(_verts[tile.At(i)], out var ax, out var az);
            World(_verts[tile.At((i + 1) % tile.Count)], out var bx, out var bz);
            var cross = ((bx - ax) * (z - az)) - ((bz - az) * (x - ax));
            if (Math.Abs(cross) <= 1e-4f && Within(ax, az, bx, bz, x, z))
            {
                return true;
            }
        }

        return false;
    }

    private static bool OnBoundaryVerts(ReadOnlySpan<Vert> poly, float x, float z)
    {
        for (var i = 0; i < poly.Length; i++)
        {
            World(poly[i], out var ax, out var az);
            World(poly[(i + 1) % poly.Length], out var bx, out var bz);
            var cross = ((bx - ax) * (z - az)) - ((bz - az) * (x - ax));
            if (Math.Abs(cross) <= 1e-4f && Within(ax, az, bx, bz, x, z))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Within(float ax, float az, float bx, float bz, float x, float z)
    {
        var wx = bx - ax;
        var wz = bz - az;
        var len2 = (wx * wx) + (wz * wz);
        if (len2 < 1e-8f)
        {
            return false;
        }

        // t is the projection along the edge: 0 at a and 1 at b, with a small tolerance at both
        // ends. A zero-length edge never contains a point.
        var t = (((x - ax) * wx) + ((z - az) * wz)) / len2;
        return t >= -1e-3f && t <= 1.001f;
    }

    private static bool ProperCross(Vert a, Vert b, Vert c, Vert d)
    {
        World(a, out var ax, out var az);
        World(b, out var bx, out var bz);
        World(c, out var cx, out var cz);
        World(d, out var dx, out var dz);
        var s1 = ((bx - ax) * (cz - az)) - ((bz - az) * (cx - ax));
        var s2 = ((bx - ax) * (dz - az)) - ((bz - az) * (dx - ax));
        var s3 = ((dx - cx) * (az - cz)) - ((dz - cz) * (ax - cx));
        var s4 = ((dx - cx) * (bz - cz)) - ((dz - cz) * (bx - cx));
        // Near-zero orientations mean the segments touch or lie on one line, which does not count
        // as crossing. Otherwise each segment's ends must lie on opposite sides of the other.
        if (Math.Abs(s1) <= 1e-4f || Math.Abs(s2) <= 1e-4f || Math.Abs(s3) <= 1e-4f || Math.Abs(s4) <= 1e-4f)
        {
            return false;
        }

        return (s1 > 0f) != (s2 > 0f) && (s3 > 0f) != (s4 > 0f);
    }

    private static bool SameEdge(Vert a, Vert b, Vert c, Vert d) => (a.Equals(c) && b.Equals(d)) || (a.Equals(d) && b.Equals(c));

    private bool Has(Tile tile, Vert vert)
    {
        for (var i = 0; i < tile.Count; i++)
        {
            if (_verts[tile.At(i)].Equals(vert))
            {
                return true;
            }
        }

        return false;
    }

    private bool Owns(Tile tile, Vert vert) => Has(tile, vert);

    /// <summary>
    /// Counts how many sections use the edge between the two indices, with lo below hi: 1 for a rim
    /// edge, 2 for an interior one. Each call scans every section.
    /// </summary>
    private int EdgeUse(int lo, int hi)
    {
        var count = 0;
        foreach (var tile in _tiles)
        {
            for (var i = 0; i < tile.Count; i++)
            {
                var from = tile.At(i);
                var to = tile.At((i + 1) % tile.Count);
                if (Math.Min(from, to) == lo && Math.Max(from, to) == hi)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The average of the corners, which gives the centroid for triangles and squares alike.
    /// </summary>
    private void Centroid(Tile tile, out float x, out float z)
    {
        var sx = 0f;
        var sz = 0f;
        for (var i = 0; i < tile.Count; i++)
        {
            World(_verts[tile.At(i)], out var vx, out var vz);
            sx += vx;
            sz += vz;
        }

        x = sx / tile.Count;
        z = sz / tile.Count;
    }

    private TileShape Shape(Tile tile, float wear)
    {
        World(_verts[tile.A], out var ax, out var az);
        World(_verts[tile.B], out var bx, out var bz);
        World(_verts[tile.C], out var cx, out var cz);
        float dx = 0f;
        float dz = 0f;
        // Triangles leave the D position at 0,0.
        if (tile.Square)
        {
            World(_verts[tile.D], out dx, out dz);
        }

        return new TileShape(tile.Square, tile.A, tile.B, tile.C, tile.D, ax, az, bx, bz, cx, cz, dx, dz, wear);
    }

    private static TileShape ShapeOf(bool square, int a, int b, int c, int d, Vert va, Vert vb, Vert vc, Vert vd)
    {
        World(va, out var ax, out var az);
        World(vb, out var bx, out var bz);
        World(vc, out var cx, out var cz);
        World(vd, out var dx, out var dz);
        return new TileShape(square, a, b, c, d, ax, az, bx, bz, cx, cz, dx, dz, wear: 1f);
    }

    /// <summary>
    /// Returns the existing index for a known point, or appends the point. Indices never change
    /// once given.
    /// </summary>
    private int Intern(Vert vert)
    {
        if (_index.TryGetValue(vert, out var existing))
        {
            return existing;
        }

        var index = _verts.Count;
        _verts.Add(vert);
        _index[vert] = index;
        return index;
    }

    /// <summary>
    /// Rebuilds the cached counts and the summed section health from scratch. Every change to the
    /// tile lists needs this afterwards, or TriangleCount, SquareCount and SectionHealth go stale.
    /// </summary>
    private void Recount()
    {
        var triangles = 0;
        var squares = 0;
        var health = 0;
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (_tiles[i].Square)
            {
                squares++;
            }
            else
            {
                triangles++;
            }

            health += _tileHp[i];
        }

        TriangleCount = triangles;
        SquareCount = squares;
        SectionHealth = health;
    }

    private static void World(Vert vert, out float x, out float z)
    {
        // The plane position of a lattice point is x = (M + N·Sqrt3)/2 and z = (P + Q·Sqrt3)/2.
        // Example: (2,0,0,2) lies at (1, Sqrt3).
        x = ((vert.M + (vert.N * Sqrt3)) * 0.5f);
        z = ((vert.P + (vert.Q * Sqrt3)) * 0.5f);
    }

    /// <summary>
    /// The rotations divide by two. An odd value would leave the integer lattice, so this throws
    /// instead of rounding.
    /// </summary>
    private static int Half(int value)
    {
        if ((value & 1) != 0)
        {
            throw new InvalidOperationException("tile coordinate drifted off the even lattice");
        }

        return value / 2;
    }

    // 60 degree turns on the lattice; Half refuses any coordinate that would leave it.
    private static Vert Rot60(Vert v) => new Vert(
        Half(v.M - (3 * v.Q)),
        Half(v.N - v.P),
        Half((3 * v.N) + v.P),
        Half(v.M + v.Q));

    /// <summary>
    /// The inverse of Rot60: a turn of 60 degrees the other way.
    /// </summary>
    private static Vert RotM60(Vert v) => new Vert(
        Half(v.M + (3 * v.Q)),
        Half(v.N + v.P),
        Half((-3 * v.N) + v.P),
        Half(-v.M + v.Q));

    /// <summary>
    /// A quarter turn that maps (x, z) to (-z, x). It needs no halving, so any point can be turned.
    /// </summary>
    private static Vert Rot90(Vert v) => new Vert(-v.P, -v.Q, v.M, v.N);
}
