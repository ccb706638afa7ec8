/*
 * Simulates one boss fight from the boss's side. Step advances it each tick: first it lifts the
 * boss out of the lake, then it runs the behaviour for the boss's kind, which is the keyhole's eye
 * and beam, or the orbs, slams, eclipse motion, heart timer and summons of the other kinds. TryHit
 * reports the nearest thing a bolt strikes. Wound takes that part and applies the kind's rules for
 * what can be hurt, then returns the message to show. Parts holds per-kind counters that both of
 * them read, and Write/Read and WriteEye/ReadEye save and restore the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenrolix.Rules;

// A boss: a titan that rises out of the lake over six seconds and then circles the
// deck. Each kind has a handful of attacks and its own way of being hurt. It is not a
// body: it is the thing that bodies are made able to kill.
public sealed class Boss
{
    public const float RiseTime   = 6f;   // seconds it spends rising
    public const float Orbit      = 15f;  // how far from the middle of the deck it circles
    public const float Height     = 6.5f; // how high above the lake it hangs
    /// <summary>
    /// Orbs fly at 7.5 units a second for 7 seconds, so they reach about 52.5 units. OrbHit is the
    /// distance from a body's point at height 0.95 within which an orb bites.
    /// </summary>
    public const float OrbSpeed   = 7.5f;
    public const float OrbLife    = 7f;
    public const float OrbHit     = 1.1f;
    public const int   OrbDamage  = 14;
    /// <summary>
    /// The radii are the sphere sizes that TryHit tests bolts against. The orbits are the distances
    /// from the boss's centre at which PartPoint places its parts.
    /// </summary>
    public const float CoreRadius = 1.7f;
    public const float ShieldRadius = 0.7f;
    public const float ShieldOrbit  = 2.8f;
    public const int   ShieldHealth = 30;
    public const float HeartRadius = 1.3f;
    public const float HeartSpread = 2.6f; // how far each heart hangs from the core's axis
    public const float HeartWindow = 10f;  // the second heart must go within this
    public const float SummonEvery = 16f;  // an enraged boss calls shades at this rate
    public const float ChoirTurn   = 3.2f; // the one that sings changes this often
    public const float MaskRadius  = 1.4f;
    public const float MaskOrbit   = 4.5f;
    public const float EclipseOrbit = 4.2f;
    /// <summary>
    /// These are radians per second. At normal speed the sun gains 0.25 a second on the moon, so
    /// the starting gap of pi closes to the 0.5 eclipse arc after about (pi - 0.5) / 0.25 ≈ 10.6
    /// seconds, unless bolts nudge them.
    /// </summary>
    public const float SunSpeed    = 0.55f;
    public const float MoonSpeed   = 0.3f;
    public const float EclipseArc  = 0.5f;
    public const float Nudge       = 0.7f;  // how far one bolt pushes the sun or the moon
    public const float LightRadius = 1.1f;
    /// <summary>
    /// A slam comes every 9 seconds, or every 6 when enraged. Each one follows a 1.6-second warning
    /// ring of radius 2.4 marked on the deck.
    /// </summary>
    public const float SlamEvery   = 9f;
    public const float SlamEveryEnraged = 6f;
    public const float SlamWarn    = 1.6f;
    public const float SlamRadius  = 2.4f;
    public const int   SlamDamage  = 25;
    public const float KeyholeOrbit  = 14f;
    public const float KeyholeHeight = 10.5f;
    public const float KeyholeLow    = 3.2f;  // how low the eye hangs when it breaks the water
    public const float PupilRadius   = 1.1f;
    public const float RimRadius     = 2.4f;
    public const float BeamRadius    = 2.6f;
    /// <summary>
    /// The eye rests, then charges for BeamCharge, then burns for BeamBurn, biting each lit body
    /// once every BeamTick. The enraged values shorten the rest and the charge and speed up the
    /// tracking.
    /// </summary>
    public const float BeamRest      = 2.5f;
    public const float BeamRestEnraged = 1.6f;
    public const float BeamCharge    = 2.2f;
    public const float BeamChargeEnraged = 1.6f;
    public const float BeamBurn      = 4f;
    public const float BeamTick      = 0.5f;
    public const int   BeamDamage    = 9;
    public const float ChargeTrack   = 3f;
    public const float BeamTrack     = 1.5f;
    public const float BeamTrackEnraged = 2.2f;
    public const float BlinkTime     = 2f;
    /// <summary>
    /// This much pupil damage within a single opening makes the eye blink shut.
    /// </summary>
    public const int   StaggerHit    = 70;
    /// <summary>
    /// StationTall and the eye's height set how long a station's shadow is in Shaded. StationShade
    /// is how far sideways from the sight line a station still blocks.
    /// </summary>
    public const float StationTall   = 2.2f;
    public const float StationShade  = 1.0f;
    public const int   WingHealth    = 45;
    public const float WingSpread    = 2.4f;
    public const float SpotRadius    = 0.9f;

    /// <summary>
    /// Pupil damage taken since the eye last began to charge. It is reset at that point and again
    /// when the eye blinks.
    /// </summary>
    private int _opened;
    private readonly List<Orb> _orbs = new();
    /// <summary>
    /// StepSlam only runs once the boss has Risen, so the first slam comes 7 seconds after the
    /// rise.
    /// </summary>
    public float SlamClock { get; private set; } = 7f;
    public bool Slamming => SlamLeft > 0f;
    public float SlamLeft { get; private set; }
    public float SlamX { get; private set; }
    public float SlamZ { get; private set; }
    public EyeState Eye { get; private set; }
    /// <summary>
    /// The first charge begins 2.5 seconds after the keyhole has risen.
    /// </summary>
    public float EyeLeft { get; private set; } = 2.5f;
    public float BeamX { get; private set; }
    public float BeamZ { get; private set; }
    /// <summary>
    /// The Id of the body the beam follows. Track looks the body up again by this Id on every call.
    /// </summary>
    public int BeamPrey { get; private set; }
    /// <summary>
    /// Wound only lets the pupil be hurt while it is dilated.
    /// </summary>
    public bool Dilated => Kind == BossKind.Keyhole && Risen
        && (Eye == EyeState.Charge || Eye == EyeState.Shine);

    /// <summary>
    /// Setting left above zero starts the warning countdown. StepSlam strikes at (x, z) when it
    /// runs out, even if the body it was aimed at has moved.
    /// </summary>
    public void SetSlam(float left, float x, float z) { SlamLeft = left; SlamX = x; SlamZ = z; }

    /// <summary>
    /// Places the boss at once, so X, Y and Z are correct before the next Step. For the keyhole,
    /// from is the distance from the deck's middle at which it first hangs.
    /// </summary>
    public void Hang(float angle, float from) { Angle = angle; _from = from; Place(); }

    public bool Shining => Kind == BossKind.Keyhole && Risen && Eye == EyeState.Shine;
    public bool Charging => Kind == BossKind.Keyhole && Risen && Eye == EyeState.Charge;
    /// <summary>
    /// The keyhole's starting distance from the middle, which Place blends out to KeyholeOrbit
    /// while it rises. It is 9 unless Hang or ReadEye sets it.
    /// </summary>
    private float _from = 9f;

    // Is this body lit, and so driven back, right now
    public bool InLight(VoidSurvival sim, VoidSurvival.Body body)
    {
        // Only the keyhole's burning beam lights anything, and only bodies that are present, not
        // diving and alive.
        if (!Shining || body.Gone || body.Diving || body.Health <= 0) return false;
        var dx = body.X - BeamX; var dz = body.Z - BeamZ;
        // The beam spot is a flat disc: only x and z are compared, and then the eye's line of
        // sight is checked.
        return dx * dx + dz * dz <= BeamRadius * BeamRadius
            && !Shaded(sim, body.X, body.Z);
    }

    // Does anything stand between the eye and this point, as seen from the eye
    public bool Shaded(VoidSurvival sim, float x, float z)
    {
        // Works only in the ground plane, from the eye's x and z to the point. The eye's height
        // enters only through the length of the shadow.
        var dx = x - X; var dz = z - Z;
        var dist = MathF.Sqrt(dx * dx + dz * dz);
        // A point directly under the eye is never shaded.
        if (dist < 0.01f) return false;
        foreach (var station in sim.Stations())
        {
            var ex = station.X - X; var ez = station.Z - Z;
            // along is how far the station lies toward the point, and across is its sideways
            // distance from that line. Stations behind the eye or beyond the point cannot shade
            // it.
            var along = (ex * dx + ez * dz) / dist;
            if (along <= 0 || along >= dist) continue;
            var across = MathF.Abs(ex * dz - ez * dx) / dist;
            if (across > StationShade) continue;
            // The shadow a station throws from a point above it is a cone, not a column
            var radius = StationTall * along / MathF.Max(0.5f, Y - StationTall);
            if (dist - along <= radius) return true;
        }
        return false;
    }

    private void StepSlam(VoidSurvival sim, float seconds)
    {
        // The slam clock does not count while a warning is running. The blow lands on the step in
        // which the warning reaches zero.
        if (SlamLeft > 0f)
        {
            SlamLeft -= seconds;
            if (SlamLeft > 0f) return;
            SlamLeft = 0f;
            foreach (var body in sim.Bodies)
            {
                if (body.Gone || body.Diving || body.Health <= 0) continue;
                var dx = body.X - SlamX; var dz = body.Z - SlamZ;
                // Every living body in the ring is hit, not only the one the slam was aimed at.
                // Damage is scaled by Might and rounded, so 25 becomes 45 for the eclipse.
                if (dx * dx + dz * dz <= SlamRadius * SlamRadius)
                    sim.Bite(body, (int)MathF.Round(SlamDamage * Might));
            }
            return;
        }
        SlamClock -= seconds;
        if (SlamClock > 0f) return;
        // The next interval is chosen when this slam is marked, so the rage state at that moment
        // sets it.
        SlamClock = Enraged ? SlamEveryEnraged : SlamEvery;
        var prey = sim.Bodies.Where(b => !b.Gone && !b.Diving && b.Health > 0).ToList();
        // With no living prey the clock has already been reset, so the next try comes a full
        // interval later.
        if (prey.Count == 0) return;
        // The ring is centred on where the chosen body stands now.
        var target = prey[_rng.Next(prey.Count)];
        SlamX = target.X;
        SlamZ = target.Z;
        SlamLeft = SlamWarn;
        Event = $"{Name} marks the deck. get out of the ring";
    }

    private void StepEye(VoidSurvival sim, float seconds)
    {
        // EyeLeft counts down in every state, and each case acts when it reaches zero.
        EyeLeft -= seconds;
        switch (Eye)
        {
            case EyeState.Rest:
            case EyeState.Blink:
                if (EyeLeft > 0f) return;
                var prey = sim.Bodies.Where(b => !b.Gone && !b.Diving && b.Health > 0).ToList();
                // With nobody to look at, the eye tries again after one second.
                if (prey.Count == 0) { Eye = EyeState.Rest; EyeLeft = 1f; return; }
                var target = prey[_rng.Next(prey.Count)];
                BeamPrey = target.Id;
                BeamX = target.X;
                BeamZ = target.Z;
                // A new opening starts the stagger count over.
                _opened = 0;
                Eye = EyeState.Charge;
                EyeLeft = Enraged ? BeamChargeEnraged : BeamCharge;
                Event = "the eye opens wide and looks for you. strike the pupil, or get out of its light";
                return;
            case EyeState.Charge:
                Track(sim, ChargeTrack, seconds);
                if (EyeLeft > 0f) return;
                Eye = EyeState.Shine;
                EyeLeft = BeamBurn;
                // Zero makes the first damage tick fall on the first Shine step.
                _beamTick = 0f;
                return;
            case EyeState.Shine:
                Track(sim, Enraged ? BeamTrackEnraged : BeamTrack, seconds);
                _beamTick -= seconds;
                // This is a loop rather than an if, so a step longer than BeamTick still applies
                // every tick it spans.
                while (_beamTick <= 0f)
                {
                    _beamTick += BeamTick;
                    foreach (var body in sim.Bodies)
                        if (InLight(sim, body)) sim.Bite(body, (int)MathF.Round(BeamDamage * Might));
                }
                if (EyeLeft > 0f) return;
                // After a burn the eye rests. A blink set by Wound ends in the same search for
                // prey once its time runs out.
                Eye = EyeState.Rest;
                EyeLeft = Enraged ? BeamRestEnraged : BeamRest;
                return;
        }
    }

    /// <summary>
    /// Time left until the next beam damage tick.
    /// </summary>
    private float _beamTick;
    // The beam creeps toward the prey it was first aimed at
    private void Track(VoidSurvival sim, float speed, float seconds)
    {
        // The beam halts while its prey is missing, gone or diving, and follows again once the
        // prey is back.
        var prey = sim.FindBody(BeamPrey);
        if (prey == null || prey.Gone || prey.Diving) return;
        var dx = prey.X - BeamX; var dz = prey.Z - BeamZ;
        var dist = MathF.Sqrt(dx * dx + dz * dz);
        if (dist < 0.001f) return;
        // Moves at most speed * seconds toward the prey and never past it. At 3 units a second
        // over 0.5 seconds, a gap of 4 closes to 2.5.
        var move = MathF.Min(dist, speed * seconds);
        BeamX += dx / dist * move;
        BeamZ += dz / dist * move;
    }

    /// <summary>
    /// Saves the keyhole's eye and beam state separately from Write. ReadEye must read the same
    /// fields in this order.
    /// </summary>
    public void WriteEye(BinaryWriter w)
    {
        w.Write((byte)Eye); w.Write(EyeLeft);
        w.Write(BeamX); w.Write(BeamZ); w.Write(BeamPrey);
        w.Write(_beamTick); w.Write(_opened);
        w.Write(_from);
    }

    public void ReadEye(BinaryReader r)
    {
        Eye = (EyeState)r.ReadByte(); EyeLeft = r.ReadSingle();
        BeamX = r.ReadSingle(); BeamZ = r.ReadSingle(); BeamPrey = r.ReadInt32();
        _beamTick = r.ReadSingle(); _opened = r.ReadInt32();
        _from = r.ReadSingle();
        // Recomputes the position, since _from changes where the keyhole hangs.
        Place();
    }

    /// <summary>
    /// The seed drives the target picks for orbs, slams and the eye, so the same seed and the same
    /// steps repeat the same choices.
    /// </summary>
    public Boss(BossKind kind, int seed = 4242)
    {
        Kind = kind;
        _rng = new Random(seed);
        // The last arm covers any other kind, which Name calls the divide.
        MaxHealth = kind switch
        {
            BossKind.Warden => 420,
            BossKind.Choir => 360,
            BossKind.Eclipse => 900,
            BossKind.Moth => 150,
            BossKind.Keyhole => 560,
            _ => 1800,
        };
        Health = MaxHealth;
        // Parts holds shields, masks, the sun and moon, wings or hearts, depending on the kind.
        // The keyhole has none and is hurt only through Health.
        Parts = kind switch
        {
            BossKind.Warden => new[] { ShieldHealth, ShieldHealth, ShieldHealth },
            // The masks break in turn: only the one singing can be hurt
            BossKind.Choir => new[] { MaxHealth / 3, MaxHealth / 3, MaxHealth / 3 },
            BossKind.Eclipse => new[] { 1, 1 }, // the sun and the moon
            BossKind.Moth => new[] { WingHealth, WingHealth },
            BossKind.Keyhole => System.Array.Empty<int>(),
            _ => new[] { MaxHealth / 2, MaxHealth / 2 },
        };
        // The first orb comes 4 seconds after rising. Summons wait a full SummonEvery after rage
        // begins.
        AttackClock = 4f;
        SummonClock = SummonEvery;
    }

    // How hard its orbs, slams and beams hit, as a multiple of their base damage
    public float Might => Kind switch
    {
        BossKind.Keyhole => 1.4f,
        BossKind.Eclipse => 1.8f,
        BossKind.Divide => 2.4f,
        _ => 1f,
    };

    /// <summary>
    /// Down and Enraged read only Health. For the choir and the divide, Health is kept as the sum
    /// of Parts.
    /// </summary>
    public BossKind Kind { get; private set; }
    public int Health { get; private set; }
    public int MaxHealth { get; private set; }
    public int[] Parts { get; private set; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public float Z { get; private set; }
    public float Angle { get; private set; }
    public float Rise { get; private set; }
    public float Clock { get; private set; }
    public float AttackClock { get; private set; }
    /// <summary>
    /// Rise grows by seconds / RiseTime each step, so it reaches 1 after six seconds of steps.
    /// </summary>
    public bool Risen => Rise >= 1f;
    public bool Down => Health <= 0;
    /// <summary>
    /// Enraged at half health or less, so the warden at 420 enrages at 210.
    /// </summary>
    public bool Enraged => Health * 2 <= MaxHealth;

    /// <summary>
    /// A read-only view of the orbs. Throw adds them and StepOrbs removes them.
    /// </summary>
    public IReadOnlyList<Orb> Orbs => _orbs;

    public float SummonClock { get; private set; }
    public float HeartClock { get; private set; }
    private bool _shieldsReturned;  // the warden's shields come back once, when enraged
    /// <summary>
    /// The next Id for a thrown orb. Read rebuilds it from the highest saved Id.
    /// </summary>
    private int _nextOrb = 1;

    public sealed class Orb
    {
        /// <summary>
        /// Id is unique among this boss's orbs, and Life is the seconds left before it vanishes.
        /// </summary>
        public int Id;
        public float X, Y, Z, Vx, Vy, Vz, Life;
    }

    /// <summary>
    /// Gives the world point of the given part. TryHit probes spheres at these same points.
    /// </summary>
    public void PartPoint(int part, out float x, out float y, out float z)
    {
        switch (Kind)
        {
            case BossKind.Choir:
                {
                    // Three masks sit 120 degrees apart and turn together at 0.35 radians a second
                    // on a tilted loop.
                    var a = Clock * 0.35f + part * MathF.Tau / 3f;
                    x = X + MathF.Cos(a) * MaskOrbit;
                    y = Y + MathF.Sin(a) * MaskOrbit * 0.5f;
                    z = Z + MathF.Sin(a) * MaskOrbit * 0.6f;
                    return;
                }
            case BossKind.Eclipse:
                {
                    var a = part == 0 ? Sun : Moon;
                    // (tx, tz) is the direction along the orbit, at right angles to the line from
                    // the deck's middle. The sun and moon run a vertical circle in that plane, so
                    // angle 0 is off to one side and pi/2 is straight above.
                    var tx = -MathF.Sin(Angle); var tz = MathF.Cos(Angle);
                    x = X + tx * MathF.Cos(a) * EclipseOrbit;
                    y = Y + MathF.Sin(a) * EclipseOrbit;
                    z = Z + tz * MathF.Cos(a) * EclipseOrbit;
                    return;
                }
            case BossKind.Warden:
                {
                    // Three shields sit 120 degrees apart and circle the core level with it,
                    // bobbing up and down.
                    var a = Clock * 0.9f + part * MathF.Tau / 3;
                    x = X + MathF.Cos(a) * ShieldOrbit;
                    y = Y + MathF.Sin(a * 1.3f) * 0.8f;
                    z = Z + MathF.Sin(a) * ShieldOrbit;
                    return;
                }
            case BossKind.Moth:
                {
                    // Wings: each hangs to one side of the body, and they beat
                    var side = part == 0 ? -1f : 1f;
                    // Uses the same sideways direction as the eclipse. The wings beat only in
                    // height.
                    var tx = -MathF.Sin(Angle); var tz = MathF.Cos(Angle);
                    var beat = MathF.Sin(Clock * 5f) * 0.5f;
                    x = X + tx * WingSpread * side;
                    y = Y + 0.4f + beat;
                    z = Z + tz * WingSpread * side;
                    return;
                }
            default:
                {
                    // Any other kind has two hearts, one on each side along the orbit direction,
                    // hanging 0.6 below the centre.
                    var side = part == 0 ? -1f : 1f;
                    var tx = -MathF.Sin(Angle); var tz = MathF.Cos(Angle);
                    x = X + tx * HeartSpread * side;
                    y = Y - 0.6f;
                    z = Z + tz * HeartSpread * side;
                    return;
                }
        }
    }

    public void Step(VoidSurvival sim, float seconds)
    {
        // A downed boss freezes: nothing moves, attacks or counts down.
        if (seconds <= 0 || Down) return;
        Clock += seconds;
        // Every kind except the keyhole circles from the start, faster when enraged.
        if (Kind != BossKind.Keyhole)
            Angle += seconds * (Enraged ? 0.2f : 0.13f);
        else if (Risen)
            // The keyhole only circles once it is up: while it is still rising it hangs
            // over where it broke the water
            Angle += seconds * (Enraged ? 0.09f : 0.06f);
        // Place runs before Rise grows, so the position lags the rise by one step.
        Place();
        // Nothing else acts while the boss is rising.
        if (!Risen) { Rise += seconds / RiseTime; return; }
        // The keyhole has no orbs or slams. It attacks only with its beam, plus summons.
        if (Kind == BossKind.Keyhole)
        {
            StepEye(sim, seconds);
            StepSummon(sim, seconds);
            return;
        }
        StepOrbs(sim, seconds);
        StepSlam(sim, seconds);
        if (Kind == BossKind.Eclipse)
        {
            // The event fires only on the step where the two come within EclipseArc, not on every
            // step while eclipsed.
            var were = Eclipsed;
            var speed = Enraged ? 1.3f : 1f;
            Sun = (Sun + SunSpeed * speed * seconds) % MathF.Tau;
            Moon = (Moon + MoonSpeed * speed * seconds) % MathF.Tau;
            if (Eclipsed && !were)
                Event = "eclipse: the sun and moon are one. strike the dark heart now";
        }
        if (Kind == BossKind.Divide && HeartClock > 0f)
        {
            // a fallen heart beats again if the other is not stilled in time
            HeartClock += seconds;
            // Wound sets HeartClock to 0.001, so from then on it counts how long one heart has
            // been still. Past 10 seconds, every still heart returns at a quarter of MaxHealth
            // (450 of 1800) and Health is summed again.
            if (HeartClock > HeartWindow)
            {
                for (var p = 0; p < Parts.Length; p++)
                    if (Parts[p] <= 0) Parts[p] = MaxHealth / 4;
                HeartClock = 0f;
                Health = Parts.Sum();
                Event = "the fallen heart beats again. strike both within ten seconds";
            }
        }
        AttackClock -= seconds;
        if (AttackClock <= 0f)
        {
            // After the first attack, attacks come every 3.3 seconds, or every 2.1 when enraged.
            AttackClock = Enraged ? 2.1f : 3.3f;
            // An enraged divide throws two orbs at once, each at its own random target.
            var salvo = Kind == BossKind.Divide && Enraged ? 2 : 1;
            for (var i = 0; i < salvo; i++) Throw(sim);
        }
        StepSummon(sim, seconds);
    }

    private void StepSummon(VoidSurvival sim, float seconds)
    {
        // The clock only runs while enraged, so the first call comes SummonEvery seconds after
        // rage begins.
        if (!Enraged) return;
        SummonClock -= seconds;
        if (SummonClock > 0f) return;
        SummonClock = SummonEvery;
        // Summons two shades each time, through the simulation's own summoning.
        sim.Shades.Summon(sim, 2);
        Event = $"{Name} calls shades";
    }

    public float Sun { get; private set; }
    /// <summary>
    /// The moon starts opposite the sun.
    /// </summary>
    public float Moon { get; private set; } = MathF.PI;
    /// <summary>
    /// The latest message for the player. Each new event overwrites it, and it can be set from
    /// outside.
    /// </summary>
    public string Event { get; set; } = "";
    private readonly Random _rng;

    // The angle between the sun and the moon, the short way round
    public float Apart
    {
        get
        {
            // For example, sun 0.2 and moon 6.1 differ by 5.9, which is more than pi. The short
            // way round is then about 0.38, within the EclipseArc of 0.5.
            var gap = MathF.Abs(Sun - Moon) % MathF.Tau;
            return gap > MathF.PI ? MathF.Tau - gap : gap;
        }
    }

    public bool Eclipsed => Kind == BossKind.Eclipse && Apart <= EclipseArc;

    public string Name => Kind switch
    {
        BossKind.Warden => "the warden",
        BossKind.Choir => "the choir",
        BossKind.Eclipse => "the eclipse",
        BossKind.Moth => "the ash moth",
        BossKind.Keyhole => "the watcher",
        _ => "the divide",
    };

    // The mask that is singing right now, or -1 for any other kind or once all are
    // silent. In a choir the next one begins as soon as it stops
    public int Singing
    {
        get
        {
            if (Kind != BossKind.Choir) return -1;
            // Turn n points at mask n mod 3; if that mask is broken, the next living mask in order
            // sings. At Clock 7, n is 2, so mask 2 sings if it lives, otherwise mask 0, otherwise
            // mask 1.
            var n = (int)(Clock / ChoirTurn);
            for (var i = 0; i < Parts.Length; i++)
            {
                var p = (n + i) % Parts.Length;
                if (Parts[p] > 0) return p;
            }
            return -1;
        }
    }

    // Which part, if any, a bolt along this ray strikes first, and how far along it
    public bool TryHit(float ox, float oy, float oz, float dx, float dy, float dz, float range,
        out float along, out int part)
    {
        // A part of -2 means no hit, -1 means the boss's body, core or rim, and zero or more is a
        // part index.
        var best = float.MaxValue; var bestPart = -2;
        along = best; part = bestPart;
        // Nothing can be struck while the boss is still rising or once it is down.
        if (!Risen || Down) return false;
        if (Kind == BossKind.Keyhole)
        {
            // The pupil is the target; the gold rim around it only catches the bolt
            Probe(X, Y, Z, PupilRadius, 0,
                ref best, ref bestPart);
            // The pupil and rim share a centre, so a bolt through the pupil reaches both at the
            // same along value. The pupil, probed first, keeps the hit, and the rim wins only when
            // the bolt misses the pupil.
            Probe(X, Y, Z, RimRadius, -1,
                ref best, ref bestPart);
        }
        else if (Kind == BossKind.Choir)
        {
            // Every living mask can be struck; only the one singing is hurt by it
            for (var p = 0; p < Parts.Length; p++)
            {
                if (Parts[p] <= 0) continue;
                PartPoint(p, out var x, out var y, out var z);
                Probe(x, y, z, MaskRadius, p, ref best, ref bestPart);
            }
        }
        else if (Kind == BossKind.Moth)
        {
            // The wings shield the body: one must be torn before the moth itself can be hurt
            for (var p = 0; p < Parts.Length; p++)
            {
                if (Parts[p] <= 0) continue;
                PartPoint(p, out var x, out var y, out var z);
                Probe(x, y, z, SpotRadius, p, ref best, ref bestPart);
            }
            // and the body between them
            Probe(X, Y, Z, 1.19f, -1, ref best, ref bestPart);
        }
        else if (Kind == BossKind.Eclipse)
        {
            for (var p = 0; p < Parts.Length; p++)
            {
                // The sun and moon can always be struck. Their counts in Parts are never changed.
                PartPoint(p, out var x, out var y, out var z);
                Probe(x, y, z, LightRadius, p, ref best, ref bestPart);
            }
            Probe(X, Y, Z, CoreRadius, -1, ref best, ref bestPart);
        }
        else if (Kind == BossKind.Warden)
        {
            for (var p = 0; p < Parts.Length; p++)
            {
                // Broken shields no longer catch bolts.
                if (Parts[p] <= 0) continue;
                PartPoint(p, out var x, out var y, out var z);
                Probe(x, y, z, ShieldRadius, p, ref best, ref bestPart);
            }
            Probe(X, Y, Z, CoreRadius, -1, ref best, ref bestPart);
        }
        else
        {
            for (var p = 0; p < Parts.Length; p++)
            {
                // Still hearts are probed too, so a bolt can land on one, and Wound answers that
                // it is still.
                PartPoint(p, out var x, out var y, out var z);
                // A heart is small: measure the bolt's whole path against it
                Probe(x, y, z, HeartRadius, p, ref best, ref bestPart);
            }
            // and the stone body above them, which only takes the blow
            Probe(X, Y + 1.5f, Z, 2.21f, -1, ref best, ref bestPart);
        }
        along = best;
        part = bestPart;
        return part != -2;

        // Keeps the nearest sphere the bolt's path passes through within its range
        void Probe(float cx, float cy, float cz, float radius, int which, ref float bestAlong, ref int hitPart)
        {
            // t is the point along the bolt where it comes closest to the centre. With (dx, dy,
            // dz) of length one, |e|² − t² is the squared miss distance. The along value recorded
            // is this closest point, not where the bolt enters the sphere.
            var ex = cx - ox; var ey = cy - oy; var ez = cz - oz;
            var t = ex * dx + ey * dy + ez * dz;
            // Skips spheres nearer than 0.5, beyond range, or no nearer than the best so far. On a
            // tie, the earlier probe is kept.
            if (t < 0.5f || t > range || t >= bestAlong) return;
            if (ex * ex + ey * ey + ez * ez - t * t > radius * radius) return;
            bestAlong = t;
            hitPart = which;
        }
    }

    // Names what a blow did, beyond the number: which part it is the last of, whether
    // that ends the boss, or whether the fight changes
    public string Wound(int part, int damage)
    {
        // A downed boss, or a blow of zero or less, changes nothing and returns an empty message.
        if (Down || damage <= 0) return "";
        if (Kind == BossKind.Keyhole)
        {
            // Blows on the rim, on a shut eye or on a pinpoint pupil return before any health
            // changes.
            if (part < 0) return "the gold rim takes it. strike the pupil while the eye is open wide";
            if (Eye == EyeState.Blink) return "the eye is shut tight. wait for it to open";
            if (!Dilated) return "the pupil is a pinpoint: the bolt glances off. strike it when it opens wide";
            Health = Math.Max(0, Health - damage);
            _opened += damage;
            if (Down) return "the eye closes for good. the keyhole is only a keyhole again";
            // For example, blows of 40 and 35 in one opening make 75, which is at least 70, so the
            // eye blinks for 2 seconds and its beam ends.
            if (_opened >= StaggerHit)
            {
                // Enough damage while it is open makes it blink, cutting the beam short
                Eye = EyeState.Blink;
                EyeLeft = BlinkTime;
                _opened = 0;
                return "the eye squeezes shut: its light is cut";
            }
            return $"the pupil {Health}";
        }
        if (Kind == BossKind.Choir)
        {
            // TryHit never returns the body for the choir, so part is a mask index here.
            if (part < 0) return "";
            // Health is the sum of the masks, so each mask that falls silent takes away a third of
            // it.
            if (part != Singing) return "that mask is silent. strike the one that sings";
            Parts[part] = Math.Max(0, Parts[part] - damage);
            Health = Parts.Sum();
            if (Down) return "the last mask falls silent. the choir is ended";
            return Parts[part] == 0 ? "a mask cracks and falls silent. listen for the next"
                : $"the singing mask cries out ({Parts[part]})";
        }
        if (Kind == BossKind.Moth)
        {
            if (part >= 0)
            {
                // A torn wing's count stays at zero: TryHit stops probing it and Place lowers the
                // moth.
                if (Parts[part] <= 0) return "that wing is already torn";
                Parts[part] = Math.Max(0, Parts[part] - damage);
                if (Parts[part] > 0) return $"the eye-spot cracks ({Parts[part]})";
                return Parts.All(p => p <= 0)
                    ? "both wings torn: it falls low. strike its body"
                    : "a wing tears away. it sinks: strike its body now";
            }
            // The body can only be hurt after at least one wing is torn.
            if (Parts.All(p => p > 0)) return "its wings shield it. break an eye-spot first";
            Health = Math.Max(0, Health - damage);
            return Down ? "the ash moth comes apart into the dark"
                : $"the ash moth {Health}";
        }
        if (Kind == BossKind.Eclipse)
        {
            if (part >= 0)
            {
                // A push adds Nudge radians. Because the angles wrap, a push can close the gap
                // between the sun and moon or widen it.
                if (part == 0) Sun = (Sun + Nudge) % MathF.Tau;
                else Moon = (Moon + Nudge) % MathF.Tau;
                return Eclipsed
                    ? "eclipse: the sun and moon are one. strike the dark heart now"
                    : part == 0 ? "the sun is pushed along its path" : "the moon is pushed along its path";
            }
            // The dark heart takes damage only while Eclipsed.
            if (!Eclipsed) return "the corona burns the bolt away. bring the sun and moon together";
            Health = Math.Max(0, Health - damage);
            return Down ? "the eclipse passes. there is light on both of them"
                : $"the dark heart {Health}";
        }
        if (Kind == BossKind.Warden)
        {
            if (part >= 0)
            {
                // The crystals shield the core only while any of them has count left.
                Parts[part] = Math.Max(0, Parts[part] - damage);
                return Parts[part] == 0 ? "a shield crystal shatters" : "the shield cracks";
            }
            if (Parts.Any(p => p > 0))
                return "the shields take it. break the crystals first";
            Health = Math.Max(0, Health - damage);
            // The first body blow that leaves the warden at half health or below refills every
            // shield to 30, once per fight. That blow's damage still stands.
            if (Enraged && !_shieldsReturned)
            {
                _shieldsReturned = true;
                for (var j = 0; j < Parts.Length; j++) Parts[j] = ShieldHealth;
                return "the warden turns through itself. its shields return";
            }
            return Down ? "the warden folds into nothing" : $"the warden {Health}";
        }
        // the divide: the body is bare stone, and two hearts must both fall
        if (part < 0) return "the divide's body is stone. strike its hearts";
        if (Parts[part] <= 0) return "that heart is still";
        Parts[part] = Math.Max(0, Parts[part] - damage);
        Health = Parts.Sum();
        if (Parts[part] == 0)
        {
            if (Down) return "both hearts are still. the divide falls apart";
            // One heart is down: the other must fall before this one beats again
            HeartClock = 0.001f;
            return (part == 0 ? "loch's" : "ness's") + " heart is still. now the other, quickly";
        }
        return (part == 0 ? "loch's" : "ness's") + $" heart {Parts[part]}";
    }

    /// <summary>
    /// The field order here must match Read. The sun and moon are written only for the eclipse, and
    /// WriteEye saves the eye separately.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write((byte)Kind); w.Write(Health); w.Write(MaxHealth);
        w.Write(Parts.Length);
        foreach (var p in Parts) w.Write(p);
        w.Write(Angle); w.Write(Rise); w.Write(Clock);
        w.Write(AttackClock); w.Write(SummonClock); w.Write(HeartClock);
        w.Write(_shieldsReturned);
        w.Write(_orbs.Count);
        foreach (var orb in _orbs)
        {
            w.Write(orb.Id);
            w.Write(orb.X); w.Write(orb.Y); w.Write(orb.Z);
            w.Write(orb.Vx); w.Write(orb.Vy); w.Write(orb.Vz);
            w.Write(orb.Life);
        }
        if (Kind == BossKind.Eclipse) { w.Write(Sun); w.Write(Moon); }
    }

    public static Boss Read(BinaryReader r)
    {
        // The constructor sets the default clocks and the default seed, and each saved field then
        // overwrites its default. The random picks therefore start over from that seed.
        var boss = new Boss((BossKind)r.ReadByte());
        boss.Health = r.ReadInt32();
        boss.MaxHealth = r.ReadInt32();
        var parts = r.ReadInt32();
        boss.Parts = new int[parts];
        for (var i = 0; i < parts; i++) boss.Parts[i] = r.ReadInt32();
        boss.Angle = r.ReadSingle();
        boss.Rise = r.ReadSingle();
        boss.Clock = r.ReadSingle();
        boss.AttackClock = r.ReadSingle();
        boss.SummonClock = r.ReadSingle();
        boss.HeartClock = r.ReadSingle();
        boss._shieldsReturned = r.ReadBoolean();
        var orbs = r.ReadInt32();
        for (var i = 0; i < orbs; i++)
        {
            boss._orbs.Add(new Orb
            {
                Id = r.ReadInt32(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Vx = r.ReadSingle(), Vy = r.ReadSingle(), Vz = r.ReadSingle(),
                Life = r.ReadSingle(),
            });
        }
        if (boss.Kind == BossKind.Eclipse)
        {
            boss.Sun = r.ReadSingle();
            boss.Moon = r.ReadSingle();
        }
        // For example, saved orbs with Ids 3 and 7 make the next orb 8, so Ids stay unique.
        boss._nextOrb = boss._orbs.Count == 0 ? 1 : boss._orbs.Max(o => o.Id) + 1;
        // Position is not saved; Place rebuilds it from Angle, Rise and Clock.
        boss.Place();
        return boss;
    }

    private void Throw(VoidSurvival sim)
    {
        // Only bodies that are present, not diving and alive can be targeted.
        var prey = sim.Bodies.Where(b => !b.Gone && !b.Diving && b.Health > 0).ToList();
        if (prey.Count == 0) return;
        var target = prey[_rng.Next(prey.Count)];
        // Aimed at where it is now: the only defence is to move out of the line
        var dx = target.X - X;
        // The orb aims at height 1.35, at the target's x and z.
        var dy = 1.35f - Y;
        var dz = target.Z - Z;
        // The floor of 0.01 avoids dividing by zero if the boss sits on the aim point.
        var len = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dy * dy + dz * dz));
        _orbs.Add(new Orb
        {
            Id = _nextOrb++,
            X = X, Y = Y, Z = Z,
            Vx = dx / len * OrbSpeed,
            Vy = dy / len * OrbSpeed,
            Vz = dz / len * OrbSpeed,
            Life = OrbLife,
        });
    }

    private void StepOrbs(VoidSurvival sim, float seconds)
    {
        // Walks the list backwards so that RemoveAt does not skip the next orb.
        for (var i = _orbs.Count - 1; i >= 0; i--)
        {
            var orb = _orbs[i];
            orb.X += orb.Vx * seconds;
            orb.Y += orb.Vy * seconds;
            orb.Z += orb.Vz * seconds;
            orb.Life -= seconds;
            // An orb whose life has run out is removed on this step without hitting anything.
            var dead = orb.Life <= 0f;
            foreach (var body in sim.Bodies)
            {
                // Once an orb has bitten it is marked dead, so it hits at most one body. Diving
                // bodies are passed over.
                if (dead || body.Gone || body.Diving) continue;
                var dx = body.X - orb.X;
                var dy = 0.95f - orb.Y;
                var dz = body.Z - orb.Z;
                if (dx * dx + dy * dy + dz * dz > OrbHit * OrbHit) continue;
                // Damage is scaled by Might and rounded, so 14 becomes 34 for the divide (14 * 2.4
                // = 33.6).
                sim.Bite(body, (int)MathF.Round(OrbDamage * Might));
                dead = true;
            }
            if (dead) _orbs.RemoveAt(i);
        }
    }

    // Sets where the boss hangs: it climbs out of the water as it rises, and circles
    // at its orbit
    private void Place()
    {
        // Rise can run past 1 on the last rising step, so t is clamped to stop the climb at its
        // mark.
        var t = MathF.Min(1f, Rise);
        if (Kind == BossKind.Keyhole)
        {
            // The eye drifts out from where it broke the water to its own orbit as it rises
            var blend = t * t * (3f - 2f * t);
            var reach = _from + (KeyholeOrbit - _from) * blend;
            X = MathF.Cos(Angle) * reach;
            Z = MathF.Sin(Angle) * reach;
            // Height climbs from 3.2 to 10.5, and the 0.3 bob grows in with t.
            Y = KeyholeLow + (KeyholeHeight - KeyholeLow) * blend
                + MathF.Sin(Clock * 0.6f) * 0.3f * t;
            return;
        }
        // It breaks the water and climbs to its height
        X = MathF.Cos(Angle) * Orbit;
        Z = MathF.Sin(Angle) * Orbit;
        // At t = 0 the boss sits 12 below the water line, and at t = 1 it is at Height. Halfway it
        // is at −2.75, plus a bob of 0.6.
        Y = -12f + (Height + 12f) * t
            + MathF.Sin(Clock * 0.8f) * 0.6f;
        // With a wing torn, the moth hangs 2.5 lower.
        if (Kind == BossKind.Moth && Parts.Any(p => p <= 0))
            Y -= 2.5f;
    }
}
