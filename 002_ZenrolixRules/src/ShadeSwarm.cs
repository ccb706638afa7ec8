/*
 * Runs the hostile shades for one fold of the survival sim: a wave clock spawns them at a ring
 * outside the hull, and each tick moves them toward crew or hull latch points and deals bites,
 * gazes, gnaws and mending. Attacks against shades come in through the public strike methods,
 * which all funnel into Wound and then PutOut, where drops, twin rejoins and mirror splits start.
 * Tier scales counts, kinds and every health and damage figure through Growth. Write and Read save
 * positions and clocks, and ReadKinds must run after Read, because Read rebuilds each shade with
 * default kind and health.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenrolix.Rules;

public sealed class ShadeSwarm
{
    public const int GazerHealth = 25;
    public const float GazerRange = 8f;
    public const float GazerEvery = 3f;
    public const int GazerBurn = 8;
    public const int TwinHealth = 22;
    public const float TwinWindow = 2.5f;
    public const int LeechHealth = 12;
    public const float LeechSpeed = 3.5f;
    public const float LeechEvery = 3f;
    public const int LeechBite = 35;
    public const float LeechOut = 1.2f;
    public const int SeraphHealth = 30;
    public const float SeraphWard = 5f;
    public const float SeraphEvery = 2f;
    public const int SeraphMend = 3;
    public const int WraithHealth = 40;
    public const int MirrorHealth = 15;
    public const float WraithSpeed = 6f;
    public const int WraithBite = 10;

    /// <summary>
    /// Seconds until the next wave; Step counts it down only while Calm is false, and each wave
    /// resets it to a random value from WaveMin to WaveMax.
    /// </summary>
    public float NextWave { get; private set; } = 180f;
    public const float FirstWave = 180f;
    public const float WaveMin = 180f;
    public const float WaveMax = 360f;
    public int Tier { get; set; }
    /// <summary>
    /// Extra room opens only past tier 2: tier 5 gives 7 + 2 * 3 = 13, while tiers 0 to 2 stay at
    /// 7.
    /// </summary>
    public int WaveCap => 7 + 2 * Math.Max(0, Tier - 2);
    public const int FirstCount = 3;
    public const int MaxCount = 7;
    public const float Speed = 4.5f;
    public const float Reach = 1.3f;
    public const float BiteInterval = 1.5f;
    public const int BiteDamage = 6;
    public const int LanternBite = 3;
    public const float SpawnRadius = 30f;
    public const float HitSlack = 0.8f;
    public const float HeadHeight = 1.35f;

    /// <summary>
    /// A fixed seed, so a new swarm draws the same sequence of spawn angles, heights, kinds and
    /// wave gaps given the same calls.
    /// </summary>
    private readonly Random _rng = new(5150);
    private readonly List<Shade> _shades = new();
    /// <summary>
    /// Pending twin rejoins: Partner is the surviving twin's id, X/Y/Z is where the fallen one
    /// died, and Left is the seconds remaining before it reforms there.
    /// </summary>
    private readonly List<(int Partner, float X, float Y, float Z, float Left)> _widowed = new();
    /// <summary>
    /// Ids start at 1 and only increase, so 0 can mean "no shade" in Target and Partner.
    /// </summary>
    private int _next = 1;

    public sealed class Shade
    {
        public int Id;
        public int Health = 1;
        public float X, Y, Z;
        /// <summary>
        /// One timer per shade, reused by kind: the bite, gaze, mend or gnaw interval.
        /// </summary>
        public float BiteClock;
        public int Target;
        public ShadeKind Kind;
        /// <summary>
        /// Seconds left of a visible gaze beam; set on a gazer shot and decayed every uncaged tick.
        /// </summary>
        public float Beam;
        public int Partner;
        /// <summary>
        /// Seconds the shade stays frozen; while above zero it neither moves, attacks nor decays
        /// its beam.
        /// </summary>
        public float Caged;
    }

    private float Rand() => (float)_rng.NextDouble();

    // one tick for the whole fold: waves, pursuit, couples
    internal void Step(VoidSurvival sim, float step)
    {
        // Worked example: at tier 4 after 2 waves the count is min(11, 3 + 2 + 2) = 7, and at tier
        // 0 after 10 waves it is min(7, 13) = 7.
        if (!Calm) NextWave -= step;
        if (NextWave <= 0)
        {
            // depth sends more of them than an upper deck sends
            var count = Math.Min(WaveCap, FirstCount + Waves + Math.Max(0, Tier - 2));
            for (var i = 0; i < count; i++) Spawn(sim);
            Waves++;
            NextWave = WaveMin + Rand() * (WaveMax - WaveMin);
        }
        // Rejoins are settled before the loop, so a reformed twin takes part in this same tick.
        StepWidowed(step);
        foreach (var shade in _shades)
        {
            if (shade.Caged > 0)
            {
                // caught in a closed tesseract; it holds still
                shade.Caged = MathF.Max(0, shade.Caged - step);
                continue;
            }
            // Leeches ignore crew and go after the hull instead, so they take none of the
            // targeting below.
            if (shade.Kind == ShadeKind.Leech)
            {
                StepLeech(sim, shade, step);
                continue;
            }
            // The choice uses only horizontal distance, skipping crew who are dead, diving or
            // adrift; on a tie the earlier body in the list is kept.
            var pick = Nearest(sim, shade);
            float x, y, z;
            if (pick is null)
            {
                // nothing to go for; wander the outer dark until there is
                var drift = shade.Id * 1.7f + Waves;
                x = MathF.Cos(drift) * 7f; y = 5f; z = MathF.Sin(drift) * 7f;
                shade.Target = 0;
            }
            else if (shade.Kind == ShadeKind.Seraph)
            {
                // a different rite: gather with the kin and mend them
                shade.Target = pick.Id;
                // The average of every non-seraph shade, wherever it is; only when there are none
                // does the seraph circle its target at radius 6.
                if (Kin(shade, out var kx, out var kz)) (x, z) = (kx, kz);
                else { var a = shade.Id * 2.4f; x = pick.X + MathF.Cos(a) * 6f; z = pick.Z + MathF.Sin(a) * 6f; }
                y = 3.85f;
            }
            else if (shade.Kind == ShadeKind.Gazer)
            {
                // a different rite: keeps its range instead of closing in
                var a = shade.Id * 2.4f;
                x = pick.X + MathF.Cos(a) * GazerRange;
                y = 4.85f;
                z = pick.Z + MathF.Sin(a) * GazerRange;
                shade.Target = pick.Id;
            }
            else
            {
                // each shade holds its own face around the head
                var a = shade.Id * 2.4f;
                x = pick.X + MathF.Cos(a) * 0.7f; y = HeadHeight;
                z = pick.Z + MathF.Sin(a) * 0.7f;
                shade.Target = pick.Id;
            }
            var dx = x - shade.X;
            var dy = y - shade.Y;
            var dz = z - shade.Z;
            var dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            shade.Beam = MathF.Max(0, shade.Beam - step);
            // The 2.5 test measures distance to the gazer's standing point, not to its target, so
            // it fires once it has settled into its range; its clock keeps any unspent time when
            // it drifts off.
            if (shade.Kind == ShadeKind.Gazer && pick is not null && dist <= 2.5f)
            {
                shade.BiteClock += step;
                if (shade.BiteClock >= GazerEvery)
                {
                    // Subtracting rather than zeroing keeps the leftover, so a long tick does not
                    // lose time.
                    shade.BiteClock -= GazerEvery;
                    shade.Beam = 0.35f;
                    var gaze = Scaled(GazerBurn);
                    // Gaze damage near a lantern halves rounding down: 9 becomes 4.
                    sim.Bite(pick, sim.NearLantern(pick.X, pick.Z) ? gaze / 2 : gaze);
                }
            }
            if (shade.Kind == ShadeKind.Seraph)
            {
                shade.BiteClock += step;
                if (shade.BiteClock >= SeraphEvery)
                {
                    shade.BiteClock -= SeraphEvery;
                    // Every 2 seconds each non-seraph shade within 5 units gains 3 health, capped
                    // at that kind's scaled starting health.
                    foreach (var other in _shades)
                        if (other != shade && other.Kind != ShadeKind.Seraph && Near(shade, other, SeraphWard))
                            other.Health = Math.Min(Scaled(HealthOf(other.Kind)),
                                other.Health + SeraphMend);
                }
            }
            // Gazers and seraphs never take this branch, so they always reach the movement code
            // below.
            if (pick is not null && dist <= Reach && shade.Kind != ShadeKind.Gazer && shade.Kind != ShadeKind.Seraph)
            {
                shade.BiteClock += step;
                if (shade.BiteClock >= BiteInterval)
                {
                    shade.BiteClock -= BiteInterval;
                    var mark = Scaled(shade.Kind == ShadeKind.Wraith ? WraithBite : BiteDamage);
                    // Lantern halving here rounds up: at tier 4 a plain bite is round(6 * 1.24) =
                    // 7, and near a lantern (7 + 1) / 2 = 4.
                    sim.Bite(pick, sim.NearLantern(pick.X, pick.Z) ? (mark + 1) / 2 : mark);
                }
            }
            else
            {
                if (shade.Kind != ShadeKind.Gazer && shade.Kind != ShadeKind.Seraph)
                    shade.BiteClock = MathF.Min(shade.BiteClock, BiteInterval / 2);
                var pace = (shade.Kind == ShadeKind.Wraith ? WraithSpeed : Speed) * step;
                // Capping the step at the remaining distance stops overshoot, and the 0.001 guard
                // keeps the normalising division off zero.
                var move = MathF.Min(pace, dist);
                if (dist > 0.001f)
                {
                    shade.X += dx / dist * move;
                    shade.Y += dy / dist * move;
                    shade.Z += dz / dist * move;
                }
            }
        }
    }

    private void StepLeech(VoidSurvival sim, Shade shade, float step)
    {
        shade.Target = 0;
        float tx, tz;
        const float cruise = 0.25f;
        // LatchPoint reports the hull spot this leech holds; if none is left, the leech idles on a
        // ring just outside HullRadius.
        var clung = sim.LatchPoint(shade.Id, out var lx, out var lz);
        if (clung)
        {
            // The latch point is pushed 1.2 outward along its radius, e.g. (3, 4) has length 5 and
            // gives (3.72, 4.96); the 0.01 floor keeps a latch at the centre from dividing by
            // zero.
            var out_len = MathF.Max(0.01f, MathF.Sqrt(lx * lx + lz * lz));
            tx = lx + lx / out_len * LeechOut;
            tz = lz + lz / out_len * LeechOut;
        }
        else
        {
            // the hull has no place left for it, so it idles off the rim
            var a = shade.Id * 1.3f + Waves;
            tx = MathF.Cos(a) * (sim.HullRadius + 2f);
            tz = MathF.Sin(a) * (sim.HullRadius + 2f);
        }
        var dx = tx - shade.X;
        var dy = cruise - shade.Y;
        var dz = tz - shade.Z;
        var dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // Any movement, or having no latch, zeroes the clock, so a gnaw needs 3 unbroken seconds
        // within 0.5 of the spot.
        if (dist > 0.5f || !clung)
        {
            var go = MathF.Min(LeechSpeed * step, dist);
            if (dist > 0.001f)
            {
                shade.X += dx / dist * go;
                shade.Y += dy / dist * go;
                shade.Z += dz / dist * go;
            }
            shade.BiteClock = 0;
            return;
        }
        shade.BiteClock += step;
        if (shade.BiteClock < LeechEvery) return;
        shade.BiteClock -= LeechEvery;
        // At tier 4 a gnaw is round(35 * 1.24) = 43.
        sim.GnawAt(lx, lz, Scaled(LeechBite));
    }

    private void StepWidowed(float step)
    {
        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (var i = _widowed.Count - 1; i >= 0; i--)
        {
            var (partner, x, y, z, left) = _widowed[i];
            left -= step;
            var there = _shades.Find(s => s.Id == partner);
            if (there is null) { _widowed.RemoveAt(i); continue; }
            // Tuples are values, so the lowered timer must be written back into the list.
            if (left > 0) { _widowed[i] = (partner, x, y, z, left); continue; }
            // the rejoin: both are whole again, and stronger for it
            _widowed.RemoveAt(i);
            Add(ShadeKind.Twin, x, y, z);
            var joined = _shades[^1];
            // The reformed twin starts at half its scaled health, e.g. 22 at tier 0 gives 11,
            // never below 1.
            joined.Health = Math.Max(1, joined.Health / 2);
            joined.Partner = there.Id;
            there.Partner = joined.Id;
        }
    }

    public int Leeches => _shades.Count(s => s.Kind == ShadeKind.Leech);

    private static bool Near(Shade a, Shade b, float reach)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        // Squared distances spare a square root; the test includes the boundary.
        return dx * dx + dy * dy + dz * dz <= reach * reach;
    }

    // where the rest of the kin stand, on average
    private bool Kin(Shade seraph, out float x, out float z)
    {
        (x, z) = (0, 0);
        var n = 0;
        foreach (var other in _shades)
        {
            if (other.Kind == ShadeKind.Seraph) continue;
            x += other.X;
            z += other.Z;
            n++;
        }
        // With no other kin the outputs stay at zero and the caller falls back to circling.
        if (n == 0) return false;
        x /= n;
        z /= n;
        return true;
    }

    public bool Warded(Shade shade)
    {
        // Seraphs never ward themselves or each other; any living seraph within 5 units wards any
        // other kind.
        if (shade.Kind == ShadeKind.Seraph) return false;
        return _shades.Any(s => s.Kind == ShadeKind.Seraph && s.Health > 0
            && Near(s, shade, SeraphWard));
    }

    private static VoidSurvival.Body? Nearest(VoidSurvival sim, Shade shade)
    {
        VoidSurvival.Body? best = null;
        var bestSq = float.MaxValue;
        foreach (var crew in sim.Bodies)
        {
            // Health at or below zero, diving and adrift each take a body out of the hunt.
            if (crew.Health <= 0 || crew.Diving || crew.Adrift) continue;
            var dx = crew.X - shade.X;
            var dz = crew.Z - shade.Z;
            var sq = dx * dx + dz * dz;
            if (sq >= bestSq) continue;
            bestSq = sq;
            best = crew;
        }
        return best;
    }

    private ShadeKind Roll()
    {
        // depth changes what comes to the edges
        if (Tier >= 2 && Rand() < 0.15f) return ShadeKind.Leech;
        if (Tier >= 4 && Rand() < 0.10f) return ShadeKind.Twin;
        var t = Rand();
        // At tier 5 the seraph takes the top tenth of t, which the tier-4 table below would
        // otherwise give to a plain shade.
        if (Tier >= 5 && t > 0.90f) return ShadeKind.Seraph;
        if (Tier >= 6)
            return t < 0.35f ? ShadeKind.Wraith : t < 0.6f ? ShadeKind.Mirror
                : t < 0.8f ? ShadeKind.Gazer : ShadeKind.Shade;
        if (Tier >= 4)
            return t < 0.25f ? ShadeKind.Wraith : t < 0.45f ? ShadeKind.Mirror
                : t < 0.6f ? ShadeKind.Gazer : ShadeKind.Shade;
        if (Tier >= 3) return t < 0.25f ? ShadeKind.Wraith : t < 0.45f ? ShadeKind.Gazer : ShadeKind.Shade;
        if (Tier >= 2) return t < 0.30f ? ShadeKind.Wraith : ShadeKind.Shade;
        return ShadeKind.Shade;
    }

    private void Spawn(VoidSurvival sim) => Spawn(sim, Roll());

    private void Spawn(VoidSurvival sim, ShadeKind kind)
    {
        var angle = Rand() * MathF.PI * 2;
        // The ring grows with the hull: a hull radius of 15 gives max(30, 33) = 33.
        var radius = MathF.Max(SpawnRadius, sim.HullRadius + 18f);
        var x = MathF.Cos(angle) * radius;
        var y = 2 + Rand() * 6;
        var z = MathF.Sin(angle) * radius;
        Add(kind, x, y, z);
        if (kind != ShadeKind.Twin) return;
        // jilted come in pairs, and each aches for the other
        Add(ShadeKind.Twin, x + 1.2f, y, z);
        var a = _shades[^1];
        var b = _shades[^2];
        a.Partner = b.Id;
        b.Partner = a.Id;
    }

    // depth presses on: waves grow, and so does every foe
    public float Growth => 1f + GrowthPerChapter * Math.Max(0, Tier - 2);
    public const float GrowthPerChapter = 0.12f;
    /// <summary>
    /// MathF.Round rounds halves to even by default.
    /// </summary>
    private int Scaled(int value) => (int)MathF.Round(value * Growth);

    private static int HealthOf(ShadeKind kind) => kind switch
    {
        ShadeKind.Wraith => WraithHealth,
        ShadeKind.Mirror => MirrorHealth,
        ShadeKind.Gazer => GazerHealth,
        ShadeKind.Seraph => SeraphHealth,
        ShadeKind.Leech => LeechHealth,
        ShadeKind.Twin => TwinHealth,
        _ => 1,
    };

    private void Add(ShadeKind kind, float x, float y, float z)
    {
        var health = HealthOf(kind);
        // Kinds whose base health is 1, the plain shade, stay at 1 whatever the growth.
        _shades.Add(new Shade { Id = _next++, X = x, Y = y, Z = z, Kind = kind,
            Health = health > 1 ? Scaled(health) : health });
    }

    public IReadOnlyList<Shade> All => _shades;

    // supplies a slain foe loosed; the place collects them
    private readonly List<(Supply Kind, int Amount)> _drops = new();
    public List<(Supply Kind, int Amount)> TakeDrops()
    {
        // A copy is returned and the store emptied, so each drop is handed out once.
        var taken = new List<(Supply, int)>(_drops);
        _drops.Clear();
        return taken;
    }
    public int Waves { get; private set; }
    public int Killed { get; private set; }
    public bool Calm { get; set; }
    /// <summary>
    /// The latest message about a strike on the swarm, overwritten by each wound, cage or
    /// multi-hit.
    /// </summary>
    public string LastStrike { get; private set; } = "";

    private void PutOut(Shade shade)
    {
        _shades.Remove(shade);
        // Killed counts every removal through here, including each mirror that splits.
        Killed++;
        switch (shade.Kind)
        {
            case ShadeKind.Wraith: _drops.Add((Supply.Glass, 1)); break;
            case ShadeKind.Mirror: _drops.Add((Supply.Ether, 1)); break;
            case ShadeKind.Gazer: _drops.Add((Supply.Prism, 1)); break;
            case ShadeKind.Seraph:
                _drops.Add((Supply.Echo, 2)); _drops.Add((Supply.Silk, 1)); break;
            case ShadeKind.Leech: _drops.Add((Supply.Ash, 1)); break;
            case ShadeKind.Twin: _drops.Add((Supply.Echo, 1)); break;
        }
        // the other one of a pair feels it: it does not run, it aches, and
        // it may rejoin after a breath
        if (shade.Kind == ShadeKind.Twin && shade.Partner != 0)
        {
            var partner = _shades.Find(s => s.Id == shade.Partner);
            if (partner is not null)
            {
                // The surviving partner's rejoin starts from the fallen twin's death spot.
                _widowed.Add((partner.Id, shade.X, shade.Y, shade.Z, TwinWindow));
                LastStrike = "one of the jilted falls. the other is pulling it back: quickly";
            }
            else
            {
                // Drops any rejoin still waiting on this shade, so a pair dying together does not
                // come back.
                _widowed.RemoveAll(w => w.Partner == shade.Id);
                LastStrike = "both of the jilted are still at last";
            }
        }
        if (shade.Kind != ShadeKind.Mirror) return;
        // it shatters: two fly off to either side, weaker and going
        Add(ShadeKind.Shade, shade.X + 0.8f, shade.Y + 0.3f, shade.Z);
        Add(ShadeKind.Shade, shade.X - 0.8f, shade.Y - 0.3f, shade.Z);
    }

    // blade strike: takes the nearest shade in line ahead
    public bool TryStrike(float ox, float oy, float oz,
        float dx, float dy, float dz, float range, out float along, out int id, int damage = 1000)
    {
        along = 0; id = 0;
        var struck = Line(ox, oy, oz, dx, dy, dz, range);
        if (struck.Count == 0) return false;
        var (shade, reach) = struck[0];
        along = reach;
        id = shade.Id;
        // The default 1000 damage takes down the first shade in line outright unless growth, a
        // ward or seraph mending has lifted it that far.
        Wound(shade, damage);
        return true;
    }

    // the flame runs the whole length of its beam, not just its first shade
    public int StrikeLine(float ox, float oy, float oz,
        float dx, float dy, float dz, float range, int damage, out float far)
    {
        far = 0;
        var struck = Line(ox, oy, oz, dx, dy, dz, range);
        // With nothing in line, LastStrike ends up empty.
        var last = "";
        foreach (var (shade, along) in struck)
        {
            Wound(shade, damage);
            last = LastStrike;
            far = MathF.Max(far, along);
        }
        LastStrike = struck.Count > 1
            ? $"the bolt runs through {struck.Count} of them" : last;
        return struck.Count;
    }

    private void Wound(Shade shade, int damage)
    {
        var warded = Warded(shade);
        // A ward halves damage rounding up: 5 becomes 3.
        if (warded) damage = (damage + 1) / 2;
        shade.Health -= damage;
        var name = Name(shade.Kind);
        LastStrike = shade.Health > 0
            ? warded ? $"the seraph wards the {name} ({shade.Health}). strike the seraph"
                   : $"the {name} staggers ({shade.Health})"
            : shade.Kind == ShadeKind.Mirror ? "the mirror shade shatters into two"
                : "the " + name + " comes apart";
        // Removal happens inside Wound, so callers must not be iterating _shades when they call
        // it.
        if (shade.Health <= 0) PutOut(shade);
    }

    public static string Name(ShadeKind kind) => kind switch
    {
        ShadeKind.Wraith => "wraith", ShadeKind.Mirror => "mirror shade",
        ShadeKind.Gazer => "gazer", ShadeKind.Seraph => "seraph",
        ShadeKind.Leech => "leech", ShadeKind.Twin => "jilted",
        _ => "shade",
    };

    // the lance: every shade in a line ahead of shoulder and gaze,
    // nearest first
    private List<(Shade Shade, float Along)> Line(
        float ox, float oy, float oz, float dx, float dy, float dz, float range)
    {
        var struck = new List<(Shade, float)>();
        var length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // A zero-length direction hits nothing instead of dividing by zero.
        if (length < 1e-6f) return struck;
        dx /= length; dy /= length; dz /= length;
        foreach (var shade in _shades)
        {
            var wx = shade.X - ox;
            var wy = shade.Y - oy;
            var wz = shade.Z - oz;
            var along = wx * dx + wy * dy + wz * dz;
            // Along is the distance down the unit ray; shades closer than 0.3, behind the origin
            // or past range are skipped.
            if (along < 0.3f || along > range) continue;
            // wraiths and seraphs are taken a little more kindly by the lance
            var reach = shade.Kind is ShadeKind.Wraith or ShadeKind.Seraph
                ? 1.04f : HitSlack;
            // Squared distance from the ray by Pythagoras: the squared offset minus the squared
            // projection.
            var across = wx * wx + wy * wy + wz * wz - along * along;
            if (across > reach * reach) continue;
            struck.Add((shade, along));
        }
        // Sorting by distance along the ray puts the nearest shade first, which TryStrike and
        // Chain rely on.
        struck.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return struck;
    }

    // the halberd: a wide sweep ahead, every shade within reach and arc
    // that is not flying too high
    public int Sweep(float x, float z, float lookX, float lookZ,
        float reach, float arc, int damage)
    {
        var ahead = MathF.Sqrt(lookX * lookX + lookZ * lookZ);
        if (ahead < 1e-5f) return 0;
        lookX /= ahead;
        lookZ /= ahead;
        var struck = new List<Shade>();
        foreach (var shade in _shades)
        {
            var dx = shade.X - x;
            var dz = shade.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            // Only horizontal distance counts; the 3.85 ceiling still lets seraphs in at their own
            // height but leaves gazers at 4.85 out of reach.
            if (d > reach || shade.Y > 3.85f) continue;
            // Arc is a cosine threshold: 0.5 takes shades within 60 degrees either side of the
            // look direction; anything within 0.3 is hit in any direction.
            if (d > 0.3f && (dx * lookX + dz * lookZ) / d < arc) continue;
            struck.Add(shade);
        }
        // Wounds are dealt only after the scan, because killing removes shades and mirror splits
        // add them, which would break the loop over _shades.
        foreach (var shade in struck) Wound(shade, damage);
        if (struck.Count > 1) LastStrike = $"the blade cuts {struck.Count} of them";
        return struck.Count;
    }

    // the vow: the blade takes the foe in line, then leaps on to whatever
    // stands nearby
    public List<(float X, float Y, float Z)> Chain(float ox, float oy, float oz,
        float dx, float dy, float dz, float range, int damage, int leaps, float leapReach)
    {
        var struck = new List<(float, float, float)>();
        var line = Line(ox, oy, oz, dx, dy, dz, range);
        if (line.Count == 0) return struck;
        var hit = new HashSet<int>();
        Shade? foe = line[0].Item1;
        // Up to leaps + 1 shades are hit, and each one only once, through the id set.
        for (var hop = 0; foe is not null && hop <= leaps; hop++)
        {
            struck.Add((foe.X, foe.Y, foe.Z));
            hit.Add(foe.Id);
            // The position is copied before Wound, since the foe may be removed; fresh mirror
            // fragments can then become the next hop.
            var fx = foe.X; var fy = foe.Y; var fz = foe.Z;
            Wound(foe, damage);
            foe = null;
            // The search starts at the leap reach squared, so only shades within reach, boundary
            // included, qualify, and the nearest wins.
            var nearest = leapReach * leapReach;
            foreach (var shade in _shades)
            {
                if (hit.Contains(shade.Id)) continue;
                var ex = shade.X - fx; var ey = shade.Y - fy; var ez = shade.Z - fz;
                var d = ex * ex + ey * ey + ez * ez;
                if (d > nearest) continue;
                nearest = d;
                foe = shade;
            }
        }
        if (struck.Count > 1) LastStrike = $"the vow leaps through {struck.Count} of them";
        return struck;
    }

    public bool WoundById(int id, int damage)
    {
        var shade = _shades.Find(s => s.Id == id);
        if (shade is null) return false;
        Wound(shade, damage);
        return true;
    }

    // the seal: every shade within reach is set in a closed tesseract
    // and holds still in the fold for a while
    public int Cage(float x, float y, float z, float reach, float seconds)
    {
        var caught = 0;
        foreach (var shade in _shades)
        {
            var dx = shade.X - x;
            var dy = shade.Y - y;
            var dz = shade.Z - z;
            if (dx * dx + dy * dy + dz * dz > reach * reach) continue;
            // Taking the maximum means a shorter cage never cuts an existing longer one short.
            shade.Caged = MathF.Max(shade.Caged, seconds);
            caught++;
        }
        LastStrike = caught == 0 ? "the cage closes on nothing"
            : $"the tesseract folds shut on {caught} of them";
        return caught;
    }

    // the melee bolt lands on whatever stands nearest the given point
    // within reach
    public Shade? StrikeNearest(float x, float z, float reach, int damage)
    {
        Shade? best = null;
        var bestSq = reach * reach;
        foreach (var shade in _shades)
        {
            var dx = shade.X - x;
            var dz = shade.Z - z;
            var sq = dx * dx + dz * dz;
            // Horizontal distance only; the shade is still returned if the wound killed it.
            if (sq > bestSq) continue;
            bestSq = sq;
            best = shade;
        }
        if (best is not null) Wound(best, damage);
        return best;
    }

    // new shades close in at once: no clock to wait on
    public void Summon(VoidSurvival sim, int count, ShadeKind kind)
    {
        // With the twin kind each spawn adds a pair, so count twins yields twice as many shades.
        for (var i = 0; i < count; i++) Spawn(sim, kind);
    }

    public void WriteKinds(BinaryWriter w)
    {
        // Tier travels here, not in Write, alongside each shade's kind, health and beam.
        w.Write(Tier);
        w.Write(_shades.Count);
        foreach (var shade in _shades)
        {
            w.Write(shade.Id);
            w.Write((byte)shade.Kind);
            w.Write(shade.Health);
            w.Write(shade.Beam);
        }
    }

    public void ReadKinds(BinaryReader r)
    {
        Tier = r.ReadInt32();
        var count = r.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var id = r.ReadInt32();
            var kind = (ShadeKind)r.ReadByte();
            var health = r.ReadInt32();
            var beam = r.ReadSingle();
            // Entries are matched by id against shades already present, so Read must come first;
            // unknown ids are skipped.
            var shade = _shades.Find(s => s.Id == id);
            if (shade is null) continue;
            shade.Kind = kind;
            shade.Health = health;
            shade.Beam = beam;
        }
    }

    public void Wave(VoidSurvival sim, int count)
    {
        // Spawns random kinds without touching Waves or the wave clock.
        for (var i = 0; i < count; i++) Spawn(sim);
    }

    // plain shades come pouring in at once
    public void Summon(VoidSurvival sim, int count)
    {
        for (var i = 0; i < count; i++) Spawn(sim, ShadeKind.Shade);
    }

    public void Write(BinaryWriter w)
    {
        w.Write(_next);
        w.Write(Waves);
        w.Write(NextWave);
        w.Write(Killed);
        w.Write(_shades.Count);
        foreach (var shade in _shades)
        {
            w.Write(shade.Id);
            w.Write(shade.X); w.Write(shade.Y); w.Write(shade.Z);
            w.Write(shade.BiteClock); w.Write(shade.Target);
        }
    }

    public void Read(BinaryReader r)
    {
        _next = r.ReadInt32();
        Waves = r.ReadInt32();
        NextWave = r.ReadSingle();
        Killed = r.ReadInt32();
        // The list is rebuilt from the stream, with Kind, Health and Beam left at defaults until
        // ReadKinds fills them in.
        _shades.Clear();
        var count = r.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            _shades.Add(new Shade
            {
                Id = r.ReadInt32(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                BiteClock = r.ReadSingle(), Target = r.ReadInt32(),
            });
        }
    }
}
