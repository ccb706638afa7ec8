using System;
using System.Collections.Generic;
using System.IO;

namespace Zenrolix.Rules;

/// <summary>
/// The Loosh out in the World wants you to catch: sources hanging in the air, some of them drifting.
///
/// Sources are simple on purpose.  They have no behaviour beyond floating and drifting a little,
/// and they are caught by pointing at them.
///
/// The first source placed is the <see cref="FrontId">front</see>, which is what a player points at
/// first.
/// </summary>
public sealed class LooshField
{
    /// <summary>How far away a source can still be caught.</summary>
    public const float TetherRange = 28f;
    /// <summary>How wide the sights are.</summary>
    public const float AimSlack = 2.4f;
    /// <summary>No fresh source is added while this many uncaught ones are out.</summary>
    public const int SourceCap = 3;
    /// <summary>Seconds between fresh sources.</summary>
    public const float SpawnGap = 25f;

    private const float FloatLift = 0.5f;

    private float _spawnClock;
    private readonly List<Source> _sources = new();
    private readonly Random _rng = new(41011);
    private int _next = 1;

    public LooshField()
    {
        FrontId = Add(0f, FloatLift, -14f, 0f, 0f, 0.35f, 8);
        Add(9f, FloatLift, 16f, -1.2f, 0f, -0.4f, 19);
        Add(-18f, FloatLift, -4f, 1.4f, 0f, 0.2f, 27);
    }

    /// <summary>The first source.</summary>
    public int FrontId { get; }

    /// <summary>How many are still out there.</summary>
    public int Count
    {
        get { int n = 0; foreach (var s in _sources) if (s.Alive) n++; return n; }
    }

    /// <summary>How much they hold between them - what a full sweep of the air is worth.</summary>
    public int Stored
    {
        get { int n = 0; foreach (var s in _sources) if (s.Alive) n += s.Amount; return n; }
    }

    public void Clear() => _sources.Clear();

    /// <summary>Sets one somewhere directly: a test, or a god.</summary>
    public int Place(float x, float y, float z, int amount) => Add(x, y, z, 0f, 0f, 0f, amount);

    /// <summary>
    /// Takes the source along a ray, nearest ahead.
    /// </summary>
    public bool TryCatch(float ox, float oy, float oz, float dx, float dy, float dz,
        out int amount, out float x, out float y, out float z, out float along)
    {
        amount = 0; x = 0f; y = 0f; z = 0f; along = 0f;
        if (!Aim(ox, oy, oz, dx, dy, dz, out var source, out var d)) return false;
        amount = source.Amount;
        x = source.X; y = source.Y; z = source.Z;
        along = d;
        source.Alive = false;
        source.Amount = 0;
        return true;
    }

    public void Advance(float seconds, float nearX, float nearY, float nearZ, float eyeX, float eyeY, float eyeZ, float time = 0f)
    {
        if (seconds <= 0f) return;
        float left = seconds;
        while (left > 0f)
        {
            // Moves in slices of at most 0.05 seconds: a 1-second advance is 20 slices, so drift,
            // KeepOff and the 70-second life stay close to frame-rate independent.
            float step = MathF.Min(0.05f, left);
            left -= step;
            for (int i = 0; i < _sources.Count; i++)
            {
                var s = _sources[i];
                if (!s.Alive) continue;
                s.Life += step;
                s.X += s.Vx * step;
                s.Z += s.Vz * step;
                KeepOff(s, eyeX, eyeY, eyeZ, 3.4f);
                // A drift is along the ground: a source sliding through a door would be unreachable
                // from the tile the player is standing on, which would read as a bug and not a clue.
                s.Y = Aether.Height(s.X, s.Z, time) + FloatLift;
                float rx = s.X - nearX, ry = s.Y - nearY, rz = s.Z - nearZ;
                // A source dies after 70 seconds aloft or once more than 120 units from the near
                // point; squared lengths avoid a square root.
                if (s.Life > 70f || rx * rx + ry * ry + rz * rz > 120f * 120f) s.Alive = false;
            }
        }
        // Spent sources are dropped after the whole sweep, not inside the loop, so indices stay
        // valid while stepping.
        _sources.RemoveAll(source => !source.Alive);

        _spawnClock += seconds;
        // Spawning counts only live sources that still hold Loosh; the clock keeps building past
        // SpawnGap while the cap is met and fires on the first advance with room.
        if (Passing() < SourceCap && _spawnClock >= SpawnGap)
        {
            _spawnClock = 0f;
            Spawn(nearX, nearZ);
        }
    }

    /// <summary>Looks up a source that is still out by its id.</summary>
    public bool TryRift(int id, out Rift rift)
    {
        foreach (var source in _sources)
        {
            if (source.Id != id || !source.Alive) continue;
            rift = View(source);
            return true;
        }
        rift = default;
        return false;
    }

    /// <summary>Everything currently out, in no promised order - callers that care
    /// sort by distance themselves.</summary>
    public void Fill(List<Rift> into)
    {
        into.Clear();
        foreach (var source in _sources)
            if (source.Alive) into.Add(View(source));
    }

    public void Write(BinaryWriter w)
    {
        // The id counter is saved too, so sources placed after a load never reuse an id.
        w.Write(_next);
        w.Write(_sources.Count);
        foreach (var s in _sources)
        {
            w.Write(s.Id); w.Write(s.X); w.Write(s.Y); w.Write(s.Z);
            w.Write(s.Vx); w.Write(s.Vy); w.Write(s.Vz);
            w.Write(s.Amount); w.Write(s.Alive); w.Write(s.Life);
        }
    }

