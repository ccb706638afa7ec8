using System;
using System.IO;

namespace Zenrolix.Rules;

/// <summary>
/// The sea the ship is on. A current that carries the vessel and everything
/// loose in it whether anyone is there or not, and a sail and an anchor for
/// when there is someone there who wants to decide which way that is.
/// </summary>
public sealed class EtherCurrent
{
    public const float Speed = 1.1f;
    public const float SailForce = 0.55f;
    public const float Stroke = 0.7f;       // what one turn of the wheel moves
    /// <summary>
    /// A standing start on the ground, and what one of those moves.
    /// </summary>
    public const float GroundStroke = 2.0f;
    public const float StrokeEvery = 0.75f; // before the same hand counts as pulling
    public const float PaddleEdge = 2.5f;   // the ground one, tops for a hand held still
    public const float ShorePull = 70f;     // how far the ground walks toward where you're going
    public const float ShoreDraw = 0.55f;   // and how much of your way it copies while it does
    public float SailX { get; private set; } = 1;
    public float SailZ { get; private set; } = 0;
    public bool AnchorDown { get; set; }
    public bool SailSet { get; set; }

    public void Trim(float x, float z)
    {
        float len = MathF.Sqrt(x * x + z * z);
        // A near-zero trim leaves the sail where it was rather than dividing by zero.
        if (len < 1e-4f) return;
        SailX = x / len;
        SailZ = z / len;
    }

    /// <summary>
    /// Which way the ether is going at a point, and how fast. The drift of
    /// everything, and part of the ship's own velocity, because all of it
    /// is moving with the same current.
    ///
    /// The heading is a few waves added up rather than one noise octave,
    /// because at the scale of a surface and of a sail a seamless smear
    /// reads as no movement at all. Summed sines have directions, repeat
    /// on their own length, and still need distance between two points to
    /// disagree, which everything that uses this already has.
    /// </summary>
    public static void Flow(float x, float z, float time, out float fx, out float fz)
    {
        // Everything is measured against where the sailing currents run
        // flat along X, the way the basin does.
        float heading = Heading(x, z, time) - Heading(0, 0, 0);
        // The speed ranges from about 0.68 to 1.32 times Speed, which is roughly 0.75 to 1.45.
        float speed = Speed * (0.8f + 0.2f * MathF.Sin(time / 260 + x / 800)
                                    + 0.12f * MathF.Sin(z / 650 - time / 410));
        fx = MathF.Cos(heading) * speed;
        fz = MathF.Sin(heading) * speed;
    }

    static float Heading(float x, float z, float time) =>
        0.9f * MathF.Sin(time / 430)
      + 0.6f * MathF.Sin(time / 170 + 1.3f)
      + 0.5f * MathF.Sin(x / 900 + z / 1300)
      + 0.4f * MathF.Sin(z / 700 - x / 1100 + 2);

    /// <summary>What the sail pushes with, scaled, for everything riding it.</summary>
    public (float x, float z) Push(bool sail) =>
        sail && SailSet && !AnchorDown ? (SailX * SailForce, SailZ * SailForce) : (0, 0);

    /// <summary>
    /// The field order must match Read.
    /// </summary>
    public void Write(BinaryWriter w) { w.Write(AnchorDown); w.Write(SailSet); w.Write(SailX); w.Write(SailZ); }
    public void Read(BinaryReader r) { AnchorDown = r.ReadBoolean(); SailSet = r.ReadBoolean(); SailX = r.ReadSingle(); SailZ = r.ReadSingle(); }
}
