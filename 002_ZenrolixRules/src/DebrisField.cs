using System;
using System.Collections.Generic;

namespace Zenrolix.Rules;

/// <summary>
/// Everything in the ether that was not meant for flight.
///
/// A handful of them, drifting with the same current as the ship,
/// over the same surfaces. You do not go after anything in
/// particular. You just sail, and in time a teapot drifts past close
/// enough to catch with a hook, and you reel it in.
///
/// Two kinds. Open ones break up when they are drawn in, for a little
/// glass and the like. Sealed ones, about half, wait beside the hull,
/// and some of those hold a room you can dive into. They come in
/// sixteen shapes, from a chair to a clock to a grand piano.
/// </summary>
public sealed class DebrisField
{
    public sealed class Piece
    {
        public int Id;
        public DebrisShape Shape;
        /// <summary>About half are sealed, and only a sealed one has an inside.</summary>
        public bool Sealed;
        public bool Occupied;
        public byte Room;
        public int Seed;
        public float X, Y, Z;
        public float Vx, Vz;
        public DebrisState State;
        public int ReelBy;
        /// <summary>
        /// Where a sealed piece rides by the hull, one of three points
        /// around it. -1 for a drifting one, and for an open one, which
        /// comes in to you.
        /// </summary>
        public int Slot = -1;
    }

    /// <summary>
    /// One thing kept inside a sealed piece. Taking it marks it rather
    /// than deleting it.
    /// </summary>
    public sealed class Loot
    {
        public int Id;
        public Supply Kind;
        public int Amount;
        public bool Taken;
    }

    /// <summary>
    /// What a sealed piece holds once someone opens it and goes in.
    /// </summary>
    public sealed class Host
    {
        public int Id;
        /// <summary>Which of seven kinds, 0 clear glass to 6 noise glass.</summary>
        public byte Room;
        public int Seed;
        public int DiverId;
        public List<Loot> Loot = new();
    }

    public const int Afloat = 6;
    public const float SpawnGap = 18;     // seconds between drifting ones, out of range
    public const float StormGap = 3;
    public const int StormAfloat = 12;    // and the sea holds more of them in a storm
    /// <summary>Brought into reach every so often, so a hook is worth throwing.</summary>
    public const float NearMin = 18, NearMax = 45;
    public const float Despawn = 160;     // well away from the ship
    const float CurrentShare = 0.5f;      // how much of the current a loose thing takes up
    const float FloatLift = 0.4f;
    /// <summary>How fast a hooked piece is wound in.</summary>
    public const float ReelSpeed = 9f;
    /// <summary>How far a hook goes, and how wide a little cone it reaches along.</summary>
    public const float HookRange = 32;
    public const float HookSlack = 2.2f;
    /// <summary>How many sealed pieces the hull will hold.</summary>
    public const int MaxParked = 3;
    /// <summary>How close a drawn sealed piece waits, so someone can open it.</summary>
    public const float HoldOff = 2.6f;
    /// <summary>How close an open piece comes to a hand before it breaks.</summary>
    public const float BreakAt = 1.6f;
    const float ParkedFar = 40;       // a parked one further off than this is put back in its place
    public const int RoomKinds = 7;       // 0 clear, 1 red, 2 blue, 3 green, 4 violet, 5 mirror, 6 noise
    public const byte MirrorRoom = 5, BallRoom = 6;
    public const int ShapeKinds = 16;
    public const int WayEchoesNeeded = 3;
    int _divesSinceWay;
    float _spawnClock;
    public const DebrisShape KeyShape = DebrisShape.Clock;
    public const float KeyNear = 20;  // spawns this close, in the open: a walk, not a hunt
    public const int KeyLoot = 99;

    readonly System.Random _rng = new(31337);
    readonly System.Random _keyRng = new(1717);
    readonly List<Piece> _pieces = new();
    readonly List<Host> _hosts = new();
    int _next = 1;
    public bool Storm { get; set; }   // set by the caller

