namespace Zenrolix.Rules;

/// <summary>The seven shade kinds.</summary>
public enum ShadeKind : byte
{
    /// <summary>
    /// Shade is zero, so an unset ShadeKind reads as Shade.
    /// </summary>
    Shade = 0,
    Wraith = 1,
    Mirror = 2,
    Gazer = 3,
    Seraph = 4,
    Leech = 5,
    Twin = 6,
}
