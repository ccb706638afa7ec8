namespace Zenrolix.Rules;

/// <summary>The resources that can be carried.</summary>
public enum Supply
{
    /// <summary>
    /// This enum uses int rather than byte storage; values run 0 to 11 without gaps.
    /// </summary>
    Ether = 0,
    Ash = 1,
    Loosh = 2,
    Filament = 3,
    Glass = 4,
    Echo = 5,
    WayEcho = 6,
    Scale = 7,
    Core = 8,
    Prism = 9,
    Silk = 10,
    Key = 11,
}
