namespace Zenrolix.Rules;

/// <summary>
/// The tools and their upgrades.
/// </summary>
public enum Tool : byte
{
    /// <summary>No tool: what a recipe that needs no tool names.</summary>
    None = 255,
    // The base tools.
    Tether = 0,
    Tear = 1,
    Build = 2,
    Lance = 3,
    Mend = 4,
    Portal = 6,
    Halo = 7,
    Blade = 9,
    Bow = 11,
    Vow = 14,
    Wings = 16,
    Cage = 17,
    Paddle = 18,
    // The upgrades.
    LanceTwo = 5,
    HaloTwo = 13,
    LanceThree = 8,
    BladeTwo = 10,
    BowTwo = 12,
    VowTwo = 15,
}