    /// <summary>
    /// Where each body wants to take hold, this tick. The client sends its
    /// hand every few ticks; in between there is nothing, and a body
    /// without one is carried by the current like anything else.
    /// </summary>
    readonly Dictionary<int, (float x, float y, float z)> _hands = new();
    public void Haul(int bodyId, float x, float y, float z) => _hands[bodyId] = (x, y, z);
    public IReadOnlyList<Piece> All => _pieces;
    public IReadOnlyList<Host> Hosts => _hosts;
    public int Dives { get; private set; }
    public int Drawn { get; private set; }

    float Rand() => (float)_rng.NextDouble();

    // ---- the key -----------------------------------------------------

    /// <summary>The Id of the loose piece holding it, if it's out there. 0 otherwise.</summary>
    public int KeyPiece { get; set; }
    public bool KeyWanted { get; set; }
    /// <summary>The body carrying it. 0 otherwise.</summary>
    public int KeyTakenBy { get; set; }

    /// <summary>Is the key anywhere to be had: carried, loose, or inside a room someone is in.</summary>
    public bool KeyAround()
    {
        if (KeyTakenBy != 0) return true;
        if (KeyPiece == 0) return false;
        if (_pieces.Exists(p => p.Id == KeyPiece)) return true;
        // A key piece that has become a host is matched by Id, because Furnish gives the host the
        // piece's Id.
        return _hosts.Exists(h => h.Id == KeyPiece && h.Loot.Exists(l => l.Kind == Supply.Key && !l.Taken));
    }

    void SpawnKey(float vx, float vy, float vz, float time)
    {
        // In the open, close, sealed and with a room inside, so it must
        // be drawn in and dived into.
        float a = (float)_keyRng.NextDouble() * MathF.PI * 2, drift = (float)_keyRng.NextDouble() * MathF.PI * 2;
        var p = new Piece
        {
            Id = _next++,
            Shape = KeyShape,    // a clock for a key
            Sealed = true,
            Occupied = true,
            Room = (byte)_keyRng.Next(RoomKinds - 2),
            Seed = _keyRng.Next(),
            X = vx + MathF.Cos(a) * KeyNear,
            Y = Aether.Height(vx + MathF.Cos(a) * KeyNear, vz + MathF.Sin(a) * KeyNear, time) + FloatLift,
            Z = vz + MathF.Sin(a) * KeyNear,
            Vx = MathF.Cos(drift) * 0.12f,
            Vz = MathF.Sin(drift) * 0.12f,
        };
        _pieces.Add(p);
        KeyPiece = p.Id;
    }

    // ---- what's worth saying, out of a reel that worked --------------


    /// <summary>
    /// A line worth sending to somebody, from a reel that worked while
    /// they were nowhere near a mouse: something landed, something held.
    /// Drained by whoever owns the simulation.
    /// </summary>
    readonly Queue<(int body, string text)> _events = new();
    public bool TryEvent(out int body, out string text)
    {
        if (_events.Count == 0) { body = 0; text = ""; return false; }
        (body, text) = _events.Dequeue();
        return true;
    }

    // ---- where a parked one sits, beside the hull --------------------


    /// <summary>
    /// Where a sealed piece waits, for a given slot: a little over 60
    /// degrees apart, just clear of the hull, on a little height so it
    /// reads as hanging by it rather than sitting on it. Three slots,
    /// and that's all the room around a Zenrolix that anyone has.
    /// </summary>
    public static void ParkPoint(int slot, float hullRadius, out float x, out float y, out float z)
    {
        // Slot 0 sits at -1.05 rad and slot 2 at -3.15 rad, about 60 degrees apart. With a hull
        // radius of 3, slot 0 is 4.2 out at roughly (2.08, 1.1, -3.65).
        float a = -1.05f * (slot + 1);
        float r = hullRadius + 1.2f;
        x = MathF.Cos(a) * r; y = 1.1f; z = MathF.Sin(a) * r;
    }