    public void Read(BinaryReader r)
    {
        _next = r.ReadInt32();
        _sources.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            _sources.Add(new Source
            {
                Id = r.ReadInt32(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Vx = r.ReadSingle(), Vy = r.ReadSingle(), Vz = r.ReadSingle(),
                Amount = r.ReadInt32(), Alive = r.ReadBoolean(), Life = r.ReadSingle(),
            });
    }

    private static Rift View(Source source) => new(source.Id, source.X, source.Y, source.Z, source.Amount);

    /// <summary>The one a ray is pointed at, taking the one nearest along it.  Spent sources are
    /// skipped, so a spent one can never hide a live one behind it.</summary>
    private bool Aim(float ox, float oy, float oz, float dx, float dy, float dz,
        out Source best, out float along)
    {
        best = null!; along = 0f;
        float mag = dx * dx + dy * dy + dz * dz;
        // A near-zero direction cannot be normalised, so nothing is caught.
        if (mag < 1e-8f) return false;
        float inv = 1f / MathF.Sqrt(mag);
        dx *= inv; dy *= inv; dz *= inv;

        const float margin = AimSlack * AimSlack;
        const float range = TetherRange * TetherRange;
        float bestAlong = float.MaxValue;
        foreach (var source in _sources)
        {
            if (!source.Alive || source.Amount <= 0) continue;
            float px = source.X - ox, py = source.Y - oy, pz = source.Z - oz;
            float distSq = px * px + py * py + pz * pz;
            if (distSq > range) continue;
            float d = px * dx + py * dy + pz * dz;
            // Skips anything behind the origin or less than 0.8 along the ray, so a source at the
            // eye cannot be taken.
            if (d < 0.8f) continue;
            // Squared distance from the ray is the full squared distance less the squared part
            // along it; past AimSlack squared it is outside the sights.
            if (distSq - d * d > margin) continue;
            // Strictly nearer only: on an exact tie the first in the list wins.
            if (d >= bestAlong) continue;
            bestAlong = d;
            best = source;
            along = d;
        }
        return best != null;
    }

    private int Passing()
    {
        int n = 0;
        foreach (var s in _sources) if (s.Alive && s.Amount > 0) n++;
        return n;
    }

    private int Add(float x, float y, float z, float vx, float vy, float vz, int amount)
    {
        // An amount below 1 becomes the smallest size, so every source holds at least 5.
        int a = amount < 1 ? Sizes[0] : amount;
        var source = new Source { Id = _next++, X = x, Y = y, Z = z, Vx = vx, Vy = vy, Vz = vz, Amount = a };
        _sources.Add(source);
        return source.Id;
    }

    /// <summary>
    /// Never on top of the player.  A source is an invitation, and one that lands under your feet is
    /// not one but a trick - it stops reading as something out in the air at all.
    /// </summary>
    private static void KeepOff(Source source, float eyeX, float eyeY, float eyeZ, float radius)
    {
        float dx = source.X - eyeX, dy = source.Y - eyeY, dz = source.Z - eyeZ;
        float d = dx * dx + dy * dy + dz * dz;
        float keep = radius * radius;
        // Returns early at exactly the eye position, where there is no direction to push and the
        // divide below would blow up.
        if (d >= keep || d < 1e-4f) return;
        // Pushes out to exactly the radius along the same direction, in X and Z only: at 1 unit
        // away with radius 3.4, scale is 2.4, giving 3.4.
        float scale = (radius - MathF.Sqrt(d)) / MathF.Sqrt(d);
        source.X += dx * scale;
        source.Z += dz * scale;
    }

    private void Spawn(float nearX, float nearZ)
    {
        float a = Rand() * MathF.PI * 2f;
        float side = (Rand() * 2f - 1f) * 7f;
        // Spawns 28 to 38 units out, just past TetherRange, so a fresh source is never catchable
        // the moment it appears.
        float dist = TetherRange + Rand() * 10f;
        float dx = MathF.Cos(a), dz = MathF.Sin(a);
        float speed = 1.1f + Rand() * 0.8f;
        // The modulo guards the edge where Rand times the length reaches the length itself.
        int amount = Sizes[(int)(Rand() * Sizes.Length) % Sizes.Length];
        // Placed behind the direction of travel and moved along it, so it drifts toward the near
        // point, offset up to 7 units to one side.
        Add(nearX - dx * dist - dz * side, FloatLift, nearZ - dz * dist + dx * side,
            dx * speed, 0f, dz * speed, amount);
    }

    private float Rand() => (float)_rng.NextDouble();

    /// <summary>What a player actually sees: the same shape as <see cref="Source"/> with nothing a
    /// caller can change on it.</summary>
    public readonly struct Rift
    {
        public Rift(int id, float x, float y, float z, int amount)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
            Amount = amount;
            // Display size grows with the Loosh held: 8 gives 0.28 + 8/70, about 0.39.
            Scale = 0.28f + amount / 70f;
        }

        public int Id { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public int Amount { get; }
        public float Scale { get; }
    }

    private sealed class Source
    {
        public int Id;
        public float X, Y, Z;
        public float Vx, Vy, Vz;
        public int Amount;
        public float Life;
        public bool Alive = true;
    }

    private static readonly int[] Sizes = { 5, 8, 12, 18, 26 };
}
