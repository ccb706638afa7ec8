using System;
using System.Collections.Generic;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    private void DrawMap()
    {
        var size = _mapCanvas.Size;
        var vessel = new Vector2(_sea.VesselX, _sea.VesselZ);
        // Half of the canvas's shorter side spans MapReach world units. The vessel sits at the
        // centre, so islands up to MapReach away in any direction stay on the canvas.
        float scale = Mathf.Min(size.X, size.Y) * 0.5f / MapReach;
        Vector2 At(float worldX, float worldZ) => size * 0.5f + (new Vector2(worldX, worldZ) - vessel) * scale;
        // A 40 px margin keeps islands whose centre is just off the canvas visible, so their
        // circle and label can still show at the edge.
        bool Shown(Vector2 at) => at.X > -40 && at.Y > -40 && at.X < size.X + 40 && at.Y < size.Y + 40;
        void Arrow(Vector2 from, Vector2 along, Color colour)
        {
            var tip = from + along;
            _mapCanvas.DrawDashedLine(from, tip, colour, 2, 6);
            // The arrowhead barbs are 10 pixels long and point back from the tip, each
            // turned 0.5 rad to one side.
            var head = -along.Normalized() * 10f;
            _mapCanvas.DrawLine(tip, tip + head.Rotated(0.5f), colour, 2);
            _mapCanvas.DrawLine(tip, tip + head.Rotated(-0.5f), colour, 2);
        }
        var font = ThemeDB.FallbackFont;
        for (int i = 1; i < 6; i++)
        {
            _mapCanvas.DrawLine(new Vector2(size.X * i / 6, 0), new Vector2(size.X * i / 6, size.Y), new Color(.2f, .3f, .4f, .25f));
            _mapCanvas.DrawLine(new Vector2(0, size.Y * i / 6), new Vector2(size.X, size.Y * i / 6), new Color(.2f, .3f, .4f, .25f));
        }
        var me = At(vessel.X, vessel.Y);
        // the flow under the vessel, and the wind the hull takes
        float along = 0, across = 0;
        EtherCurrent.Flow(vessel.X, vessel.Y, _time, out along, out across);
        var flow = new Vector2(along, across);
        // The arrow is skipped when the flow is near zero, because Normalized on a near-zero
        // vector has no meaningful direction.
        if (flow.LengthSquared() > 1e-4f) Arrow(me, flow.Normalized() * 70, new Color(.5f, .95f, 1f, .85f));
        if (_sim.HasStation(Station.Sail) && _current.SailSet) // the compass is reading
            Arrow(me, new Vector2(_current.SailX, _current.SailZ) * 55, new Color(1f, .8f, .35f, .9f));
        foreach (var isle in _isles)
        {
            var at = At(isle.X, isle.Z);
            if (!Shown(at)) continue;
            float r = Mathf.Max(6, isle.Radius * scale);
            bool shrine = isle.Shrine >= 0 && _saga.Taken(isle.Shrine);
            var colour = shrine ? new Color(1, .8f, .3f, 1) : new Color(.75f, .5f, 1, 1);
            _mapCanvas.DrawCircle(at, r, new Color(colour, .25f));
            _mapCanvas.DrawArc(at, r, 0, Mathf.Tau, 32, colour, 2);
            // Unfound isles show no sign. A shrine isle shows ✦, with ✓ once taken, and any other
            // isle shows ♥ until its relic is taken.
            string sign = !isle.Found ? "" : isle.Shrine >= 0 ? (shrine ? " ✦✓" : " ✦") : _saga.RelicTaken(isle.Id) ? "" : " ♥";
            // Distance to the shore, not the centre. It is clamped at 0 below, so a vessel inside
            // an island's radius reads 0 m.
            int metres = Mathf.RoundToInt(new Vector2(isle.X, isle.Z).DistanceTo(vessel) - isle.Radius);
            _mapCanvas.DrawString(font, at + new Vector2(r + 4, 5), $"{Mathf.Max(0, metres)} m{sign}", HorizontalAlignment.Left, -1, 13, colour);
        }
        if (PartedSpot(out var parted))
        {
            var at = At(parted.X, parted.Z);
            _mapCanvas.DrawCircle(at, 6, new Color(1, .45f, .7f, 1));
            // Peer 1 is the host in Godot multiplayer, so the host labels the partner "ness" and
            // the client labels the partner "loch".
            _mapCanvas.DrawString(font, at + new Vector2(9, -6), _myId == 1 ? "ness" : "loch", HorizontalAlignment.Left, -1, 15, new Color(1, .6f, .8f, 1));
        }
        _mapCanvas.DrawCircle(me, 7, new Color(1, .4f, .7f, 1));
        _mapCanvas.DrawArc(me, 12, 0, Mathf.Tau, 24, new Color(1, .6f, .8f, 1), 2); // you are here
        _mapCanvas.DrawString(font, me + new Vector2(15, -8), "the vessel", HorizontalAlignment.Left, -1, 15, new Color(1, .75f, .88f, 1));
    }

    private bool InMirrorRoom => _room != null && _roomKind == MirrorRoom;

    /// <summary>The Mirror Room: a long hall with an emitter, five turnable
    /// mirrors and a heart lock. The mirrors start in random turns, never
    /// already solved.</summary>
    private void BuildMirrors(Node3D room, System.Random rng)
    {
        // the floor of the hall, which runs down -Z
        room.AddChild(Part(new BoxMesh { Size = new Vector3(10.4f, .2f, 16.4f) }, Textured("checker", new Color(.75f, .78f, .9f, 1), .5f), new Vector3(0, -.1f, -6.1f)));
        var brass = new StandardMaterial3D { AlbedoColor = new Color(.35f, .18f, .55f, 1), Metallic = .9f, Roughness = .04f, ClearcoatEnabled = true, Clearcoat = 1 };
        var rail = Gloss(new Color(.85f, .88f, .96f, 1), 0, .95f);
        foreach (float wall in new[] { -5.2f, 5.2f })
        {
            room.AddChild(Part(new BoxMesh { Size = new Vector3(.2f, 5, 16.4f) }, brass, new Vector3(wall, 2.5f, -6.1f)));
            for (int rung = 0; rung < 6; rung++) room.AddChild(Part(new BoxMesh { Size = new Vector3(.12f, 5, .12f) }, rail, new Vector3(wall * .98f, 2.5f, 1.2f - rung * 2.9f)));
        }
        room.AddChild(Part(new BoxMesh { Size = new Vector3(10.4f, 5, .2f) }, brass, new Vector3(0, 2.5f, -14.3f)));
        var ivory = Gloss(new Color(.94f, .93f, .97f, 1), 0, .2f);
        room.AddChild(Part(new CylinderMesh { TopRadius = .3f, BottomRadius = .38f, Height = 1.1f }, ivory, new Vector3(BeamFrom.X, .55f, BeamFrom.Y))); // the plinth
        room.AddChild(Part(new PrismMesh { Size = new Vector3(.45f, .5f, .45f) }, Gloss(new Color(1, .9f, .6f, 1), 3, .2f), new Vector3(BeamFrom.X, BeamHeight, BeamFrom.Y)));
        Lamp(room, new Vector3(BeamFrom.X + .5f, BeamHeight, BeamFrom.Y), new Color(1f, .85f, .5f, 1), 1.5f, 4); // the emitter's glow
        // mirror turrets: any state, any number of turns, find them by hand.
        var silvered = new StandardMaterial3D { AlbedoColor = new Color(.82f, .85f, .95f, 1), Metallic = .7f, Roughness = .08f, EmissionEnabled = true, Emission = new Color(.55f, .5f, .8f, 1), EmissionEnergyMultiplier = .35f };
        var bronze = Gloss(new Color(1, .78f, .3f, 1), .3f, .85f);
        _mirrorNodes.Clear();
        foreach (var spot in MirrorSpots)
        {
            room.AddChild(Part(new CylinderMesh { TopRadius = .42f, BottomRadius = .5f, Height = .5f }, ivory, new Vector3(spot.X, .25f, spot.Y)));
            var axis = new Node3D { Position = new Vector3(spot.X, BeamHeight, spot.Y) };
            axis.AddChild(Part(new BoxMesh { Size = new Vector3(1.1f, 1.4f, .05f) }, silvered, Vector3.Zero)); // the glass in its own frame
            // a bronze bar above and below the glass and a stem under it, turning
            // with the frame, so the mirror's angle reads straight off the room.
            axis.AddChild(Part(new BoxMesh { Size = new Vector3(1.24f, .08f, .09f) }, bronze, new Vector3(0, .74f, 0)));
            axis.AddChild(Part(new BoxMesh { Size = new Vector3(1.24f, .08f, .09f) }, bronze, new Vector3(0, -.74f, 0)));
            axis.AddChild(Part(new CylinderMesh { TopRadius = .05f, BottomRadius = .05f, Height = .8f }, bronze, new Vector3(0, -1, 0)));
            room.AddChild(axis);
            _mirrorNodes.Add(axis);
        }
        // the heart: two posts, a ring and a crystal
        var pylon = Gloss(new Color(1, .75f, .25f, 1), .2f, .85f);
        foreach (float post in new[] { -1.1f, 1.1f }) room.AddChild(Part(new CylinderMesh { TopRadius = .12f, BottomRadius = .12f, Height = 2.6f }, pylon, new Vector3(HeartAt.X + post, 1.3f, HeartAt.Y - .4f)));
        room.AddChild(Part(new TorusMesh { InnerRadius = 1, OuterRadius = 1.22f }, pylon, new Vector3(HeartAt.X, 2.6f, HeartAt.Y - .4f), "", null, new Vector3(Mathf.Pi / 2, 0, 0)));
        _heartLock = new Node3D { Position = new Vector3(HeartAt.X, BeamHeight, HeartAt.Y - .1f) };
        var glass = new StandardMaterial3D { AlbedoColor = new Color(1, .35f, .65f, .85f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, Roughness = .05f, EmissionEnabled = true, Emission = new Color(1, .3f, .6f, 1), EmissionEnergyMultiplier = .6f };
        foreach (float at in new[] { -.28f, .28f }) _heartLock.AddChild(Part(new SphereMesh { Radius = .38f, Height = .76f }, glass, new Vector3(at, .18f, 0)));
        _heartLock.AddChild(Part(new CylinderMesh { TopRadius = .62f, BottomRadius = 0, Height = .8f, RadialSegments = 16 }, glass, new Vector3(0, -.3f, 0)));
        _heartLock.SetMeta("glass", glass);
        room.AddChild(_heartLock);
        Lamp(room, new Vector3(0, 4.5f, -3), new Color(.9f, .85f, 1, 1), 2.5f, 12); // one each end of the long hall
        Lamp(room, new Vector3(0, 4.5f, -10), new Color(1f, .8f, .9f, 1), 2.5f, 12);
        for (int i = 0; i < _mirrorTurn.Length; i++) _mirrorTurn[i] = rng.Next(4);
        _mirrorSolved = false;
        // If the random turns already solve the room, one step on the first mirror breaks that.
        // This holds only if that one turn does not itself land the beam on the heart, which the
        // shown code does not check again.
        if (TraceBeam(out _)) _mirrorTurn[0] = (_mirrorTurn[0] + 1) % 4; // never start solved
        _beamMat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, .9f, .6f, 1), EmissionEnabled = true, Emission = new Color(1f, .85f, .5f, 1), EmissionEnergyMultiplier = 3 };
        _beamRods.Clear();
        PaintMirrors();
    }

    /// <summary>
    /// Four turns cover 0°, 45°, 90° and 135°. A line has no direction, so turn 4 would repeat turn
    /// 0, and turns wrap with % 4.
    /// </summary>
    private static Vector2 MirrorLine(int turn) { float a = turn * Mathf.Pi / 4; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }

    /// <summary>From the emitter, hop the beam to the nearest mirror ahead (never
    /// the one it just left, never one seen edge on) and reflect it there, for at
    /// most twelve bounces. Returns the polyline from the emitter and whether it
    /// lands on the heart.</summary>
    private bool TraceBeam(out List<Vector2> points)
    {
        points = new List<Vector2> { BeamFrom };
        Vector2 at = BeamFrom, dir = BeamDir;
        int last = -1;
        // At most twelve bounces, so mirrors that bounce the beam back and forth cannot loop
        // forever. Running out of bounces counts as unsolved.
        for (int bounce = 0; bounce < 12; bounce++)
        {
            float best = float.MaxValue;
            int hit = -1;
            for (int m = 0; m < MirrorSpots.Length; m++)
            {
                if (m == last) continue;
                var off = MirrorSpots[m] - at;
                float ahead = off.Dot(dir);
                // Mirrors closer than .2 ahead are skipped so a beam leaving a mirror cannot hit
                // it again at zero distance. The ahead >= best test keeps only the nearest mirror.
                if (ahead < .2f || ahead >= best) continue;
                // Perpendicular distance from the beam line to the mirror centre. A mirror only
                // counts if the beam passes within .4 of it.
                if ((off - dir * ahead).Length() > MirrorHit) continue; // the footprint
                var line = MirrorLine(_mirrorTurn[m]);
                // A mirror whose line runs almost parallel to the beam shows its edge, so the beam
                // passes it by.
                if (Mathf.Abs(line.Dot(dir)) > .99f) continue; // the edge on
                best = ahead;
                hit = m;
            }
            // the heart, if it is nearer than the next mirror
            var toHeart = HeartAt - at; float heartAlong = toHeart.Dot(dir);
            // The heart is tested after the mirror loop and wins only when it is strictly nearer
            // than the best mirror, so a mirror in front of it blocks the beam.
            if (heartAlong > .2f && heartAlong < best && (toHeart - dir * heartAlong).Length() < HeartHit)
            { points.Add(HeartAt); return true; }
            // Nothing is ahead, so the beam runs to the wall. The trace ends unsolved.
            if (hit < 0) { points.Add(at + dir * WallAlong(at, dir)); return false; }
            at = MirrorSpots[hit]; points.Add(at);
            var s = MirrorLine(_mirrorTurn[hit]);
            // Reflects the direction across the mirror line s, which is a unit vector, so the
            // result is unit length before Normalized. Example: dir (1,0) on turn 2, s (0,1),
            // gives 2·0·s − dir = (−1,0), straight back.
            dir = (2 * dir.Dot(s) * s - dir).Normalized(); // reflection across the mirror line: 2(x.d)d - x
            last = hit;
        }
        return false;
    }

    /// <summary>How far along dir the hall's walls are, at most 30, where the
    /// beam stops if it never hit anything.</summary>
    private static float WallAlong(Vector2 at, Vector2 dir)
    {
        float steps = 30;
        if (dir.X > .01f) steps = Mathf.Min(steps, (5.1f - at.X) / dir.X);
        if (dir.X < -.01f) steps = Mathf.Min(steps, (-5.1f - at.X) / dir.X);
        // The far wall bound is 1.8, while the -Z end is fixed at -14.2.
        if (dir.Y > .01f) steps = Mathf.Min(steps, (1.8f - at.Y) / dir.Y);
        if (dir.Y < -.01f) steps = Mathf.Min(steps, (-14.2f - at.Y) / dir.Y);
        // Clamped at zero, so a start point already past a wall gives a zero-length end segment
        // instead of a backwards one.
        return Mathf.Max(0, steps);
    }

    /// <summary>Walk up to a mirror and turn it one step. False outside the
    /// Mirror Room or once it is solved.</summary>
    private bool TurnMirror()
    {
        if (!InMirrorRoom || _mirrorSolved) return false;
        // Only mirrors within 2.2 of _hostPos count. The nearest one wins.
        int nearest = -1; float best = MirrorReach;
        for (int i = 0; i < MirrorSpots.Length; i++)
        {
            float distance = (MirrorSpots[i] - _hostPos).Length();
            if (distance >= best) continue;
            best = distance; nearest = i;
        }
        // Returns true even when no mirror is near, because the key press was used up showing the
        // hint.
        if (nearest < 0) { Note("walk up to a mirror to turn it (E)"); return true; }
        _mirrorTurn[nearest] = (_mirrorTurn[nearest] + 1) % 4;
        _sound.Play("tether", .5f, .1f, 1.6f, .04f);
        PaintMirrors();
        if (_mirrorSolved) Note("the light finds the heart. the lock opens");
        return true;
    }

    private void PaintMirrors()
    {
        if (_room == null) return;
        for (int i = 0; i < _mirrorNodes.Count; i++)
        {
            var line = MirrorLine(_mirrorTurn[i]);
            // The angle is negated because a Godot Y rotation turns +X toward -Z, while the map's
            // second coordinate is world Z.
            _mirrorNodes[i].Rotation = new Vector3(0, -Mathf.Atan2(line.Y, line.X), 0);
        }
        // Solved is only ever set here and in BuildMirrors, never cleared here. Once the beam
        // reaches the heart it stays solved, and TurnMirror refuses further turns.
        if (TraceBeam(out var points)) _mirrorSolved = true;
        // one rod per beam segment, added as needed
        while (_beamRods.Count < points.Count - 1)
        {
            var rod = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = .035f, BottomRadius = .035f, Height = 1, RadialSegments = 6 }, MaterialOverride = _beamMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _room.AddChild(rod);
            _beamRods.Add(rod);
        }
        for (int i = 0; i < _beamRods.Count; i++)
        {
            var rod = _beamRods[i];
            rod.Visible = i < points.Count - 1;
            if (!rod.Visible) continue;
            var a = new Vector3(points[i].X, BeamHeight, points[i].Y);
            var b = new Vector3(points[i + 1].X, BeamHeight, points[i + 1].Y);
            var off = b - a;
            // A CylinderMesh of height 1 stands along Y. It is scaled on Y by the segment length
            // and tilted from Up onto the segment.
            float length = off.Length();
            rod.Position = (a + b) / 2;
            rod.Basis = Basis.Identity;
            if (length > .001f) // unit Y is the beam; tilt onto it
            {
                var axis = Vector3.Up.Cross(off / length);
                float tilt = Mathf.Acos(Mathf.Clamp(Vector3.Up.Dot(off / length), -1f, 1f));
                // antiparallel → the cross product is near zero and its direction is
                // noise. Keep the identity basis in that tiny cone.
                if (axis.LengthSquared() > 1e-6f) rod.Basis = new Basis(axis.Normalized(), tilt);
            }
            // At least .01, so a zero-length segment does not give a degenerate scale.
            rod.Scale = new Vector3(1, Mathf.Max(.01f, length), 1);
        }
    }

    private void StepMirrors()
    {
        if (!InMirrorRoom || _heartLock == null) return;
        if (_mirrorSolved)
        {
            // The frame-rate-independent ease 1 − e^(−2·dt) moves about 2% of the remaining gap
            // per frame at 60 fps.
            _heartLock.Position = _heartLock.Position.Lerp(new Vector3(HeartAt.X, 3.6f, HeartAt.Y - .1f), 1 - Mathf.Exp(-2 * _frame));
            _heartLock.Scale = Vector3.One * (1 + .08f * Mathf.Sin(_time * 4));
            if (_heartLock.GetMeta("glass").AsGodotObject() is StandardMaterial3D glass) glass.EmissionEnergyMultiplier = 3;
        }
        else _heartLock.Scale = Vector3.One * (1 + .04f * Mathf.Pow(Mathf.Abs(Mathf.Sin(_time * 2.2f)), 6)); // the unsolved pulse
    }

    /// <summary>The prize among a host's loot in the two puzzle rooms; -1
    /// elsewhere.</summary>
    private static int PrizeIndex(DebrisField.Host host) => (host.Room % Layouts.Length) switch
    {
        MirrorRoom => host.Loot.FindLastIndex(l => l.Kind == Supply.Prism),
        BallRoom => host.Loot.FindLastIndex(l => l.Kind == Supply.Silk),
        _ => -1
    };

    /// <summary>Hooks up the session: a host hears partners come and go and
    /// greets those already there; a partner says hello to the host.</summary>
    private void WireNet()
    {
        if (_net.Current == NetSession.Mode.Host)
        {
            _hosting = true;
            Multiplayer.PeerConnected += OnPeerJoined;
            Multiplayer.PeerDisconnected += OnPeerLeft;
            // Peers connected before the handler was attached never raise PeerConnected, so they
            // are greeted here by hand.
            foreach (int peer in Multiplayer.GetPeers()) OnPeerJoined(peer);
        }
        _net.Failed += OnSessionLost;
        // Peer id 1 is always the host in Godot's high-level multiplayer.
        if (_net.Current == NetSession.Mode.Client) RpcId(1, MethodName.Hello);
    }

    private void UnwireNet()
    {
        // Only unhooks what WireNet hooked, so both peer handlers are removed only on a host.
        if (_hosting)
        {
            _hosting = false;
            Multiplayer.PeerConnected -= OnPeerJoined;
            Multiplayer.PeerDisconnected -= OnPeerLeft;
        }
        if (_net != null) _net.Failed -= OnSessionLost;
    }

    /// <summary>A partner came aboard: she joins the run.</summary>
    private void OnPeerJoined(long peer)
    {
        _sim.Join((int)peer);
        Note("she steps aboard");
        GD.Print($"NET partner {peer} aboard");
    }

    /// <summary>A partner left: her body surfaces as debris, she leaves the run,
    /// and her readiness, input and mien are cleared.</summary>
    private void OnPeerLeft(long peer)
    {
        var gone = _sim.FindBody((int)peer);
        // The body has to be fetched and surfaced before Leave, which may drop it from the sim.
        if (gone != null) _sim.Debris.Surface(gone);
        _sim.Leave((int)peer);
        _readyPeers.Remove(peer);
        _remoteThrust = Vector3.Zero;
        _partnerMien = 0;
        Note("she is gone");
        GD.Print($"NET partner {peer} left");
    }

    /// <summary>A lost session goes back to the join screen with the reason; a
    /// smoke check quits with an error instead.</summary>
    private void OnSessionLost(string why)
    {
        // In a smoke check the process exits with code 1 instead of showing the join screen.
        if (NetSession.Smoke) { GD.PushError("NET lost the host before the check finished"); Runtime.Quit(GetTree(), 1); return; }
        Input.MouseMode = Input.MouseModeEnum.Visible;
        JoinScreen.LastProblem = why;
        GetTree().ChangeSceneToFile("res://Scenes/Join.tscn");
    }
}