    /// <param name="vesselX,vesselY,vesselZ">The ship, which the spawn
    /// ring and the despawn distance are measured from.</param>
    public void Step(VoidSurvival sim, float vesselX, float vesselY, float vesselZ, float seconds, float time = 0)
    {
        if (seconds <= 0) return;

        for (int i = _pieces.Count - 1; i >= 0; i--)
        {
            var p = _pieces[i];

            if (p.State == DebrisState.Drifting)
            {
                // Carried by the same current as the ship, at least enough of
                // it to drift along, then given a little of its own way.
                EtherCurrent.Flow(p.X, p.Z, time, out float cx, out float cz);
                p.X += (p.Vx + cx * CurrentShare) * seconds;
                p.Z += (p.Vz + cz * CurrentShare) * seconds;
                p.Y = Aether.Height(p.X, p.Z, time) + FloatLift;

                float dx = p.X - vesselX, dz = p.Z - vesselZ;
                // Measured on X and Z only, so height never keeps a piece alive. A piece past 160
                // units from the ship is dropped for good, even if it held the key; KeyAround then
                // turns false and a new key piece is spawned.
                if (dx * dx + dz * dz > Despawn * Despawn) _pieces.RemoveAt(i);
            }
            else if (p.State == DebrisState.Parked)
            {
                // A parked sealed piece that's fallen a long way off comes
                // back to its slot.
                if (p.X * p.X + p.Z * p.Z > ParkedFar * ParkedFar)
                    ParkPoint(Math.Max(0, p.Slot), sim.HullRadius, out p.X, out p.Y, out p.Z);
            }
            else if (p.State == DebrisState.Reeling)
            {
                bool hasHand = _hands.TryGetValue(p.ReelBy, out var hand);

                // Where it wants to go: the hand that holds the line, if
                // there is one; otherwise its slot by the hull, or the deck.
                float tx, ty, tz, close;
                if (hasHand) { tx = hand.x; ty = hand.y; tz = hand.z; close = p.Sealed ? HoldOff : BreakAt; }
                else if (p.Sealed)
                {
                    // A sealed piece being reeled always got a slot from FreeSlot in TryHook, so
                    // Slot is 0 to 2 here. The park point is local and is added to the ship's
                    // position.
                    ParkPoint(p.Slot, sim.HullRadius, out float lx, out float ly, out float lz);
                    tx = vesselX + lx; ty = vesselY + ly; tz = vesselZ + lz; close = 0.6f;
                }
                else { tx = vesselX; ty = vesselY + 1.2f; tz = vesselZ; close = 0.6f; }

                float dx2 = tx - p.X, dy2 = ty - p.Y, dz2 = tz - p.Z;
                float dist = MathF.Sqrt(dx2 * dx2 + dy2 * dy2 + dz2 * dz2);
                // The step never overshoots the stopping distance. For example, with seconds 0.1
                // and dist 5 against close 1.6, step is min(0.9, 3.4) = 0.9.
                float step = MathF.Min(ReelSpeed * seconds, MathF.Max(0, dist - close));
                // The 0.05 margin means a piece that has stepped exactly onto "close" counts as
                // drawn in on the next tick. Without it, rounding could leave it hovering forever,
                // with dist just above close and step near zero.
                if (dist > close + 0.05f) { p.X += dx2 / dist * step; p.Y += dy2 / dist * step; p.Z += dz2 / dist * step; }
                else
                {
                    // Drawn in. An open one breaks, a sealed one waits by
                    // the hull.
                    Drawn++;
                    // RemoveAt(i) is only valid because the loop runs backward. Walking forward
                    // would skip the piece after each one removed.
                    if (!p.Sealed) { Break(sim, p); _pieces.RemoveAt(i); }
                    else
                    {
                        p.State = DebrisState.Parked;
                        // From here on X, Y and Z are relative to the ship until the piece leaves
                        // the Parked state.
                        p.X -= vesselX; p.Y -= vesselY; p.Z -= vesselZ;   // local to the ship, so it rides with it
                        _events.Enqueue((p.ReelBy, $"the {Name(p.Shape)} waits by you. hold T (or the tear) to look inside"));
                    }
                }
            }
        }
        // Hands last one tick only. A reel with no fresh Haul call heads for the hull or the deck.
        _hands.Clear();

        int stillFloating = 0;
        foreach (var p in _pieces) if (p.State == DebrisState.Drifting) stillFloating++;
        _spawnClock += seconds;
        // _next is 1 only before any piece has ever been made, whether spawned, placed or loaded.
        // The first step fills the sea straight away with pieces all around the ship, while later
        // ones trickle in, one per gap, ahead of the current.
        if (_next == 1)
        {
            while (stillFloating++ < Afloat) Spawn(vesselX, vesselZ, time, false);
        }
        else if (stillFloating < (Storm ? StormAfloat : Afloat) && _spawnClock >= (Storm ? StormGap : SpawnGap))
        {
            _spawnClock = 0;
            Spawn(vesselX, vesselZ, time, true);
        }
        // This runs after spawning, so a key piece added here does not count toward the afloat
        // limit until the next step.
        if (KeyWanted && !KeyAround()) SpawnKey(vesselX, vesselY, vesselZ, time);
    }

