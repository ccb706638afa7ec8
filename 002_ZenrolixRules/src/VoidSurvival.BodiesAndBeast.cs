/*
 * Holds the survivors' side of the vessel rules: supply counters, hull repair, injury and raising
 * of fallen bodies, saving and loading the whole state, and the beast's turn. Advance in the main
 * part calls StepZenrolix on every quarter-second substep, and AdvanceBody calls StepRaise while a
 * body is down. The beast moves between several states: circling, a windup in which it aims at a
 * rim section, a gnaw that takes section health and platform integrity, hunting whoever has been
 * out in the water longest, recoil after being wounded, and dissolving at zero health. Write and
 * Read must keep the same field order. Every change to the tile lists ends with Recount so the
 * cached totals stay current.
 */
using System;
using System.IO;


namespace Zenrolix.Rules;

public sealed partial class VoidSurvival
{
    // ----------------------------------------------------------- the survivors -

    /// <summary>Set when the lead plays with a companion: the lead can then always be lifted, and the beast may raise it.</summary>
    public bool Companion { get; set; }

    // ---------------------------------------------------------------- supplies -

    public void CatchEther(int amount = 1)
    {
        // Zero or negative amounts are ignored, so this method can only add ether.
        if (amount > 0)
        {
            Ether += amount;
        }
    }

    public void CatchAsh(int amount = 1)
    {
        // Same guard as CatchEther: only positive amounts add ash.
        if (amount > 0)
        {
            Ash += amount;
        }
    }

    public void TakeLoosh(int amount) => TakeLoosh(amount, Lead);

    /// <summary>
    /// Loosh is one shared pool, and the catcher only decides who gets the matching health. A
    /// fallen catcher still adds to the pool but is not healed, so loosh cannot bring a body back.
    /// Example: a catcher at 97 health taking 6 adds 6 to the pool, and its health stops at 100.
    /// </summary>
    public void TakeLoosh(int amount, Body catcher)
    {
        if (amount <= 0)
        {
            return;
        }

        Loosh += amount;
        if (!catcher.Gone)
        {
            catcher.Health = Math.Min(MaxHealth, catcher.Health + amount);
        }
    }

    public bool SpendLoosh(int amount)
    {
        // Refuses non-positive amounts and never lets the pool go negative. When it returns false,
        // nothing is spent.
        if (amount <= 0 || Loosh < amount)
        {
            return false;
        }

        Loosh -= amount;
        return true;
    }

    /// <summary>Burn one ash for loosh.</summary>
    public bool TryGenerate()
    {
        // One ash becomes GenerateYield (6) loosh through TakeLoosh, so the lead is also healed by
        // up to 6.
        if (Ash < 1)
        {
            return false;
        }

        Ash -= 1;
        TakeLoosh(GenerateYield);
        return true;
    }

    /// <summary>Chart the vessel once, for one ash and one ether.</summary>
    public bool TryChart()
    {
        // Charting happens once: after Charted is set, every later call returns false without
        // spending.
        if (Charted || Ash < ChartAshCost || Ether < ChartEtherCost)
        {
            return false;
        }

        Ash -= ChartAshCost;
        Ether -= ChartEtherCost;
        Charted = true;
        return true;
    }

    /// <summary>Spend one ether on the nearest damaged section in reach: it is whole again.</summary>
    public bool TryRepair() => TryRepair(Lead);

    public bool TryRepair(Body body)
    {
        // Searches damaged sections whose centroid lies within RepairRange (4) of the body,
        // comparing squared distances. Starting nearest at 16 both sets the range and lets a
        // section at exactly 4 qualify. Ties go to the later section in the list, because the test
        // skips only sections that are strictly farther.
        if (Ether < 1 || _tiles.Count == 0)
        {
            return false;
        }

        var pick = -1;
        var nearest = RepairRange * RepairRange;
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (_tileHp[i] >= TileMax(i))
            {
                continue;
            }

            Centroid(_tiles[i], out var x, out var z);
            var dx = x - body.X;
            var dz = z - body.Z;
            var d = (dx * dx) + (dz * dz);
            if (d > nearest)
            {
                continue;
            }

            nearest = d;
            pick = i;
        }

        if (pick < 0)
        {
            return false;
        }

