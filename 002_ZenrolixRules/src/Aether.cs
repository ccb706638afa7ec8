using System;

namespace Zenrolix.Rules;

/// <summary>
/// The heightfield of the "aether" the drifting islands are suspended on: the sum of a few
/// sinusoidal swells, each with its own direction, period, amplitude and travel speed.
///
/// Pure float math, no allocation per call, deterministic on every call, safe to call from
/// tight client loops. Swell angles/periods are hardcoded.
/// This class is the **shared truth** for the surface — clients pass <c>time</c> in whatever units
/// their own render loop uses, the surface itself is unit-free.
/// </summary>
public static class Aether
{
    // (angle° from +X, period, amplitude, ω scale)
    private static readonly (float Angle, float Period, float Amp, float Travel)[] Swells =
    {
        (   20f, 46f, 0.32f, 3.1f),
        (   75f, 31f, 0.20f, 2.5f),
        (  -40f, 19f, 0.10f, 1.9f),
        (  140f, 11f, 0.05f, 1.4f),
    };

    // (cos, sin, k, A, k·ω scale) precomputed per swell.
    private static (float Cos, float Sin, float K, float A, float Omega)[] Build()
    {
        var waves = new (float, float, float, float, float)[Swells.Length];
        for (int i = 0; i < Swells.Length; i++)
        {
            // Fields are read by position: the third is the amplitude and the fourth scales travel
            // speed.
            var (ang, P, amp, travel) = Swells[i];
            float θ = ang * (float)(Math.PI / 180.0);
            // Wavenumber from period, e.g. P = 46 gives K ≈ 0.1366 and ω = K · 3.1 ≈ 0.4234.
            float K = 2f * (float)Math.PI / P;
            waves[i] = (MathF.Cos(θ), MathF.Sin(θ), K, amp, K * travel);
        }
        return waves;
    }

    /// <summary>Crest height at (x,z) — <c>Σ A · sin(k · (dir · (x,z)) − ω · time)</c>.</summary>
    public static float Height(float x, float z, float time)
    {
        float h = 0f;
        foreach (var (cx, cz, K, A, ω) in Waves)
            h += A * MathF.Sin(K * (cx * x + cz * z) - ω * time);
        return h;
    }

    /// <summary>Analytical gradient of <see cref="Height"/>.</summary>
    public static void Slope(float x, float z, float time, out float sx, out float sz)
    {
        sx = 0f; sz = 0f;
        foreach (var (cx, cz, K, A, ω) in Waves)
        {
            // Derivative of A·sin(K·(dir·p) − ωt) is K·A·cos(…) times the direction component, so
            // both axes share r.
            float r = K * A * MathF.Cos(K * (cx * x + cz * z) - ω * time);
            sx += r * cx;
            sz += r * cz;
        }
    }

    /// <summary>Max crest height (<c>Σ A</c>).</summary>
    public static float Crest
    {
        get
        {
            float A = 0f;
            // With the current swells this is 0.32 + 0.20 + 0.10 + 0.05 = 0.67, an upper bound on
            // |Height|.
            foreach (var (_, _, _, a, _) in Waves) A += a;
            return A;
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Swells; moved above it,
    /// Build would read a null array.
    /// </summary>
    private static readonly (float CX, float CZ, float K, float A, float Omega)[] Waves = Build();
}