    /// <summary>An open piece breaks into a little glass, loosh or ash, and a filament or two.</summary>
    void Break(VoidSurvival sim, Piece piece)
    {
        int glass = 2 + (Rand() < 0.5f ? 1 : 0);
        sim.Grant(Supply.Glass, glass);
        bool loosh = Rand() < 0.5f;          // some pieces hold charge, some hold cold ash
        int charge = 2 + (Rand() < 0.4f ? 1 : 0);
        sim.Grant(loosh ? Supply.Loosh : Supply.Ash, charge);
        int filament = 1 + (Rand() < 0.5f ? 1 : 0);
        sim.Grant(Supply.Filament, filament);
        _events.Enqueue((piece.ReelBy, $"the {Name(piece.Shape)} breaks into {glass} glass, {charge} {(loosh ? "loosh" : "ash")}, {filament} filament"));
    }


    void Spawn(float vx, float vz, float time, bool ahead)
    {
        EtherCurrent.Flow(vx, vz, time, out float cx, out float cz);
        // Out in front of the current, or anywhere at all.
        float heading = ahead ? MathF.Atan2(cz, cx) + (Rand() - 0.5f) * 2.4f : Rand() * MathF.PI * 2;
        // Pieces ahead of the current appear 45 to 90 out, and they drift into reach. The first
        // fill is 18 to 45 away, in any direction.
        float dist = ahead ? NearMax + Rand() * NearMax : NearMin + Rand() * 27;
        float speed = 0.15f + Rand() * 0.35f;
        float drift = Rand() * MathF.PI * 2;

        float x = vx + MathF.Cos(heading) * dist, z = vz + MathF.Sin(heading) * dist;
        bool isSealed = Rand() < 0.5f;
        var p = new Piece
        {
            Id = _next++,
            Shape = (DebrisShape)(int)(Rand() * ShapeKinds % ShapeKinds),
            Sealed = isSealed,
            Occupied = isSealed && Rand() < 0.5f,
            Room = (byte)(int)(Rand() * RoomKinds % RoomKinds),
            Seed = _rng.Next(),
            X = x,
            Y = Aether.Height(x, z, time) + FloatLift,
            Z = z,
            Vx = MathF.Cos(drift) * speed,
            Vz = MathF.Sin(drift) * speed,
        };
        _pieces.Add(p);
    }

    public int Place(DebrisShape shape, bool sealedPiece, bool occupied, float x, float y, float z, byte room = 0)
    {
        // Placed pieces start Drifting with no velocity, and only the current moves them.
        var p = new Piece { Id = _next++, Shape = shape, Sealed = sealedPiece, Occupied = sealedPiece && occupied, Room = room, Seed = _rng.Next(), X = x, Y = y, Z = z };
        _pieces.Add(p);
        return p.Id;
    }

    public Piece Find(int id) => _pieces.Find(p => p.Id == id);

