/*
 * Reads the command-line user arguments for a demo name and an optional capture time, then stages
 * a fixed scene when a demo is named. It first seeds the shared simulation with supplies, crafted
 * tiles and four stations. It then branches on the demo name to change _sim, _saga, _sea or
 * _passage, and sets _yaw and _pitch to aim the camera. The branches are mostly independent ifs
 * checked in sequence, so "island1" and "island2" rewrite _demo and fall through into the later
 * island block. Within a branch, order matters: a tile is crafted before a station is built on its
 * centroid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    void ReadDemo()
    {
        // Later matching arguments overwrite earlier ones. An unparsable shot time leaves _shotAt
        // unchanged, and the invariant culture makes "2.5" parse the same on any locale.
        foreach (var a in OS.GetCmdlineUserArgs())
        {
            // The slice drops the 7-character prefix, so "--demo=horde" yields "horde"; the slice
            // below drops the 10-character "--shot-at=".
            if (a.StartsWith("--demo=")) _demo = a[7..];
            else if (a.StartsWith("--shot-at="))
                if (float.TryParse(a[10..], CultureInfo.InvariantCulture, out var s)) _shotAt = s;
        }
        // Without a demo argument, none of the staging below runs.
        if (_demo.Length == 0) return;
        _sim.Shades.Calm = true;
        _sim.TakeLoosh(80);
        _sim.Grant(Supply.Glass, 12); _sim.Grant(Supply.Ether, 12); _sim.Grant(Supply.Ash, 8);
        _sim.Grant(Supply.Echo, 3); _sim.Grant(Supply.Filament, 6);
        _sim.TryCraft(); _sim.TryCraft(); _sim.TryCraft(); _sim.TryCraft();
        var ground = _sim.Tiles();
        var stations = new[] { Station.Loom, Station.Hearth, Station.Resonator, Station.Sail };
        // Stations go on ground tiles 6 to 9 in order. With only 8 tiles, the loop stops after the
        // Loom and the Hearth.
        for (var i = 0; i < stations.Length && 6 + i < ground.Count; i++)
        {
            var t = ground[6 + i];
            // Averaging the three corners gives the triangle's centroid, which is where the
            // station is built.
            var x = (t.Ax + t.Bx + t.Cx) / 3f;
            var z = (t.Az + t.Bz + t.Cz) / 3f;
            // Each cost line is granted before building, so the build is not short of supplies.
            foreach (var line in Crafting.Stations[stations[i]].Cost) _sim.Grant(line.Kind, line.Count);
            // The lead stands 70% of the way from the origin to the centroid; a centroid at (3,
            // 1.5) puts it at (2.1, 1.05).
            _sim.Place(x * 0.7f, z * 0.7f);
            _sim.TryBuildStation(_sim.Lead, stations[i], x, z, out _);
        }
        // The lead returns to this fixed spot, which the boss and tear gazes below use as their
        // origin.
        _sim.Place(1f, 0.57735026f);
        switch (_demo)
        {
            // All nine names get the workbench and Portal setup; only portal, lance and blade have
            // further steps below.
            case "portal": case "lance": case "blade": case "wings": case "keep": case "cage": case "bow": case "vow": case "waybench":
                _sim.Grant(Supply.Glass, 8); _sim.Grant(Supply.Ether, 6);
                _sim.Grant(Supply.Echo, 2); _sim.Grant(Supply.Filament, 1);
                _sim.TryCraft();
                // The newest tile, added by the TryCraft just above, becomes the workbench site.
                var w = _sim.Tiles()[^1];
                // The bench goes on the new tile's centroid, with the lead placed at 80% of that
                // distance from the origin.
                var wx = (w.Ax + w.Bx + w.Cx) / 3f; var wz = (w.Az + w.Bz + w.Cz) / 3f;
                foreach (var line in Crafting.Stations[Station.Bench].Cost) _sim.Grant(line.Kind, line.Count);
                _sim.Place(wx * 0.8f, wz * 0.8f);
                _sim.TryBuildStation(_sim.Lead, Station.Bench, wx, wz, out _);
                // Learning Tool.Portal needs the workbench built on the line before it.
                _sim.TryLearn(Tool.Portal, out _, _sim.Lead);
                // The lead is put back on the shared fixed spot after building.
                _sim.Place(1f, 0.57735026f);
                break;
        }
        // "exit" skips the workbench setup but still dives the lead through a door piece at the
        // origin, which is forced to Parked first.
        if (_demo is "portal" or "exit")
        {
            var d = _sim.Debris.Place(DebrisShape.Door, true, true, 0f, 0f, 0f, 0);
            _sim.Debris.Find(d).State = DebrisState.Parked;
            _sim.Debris.TryDive(_sim, _sim.Lead, d, out _, out _);
            _yaw = 0f; _pitch = 0.12f;
        }
        if (_demo == "lance") { _yaw = 0f; _pitch = 0.05f; }
        if (_demo == "blade")
        {
            _sim.Grant(Supply.Glass, 3); _sim.Grant(Supply.Ether, 2);
            // Supplies are granted first so that learning the Blade can succeed.
            _sim.TryLearn(Tool.Blade, out _);
            _yaw = 0f; _pitch = 0.05f;
        }
        if (_demo == "ending")
        {
            var memory = string.Empty;
            foreach (var shore in new[] { 0, 2 })
            {
                // For shores 0 and 2, pylons are lit in ring order 1, 2, 3, each taken as the
                // first index 0 to 2 whose ring matches. First throws InvalidOperationException if
                // no index matches.
                for (var ring = 1; ring <= 3; ring++) _saga.LightPylon(shore, Enumerable.Range(0, 3).First(p => Saga.Rings(shore, p) == ring));
                _saga.TakeMemory(_sim, shore, out memory);
            }
            _sim.Grant(Supply.Filament, 1);
            // A filament is granted so one more tile can be crafted, and the Beacon is built on
            // that tile's centroid.
            _sim.TryCraft();
            var m = _sim.Tiles()[^1];
            var x = (m.Ax + m.Bx + m.Cx) / 3f; var z = (m.Az + m.Bz + m.Cz) / 3f;
            foreach (var line in Crafting.Stations[Station.Beacon].Cost) _sim.Grant(line.Kind, line.Count);
            _sim.Place(x * 0.8f, z * 0.8f);
            _sim.TryBuildStation(_sim.Lead, Station.Beacon, x, z, out _);
            _sim.TakeLoosh(24);
            _passage.TryLeave(_sim);
        }
        if (_demo is "island1" or "island2")
        {
            // Subtracting '0' turns the last character into its digit, so "island2" gives 2.
            _landmarkShift = _demo[^1] - '0';
            _demo = "island";
        }
        if (_demo == "island")
        {
            var isles = new List<EtherSea.IsleView>();
            _sea.FillIsles(isles);
            if (isles.Count > 0)
            {
                var island = NearestIsle(isles, 0f, 0f);
                // This points from the island toward the origin, past its edge by 26. An island at
                // (10, 0) with radius 5 gives away (-31, 0) and a vessel at (-21, 0).
                var away = new Vector2(-island.X, -island.Z).Normalized() * (island.Radius + 26f);
                _sea.Settle(island.X + away.X, island.Z + away.Y);
                _saga.BeginLock(3, island.X, island.Z);
                _saga.FlipLock(1, out _);
                _saga.Part(island.Id, away.X * 0.45f, away.Y * 0.45f);
                // The horizontal parts reduce to minus the away offset, aiming from the vessel at
                // a point 4 above the island top.
                var gaze = new Vector3(island.X - (island.X + away.X), island.Top + 4f, island.Z - (island.Z + away.Y));
                // With this formula, a yaw of 0 looks along -Z. The pitch is the rise over the
                // horizontal distance.
                _yaw = Mathf.Atan2(-gaze.X, -gaze.Z);
                _pitch = Mathf.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length());
            }
        }
        if (_demo == "twins")
        {
            _sim.Shades.Summon(_sim, 1, ShadeKind.Twin);
            var o = 0;
            foreach (var s in _sim.Shades.All)
            {
                // Every shade is lined up 3 apart from x = -0.5 at z = -6.42265, in front of the
                // yaw-0 camera.
                s.X = -0.5f + o * 3f; s.Y = 2.4f; s.Z = -6.42265f;
                o++;
            }
            _sim.Shades.Calm = true;
            _yaw = 0f; _pitch = 0.08f;
        }
        if (_demo == "horde")
        {
            _sim.Shades.Summon(_sim, 1, ShadeKind.Leech);
            _sim.Shades.Summon(_sim, 1, ShadeKind.Wraith);
            _sim.Shades.Summon(_sim, 1, ShadeKind.Shade);
            _sim.Shades.Summon(_sim, 1, ShadeKind.Seraph);
            _sim.Shades.Summon(_sim, 1, ShadeKind.Mirror);
            _sim.Shades.Summon(_sim, 1, ShadeKind.Twin);
            var o = 0;
            foreach (var s in _sim.Shades.All)
            {
                s.X = -2.5f + o * 3.5f;
                s.Y = 2.4f;
                s.Z = -10.422649f;
                o++;
                // The Seraph is moved after its slot is counted, so the shades after it keep their
                // 3.5 spacing.
                if (s.Kind == ShadeKind.Seraph) { s.X = 2.5f; s.Y = 3.6f; }
            }
            _sim.Shades.Calm = true;
            _yaw = 0f;
            _pitch = 0.05f;
        }
        if (_demo is "warden" or "divide" or "choir" or "eclipse" or "moth")
        {
            // The default arm maps "divide" to Divide.
            _saga.Summon(_demo switch { "warden" => BossKind.Warden, "choir" => BossKind.Choir, "eclipse" => BossKind.Eclipse, "moth" => BossKind.Moth, _ => BossKind.Divide });
            // The boss is stepped in 0.05 increments, at most 200 times (10 seconds), until it has
            // risen.
            for (var n = 0; n < 200 && !_saga.Boss.Risen; n++) _saga.Boss.Step(_sim, 0.05f);
            var b = _saga.Boss;
            // Only an Eclipse boss is wounded, at most 40 times, until it becomes eclipsed.
            for (var n = 0; n < 40 && b.Kind == BossKind.Eclipse && !b.Eclipsed; n++) b.Wound(1, 1);
            var gaze = new Vector3(b.X - 1f, b.Y - 1.9f, b.Z - 0.57735026f);
            _yaw = Mathf.Atan2(-gaze.X, -gaze.Z);
            _pitch = Mathf.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length());
        }
        if (_demo is "keyhole" or "keyhole:locked")
        {
            _saga.JumpTo(4);
            if (_demo == "keyhole")
            {
                _saga.OpenKeyhole(_sim);
                var b = _saga.Boss;
                for (var n = 0; n < 200 && !b.Risen; n++) b.Step(_sim, 0.05f);
                // The aim point is 1.5 below the boss, seen from the lead's actual position at eye
                // height 1.9.
                var target = new Vector3(b.X, b.Y - 1.5f, b.Z);
                var gaze = new Vector3(target.X - _sim.Lead.X, target.Y - 1.9f, target.Z - _sim.Lead.Z);
                _yaw = Mathf.Atan2(-gaze.X, -gaze.Z);
                _pitch = Mathf.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length());
            }
            else
            {
                _saga.GiveKey(_myId);
                _saga.KeyholePoint(_sim, out var kx, out var ky, out var kz);
                var target = new Vector3(kx, ky - 0.8f, kz);
                var gaze = new Vector3(target.X - _sim.Lead.X, target.Y - 1.9f, target.Z - _sim.Lead.Z);
                _yaw = Mathf.Atan2(-gaze.X, -gaze.Z);
                _pitch = Mathf.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length());
            }
        }
        if (_demo == "shore")
        {
            var isles = new List<EtherSea.IsleView>();
            _sea.FillIsles(isles);
            var island = NearestIsle(isles, 0f, 0f);
            // The vessel settles just outside the island's radius plus the hull radius, which is
            // closer than in the island demo.
            var away = new Vector2(-island.X, -island.Z).Normalized() * (island.Radius + _sim.HullRadius);
            _sea.Settle(island.X + away.X, island.Z + away.Y);
            // A successful discovery at the vessel's position is handed to the usual arrival
            // handling.
            if (_sea.TryDiscover(_sea.VesselX, _sea.VesselZ, out var isleId, out var isleName, out var shrine, out var isleTier)) ReachIsland(isleId, isleName, shrine, isleTier);
            _saga.LightPylon(0, Enumerable.Range(0, 3).First(p => Saga.Rings(0, p) == 1));
            _yaw = Mathf.Atan2(-(island.X - _sea.VesselX), -(island.Z - _sea.VesselZ));
            _pitch = -0.05f;
        }
        if (_demo is "tear" or "host0" or "host1" or "host2" or "host3" or "host4" or "host5" or "host6" or "mirrors")
        {
            // The last argument is 0 for "tear", 5 for "mirrors", and otherwise the trailing
            // digit, so "host3" gives 3.
            var d = _sim.Debris.Place(DebrisShape.Pawn, true, true, 0f, 0f, 0f, (byte)(_demo == "tear" ? 0 : _demo == "mirrors" ? 5 : _demo[^1] - '0'));
            var piece = _sim.Debris.Find(d);
            piece.State = DebrisState.Parked;
            piece.Slot = 0;
            // Park slot 0's point is written straight into the piece's position fields.
            DebrisField.ParkPoint(0, _sim.HullRadius, out piece.X, out piece.Y, out piece.Z);
            // Every name except "tear" dives into the piece. "tear" only aims the camera at the
            // park point and selects the Tear in the bar.
            if (_demo != "tear") { _sim.Debris.TryDive(_sim, _sim.Lead, d, out _, out _); _yaw = 0f; _pitch = -0.05f; }
            else {
                float px = 0f, py = 0f, pz = 0f;
                DebrisField.ParkPoint(0, _sim.HullRadius, out px, out py, out pz);
                var gaze = new Vector3(px - 1f, py - 1.9f, pz - 0.57735026f);
                _yaw = Mathf.Atan2(-gaze.X, -gaze.Z);
                _pitch = Mathf.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length());
                // A negative slot from SlotOf is clamped to slot 0.
                LoadBar(); _slot = Math.Max(0, SlotOf(Tool.Tear));
            }
        }
        if (_demo == "fight")
        {
            _sim.Grant(Supply.Glass, 2); _sim.Grant(Supply.Ether, 2);
            _sim.TryLearn(Tool.Lance, out _);
            _sim.Shades.Summon(_sim, 4);
            var f = 0;
            // Every shade steps 2 along x from -2. Odd-indexed shades sit higher (3.0) and farther
            // (-10) than even ones (2.2, -7).
            foreach (var s in _sim.Shades.All) { s.X = -2f + f * 2f; s.Y = 2.2f + (f % 2) * 0.8f; s.Z = -7f - (f % 2) * 3f; f++; }
            _yaw = 0f; _pitch = 0.08f;
            LoadBar(); _slot = Math.Max(0, SlotOf(Tool.Lance));
        }
    }
}
