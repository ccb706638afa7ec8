namespace Zenrolix.Rules;

/// <summary>Which boss would end a zone; <c>None</c> until then.</summary>
public enum BossKind : byte
{
    /// <summary>
    /// Zero, so a default or cleared BossKind reads as no boss yet.
    /// </summary>
    None = 0,
    Warden = 1,
    Divide = 2,
    Choir = 3,
    Eclipse = 4,
    Moth = 5,
    Keyhole = 6,
}