    // ---- hooking, holding on, letting go, sealing --------------------

    /// <summary>A sealed piece already beside the hull, or being drawn up to it, takes one of at most three places. Open or free-floating one uses none.</summary>
    int ParkedOrComing()
    {
        int n = 0;
        foreach (var p in _pieces) if (p.Sealed && (p.State == DebrisState.Parked || p.State == DebrisState.Reeling)) n++;
        return n;
    }

    int FreeSlot()
    {
        for (int slot = 0; slot < MaxParked; slot++)
            if (!_pieces.Exists(p => p.Slot == slot && p.State != DebrisState.Drifting)) return slot;
        return -1;
    }



    /// <summary>
    /// Hook whatever drifts nearest along this line, within reach and a
    /// little to either side of it. A sealed one with no room beside the
    /// hull is a hit that is turned away.
    /// </summary>
    public bool TryHook(VoidSurvival sim, VoidSurvival.Body body, float ox, float oy, float oz, float dx, float dy, float dz, out float along, out string note)
    {
        along = 0; note = "";
        float dlen = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (dlen < 1e-6f) return false;
        dx /= dlen; dy /= dlen; dz /= dlen;
        float reach = HookRange * sim.DebrisReach, slack2 = HookSlack * HookSlack;

        Piece best = null; float bestAlong = float.MaxValue;
        foreach (var p in _pieces)
        {
            if (p.State != DebrisState.Drifting) continue;
            float rx = p.X - ox, ry = p.Y - oy, rz = p.Z - oz;
            float along1 = rx * dx + ry * dy + rz * dz;
            // Anything less than 1 unit ahead is ignored, so the hook cannot catch what is at the
            // thrower's own position. The >= bestAlong check keeps the nearest piece along the
            // line.
            if (along1 < 1f || along1 > reach || along1 >= bestAlong) continue;
            // This is the squared distance from the piece to the line, by Pythagoras, and it is
            // compared with slack squared, 4.84.
            float perp = rx * rx + ry * ry + rz * rz - along1 * along1;
            if (perp > slack2) continue;
            bestAlong = along1; best = p;
        }
        if (best == null) return false;

        along = bestAlong;
        // Both checks are needed. The count limits how many can be parked at once, and FreeSlot
        // finds which of the three places is actually empty.
        if (best.Sealed && (ParkedOrComing() >= MaxParked || FreeSlot() < 0))
        {
            note = "no room beside the hull. open what waits first";
            return true;   // hit, but not worth having; the client shows the note
        }

        best.State = DebrisState.Reeling;
        best.ReelBy = body.Id;
        if (best.Sealed) best.Slot = FreeSlot();
        note = $"the tether draws in a {Name(best.Shape)}";
        return true;
    }

    /// <summary>
    /// Let go of whatever this body is reeling in. It drifts again from
    /// where it is, and a sealed one gives up its place by the hull.
    /// </summary>
    public bool Release(int bodyId)
    {
        bool any = false;
        foreach (var p in _pieces)
        {
            if (p.State != DebrisState.Reeling || p.ReelBy != bodyId) continue;
            p.State = DebrisState.Drifting;
            p.Slot = -1;
            // A released piece keeps its position but loses its own way, and the current alone
            // carries it.
            p.Vx = p.Vz = 0;
            any = true;
        }
        return any;
    }

    /// <summary>Break up a parked, empty sealed piece for a glass. One that still holds a room stays.</summary>
    public bool TrySeal(VoidSurvival sim, int id, out string note)
    {
        note = "";
        var p = Find(id);
        if (p == null || p.State != DebrisState.Parked) return false;
        if (p.Occupied) { note = "the tear seals. something is still inside"; return false; }

        _pieces.Remove(p);
        sim.Grant(Supply.Glass, 1);
        note = $"the empty {Name(p.Shape)} crumbles to 1 glass";
        return true;
    }

    // ---- diving ------------------------------------------------------

