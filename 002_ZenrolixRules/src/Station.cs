namespace Zenrolix.Rules;

/// <summary>The machines; <c>None</c> for no machine.</summary>
public enum Station : byte
{
    /// <summary>
    /// None is zero, so a default Station value means no machine.
    /// </summary>
    None = 0,
    Loom = 1,
    Condenser = 2,
    Lantern = 3,
    Resonator = 4,
    Anchor = 5,
    Beacon = 6,
    Bench = 7,
    Mooring = 8,
    Sentinel = 9,
    Hearth = 10,
    Sail = 11,
}
