using System;

namespace Zenrolix.Rules;

// a channelled seam: holding opens it up to the window, a commit drives it
// to full, and after a reset it seals over a short rest
public sealed class Tear
{
    public float Amount { get; private set; }
    public bool Committing { get; private set; }
    public bool Peaked { get; private set; }
    public float Rest { get; private set; }

    public const float Window = 0.66f;
    public const float OpenRate = 1.1f;
    public const float SealRate = 2.2f;
    public const float CommitRate = 1.4f;
    public const float Cooldown = 0.5f;

    /// <summary>
    /// Open trips slightly below Window, at 0.6468, so float steps that stop just short of the cap
    /// still count. From zero at OpenRate it takes about 0.59 seconds.
    /// </summary>
    public bool Open => Amount >= Window * 0.98f;
    public bool Full => Committing && Amount >= 1f;
    public bool Closed => Amount <= 0f;

    public void Step(bool holding, float seconds)
    {
        if (seconds <= 0f) return;
        // During rest the seam only seals, ignoring commit and hold. Rest starts at 0.5 seconds.
        if (Rest > 0)
        {
            Rest -= seconds;
            Amount = MathF.Max(0f, Amount - SealRate * seconds);
        }
        else if (Committing)
        {
            // Committing ignores holding, and from the window it reaches 1 in about 0.24 seconds.
            Amount = MathF.Min(1f, Amount + CommitRate * seconds);
        }
        else if (holding)
        {
            // Holding alone never opens the seam past Window; only a commit goes beyond.
            Amount = MathF.Min(Window, Amount + OpenRate * seconds);
            // Peaked stays set after letting go until Reset or Clear.
            if (Open) Peaked = true;
        }
        else Amount = MathF.Max(0f, Amount - SealRate * seconds);
    }

    public bool TryCommit()
    {
        // A commit only takes when the seam is open, not already committing and not resting.
        if (!Open || Committing || Rest > 0) return false;
        Committing = true;
        return true;
    }

    /// <summary>
    /// Amount is kept, so the seam seals down from where it was over the rest period.
    /// </summary>
    public void Reset()
    {
        Committing = false;
        Peaked = false;
        Rest = Cooldown;
    }

    /// <summary>
    /// Unlike Reset, this drops the seam to zero at once, but still starts the rest period.
    /// </summary>
    public void Clear()
    {
        Amount = 0; Committing = false; Peaked = false; Rest = Cooldown;
    }
}