    /// <summary>Go through an occupied parked sealed piece. The room inside is built and handed over; what changes inside that room, if anything, is not this class's business.</summary>
    public bool TryDive(VoidSurvival sim, VoidSurvival.Body body, int id, out Host host, out string note)
    {
        host = null; note = "";
        var p = Find(id);
        if (p == null || p.State != DebrisState.Parked) { note = "nothing waits there"; return false; }
        if (!p.Occupied) { note = "it is empty inside"; return false; }
        if (body.Diving) { note = "already inside"; return false; }
        if (!sim.SpendLoosh(sim.DiveToll)) { note = $"the dive costs {sim.DiveToll} loosh"; return false; }

        // The piece becomes a host with the same Id, which is what keeps KeyAround true while the
        // key is inside.
        _pieces.Remove(p);
        host = Furnish(sim, p, body);
        _hosts.Add(host);
        body.Diving = true;
        Dives++;
        note = "you pass through the tear";
        return true;
    }

    Host Furnish(VoidSurvival sim, Piece piece, VoidSurvival.Body body)
    {
        // Loot is seeded from the piece, so the same piece always yields the same rolls, unless
        // _divesSinceWay or the way-echo count changes the outcome.
        var rng = new System.Random(piece.Seed);
        var host = new Host { Id = piece.Id, Room = piece.Room, Seed = piece.Seed, DiverId = body.Id };
        int n = 1;
        void Add(Supply k, int a) => host.Loot.Add(new Loot { Id = n++, Kind = k, Amount = a });

        Add(Supply.Glass, 1 + rng.Next(2));
        Add(Supply.Loosh, 4 + rng.Next(5));

        // A way echo is certain after 6 dives without one, and otherwise comes with a 12% chance.
        // None is given once the echoes held plus those lying untaken in open rooms reach 3.
        bool wayEcho = sim.WayEchoes + CarriedWay() < WayEchoesNeeded
                      && (_divesSinceWay >= 6 || rng.NextDouble() < 0.12);
        if (rng.NextDouble() < 0.75) Add(Supply.Echo, 1);
        if (wayEcho) { Add(Supply.WayEcho, 1); _divesSinceWay = 0; } else _divesSinceWay++;
        if (rng.NextDouble() < 0.5) Add(Supply.Glass, 1);

        // The mirror rooms hold prisms, the noise rooms silk.
        if (piece.Room % RoomKinds == MirrorRoom) Add(Supply.Prism, 2);
        else if (piece.Room % RoomKinds == BallRoom) Add(Supply.Silk, 2);

        // The key goes first, in the piece that was sent out for it.
        if (piece.Id == KeyPiece) host.Loot.Insert(0, new Loot { Id = KeyLoot, Kind = Supply.Key, Amount = 1 });
        return host;
    }

    int CarriedWay()
    {
        int n = 0;
        foreach (var h in _hosts) foreach (var l in h.Loot) if (l.Kind == Supply.WayEcho && !l.Taken) n++;
        return n;
    }

    public Host HostOf(int bodyId) => _hosts.Find(h => h.DiverId == bodyId);

    public void ClearHosts(VoidSurvival sim)
    {
        _hosts.Clear();
        foreach (var b in sim.Bodies) b.Diving = false;
    }

    public bool TryTake(VoidSurvival sim, VoidSurvival.Body body, int lootId, out string note)
    {
        note = "";
        var host = HostOf(body.Id);
        var loot = host?.Loot.Find(l => l.Id == lootId);
        if (loot == null || loot.Taken) return false;
        loot.Taken = true;
        if (loot.Kind == Supply.Key)
        {
            // The key is never granted as a supply. It lives only in KeyTakenBy.
            KeyTakenBy = body.Id;
            note = "the key: gold, ornate, warm in your hand. carry it to the keyhole";
            return true;
        }
        sim.Grant(loot.Kind, loot.Amount);
        // Health is capped at 100, and a body that is Gone gets no healing.
        if (loot.Kind == Supply.Loosh && !body.Gone) body.Health = Math.Min(100, body.Health + loot.Amount);
        note = loot.Kind == Supply.WayEcho ? $"an echo of the way out ({sim.WayEchoes} of {WayEchoesNeeded})"
             : $"{loot.Amount} {Crafting.Name(loot.Kind)}";
        return true;
    }

