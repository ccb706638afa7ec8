using System.IO;

namespace Zenrolix.Rules;

/// <summary>
/// The story of the way out: the two lovers start trapped in the void, a discovery can be heard
/// once, and they can leave by paying Loosh once the beacon stands.
/// </summary>
public sealed class Passage
{
    public const int LeaveCost = 24;
    public const string Opening = "the two lovers are trapped in the void";
    public const string Left = "they escape the void";

    public bool Discovered { get; private set; }
    public bool Escaped { get; private set; }
    public string Beat { get; private set; } = Opening;

    /// <summary>A fact is heard once.  Whoever found the note is the one who says where to go.</summary>
    public void Hear(string discovery)
    {
        // Only the first non-blank discovery counts; later ones, and blank ones, change nothing.
        if (Discovered || string.IsNullOrWhiteSpace(discovery)) return;
        Discovered = true;
        Beat = discovery;
    }

    public void Write(BinaryWriter w)
    {
        w.Write(Beat);
        w.Write(Discovered);
        w.Write(Escaped);
    }

    public void Read(BinaryReader r)
    {
        // Beat is a length-prefixed string, read back in the same order Write puts it down.
        Beat = r.ReadString();
        Discovered = r.ReadBoolean();
        Escaped = r.ReadBoolean();
    }

    /// <summary>
    /// The way out: needs the beacon station and <see cref="LeaveCost"/> Loosh, and happens once.
    /// </summary>
    public bool TryLeave(VoidSurvival sim)
    {
        // The checks short-circuit in order, so Loosh is spent only when not yet escaped and the
        // beacon stands; a failed spend leaves Escaped false.
        if (Escaped || !sim.HasStation(Station.Beacon) || !sim.SpendLoosh(LeaveCost)) return false;
        Escaped = true;
        Beat = Left;
        return true;
    }
}
