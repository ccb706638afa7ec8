/*
 * Covers crafting and stations: supply accounting, placing and removing stations, tool recipes,
 * weapons, tonics, section plating, and the timed work stations do in StepCraft. Stations sit on
 * sections through _tileStation, one of five lists that AddTile and RemoveTile keep in step, so
 * removing a section also removes its station. The checks that can refuse return their reason as
 * text, and an empty string means go ahead. The Try methods run those checks and pay through Pay
 * only after them. WriteCraft and ReadCraft carry supplies, clocks, tools, shades and debris
 * inside the main save, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenrolix.Rules;

public sealed partial class VoidSurvival
{
    /// <summary>
    /// Glass spent to plate a whole section. TryDismantle gives the same amount back.
    /// </summary>
    public const int PlateCost = 2;
    /// <summary>
    /// A plated section's maximum is SectionHealthMax times this, so 700 becomes 2100.
    /// </summary>
    public const int PlateFactor = 3;

    /// <summary>
    /// A snapshot for drawing. Tile is the section's list index at the time of the call, and it
    /// goes stale once any section is removed.
    /// </summary>
    public readonly struct StationView
    {
        public StationView(Station kind, int tile, float x, float z, float progress)
        {
            Kind = kind;
            Tile = tile;
            X = x;
            Z = z;
            Progress = progress;
        }

        public Station Kind { get; }
        public int Tile { get; }
        public float X { get; }
        public float Z { get; }
        public float Progress { get; }
    }

    /// <summary>
    /// The loom and condenser clocks are saved. The sentinel, hearth and tonic clocks start from
    /// zero after a load.
    /// </summary>
    private float _loomClock;
    private float _condenserClock;
    private float _sentinelClock;
    private float _hearthClock;
    private float _tonicClock;

    /// <summary>
    /// Shots the sentinels put up, for the client to draw: the post's x and z,
    /// then the struck shade's x, y and z.
    /// </summary>
    public readonly List<(float, float, float, float, float)> Volleys = new List<(float, float, float, float, float)>();

    // A hearth keeps a little tonic skimmed off at all times, up to three.
    public int Tonics { get; private set; }

    /// <summary>
    /// Values outside 0 to TonicMax are clamped rather than refused.
    /// </summary>
    public void SetTonics(int tonics) => Tonics = Math.Clamp(tonics, 0, Crafting.TonicMax);

    /// <summary>Drink one: forty health back for a living, hurt body.</summary>
    public bool TryDrink(Body body, out string why)
    {
        why = "";
        if (Tonics <= 0)
        {
            // The reason depends on whether a hearth stands, since only a hearth produces tonics.
            why = HasStation(Station.Hearth) ? "no tonic yet: the hearth simmers one a minute (2 ash)" : "no tonic: a hearth simmers them";
            return false;
        }

        // Full and fallen bodies are refused, so a tonic cannot revive and is not spent on a body
        // at full health.
        if (body.Health >= MaxHealth || body.Health <= 0)
        {
            why = "nothing to mend";
            return false;
        }

        Tonics--;
        // A tonic restores TonicHeal, 40, capped at MaxHealth.
        body.Health = Math.Min(MaxHealth, body.Health + Crafting.TonicHeal);
        why = $"a tonic: warm, and sweet ({Tonics} left)";
        return true;
    }

    public int Glass { get; private set; }
    public int Echoes { get; private set; }
    public int WayEchoes { get; private set; }
    public int BowCharge { get; private set; }
    public int Cores { get; private set; }
    public int Prisms { get; private set; }

    /// <summary>
    /// These setters floor at zero.
    /// </summary>
    public void SetCores(int cores) => Cores = Math.Max(0, cores);

    public void SetPrisms(int prisms) => Prisms = Math.Max(0, prisms);
    public int Silk { get; private set; }

    public void SetSilk(int silk) => Silk = Math.Max(0, silk);

    /// <summary>The bow's current pull: 0 none, 1 ether bow, 2 prism bow. Held is the whole requirement.</summary>
    public int BowLevel => _tools.Contains(Tool.BowTwo) ? 2 : _tools.Contains(Tool.Bow) ? 1 : 0;

    /// <summary>The vow's current keeping: 0 none, 1 the vow, 2 the eternal vow. Held is the whole requirement.</summary>
    public int VowLevel => _tools.Contains(Tool.VowTwo) ? 2 : _tools.Contains(Tool.Vow) ? 1 : 0;

    /// <summary>
    /// The tempered blade takes precedence when both are held.
    /// </summary>
    public int BladeLevel => _tools.Contains(Tool.BladeTwo) ? 2 : _tools.Contains(Tool.Blade) ? 1 : 0;

    /// <summary>Cut at what the player is turned toward. Any failure comes back as a note.</summary>
    public int Sweep(Body body, float lookX, float lookZ, out string note)
    {
        note = "";
        if (BladeLevel == 0)
        {
            note = "make the ward blade at the workbench";
            return 0;
        }

        // Level 2 swaps in the tempered reach, arc and damage as a set.
        var tempered = BladeLevel == 2;
        var struck = Shades.Sweep(body.X, body.Z, lookX, lookZ, tempered ? Crafting.BladeTwoReach : Crafting.BladeReach, tempered ? Crafting.BladeTwoArc : Crafting.BladeArc, tempered ? Crafting.BladeTwoDamage : Crafting.BladeDamage);
        // Drops from shades killed by this sweep are granted at once instead of waiting for the
        // next Advance.
        GatherDrops();
        note = struck == 0 ? "the blade cuts the air" : Shades.LastStrike;
        return struck;
    }

    /// <summary>Take in whatever was struck out this step.</summary>
    public void GatherDrops()
    {
        // Each pair from Shades.TakeDrops goes through Grant, which ignores non-positive amounts.
        foreach (var (kind, amount) in Shades.TakeDrops())
        {
            Grant(kind, amount);
        }
    }

    /// <summary>Best lance held: 0 bare, 1 lance, 2 lance II, 3 lance III.</summary>
    public int LanceLevel => _tools.Contains(Tool.LanceThree) ? 3 : _tools.Contains(Tool.LanceTwo) ? 2 : _tools.Contains(Tool.Lance) ? 1 : 0;

    /// <summary>The way down toll: seven with an anchor, twelve without.</summary>
    public int DiveToll => HasStation(Station.Anchor) ? Crafting.AnchoredDiveToll : Crafting.DiveToll;

    /// <summary>How near debris must be to count: twice as far with an anchor.</summary>
    public float DebrisReach => HasStation(Station.Anchor) ? 2f : 1f;

    /// <summary>
    /// The five lists stay aligned by index. Every add and remove touches all of them, so one index
    /// means the same section in each list.
    /// </summary>
    private void AddTile(Tile tile, int hp, bool core, Station station, bool plated = false)
    {
        _tiles.Add(tile);
        _tileHp.Add(hp);
        _tileCore.Add(core);
        _tileStation.Add(station);
        _tilePlated.Add(plated);
    }

    /// <summary>
    /// Example: an unplated section tops out at 700, a plated one at 2100.
    /// </summary>
    private int TileMax(int index) => _tilePlated[index] ? SectionHealthMax * PlateFactor : SectionHealthMax;

    public int PlatedCount => _tilePlated.Count(p => p);

    /// <summary>
    /// Later sections move down one index. Callers follow with Recount.
    /// </summary>
    private void RemoveTile(int index)
    {
        _tiles.RemoveAt(index);
        _tileHp.RemoveAt(index);
        _tileCore.RemoveAt(index);
        _tileStation.RemoveAt(index);
        _tilePlated.RemoveAt(index);
    }

    /// <summary>
    /// Kinds without a case count as zero, which makes any positive cost in them unaffordable.
    /// </summary>
    public int Count(Supply kind) => kind switch
    {
        Supply.Ether => Ether,
        Supply.Ash => Ash,
        Supply.Loosh => Loosh,
        Supply.Filament => FilamentHeld,
        Supply.Glass => Glass,
        Supply.Echo => Echoes,
        Supply.WayEcho => WayEchoes,
        Supply.Scale => Scales,
        Supply.Core => Cores,
        Supply.Prism => Prisms,
        Supply.Silk => Silk,
        _ => 0,
    };

    /// <summary>
    /// Non-positive amounts are ignored, so Grant cannot be used to spend.
    /// </summary>
    public void Grant(Supply kind, int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        switch (kind)
        {
            case Supply.Ether: Ether += amount; break;
            case Supply.Ash: Ash += amount; break;
            case Supply.Loosh: Loosh += amount; break;
            case Supply.Filament: FilamentHeld += amount; break;
            case Supply.Glass: Glass += amount; break;
            case Supply.Echo: Echoes += amount; break;
            case Supply.WayEcho: WayEchoes += amount; break;
            case Supply.Scale: Scales += amount; break;
            case Supply.Core: Cores += amount; break;
            case Supply.Prism: Prisms += amount; break;
            case Supply.Silk: Silk += amount; break;
        }
    }

    /// <summary>
    /// Checks each cost line against the current count. An empty cost is always affordable.
    /// </summary>
    public bool CanAfford(Recipe recipe)
    {
        foreach (var (kind, amount) in recipe.Cost)
        {
            if (Count(kind) < amount)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Subtracts without checking, so callers run CanAfford first, as StationBlock and ToolBlock
    /// do.
    /// </summary>
    private void Pay(Recipe recipe)
    {
        foreach (var (kind, amount) in recipe.Cost)
        {
            switch (kind)
            {
                case Supply.Ether: Ether -= amount; break;
                case Supply.Ash: Ash -= amount; break;
                case Supply.Loosh: Loosh -= amount; break;
                case Supply.Filament: FilamentHeld -= amount; break;
                case Supply.Glass: Glass -= amount; break;
                case Supply.Echo: Echoes -= amount; break;
                case Supply.WayEcho: WayEchoes -= amount; break;
                case Supply.Scale: Scales -= amount; break;
                case Supply.Core: Cores -= amount; break;
                case Supply.Prism: Prisms -= amount; break;
                case Supply.Silk: Silk -= amount; break;
            }
        }
    }

    public bool HasTool(Tool tool) => _tools.Contains(tool);

    public bool HasStation(Station kind) => StationCount(kind) > 0;

    /// <summary>
    /// Counts the sections carrying that station in one linear pass. HasStation and the station
    /// checks in each step all rely on it.
    /// </summary>
    public int StationCount(Station kind)
    {
        var count = 0;
        foreach (var station in _tileStation)
        {
            if (station == kind)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Where every standing station sits, and how full it is.</summary>
    public List<StationView> Stations()
    {
        // Only the loom and the condenser report progress, as a fraction of their clock. Every
        // loom shows the same value because one clock serves all looms.
        var views = new List<StationView>();
        for (var i = 0; i < _tiles.Count; i++)
        {
            var station = _tileStation[i];
            if (station == Station.None)
            {
                continue;
            }

            Centroid(_tiles[i], out var x, out var z);
            var progress = station switch
            {
                Station.Loom => _loomClock / Crafting.LoomInterval,
                Station.Condenser => _condenserClock / Crafting.CondenserInterval,
                _ => 0f,
            };
            views.Add(new StationView(station, i, x, z, Math.Clamp(progress, 0f, 1f)));
        }

        return views;
    }

    /// <summary>Can this station go here, from where the builder stands and what they are looking at? The first thing missing decides.</summary>
    public string StationBlock(Body builder, Station kind, float aimX, float aimZ, out int tile)
    {
        // Checks run in a fixed order, and the first failure is the answer: unknown kind, no
        // section under the aim, core section, occupied section, aim more than 5 units from the
        // builder (25 is 5 squared), a second beacon, then cost. An empty string means the station
        // can be built, and tile then holds the target section.
        tile = -1;
        if (!Crafting.Stations.TryGetValue(kind, out var recipe))
        {
            return "nothing to build";
        }

        // The first section in list order that covers the aim point is taken.
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (Covers(_tiles[i], aimX, aimZ))
            {
                tile = i;
                break;
            }
        }

        if (tile < 0)
        {
            return "look at a section";
        }

        if (_tileCore[tile])
        {
            return "the starting hex stays open";
        }

        if (_tileStation[tile] != Station.None)
        {
            return "that section already holds a station";
        }

        var dx = aimX - builder.X;
        var dz = aimZ - builder.Z;
        if ((dx * dx) + (dz * dz) > 25f)
        {
            return "move closer";
        }

        if (kind == Station.Beacon && HasStation(Station.Beacon))
        {
            return "one beacon is enough";
        }

        return CanAfford(recipe) ? "" : "need " + Crafting.Describe(recipe);
    }

    /// <summary>Take down the station on the section the builder looks at, or else the bare section itself; what was spent on it comes back.</summary>
    public bool TryDismantle(Body builder, float aimX, float aimZ, out string note)
    {
        note = "";
        var tile = -1;
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (Covers(_tiles[i], aimX, aimZ))
            {
                tile = i;
                break;
            }
        }

        if (tile < 0)
        {
            note = "look at a section or a station";
            return false;
        }

        // Same 5-unit limit as building, measured from the builder to the aim point.
        var dx = aimX - builder.X;
        var dz = aimZ - builder.Z;
        if ((dx * dx) + (dz * dz) > 25f)
        {
            note = "move closer";
            return false;
        }

        // A station comes off before its section. Dismantling an occupied section refunds the full
        // station recipe and leaves the section standing.
        var station = _tileStation[tile];
        if (station != Station.None)
        {
            var spent = Crafting.Stations[station];
            foreach (var (kind, amount) in spent.Cost)
            {
                Grant(kind, amount);
            }

            _tileStation[tile] = Station.None;
            // The ward goes out only when the last lantern is gone and the hull has no more than
            // HexSides sections.
            if (station == Station.Lantern && !HasStation(Station.Lantern) && TriangleCount + SquareCount <= HexSides)
            {
                WardActive = false;
            }

            note = $"the {spent.Name} comes apart: {Crafting.Describe(spent)} back";
            return true;
        }

        // Bare core sections and sections with a body on them cannot come down. Any other bare
        // section returns one filament, plus PlateCost glass if it was plated.
        if (_tileCore[tile])
        {
            note = "the starting hex holds the vessel together";
            return false;
        }

        // No section comes down from under a body.
        if (UnderAnyBody(_tiles[tile]))
        {
            note = "someone is standing on it";
            return false;
        }

        var wasPlated = _tilePlated[tile];
        RemoveTile(tile);
        Recount();
        Grant(Supply.Filament, 1);
        if (wasPlated)
        {
            Grant(Supply.Glass, PlateCost);
        }

        note = wasPlated ? $"the section comes apart: 1 filament, {PlateCost} glass back" : "the section comes apart: 1 filament back";
        return true;
    }

    public bool TryBuildStation(Body builder, Station kind, float aimX, float aimZ, out string why)
    {
        // Checks again through StationBlock, so it can be called without a prior check. On
        // refusal, why carries the reason and nothing is spent.
        why = StationBlock(builder, kind, aimX, aimZ, out var tile);
        if (why.Length > 0)
        {
            return false;
        }

        Pay(Crafting.Stations[kind]);
        _tileStation[tile] = kind;
        // A lantern put up lights the ward.
        if (kind == Station.Lantern)
        {
            WardActive = true;
        }

        return true;
    }

    /// <summary>Can this tool be made right now, by this maker? The first thing missing decides, and the answer is words.</summary>
    public string ToolBlock(Tool tool, Body? maker = null)
    {
        // A tool with no recipe gets the same answer as one already held. After that the order is
        // station, prerequisite tool, cost, then distance.
        if (!Crafting.Tools.TryGetValue(tool, out var recipe))
        {
            return "known already";
        }

        if (_tools.Contains(tool))
        {
            return "known already";
        }

        if (recipe.Needs != Station.None && !HasStation(recipe.Needs))
        {
            return "build a " + Crafting.Stations[recipe.Needs].Name + " first";
        }

        if (recipe.NeedsTool != Tool.None && !_tools.Contains(recipe.NeedsTool))
        {
            return "learn the " + Crafting.Tools[recipe.NeedsTool].Name + " first";
        }

        if (!CanAfford(recipe))
        {
            return "need " + Crafting.Describe(recipe);
        }

        // The distance test applies only when a maker is passed and the recipe needs a station.
        // The maker must be within 4 units of the centroid of any such station.
        if (maker != null && recipe.Needs != Station.None && !NearStation(recipe.Needs, maker.X, maker.Z, 4f))
        {
            return "stand at the " + Crafting.Stations[recipe.Needs].Name + " to make it";
        }

        return "";
    }

    public bool TryLearn(Tool tool, out string why, Body? maker = null)
    {
        why = ToolBlock(tool, maker);
        if (why.Length > 0)
        {
            return false;
        }

        // Payment comes only after every check passes. A learned tool stays in the held set.
        Pay(Crafting.Tools[tool]);
        _tools.Add(tool);
        return true;
    }

    /// <summary>
    /// Compares squared distances to the centroid of each matching station; any one close enough
    /// answers true.
    /// </summary>
    public bool NearStation(Station kind, float x, float z, float reach)
    {
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (_tileStation[i] != kind)
            {
                continue;
            }

            Centroid(_tiles[i], out var gx, out var gz);
            var dx = gx - x;
            var dz = gz - z;
            if ((dx * dx) + (dz * dz) <= reach * reach)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One thrust's damage for the best lance held.</summary>
    public int LanceThrust => LanceLevel switch
    {
        3 => Crafting.LanceThreeDamage,
        2 => Crafting.LanceTwoDamage,
        1 => Crafting.LanceDamage,
        _ => 0,
    };

    /// <summary>Fitted once, loosed three times from the one pull of loosh. False with the reason if there is nothing to loose and no loosh either.</summary>
    public bool TryFireBow(out int damage, out string why)
    {
        // Only the plain bow is checked here, and BowLevel then picks the damage.
        damage = 0;
        why = "";
        if (!_tools.Contains(Tool.Bow))
        {
            why = "make the ether bow at the workbench";
            return false;
        }

        // One loosh loads three shots; the charge persists across saves as BowCharge.
        if (BowCharge <= 0)
        {
            // A charge is loaded only when the bow is empty: one loosh gives ShotsPerLoosh shots,
            // and this shot uses one of them. With no loosh the bow refuses and the charge stays
            // at zero.
            if (!SpendLoosh(1))
            {
                why = "the bow needs loosh";
                return false;
            }

            BowCharge = Crafting.ShotsPerLoosh;
        }

        BowCharge--;
        damage = BowLevel == 2 ? Crafting.BowTwoDamage : Crafting.BowDamage;
        return true;
    }

    /// <summary>Spend an ether on the section the looker is turned toward: mend first, plate when already whole.</summary>
    public bool TryMendAt(float aimX, float aimZ, out string why)
    {
        why = "";
        if (!_tools.Contains(Tool.Mend))
        {
            why = "learn mend first";
            return false;
        }

        // The first section covering the aim point decides. A whole section is plated and a
        // damaged one is mended, never both in one call.
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (!Covers(_tiles[i], aimX, aimZ))
            {
                continue;
            }

            if (_tileHp[i] >= TileMax(i))
            {
                if (_tilePlated[i])
                {
                    why = "that section is whole and plated";
                    return false;
                }

                if (Glass < PlateCost)
                {
                    why = $"that section is whole. {PlateCost} glass would plate it";
                    return false;
                }

                // Plating raises the maximum and fills the section to it: 700 of 700 becomes 2100
                // of 2100. Plating does not restore integrity.
                Glass -= PlateCost;
                _tilePlated[i] = true;
                _tileHp[i] = TileMax(i);
                Recount();
                why = "section plated: it can take three gnaws";
                return true;
            }

            if (Ether < 1)
            {
                why = "need ether";
                return false;
            }

            // Mending fills the section to its current maximum for one ether, however much damage
            // it had, and adds 30 integrity capped at MaxIntegrity.
            Ether -= 1;
            _tileHp[i] = TileMax(i);
            // Holding a section together again holds the vessel itself together.
            PlatformIntegrity = Math.Min(MaxIntegrity, PlatformIntegrity + IntegrityRestore);
            Recount();
            return true;
        }

        why = "look at a section";
        return false;
    }

    /// <summary>Within reach of a standing lantern: what keeps the shades at bay around it.</summary>
    public bool NearLantern(float x, float z)
    {
        // Compares the squared distance to each lantern's centroid against LanternRange squared.
        for (var i = 0; i < _tiles.Count; i++)
        {
            if (_tileStation[i] != Station.Lantern)
            {
                continue;
            }

            Centroid(_tiles[i], out var gx, out var gz);
            var dx = gx - x;
            var dz = gz - z;
            if ((dx * dx) + (dz * dz) <= Crafting.LanternRange * Crafting.LanternRange)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Advance calls this once per quarter-second substep, so step never exceeds 0.25.
    /// </summary>
    private void StepCraft(float step)
    {
        // A hearth simmers a tonic a minute from two ash.
        if (HasStation(Station.Hearth))
        {
            // The tonic clock resets to zero at each TonicEvery whether or not a tonic was made.
            // When the stock is full or ash is short, that whole period is lost.
            _tonicClock += step;
            if (_tonicClock >= Crafting.TonicEvery)
            {
                _tonicClock = 0f;
                if (Tonics < Crafting.TonicMax && Ash >= Crafting.TonicAsh)
                {
                    Ash -= Crafting.TonicAsh;
                    Tonics++;
                }
            }

            // And warms whoever stands close by.
            _hearthClock += step;
            if (_hearthClock >= Crafting.HearthEvery)
            {
                _hearthClock = 0f;
                // Every living body that is not diving and stands near any hearth gets HearthHeal,
                // capped at MaxHealth.
                foreach (var body in _bodies)
                {
                    if (body.Gone || body.Diving || body.Health <= 0)
                    {
                        continue;
                    }

                    if (NearStation(Station.Hearth, body.X, body.Z, Crafting.HearthReach))
                    {
                        body.Health = Math.Min(MaxHealth, body.Health + Crafting.HearthHeal);
                    }
                }
            }
        }

        // The sentinel puts a shot through the nearest shade on a schedule.
        if (HasStation(Station.Sentinel) && Shades.All.Count > 0)
        {
            // The sentinel clock advances only while shades exist. On each tick every sentinel
            // fires once at the nearest shade within reach, and each hit is recorded in Volleys.
            _sentinelClock += step;
            if (_sentinelClock >= Crafting.SentinelEvery)
            {
                _sentinelClock = 0f;
                for (var i = 0; i < _tiles.Count; i++)
                {
                    if (_tileStation[i] != Station.Sentinel)
                    {
                        continue;
                    }

                    Centroid(_tiles[i], out var gx, out var gz);
                    var struck = Shades.StrikeNearest(gx, gz, Crafting.SentinelReach, Crafting.SentinelDamage);
                    if (struck != null)
                    {
                        Volleys.Add((gx, gz, struck.X, struck.Y, struck.Z));
                    }
                }
            }
        }

        // Several looms speed up one shared clock, so two looms fill LoomInterval in half the
        // time. Time counts only while LoomEther is on hand, and subtracting the interval keeps
        // any overshoot for the next filament.
        var looms = StationCount(Station.Loom);
        if (looms > 0 && Ether >= Crafting.LoomEther)
        {
            _loomClock += step * looms;
            if (_loomClock >= Crafting.LoomInterval)
            {
                _loomClock -= Crafting.LoomInterval;
                Ether -= Crafting.LoomEther;
                FilamentHeld += 1;
            }
        }

        // Condensers work the same way on ash: one ash becomes CondenserYield loosh per interval.
        var condensers = StationCount(Station.Condenser);
        if (condensers > 0 && Ash >= 1)
        {
            _condenserClock += step * condensers;
            if (_condenserClock >= Crafting.CondenserInterval)
            {
                _condenserClock -= Crafting.CondenserInterval;
                Ash -= 1;
                Loosh += Crafting.CondenserYield;
            }
        }
    }

    /// <summary>
    /// The order must match ReadCraft. Tools are written as single bytes.
    /// </summary>
    private void WriteCraft(BinaryWriter w)
    {
        w.Write(Glass);
        w.Write(Echoes);
        w.Write(WayEchoes);
        w.Write(BowCharge);
        w.Write(_loomClock);
        w.Write(_condenserClock);
        w.Write(_tools.Count);
        foreach (var tool in _tools)
        {
            w.Write((byte)tool);
        }

        Shades.Write(w);
        Debris.Write(w);
    }

    /// <summary>
    /// The tools read back replace the starting set entirely, so a tool missing from the save is
    /// not known after loading. Lance is added regardless.
    /// </summary>
    private void ReadCraft(BinaryReader r)
    {
        Glass = r.ReadInt32();
        Echoes = r.ReadInt32();
        WayEchoes = r.ReadInt32();
        BowCharge = r.ReadInt32();
        _loomClock = r.ReadSingle();
        _condenserClock = r.ReadSingle();
        _tools.Clear();
        var count = r.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            _tools.Add((Tool)r.ReadByte());
        }

        // The first lance is always known, wherever the save was cut from.
        _tools.Add(Tool.Lance);
        Shades.Read(r);
        Debris.Read(r);
    }
}