    /// <summary>Come up out of a room. The tear behind you seals, and whatever was left in it is gone.</summary>
    public bool Surface(VoidSurvival.Body body)
    {
        var host = HostOf(body.Id);
        body.Diving = false;
        // Diving is cleared even when there is no host, so a body cannot stay stuck inside.
        return host != null && _hosts.Remove(host);
    }

    // Shared with the UI, so a parked sealed piece isn't "bin245" to anyone.
    public static string Name(DebrisShape shape) => shape switch
    {
        DebrisShape.Teapot => "teapot",
        DebrisShape.Duck => "rubber duck",
        DebrisShape.Pawn => "chess pawn",
        DebrisShape.Door => "door",
        DebrisShape.Television => "television",
        DebrisShape.Piano => "grand piano",
        DebrisShape.Clock => "clock",
        DebrisShape.Globe => "globe",
        DebrisShape.LavaLamp => "lava lamp",
        DebrisShape.Horse => "carousel horse",
        DebrisShape.Telephone => "telephone",
        DebrisShape.Jukebox => "jukebox",
        DebrisShape.Cake => "wedding cake",
        DebrisShape.Cassette => "mixtape",
        DebrisShape.Flamingo => "pink flamingo",
        _ => "chair",
    };

    public void Write(System.IO.BinaryWriter w)
    {
        // The field order must match Read exactly. The key state, Storm and _spawnClock are not
        // saved.
        w.Write(_next);
        w.Write(_divesSinceWay);
        w.Write(Dives);
        w.Write(_pieces.Count);
        foreach (var p in _pieces)
        {
            w.Write(p.Id); w.Write((byte)p.Shape); w.Write(p.Sealed); w.Write(p.Occupied);
            w.Write(p.Room); w.Write(p.Seed);
            w.Write(p.X); w.Write(p.Y); w.Write(p.Z); w.Write(p.Vx); w.Write(p.Vz);
            w.Write((byte)p.State); w.Write(p.Slot); w.Write(p.ReelBy);
        }
        w.Write(_hosts.Count);
        foreach (var h in _hosts)
        {
            w.Write(h.Id); w.Write(h.Room); w.Write(h.Seed); w.Write(h.DiverId); w.Write(h.Loot.Count);
            foreach (var l in h.Loot) { w.Write(l.Id); w.Write((byte)l.Kind); w.Write(l.Amount); w.Write(l.Taken); }
        }
    }

    public void Read(System.IO.BinaryReader r)
    {
        // _next is restored so that new Ids never collide with pieces that were loaded.
        _next = r.ReadInt32();
        _divesSinceWay = r.ReadInt32();
        Dives = r.ReadInt32();
        _pieces.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            _pieces.Add(new Piece
            {
                Id = r.ReadInt32(), Shape = (DebrisShape)r.ReadByte(), Sealed = r.ReadBoolean(), Occupied = r.ReadBoolean(),
                Room = r.ReadByte(), Seed = r.ReadInt32(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Vx = r.ReadSingle(), Vz = r.ReadSingle(),
                State = (DebrisState)r.ReadByte(), Slot = r.ReadInt32(), ReelBy = r.ReadInt32(),
            });
        _hosts.Clear();
        int m = r.ReadInt32();
        for (int i = 0; i < m; i++)
        {
            var h = new Host { Id = r.ReadInt32(), Room = r.ReadByte(), Seed = r.ReadInt32(), DiverId = r.ReadInt32() };
            int k = r.ReadInt32();
            for (int j = 0; j < k; j++) h.Loot.Add(new Loot { Id = r.ReadInt32(), Kind = (Supply)r.ReadByte(), Amount = r.ReadInt32(), Taken = r.ReadBoolean() });
            _hosts.Add(h);
        }
    }
}
