using System;
using System.IO;

namespace Zenrolix.Rules;

/// <summary>
/// One thing alive in the void.  It circles until it has hunted long enough, works the gate in to
/// get at you, and - if you can still hurt it - drags its wounded self out again for a while.
/// </summary>
public sealed class Zenrolix
{
    public enum Mood { Circling, Hunting, Gnawing, Recoiling, Dissolved }

    public const float ArriveDelay = 3f;
    /// <summary>Seconds between bites while it has hold of something.</summary>
    public const float BiteInterval = 1f;

    public const int BiteDamage = 16;
    /// <summary>One bite off a warden: a lit beacon bites whoever stands under it for far less.</summary>
    public const int WardedBiteDamage = 7;

    /// <summary>How long it will keep circling before it has to work its way in again.</summary>
    public const float GnawMin = 300f;
    public const float GnawMax = 600f;
    /// <summary>Before the gate parts: enough to see it coming and get out.</summary>
    public const float GnawWindup = 8f;
    /// <summary>How long it stays down after being put down.  On a timer, so no one has to fight
    /// to make it leave.</summary>
    public const float RecoilTime = 40f;
    /// <summary>How long it keeps off the quayside after going.</summary>
    public const float ReturnTime = 600f;

    public const int MaxHealth = 600;
    /// <summary>How much it takes, riding you out, before the thing opens.  Most, not all - a player
    /// who does nothing still loses ground, just not everything.</summary>
    public const int EncounterWound = 210;
    /// <summary>How many scales it gives up when it is put down.  A good night out, no more: killing
    /// it cannot be worth doing just for the scales.</summary>
    public const int HarvestYield = 4;

    public Zenrolix()
    {
        // The first wait until it gnaws is rolled here, not left at zero, so it never starts
        // already gnawing.
        NextGnaw = RollGnaw();
    }

    public Mood Current { get; internal set; } = Mood.Circling;
    public int Health { get; internal set; } = MaxHealth;
    public int Defeats { get; internal set; }
    /// <summary>Who it is hunting.</summary>
    public int TargetId { get; internal set; }
    /// <summary>Seconds until it next puts its head up.</summary>
    public float NextGnaw { get; internal set; }
    /// <summary>Seconds into the current encounter.</summary>
    public float Clock { get; internal set; }
    public float GnawX { get; internal set; }
    public float GnawZ { get; internal set; }
    /// <summary>How many have driven it off.  Never negative.</summary>
    public int DrivenOff { get; internal set; }

    /// <summary>
    /// Clamps at zero: a negative count from a caller is stored as 0.
    /// </summary>
    public void SetDrivenOff(int count) => DrivenOff = Math.Max(0, count);
    internal float BiteClock;
    /// <summary>Damage taken off it this encounter.</summary>
    internal int Wound;

    /// <summary>
    /// Fixed seed, so a new instance rolls the same gnaw times in the same order.
    /// </summary>
    private readonly Random _rng = new(70707);

    public bool Present => Current != Mood.Dissolved;
    public int EncounterWounds => Wound;

    public void Write(BinaryWriter w)
    {
        // Mood is written as one byte, which holds while Mood keeps fewer than 256 values.
        w.Write((byte)Current);
        w.Write(Health); w.Write(Defeats); w.Write(TargetId);
        w.Write(NextGnaw); w.Write(Clock);
        w.Write(GnawX); w.Write(GnawZ);
        w.Write(BiteClock); w.Write(Wound);
    }

    /// <summary>
    /// Reads fields in exactly the order Write puts them down; any new field must go at the same
    /// place in both.
    /// </summary>
    public void Read(BinaryReader r)
    {
        // A byte outside the Mood values is cast through unchecked and becomes a Mood no case
        // names.
        Current = (Mood)r.ReadByte();
        Health = r.ReadInt32(); Defeats = r.ReadInt32(); TargetId = r.ReadInt32();
        NextGnaw = r.ReadSingle(); Clock = r.ReadSingle();
        GnawX = r.ReadSingle(); GnawZ = r.ReadSingle();
        BiteClock = r.ReadSingle(); Wound = r.ReadInt32();
    }

    /// <summary>
    /// Rolls from GnawMin up to twice GnawMin, so 300 to 600 seconds; GnawMax is not read here.
    /// </summary>
    internal float RollGnaw() => GnawMin + (float)_rng.NextDouble() * GnawMin;
    /// <summary>
    /// Returns 0 for a count of zero or one, so an empty pick never reaches Random.Next.
    /// </summary>
    internal int Pick(int count) => count <= 1 ? 0 : _rng.Next(count);
}