        // Ether is spent only after a section is found. The section returns to its own maximum:
        // 2100 for a plated one, 700 for an unplated one. Integrity regains IntegrityRestore (30),
        // capped at MaxIntegrity.
        Ether -= 1;
        _tileHp[pick] = TileMax(pick);
        if (PlatformIntegrity < MaxIntegrity)
        {
            PlatformIntegrity = Math.Min(MaxIntegrity, PlatformIntegrity + IntegrityRestore);
        }

        Recount();
        return true;
    }

    // A halo halves every bite, the second halo cuts it to a third.
    public void Bite(int amount) => Bite(Lead, amount);

    public void Bite(Body body, int amount)
    {
        // Bodies already at zero are not bitten further, and non-positive amounts do nothing.
        if (amount <= 0 || body.Health <= 0)
        {
            return;
        }

        // Rounding is upward, so a bite never shrinks to zero. Under one halo 5 damage becomes 3,
        // under the second it becomes 2, and 1 damage stays 1 either way. The second halo replaces
        // the first rather than stacking with it.
        if (HasTool(Tool.HaloTwo))
        {
            amount = (amount + 2) / 3;
        }
        else if (HasTool(Tool.Halo))
        {
            amount = (amount + 1) / 2;
        }

        body.Health = Math.Max(0, body.Health - amount);
    }

    // --------------------------------------------------- fallen bodies, raised -

    /// <summary>
    /// Whether a fallen body can be raised at all: on the deck and not adrift, with
    /// someone still standing to do it.
    /// </summary>
    public bool CanBeLifted(Body body)
    {
        // A body adrift or off the platform cannot be raised. With a companion playing, the lead
        // qualifies on deck even when alone, since the beast can raise it; otherwise another
        // living body must be in the list, and gone bodies never count as helpers. ReformAfter
        // uses this answer: a liftable body waits FallenWait (45 s) for a rescue before reforming
        // on its own, while an unliftable one waits only ReformTime (10 s).
        if (body.Adrift || !Inside(body))
        {
            return false;
        }

        if (Companion && body.Id == LeadId)
        {
            return true;
        }

        foreach (var held in _bodies)
        {
            if (!ReferenceEquals(held, body) && !held.Gone)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>How long a fallen body waits before it reforms on its own.</summary>
    public float ReformAfter(Body body) => CanBeLifted(body) ? FallenWait : ReformTime;

    public bool TryRaise(Body raiser, Body fallen)
    {
        // All preconditions sit in one test: the fallen body must be down and not already claimed,
        // and the raiser must be alive and not diving. Only the claim is made here. The three
        // seconds of progress run in StepRaise, which also cancels the raising if the raiser
        // leaves.
        if (!fallen.Gone || raiser.Gone || raiser.Diving || fallen.RaisedBy != 0 || !CanBeLifted(fallen))
        {
            return false;
        }

        // Starting needs RaiseReach (1.8). StepRaise keeps a raising going until the raiser is
        // more than 2.5 away, so small steps apart do not break it.
        if (Distance(raiser, fallen) > RaiseReach)
        {
            return false;
        }

        fallen.RaisedBy = raiser.Id;
        fallen.Raising = 0f;
        return true;
    }

    /// <summary>Let the beast raise the fallen lead when playing with a companion.</summary>
    public bool NessRaises(Body fallen)
    {
        // Only the lead, and only with a companion. RaisedBy becomes NessId (-1), which StepRaise
        // treats as needing no raiser nearby.
        if (!Companion || !fallen.Gone || fallen.Id != LeadId || fallen.RaisedBy != 0 || !CanBeLifted(fallen))
        {
            return false;
        }

        fallen.RaisedBy = NessId;
        fallen.Raising = 0f;
        return true;
    }

    private static float Distance(Body a, Body b)
        => MathF.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Z - b.Z) * (a.Z - b.Z)));

    private bool StepRaise(Body body, float seconds)
    {
        // A raising by the beast, with a companion playing, skips the raiser checks. In every
        // other case the raiser is looked up by Id. A NessId claim without a companion finds no
        // raiser and is cancelled, just like a raiser who fell, dove, left or moved more than 2.5
        // away. Returning false lets AdvanceBody go on counting Faded in the same call.
        if (body.RaisedBy != NessId || !Companion)
        {
            var raiser = body.RaisedBy == NessId ? null : FindBody(body.RaisedBy);
            if (raiser == null || raiser.Gone || raiser.Diving || Distance(raiser, body) > 2.5f)
            {
                body.RaisedBy = 0;
                body.Raising = 0f;
                return false;
            }
        }

        // While the total is under RaiseTime the body is still being raised, and returning true
        // stops the fade clock. Example: three advances of 1 s reach 3.0 and complete the raising;
        // 2.9 s in total does not.
        body.Raising += seconds;
        if (body.Raising < RaiseTime)
        {
            return true;
        }

        // Completion restores RaiseHealth (60), clears the fade, the claim and the exposure, and
        // sets WasRaised. AdvanceBody clears WasRaised only while a body is down, so after a raise
        // the flag stays set until the body next falls.
        body.Health = RaiseHealth;
        body.Faded = 0f;
        body.RaisedBy = 0;
        body.Raising = 0f;
        body.Exposure = 0f;
        body.WasRaised = true;
        return true;
    }

    /// <summary>Hand a raising's progress between instances alongside the rest of the vessel.</summary>
    public void WriteRaising(BinaryWriter w)
    {
        // Layout: a count, then for each body its Id, RaisedBy, Raising and WasRaised. ReadRaising
        // reads them in the same order.
        w.Write(_bodies.Count);
        foreach (var body in _bodies)
        {
            w.Write(body.Id);
            w.Write(body.RaisedBy);
            w.Write(body.Raising);
            w.Write(body.WasRaised);
        }
    }

    public void ReadRaising(BinaryReader r)
    {
        // Records for Ids with no body here are still read in full, so the stream stays aligned,
        // and then dropped. Bodies absent from the stream keep their current values.
        var count = r.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var id = r.ReadInt32();
            var raisedBy = r.ReadInt32();
            var raising = r.ReadSingle();
            var wasRaised = r.ReadBoolean();
            var body = FindBody(id);
            if (body == null)
            {
                continue;
            }

            body.RaisedBy = raisedBy;
            body.Raising = raising;
            body.WasRaised = wasRaised;
        }
    }

    public void Mend(Body body, int amount)
    {
        // Mending cannot revive: a body at zero stays down, and health is capped at MaxHealth.
        if (amount <= 0 || body.Health <= 0)
        {
            return;
        }

        body.Health = Math.Min(MaxHealth, body.Health + amount);
    }

    // ------------------------------------------------------------ persistence -

    public void Write(BinaryWriter w)
    {
        // The field order here is the save format and must match Read exactly. Vertices come first
        // because tiles store vertex indices. Raising progress and the per-body move and hunger
        // clocks are not part of this stream.
        w.Write(_verts.Count);
        foreach (var vert in _verts)
        {
            w.Write(vert.M);
            w.Write(vert.N);
            w.Write(vert.P);
            w.Write(vert.Q);
        }

        w.Write(_tiles.Count);
        for (var i = 0; i < _tiles.Count; i++)
        {
            var tile = _tiles[i];
            w.Write(tile.Square);
            w.Write(tile.A);
            w.Write(tile.B);
            w.Write(tile.C);
            w.Write(tile.D);
            w.Write(_tileHp[i]);
            w.Write(_tileCore[i]);
            w.Write((byte)_tileStation[i]);
            w.Write(_tilePlated[i]);
        }

        w.Write(_bodies.Count);
        foreach (var body in _bodies)
        {
            w.Write(body.Id);
            w.Write(body.X);
            w.Write(body.Z);
            w.Write(body.Health);
            w.Write(body.Landed);
            w.Write(body.Adrift);
            w.Write(body.Exposure);
            w.Write(body.Diving);
            w.Write(body.Faded);
        }

        w.Write(PlatformIntegrity);
        w.Write(FilamentPresent);
        w.Write(FilamentHeld);
        w.Write(WardActive);
        w.Write(Ether);
        w.Write(Ash);
        w.Write(Loosh);
        w.Write(Charted);
        w.Write(Scales);
        Beast.Write(w);
        WriteCraft(w);
        w.Write(_respawnClock);
    }

    public void Read(BinaryReader r)
    {
        // Rebuilding through Intern in saved order gives each vertex back its saved index, which
        // the tiles read next refer to.
        _verts.Clear();
        _index.Clear();
        var vertexCount = r.ReadInt32();
        for (var i = 0; i < vertexCount; i++)
        {
            Intern(new Vert(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
        }

        _tiles.Clear();
        _tileHp.Clear();
        _tileCore.Clear();
        _tileStation.Clear();
        _tilePlated.Clear();
        var tileCount = r.ReadInt32();
        for (var i = 0; i < tileCount; i++)
        {
            var square = r.ReadBoolean();
            var tile = new Tile(square, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            var hp = r.ReadInt32();
            var core = r.ReadBoolean();
            var station = (Station)r.ReadByte();
            AddTile(tile, hp, core, station, r.ReadBoolean());
        }

        // Existing Body objects are reused by Id, so references callers hold stay valid and keep
        // their move debt and hunger clocks. Ids not in the save are dropped, new Ids get a fresh
        // body, and the first body read becomes Lead.
        var known = new System.Collections.Generic.List<Body>(_bodies);
        _bodies.Clear();
        var bodyCount = r.ReadInt32();
        for (var i = 0; i < bodyCount; i++)
        {
            var id = r.ReadInt32();
            var body = known.Find(b => b.Id == id) ?? new Body(id, 0f, 0f);
            body.X = r.ReadSingle();
            body.Z = r.ReadSingle();
            body.Health = r.ReadInt32();
            body.Landed = r.ReadBoolean();
            body.Adrift = r.ReadBoolean();
            body.Exposure = r.ReadSingle();
            body.Diving = r.ReadBoolean();
            body.Faded = r.ReadSingle();
            _bodies.Add(body);
        }

        if (_bodies.Count == 0)
        {
            // A save without bodies: the one body it always had.
            _bodies.Add(new Body(LeadId, StartX, StartZ));
        }

        PlatformIntegrity = r.ReadInt32();
        FilamentPresent = r.ReadBoolean();
        FilamentHeld = r.ReadInt32();
        WardActive = r.ReadBoolean();
        Ether = r.ReadInt32();
        Ash = r.ReadInt32();
        Loosh = r.ReadInt32();
        Charted = r.ReadBoolean();
        Scales = r.ReadInt32();
        // Beast and craft state follow in the same order Write used. Recount then rebuilds the
        // triangle, square and section-health totals from the loaded tiles.
        Beast.Read(r);
        ReadCraft(r);
        _respawnClock = r.ReadSingle();
        Recount();
    }

    // ----------------------------------------------------------------- helpers -

    private bool UnderAnyBody(Tile tile)
    {
        // A body counts as standing on a section when its point lies inside the section or on its
        // edges. Gone bodies count too.
        foreach (var body in _bodies)
        {
            if (Covers(tile, body.X, body.Z))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Drive the beast off: it recoils for a while before it circles again.</summary>
    public bool DriveOffZenrolix()
    {
        // Refused when the beast is absent or already recoiling, so repeated calls do not restart
        // the recoil clock.
        if (!Beast.Present || Beast.Current == Zenrolix.Mood.Recoiling)
        {
            return false;
        }

        Recoil();
        return true;
    }

    /// <summary>Wound the beast directly. At zero it dissolves instead of recoiling, and leaves four scales.</summary>
    public int WoundZenrolix(int damage)
    {
        // Every hit adds to both the beast's lost Health and the encounter's Wound total. While
        // the beast lives, the return value is 0 even when the hit drives it off; only the killing
        // hit returns the harvest.
        if (damage <= 0 || !Beast.Present)
        {
            return 0;
        }

        Beast.Health = Math.Max(0, Beast.Health - damage);
        Beast.Wound += damage;
        if (Beast.Health > 0)
        {
            // When Wound reaches EncounterWound the beast is driven off for one scale, and Recoil
            // clears Wound so the next encounter starts over. A gnaw being wound up is cancelled
            // by rolling a fresh gnaw time.
            if (Beast.Wound >= Zenrolix.EncounterWound)
            {
                var gnawing = Beast.Current == Zenrolix.Mood.Gnawing;
                Beast.DrivenOff++;
                Scales += 1;
                Recoil();
                if (gnawing)
                {
                    Beast.NextGnaw = Beast.RollGnaw();
                }
            }

            return 0;
        }

        // At zero the beast dissolves for ReturnTime, and StepZenrolix later revives it at full
        // health.
        Beast.Current = Zenrolix.Mood.Dissolved;
        Beast.Clock = Zenrolix.ReturnTime;
        Beast.TargetId = 0;
        Beast.Defeats++;
        Scales += Zenrolix.HarvestYield;
        return Zenrolix.HarvestYield;
    }

    /// <summary>
    /// Clears the target, the bite timer and the accumulated wound, and starts the recoil
    /// countdown.
    /// </summary>
    private void Recoil()
    {
        Beast.Current = Zenrolix.Mood.Recoiling;
        Beast.Clock = Zenrolix.RecoilTime;
        Beast.TargetId = 0;
        Beast.BiteClock = 0f;
        Beast.Wound = 0;
    }

    private void StepZenrolix(float step)
    {
        // Exposure grows for whoever is out in the water.
        foreach (var body in _bodies)
        {
            // Exposure grows only for a living body that is neither diving nor landed and is
            // either adrift or off the platform. Any other state resets it to zero, so stepping
            // back aboard ends the hunt on that body.
            var exposed = body.Health > 0 && !body.Diving && !body.Landed && (body.Adrift || !Inside(body));
            body.Exposure = exposed ? body.Exposure + step : 0f;
        }

        var c = Beast;
        if (c.Current == Zenrolix.Mood.Dissolved)
        {
            // While the beast is dissolved nothing else runs: no hunting and no gnaw countdown.
            c.Clock -= step;
            if (c.Clock > 0f)
            {
                return;
            }

            c.Health = Zenrolix.MaxHealth;
            c.Wound = 0;
            c.Current = Zenrolix.Mood.Circling;
            c.NextGnaw = c.RollGnaw();
            return;
        }

        if (c.Current == Zenrolix.Mood.Recoiling)
        {
            // The gnaw timer keeps counting during recoil but never drops below GnawWindup. After
            // recoiling, the beast at most goes straight into its windup, so it never gnaws
            // without aiming first.
            c.NextGnaw = MathF.Max(Zenrolix.GnawWindup, c.NextGnaw - step);
            c.Clock -= step;
            if (c.Clock <= 0f)
            {
                c.Current = Zenrolix.Mood.Circling;
            }

            return;
        }

        // The most exposed body past ArriveDelay is hunted. On equal exposure the earlier body in
        // the list keeps the claim, because the comparison is strict. Hunting pauses the gnaw
        // countdown entirely.
        Body? target = null;
        foreach (var body in _bodies)
        {
            if (body.Exposure >= Zenrolix.ArriveDelay && (target == null || body.Exposure > target.Exposure))
            {
                target = body;
            }
        }
        if (target != null)
        {
            c.Current = Zenrolix.Mood.Hunting;
            c.TargetId = target.Id;
            // One bite lands per BiteInterval of accumulated hunt time. The loop pays out every
            // whole interval and keeps the remainder.
            c.BiteClock += step;
            while (c.BiteClock >= Zenrolix.BiteInterval)
            {
                c.BiteClock -= Zenrolix.BiteInterval;

                // The ward softens its bite on bodies too.
                Bite(target, WardActive ? Zenrolix.WardedBiteDamage : Zenrolix.BiteDamage);
            }

            return;
        }

        // With no one to hunt, the bite timer resets so the next hunt starts with a full interval.
        c.TargetId = 0;
        c.BiteClock = 0f;
        c.NextGnaw -= step;
        if (c.NextGnaw > Zenrolix.GnawWindup)
        {
            c.Current = Zenrolix.Mood.Circling;
            return;
        }

        // The beast aims once on entering the windup. A hunt that interrupts the windup changes
        // the mood, so the aim is taken again when the windup resumes.
        if (c.Current != Zenrolix.Mood.Gnawing)
        {
            c.Current = Zenrolix.Mood.Gnawing;
            AimGnaw();
        }

        if (c.NextGnaw > 0f)
        {
            return;
        }

        // Gnaw strikes the aimed point, and a new roll starts the next cycle.
        Gnaw();
        c.Current = Zenrolix.Mood.Circling;
        c.NextGnaw = c.RollGnaw();
    }

    /// <summary>Index of an outer section no body stands on, or -1 if none.</summary>
    private int OuterSection()
    {
        // A rim section is one with at least one edge used by only one section. Sections a body
        // stands on are left out, so the beast never removes the floor from under someone.
        // Beast.Pick chooses among the rest by their count.
        var outer = new System.Collections.Generic.List<int>();
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (UnderAnyBody(_tiles[i]))
            {
                continue;
            }

            var tile = _tiles[i];
            for (var e = 0; e < tile.Count; e++)
            {
                var from = tile.At(e);
                var to = tile.At((e + 1) % tile.Count);
                if (EdgeUse(Math.Min(from, to), Math.Max(from, to)) != 1)
                {
                    continue;
                }

                outer.Add(i);
                break;
            }
        }

        return outer.Count == 0 ? -1 : outer[Beast.Pick(outer.Count)];
    }

    /// <summary>
    /// With no free rim section, GnawX and GnawZ keep their last values, and Gnaw then looks for a
    /// free section again.
    /// </summary>
    private void AimGnaw()
    {
        var pick = OuterSection();
        if (pick < 0)
        {
            return;
        }

        Centroid(_tiles[pick], out var x, out var z);
        Beast.GnawX = x;
        Beast.GnawZ = z;
    }

    /// <summary>
    /// The centroid of the outer section that <paramref name="id"/> picks, counted
    /// the same way on every instance. False if there is no outer section.
    /// </summary>
    internal bool LatchPoint(int id, out float x, out float z)
    {
        x = 0f;
        z = 0f;
        // Unlike OuterSection, this ignores bodies, so every instance with the same tile list
        // builds the same list. When any rim section sits at index HexSides or beyond, the rim
        // sections in the first HexSides list positions are dropped.
        var outer = new System.Collections.Generic.List<int>();
        for (var i = 0; i < _tiles.Count; i++)
        {
            var tile = _tiles[i];
            for (var e = 0; e < tile.Count; e++)
            {
                var from = tile.At(e);
                var to = tile.At((e + 1) % tile.Count);
                if (EdgeUse(Math.Min(from, to), Math.Max(from, to)) != 1)
                {
                    continue;
                }

                outer.Add(i);
                break;
            }
        }

        // Leave the six starting sections out while any other section is open.
        if (outer.Exists(i => i >= HexSides))
        {
            // Another open section stays behind the starting six, so at least one section always
            // remains.
            outer.RemoveAll(i => i < HexSides && outer.Count > 1);
        }

        if (outer.Count == 0)
        {
            return false;
        }

        // The id chooses by remainder: id 7 with three rim sections takes index 1.
        var pick = id % outer.Count;
        Centroid(_tiles[outer[pick]], out x, out z);
        return true;
    }

    /// <summary>Bite the section covering a point supplied by the host.</summary>
    internal void GnawAt(float x, float z, int bite)
    {
        // Only the first section in list order that covers the point is bitten, and unlike Gnaw
        // this costs no integrity. A point over open water does nothing. Removing a section shifts
        // every later section's index down by one.
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (!Covers(_tiles[i], x, z))
            {
                continue;
            }

            var remaining = _tileHp[i] - bite;
            if (remaining <= 0)
            {
                RemoveTile(i);
            }
            else
            {
                _tileHp[i] = remaining;
            }

            Recount();
            return;
        }
    }

    private void Gnaw()
    {
        // Whole hull gone: nothing to bite.
        if (_tiles.Count == 0)
        {
            return;
        }

        // The aimed section is used only if nobody stands on it; otherwise a fresh free rim
        // section is drawn.
        var pick = -1;
        // Prefer the section at the point the beast aimed at, unless a body stands on it.
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (Covers(_tiles[i], Beast.GnawX, Beast.GnawZ) && !UnderAnyBody(_tiles[i]))
            {
                pick = i;
                break;
            }
        }

        // Otherwise any outer section no body stands on.
        if (pick < 0)
        {
            pick = OuterSection();
        }

        if (pick < 0)
        {
            return;
        }

        // With SectionBite at 350 and SectionHealthMax at 700, an unplated section survives its
        // first gnaw at 350 and is removed by the second.
        var remaining = _tileHp[pick] - SectionBite;
        if (remaining <= 0)
        {
            RemoveTile(pick);
        }
        else
        {
            _tileHp[pick] = remaining;
        }

        Recount();

        // Every gnaw weakens the vessel; the ward softens it.
        var damage = WardActive ? WardedPlatformAfflictionDamage : PlatformAfflictionDamage;
        // Integrity drops even when the bitten section survives, and by at least 1 whatever the
        // damage constants are.
        PlatformIntegrity = Math.Max(0, PlatformIntegrity - Math.Max(1, damage));
    }
}
