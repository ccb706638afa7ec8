namespace Zenrolix.Rules;

/// <summary>
/// The states of the eye.
/// </summary>
public enum EyeState : byte
{
    /// <summary>
    /// Rest is zero, so a default EyeState starts at rest.
    /// </summary>
    Rest = 0,
    Charge = 1,
    Shine = 2,
    Blink = 3,
}
