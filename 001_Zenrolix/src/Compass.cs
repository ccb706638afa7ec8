/*
 * Paints the whole viewport near-black, then draws seven faint concentric rings and two faint
 * lines crossing at the viewport's centre.
 */
using Godot;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Zenrolix;

public partial class Compass : Control
{
    public override void _Draw()
    {
        var area = GetViewportRect();
        // A viewport under two pixels on either side draws nothing at all, not even the
        // background.
        if (area.Size.X < 2f || area.Size.Y < 2f) return;
        DrawRect(area, new Color(0.008f, 0.006f, 0.016f), true);
        var centre = area.Size * 0.5f;
        var horizon = new Color(0.16f, 0.38f, 0.44f, 0.16f);
        // Rings are 78 px apart, so the seventh has radius 546; each arc is drawn with 72 points.
        for (int ring = 1; ring <= 7; ring++)
            DrawArc(centre, 78f * ring, 0f, Mathf.Tau, 72, horizon, 1.25f);
        DrawLine(new Vector2(centre.X, 0f), new Vector2(centre.X, area.Size.Y), new Color(0.2f, 0.5f, 0.55f, 0.08f), 1f);
        DrawLine(new Vector2(0f, centre.Y), new Vector2(area.Size.X, centre.Y), new Color(0.2f, 0.45f, 0.55f, 0.05f), 1f);
    }
}
