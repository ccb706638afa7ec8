namespace Zenrolix.Rules;

/// <summary>
/// The parts of the display name NØKK, and the assembly's name.
/// </summary>
public static class Names
{
    public const string Left = "N";
    public const string Bond = "Ø";
    public const string Right = "KK";
    /// <summary>
    /// Must stay equal to Left + Bond + Right; Ø is one char, so Length is 4.
    /// </summary>
    public const string Display = "NØKK";
    public const string Assembly = "zenrolix";
}
