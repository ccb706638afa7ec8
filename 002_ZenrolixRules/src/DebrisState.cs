namespace Zenrolix.Rules;

/// <summary>Where a piece of debris stands: drifting, being reeled in, or parked.</summary>
public enum DebrisState : byte
{
    /// <summary>
    /// Drifting is zero, so a default DebrisState starts drifting.
    /// </summary>
    Drifting = 0,
    Reeling = 1,
    Parked = 2,
}
