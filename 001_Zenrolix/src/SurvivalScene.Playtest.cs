/*
 * Runs a scripted playtest of the survival scene. It sets game state directly (shade positions,
 * mirror turns, dance order, figure positions), calls the same scene methods that play uses
 * (Perform, StepOnTile, ThrowHook, SaveRun and others) and tests each outcome with Expect,
 * printing a PLAYTEST line per section. All sections share one _sim, _saga and _sea, so their
 * order matters: the dive needs the debris parked just before it, and the save check looks for the
 * loom and lance built earlier. Some state a section disturbs is saved and put back afterwards:
 * mirror turns, the camera, and the passage and sea, which go through in-memory binary streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>Runs the scene through its paces and prints each check, then the count of faults.</summary>
    private void Playtest()
    {
        // the lance: a shade 9 m off is out of reach, one 3 m off is put out.
        _sim.Shades.Calm = true;
        _sim.TakeLoosh(60);
        _sim.Shades.Summon(_sim, 1);
        // Index 0 is taken as the shade just summoned, so the swarm is expected to be empty at
        // this point.
        Zenrolix.Rules.ShadeSwarm.Shade fresh = _sim.Shades.All[0];
        Vector3 cast = Hand();
        // Shade coordinates are held relative to the spindle, so the hand position is shifted into
        // that frame before the offset is applied, and DeckPoint turns shade coordinates back into
        // a world point to aim at.
        Vector3 fromSpindle = cast - _spindle.Position;
        fresh.X = fromSpindle.X + 9f;
        fresh.Y = fromSpindle.Y;
        fresh.Z = fromSpindle.Z;
        Vector3 shadeAt = DeckPoint(fresh.X, fresh.Y, fresh.Z);
        // The result is discarded because only the shade count matters: at 9 m the lance is
        // expected to miss.
        _ = Perform(Me, Verb.Lance, cast, (shadeAt - cast).Normalized(), false, 0f, 0f, 0);
        // One shade still in the swarm means the first cast left it untouched.
        Expect(_sim.Shades.All.Count == 1,
            "the lance reached a shade 9 m off");
        // The same shade is moved to 3 m off along X, inside the lance's reach, and the lance is
        // cast again.
        fresh.X = fromSpindle.X + 3f;
        shadeAt = DeckPoint(fresh.X, fresh.Y, fresh.Z);
        string lanced = Perform(Me, Verb.Lance, cast, (shadeAt - cast).Normalized(), false, 0f, 0f, 0);
        Expect(_sim.Shades.All.Count == 0, $"lance did not put out the shade ({lanced})");
        GD.Print($"PLAYTEST shade: {lanced}");

        // ness strikes what comes beside her, and standing by her hits harder.
        _sim.Shades.Summon(_sim, 1);
        Zenrolix.Rules.ShadeSwarm.Shade beside = _sim.Shades.All[0];
        // _nessAt is a Vector2 whose Y component holds the deck Z, which is why it feeds beside.Z.
        beside.X = _nessAt.X + 2f;
        beside.Y = 1.4f;
        beside.Z = _nessAt.Y;
        NessFights(2.3f);
        Expect(_sim.Shades.All.Count == 0, "ness did not strike the shade beside her");
        GD.Print("PLAYTEST ness: struck the shade beside her");
        // Putting him 1 m from Ness along X is what Together is expected to accept.
        _sim.Place(_nessAt.X + 1f, _nessAt.Y);
        PlaceFigures();
        Expect(Together(Me), "standing by ness is not together");
        // The bonus is a quarter: a base of 20 must come back as 20 + 5 = 25.
        Expect(Bonded(Me, 20) == 25, "together does not hit harder");
        // Moves him back to a spot that the embrace section uses again later.
        _sim.Place(1f, 0.57735026f);
        PlaceFigures();
        GD.Print("PLAYTEST together: a quarter harder at her side");

        // the mirrors
        int[] turns = (int[])_mirrorTurn.Clone();
        // The current turns were cloned just above and are copied back below, so the player's
        // mirror puzzle is unchanged by the test.
        _mirrorTurn[0] = 3;
        _mirrorTurn[1] = 1;
        _mirrorTurn[2] = 1;
        _mirrorTurn[3] = 0;
        // Turns 3,1,1,0 form a path that reaches the heart, and the traced beam is expected to
        // have 5 points.
        Expect(TraceBeam(out List<Vector2> beam) && beam.Count == 5, "the mirror way does not reach the heart");
        _mirrorTurn[1] = 2;
        // Changing a single mirror must break the path.
        Expect(!TraceBeam(out List<Vector2> _), "a wrong mirror still reaches the heart");
        turns.CopyTo(_mirrorTurn, 0);
        GD.Print("PLAYTEST mirrors: the light can be brought to the heart");

        // the ballroom
        _dance[0] = 2;
        // The required order becomes tiles 2,0,3,1, with progress and the solved flag reset before
        // stepping.
        _dance[1] = 0;
        _dance[2] = 3;
        _dance[3] = 1;
        _danceSolved = false;
        _danceStep = 0;
        StepOnTile(2);
        // Tile 2 is the correct first step, but 1 is not the second, so the step counter must fall
        // back to 0.
        StepOnTile(1);
        Expect(_danceStep == 0, "a wrong step did not start the dance over");
        // Walking the whole order from a fresh start must mark the dance solved.
        foreach (int step in _dance) StepOnTile(step);
        Expect(_danceSolved, "the dance in order did not open the box");
        // The solved flag is cleared again so the test leaves the music box closed.
        _danceSolved = false;
        GD.Print("PLAYTEST ballroom: the dance opens the music box");

        // wings and dash
        PlayerMotor wings = new PlayerMotor();
        // A fresh motor is sent airborne and given a falling speed to test the mid-air jump.
        wings.Leave();
        wings.Velocity.Y = -6f;
        Expect(wings.AirJumpReady, "no wingbeat ready in the air");
        wings.AirJump();
        // After the wingbeat the upward speed must exceed 5 and the jump must be spent.
        Expect(wings.Velocity.Y > 5f && !wings.AirJumpReady, "the wingbeat did not lift");
        wings.Velocity.Y = -9f;
        wings.Glide();
        // From a fall of -9, the glide is expected to leave exactly -1.8 within float tolerance.
        Expect(Mathf.IsEqualApprox(wings.Velocity.Y, -1.8f), "the glide did not slow the fall");
        wings.Land();
        Expect(wings.AirJumpReady, "landing did not ready the wings");
        GD.Print("PLAYTEST wings: a wingbeat in the air, a glide down");
        PlayerMotor dash = new PlayerMotor();
        Expect(dash.TryDash(Vector3.Forward, Vector3.Forward), "no dash");
        // A single 0.05 s step carrying more than 0.6 m means the dash moves faster than 12 m/s.
        Vector3 carried = dash.Step(Vector3.Zero, false, false, 0.05f, false);
        Expect(carried.Length() > 0.6f, "the dash did not carry");
        // A second dash straight after the first must be refused.
        Expect(!dash.TryDash(Vector3.Forward, Vector3.Forward), "dashed again at once");
        GD.Print("PLAYTEST dash: a burst, then a breath");

        // the embrace, and ness lifting him when he is gone
        _sim.Place(_nessAt.X + 0.8f, _nessAt.Y);
        // He stands 0.8 m from Ness, is bitten for 40, and the embrace must leave that lowered
        // health as it is.
        _sim.Bite(Me, 40);
        int health = Me.Health;
        Expect(Embrace(Me, out string embraced) && Me.Health == health, $"no embrace ({embraced})");
        // Sets the last embrace time far in the past before the next part of the test.
        _embraceAt = -1000d;
        _sim.Place(1f, 0.57735026f);
        // A bite of 100 puts him down, and Ness is then moved 5 m along X so she has to come to
        // him.
        _sim.Bite(Me, 100);
        _nessAt = new Vector2(5f, 0.57735026f);
        StepEmbrace();
        Expect(_sim.Companion && _sim.CanBeLifted(Me), "ness cannot lift him");
        float frame = _frame;
        // _frame is forced to 0.1 to match each Advance(0.1f) step, and the old value is restored
        // after the loop.
        _frame = 0.1f;
        // At most 80 steps of 0.1 s, which is 8 s of game time, for Ness to reach and raise him.
        for (int i = 0; i < 80 && Me.Gone; i++)
        {
            NessComesForHim();
            _sim.Advance(0.1f);
        }
        _frame = frame;
        // A raised figure is expected back on its feet at 60 health.
        Expect(!Me.Gone && Me.WasRaised && Me.Health == 60, "ness did not lift him");
        _sim.Mend(Me, 100);
        GD.Print("PLAYTEST embrace: ness runs to him and lifts him");

        // the duet
        _sim.Shades.Summon(_sim, 1, ShadeKind.Twin);
        IReadOnlyList<Zenrolix.Rules.ShadeSwarm.Shade> shades = _sim.Shades.All;
        // The twin is taken from the end of the list as the one just summoned.
        Zenrolix.Rules.ShadeSwarm.Shade blighted = shades[shades.Count - 1];
        int blightedHealth = blighted.Health;
        // A first call with player id -1 is made and its result ignored; only the second call is
        // checked.
        Duet(-1, blighted.Id, Vector3.Zero);
        string duet = Duet(Me.Id, blighted.Id, Vector3.Zero);
        // The duet must report a line starting with "duet" and take exactly 20 health from the
        // twin.
        Expect(duet.StartsWith("duet") && blighted.Health == blightedHealth - 20, $"no duet ({duet})");
        // A wound of 1000 removes the twin so it does not affect later sections.
        _sim.Shades.WoundById(blighted.Id, 1000);
        GD.Print($"PLAYTEST duet: {duet}");

        // whispers after a fallen warden
        if (_saga.Boss is null)
        {
            // Runs only when no boss is active. Watching the warden with the whisper clock at zero
            // makes StepWhispers speak on this call.
            _bossWatched = BossKind.Warden;
            _whisperClock = 0f;
            StepWhispers();
            // One "loch:" line is expected on show with one "ness:" line queued behind it, and
            // both are cleared afterwards.
            Expect(_whisper.StartsWith("loch:") && _whisperLines.Count == 1 && _whisperLines.Peek().StartsWith("ness:"), "no words after the warden fell");
            _whisperLines.Clear();
            _whisper = "";
            GD.Print($"PLAYTEST whispers: {Victory(BossKind.Warden).Item2}");
        }

        // a section and a station on it
        _sim.Grant(Supply.Filament, 1);
        Expect(_sim.TryCraft(), "could not grow a section");
        List<VoidSurvival.TileShape> tiles = _sim.Tiles();
        VoidSurvival.TileShape tile = tiles[tiles.Count - 1];
        // Section midpoint as the average of the triangle's corners, for example corners at x 0,
        // 3, 0 give mx = 1.
        float mx = (tile.Ax + tile.Bx + tile.Cx) / 3f, mz = (tile.Az + tile.Bz + tile.Cz) / 3f;
        // Grants exactly the loom's listed cost so the build is not refused for lack of supplies.
        foreach ((Supply supply, int count) in Crafting.Stations[Station.Loom].Cost) _sim.Grant(supply, count);
        string loom = Perform(Me, Verb.Station, cast, Vector3.Forward, true, mx, mz, (byte)Station.Loom);
        Expect(_sim.HasStation(Station.Loom), $"loom not built ({loom})");
        PlaceStations();
        // The loom is expected to be the only station drawn at this point.
        Expect(_stationNodes.Count == 1, "loom not drawn");
        GD.Print($"PLAYTEST station: {loom}");

        // the hook thrown at a mote
        _sea.FillSparks(_time, _sparks);
        // Motes are taken from _sparks as filled for the current time and compared with the camera
        // position.
        Vector3 eye = _camera.GlobalPosition;
        Vector3 mote = _sparks
            .Select(s => new Vector3(s.X, s.Y, s.Z))
            .Where(p =>
            {
                // Only motes between 6 and 15 m away on the ground plane are candidates, and the
                // nearest in full 3D distance is chosen.
                float flat = new Vector2(p.X - eye.X, p.Z - eye.Z).Length();
                return flat > 6f && flat < 15f;
            })
            .OrderBy(p => p.DistanceSquaredTo(eye))
            .FirstOrDefault();
        // FirstOrDefault returns Vector3.Zero when no mote qualifies, which is what this check
        // catches.
        Expect(mote != Vector3.Zero, "no mote afloat within a hook's throw");
        Vector3 toMote = mote - eye;
        // Godot cameras look down -Z, so yaw uses the negated X and Z, and pitch compares height
        // against ground distance.
        _yaw = Mathf.Atan2(-toMote.X, -toMote.Z);
        _pitch = Mathf.Atan2(toMote.Y, new Vector2(toMote.X, toMote.Z).Length());
        _camera.Rotation = new Vector3(_pitch, _yaw, 0f);
        ThrowHook();
        Expect(HookOut, "the hook was not thrown");
        // At most 240 steps of 1/60 s, four seconds, for the hook to land.
        for (int i = 0; i < 240 && HookOut; i++) StepHook(1f / 60f);
        Expect(_grabs.ContainsKey(_myId), "the thrown hook caught nothing");
        GD.Print($"PLAYTEST hook: caught a mote {toMote.Length():0.0} m off");
        // Lets go of the mote so the hand is free for the tether.
        Perform(Me, Verb.Release, Hand(), Vector3.Forward, false, 0f, 0f, 0);

        // debris hooked, parked and drawn
        EtherSea.Pose pose = _sea.PoseAt(_time);
        // The debris is set 12, 10 and 6 m off the sea's origin, about 16.7 m in a straight line.
        Vector3 drift = new Vector3(pose.OriginX + 12f, pose.OriginY + 10f, pose.OriginZ + 6f);
        int debris = _sim.Debris.Place(DebrisShape.Television, true, true, drift.X, drift.Y, drift.Z, 1);
        cast = Hand();
        string hooked = Perform(Me, Verb.Tether, cast, (drift - cast).Normalized(), false, 0f, 0f, 0);
        Expect(_sim.Debris.Find(debris)?.State == DebrisState.Reeling, $"debris not hooked ({hooked})");
        // Up to 300 steer intervals for the reel to bring the debris in and park it.
        for (int i = 0; i < 300 && _sim.Debris.Find(debris)?.State != DebrisState.Parked; i++) StepDebris(SteerInterval);
        Expect(_sim.Debris.Find(debris)?.State == DebrisState.Parked, "debris did not park");
        PlaceDebris();
        Expect(_debrisNodes.ContainsKey(debris), "debris not drawn");
        GD.Print($"PLAYTEST debris: {hooked}");

        // the tear and the dive
        _tearTarget = debris;
        // The tear target is the parked debris; it must open, show a room, commit, then run to
        // full before a dive is allowed.
        for (int i = 0; i < 60 && !_tear.Open; i++) _tear.Step(true, SteerInterval);
        Expect(_tear.Open, "tear did not open to a window");
        PaintTear(_sim.Debris.Find(debris));
        Expect(_room != null, "the window shows no room");
        Expect(_tear.TryCommit(), "tear would not commit");
        for (int i = 0; i < 60 && !_tear.Full; i++) _tear.Step(true, SteerInterval);
        Expect(_tear.Full, "tear did not run to full");
        int loosh = _sim.Loosh;
        // The debris id goes in the last argument so the dive knows which piece to enter.
        string dove = Perform(Me, Verb.Dive, Hand(), Vector3.Forward, false, 0f, 0f, debris);
        SyncDive();
        Expect(_diving, $"did not dive ({dove})");
        // The dive must charge exactly DiveToll loosh.
        Expect(_sim.Loosh == loosh - _sim.DiveToll, "dive toll not paid");
        Expect(Me.Diving, "body not marked inside");
        GD.Print($"PLAYTEST dive: {dove}, room {_roomKind}");

        // the portal gun in the host's room
        DebrisField.Host host = _sim.Debris.HostOf(_myId);
        // Glass is read here so the host's loot can be checked against it later.
        int glass = _sim.Glass;
        _sim.Grant(Supply.Echo, 1);
        _sim.Grant(Supply.Glass, 4);
        _sim.Grant(Supply.Ether, 2);
        if (!_sim.HasStation(Station.Bench)) BuildOnFresh(Station.Bench);
        VoidSurvival.StationView bench = _sim.Stations().First(v => v.Kind == Station.Bench);
        // Scaling the bench position by 0.85 puts him on the line from the deck origin to the
        // bench, 15% nearer the origin.
        _sim.Place(bench.X * 0.85f, bench.Z * 0.85f);
        _sim.TryLearn(Tool.Portal, out string portalGun, Me);
        Expect(_sim.HasTool(Tool.Portal), $"portal gun not made at the bench ({portalGun})");
        (Vector3, Vector3, int)[] panels = Layout.Panels;
        // Save the camera and yaw, because aiming at each panel moves them. They are restored after
        // the portal check.
        Transform3D look = _camera.GlobalTransform;
        float yaw = _yaw;
        for (int i = 0; i < panels.Length; i++)
        {
            // The camera is placed 1.6 m up and 2 m back from the room origin and aimed at each
            // panel before firing.
            _camera.LookAtFromPosition(RoomOrigin + new Vector3(0f, 1.6f, -2f), RoomOrigin + panels[i].Item1);
            string fired = FirePortal();
            // A panel counts as having a door if it appears at its own index or in either of the
            // first two door slots.
            Expect(_doors[i] == i || _doors[0] == i || _doors[1] == i, $"no door on panel {i} ({fired})");
        }
        // The figure is set on panel 0's level, 0.45 of the way along that panel's second vector,
        // and one portal step must move it to panel 1's level.
        Vector3 ledge = panels[0].Item1 + panels[0].Item2 * 0.45f;
        _hostLevel = panels[0].Item3;
        _hostPos = new Vector2(ledge.X, ledge.Z);
        _hop = 0f;
        StepPortals();
        Expect(_hostLevel == panels[1].Item3, "the portal did not carry the figure to the ledge");
        GD.Print($"PLAYTEST portal: made, level {_hostLevel}");
        _camera.GlobalTransform = look;
        _yaw = yaw;

        // the loot, and the way out
        for (int i = 0; i < host.Loot.Count; i++)
        {
            // Each loot spot is visited in turn; a spot higher than 2 m is treated as level 1,
            // otherwise level 0.
            Vector3 spot = LootSpot(host, i);
            _hostLevel = spot.Y > 2f ? 1 : 0;
            _hop = 0f;
            _hostPos = new Vector2(spot.X, spot.Z);
            TendHost(host);
        }
        _hostLevel = 0;
        Expect(host.Loot.TrueForAll(l => l.Taken), "loot not all taken");
        Expect(_sim.Glass > glass, "no glass from the host");
        // Standing at the exit with the host clock at 2 s should bring him out of the dive.
        _hostTime = 2f;
        _hostPos = new Vector2(Layout.Exit.X, Layout.Exit.Z);
        TendHost(host);
        SyncDive();
        Expect(!_diving && !Me.Diving, "did not come back out");
        // Coming out must leave him on the deck.
        Expect(_sim.Inside(Me), "came back off the deck");
        GD.Print($"PLAYTEST host: took {host.Loot.Count}, way echoes {_sim.WayEchoes}");

        // the lance station, and the lance at the sluggle
        _sim.Grant(Supply.Filament, 1);
        // A second section is grown to hold the resonator, which is what is expected to give the
        // lance level 1.
        Expect(_sim.TryCraft(), "could not grow a second section");
        tiles = _sim.Tiles();
        tile = tiles[tiles.Count - 1];
        mx = (tile.Ax + tile.Bx + tile.Cx) / 3f;
        mz = (tile.Az + tile.Bz + tile.Cz) / 3f;
        foreach ((Supply supply, int count) in Crafting.Stations[Station.Resonator].Cost) _sim.Grant(supply, count);
        Perform(Me, Verb.Station, cast, Vector3.Forward, true, mx, mz, (byte)Station.Resonator);
        Expect(_sim.LanceLevel == 1, "no lance");
        ApplyVisuals();
        // The sluggle's point is given in the shark node's local frame and turned into world
        // space.
        Vector3 sluggle = _shark.ToGlobal(new Vector3(0f, 3.5f, -3.4f));
        // The lance is cast from 3 m away on the line toward the hand, aimed straight at the
        // sluggle.
        Vector3 lanceFrom = sluggle + (Hand() - sluggle).Normalized() * 3f;
        int beastHealth = _sim.Beast.Health;
        string struck = Perform(Me, Verb.Lance, lanceFrom, (sluggle - lanceFrom).Normalized(), false, 0f, 0f, 0);
        // The damage must equal the bonded value of a base 25.
        Expect(_sim.Beast.Health == beastHealth - Bonded(Me, 25), $"lance missed sluggle ({struck})");
        GD.Print($"PLAYTEST lance: {struck}");

        // the bow
        BuildOnFresh(Station.Bench);
        bench = _sim.Stations().First(v => v.Kind == Station.Bench);
        _sim.Place(bench.X * 0.85f, bench.Z * 0.85f);
        foreach ((Supply supply, int count) in Crafting.Tools[Tool.Bow].Cost) _sim.Grant(supply, count);
        Expect(_sim.TryLearn(Tool.Bow, out string bow, Me), $"bow not made ({bow})");
        cast = Hand();

        // the first island and its shrine
        MemoryStream passage = new MemoryStream();
        // The passage is written to memory with the stream left open, so it can be read back after
        // the island is reached.
        using (BinaryWriter writer = new BinaryWriter(passage, Encoding.UTF8, true)) _passage.Write(writer);
        _sea.FillIsles(_isles);
        EtherSea.IsleView first = NearestIsle(_isles, _sea.VesselX, _sea.VesselZ);
        // Discovery is tried at the nearest island to the vessel, which must hold shrine 0.
        Expect(_sea.TryDiscover(first.X, first.Z, out int isleId, out string isleName, out int shrine, out int isleTier), "the first island was not found");
        ReachIsland(isleId, isleName, shrine, isleTier);
        Expect(shrine == 0, $"the first island found holds shrine {shrine}, not the first");
        _sea.FillIsles(_isles);
        PlaceShrines();
        passage.Position = 0L;
        // Reading the passage back undoes any change the island visit made to it.
        using (BinaryReader reader = new BinaryReader(passage)) _passage.Read(reader);
        _sim.TakeLoosh(20);
        for (int ring = 1; ring <= 3; ring++)
        {
            // For each ring 1 to 3, the pylon on island 0 with that ring is found and shot from 6
            // m along +Z and 0.5 m up.
            Vector3 pylon = _pylons.First(p => p.Item1 == 0 && Saga.Rings(0, p.Item2) == ring).Item3.GlobalPosition + Vector3.Up * 2.2f;
            Vector3 shotFrom = pylon + new Vector3(0f, 0.5f, 6f);
            // The cooldown is cleared before each shot so the three shots in a row are not
            // refused.
            _lanceCooldown = 0f;
            string shot = Perform(Me, Verb.Bow, shotFrom, (pylon - shotFrom).Normalized(), false, 0f, 0f, 0);
            GD.Print($"PLAYTEST pylon {ring}: {shot}");
        }
        Expect(_saga.Solved(0), "the shore shrine did not open");
        string memory = null;
        Expect(_saga.TakeMemory(_sim, 0, out memory) && _saga.Memories == 1, "no memory from the shrine");
        GD.Print($"PLAYTEST shrine: {memory}");

        // the warden: its core is shielded, its shields are not
        _saga.Summon(BossKind.Warden);
        // Up to 240 steps of 0.05 s, twelve seconds, for the warden to rise.
        for (int i = 0; i < 240 && !_saga.Boss.Risen; i++) _saga.Boss.Step(_sim, 0.05f);
        Boss warden = _saga.Boss;
        Vector3 core = DeckPoint(warden.X, warden.Y, warden.Z);
        // The shot starts at 60% of the warden's coordinates, so it must pass through the shields
        // to reach the core.
        Vector3 nearCore = DeckPoint(warden.X * 0.6f, warden.Y * 0.6f, warden.Z * 0.6f);
        string atCore = Perform(Me, Verb.Bow, nearCore, (core - nearCore).Normalized(), false, 0f, 0f, 0);
        Expect(warden.Health == warden.MaxHealth, $"the warden's core was hurt through its shields ({atCore})");
        float sx = 0f, sy = 0f, sz = 0f;
        warden.PartPoint(0, out sx, out sy, out sz);
        Vector3 shield = DeckPoint(sx, sy, sz);
        // This shot starts 3 m out from the shield, on the side away from the core, and aims back
        // at it.
        Vector3 nearShield = shield + (shield - core).Normalized() * 3f;
        string atShield = Perform(Me, Verb.Bow, nearShield, (shield - nearShield).Normalized(), false, 0f, 0f, 0);
        Expect(warden.Parts[0] < 30, $"the shield took no harm ({atShield})");
        GD.Print($"PLAYTEST warden: {atCore} / {atShield}");
        PaintSaga();

        // the island's lock: every set of switches is tried until one opens it
        _saga.BeginLock(3, 0f, 0f);
        int echoes = _sim.Echoes;
        bool opened = false;
        // Tries all 32 subsets of the 5 switches; set 5, for example, flips switches 0 and 2.
        for (int set = 0; set < 32 && !opened; set++)
        {
            for (int bit = 0; bit < 5 && !opened; bit++)
            {
                // The shift binds before the bitwise and, so this tests whether switch bit is in
                // the set; the lock is checked after each flip.
                if ((set & 1 << bit) != 0 && _saga.FlipLock(bit, out _))
                {
                    OpenIsland();
                    opened = true;
                }
            }
            if (!opened)
            {
                for (int bit = 0; bit < 5; bit++)
                {
                    // Flipping the same switches again returns the lock to its starting state
                    // before the next set is tried.
                    if ((set & 1 << bit) != 0) _saga.FlipLock(bit, out _);
                }
            }
        }
        Expect(opened && _sim.Echoes > echoes && _saga.Islands == 1, "the island's lock did not open");
        GD.Print($"PLAYTEST island: opened, islands {_saga.Islands}, shades now {_sim.Shades.All.Count}");

        // walking an island, its relic, and the parting
        MemoryStream sea = new MemoryStream();
        // The sea is saved to memory here and read back after the island walk, putting it back in
        // its earlier state.
        using (BinaryWriter writer = new BinaryWriter(sea, Encoding.UTF8, true)) _sea.Write(writer);
        ApplyVisuals();
        if (_isles.Count > 0)
        {
            // The nearest island to the origin among those with no shrine is chosen.
            EtherSea.IsleView isle = NearestIsle(_isles.Where(i => i.Shrine < 0).ToList(), 0f, 0f);
            float top = IsleTop(isle);
            _offDeck = true;
            _onDock = false;
            _adrift = 0f;
            // His feet start 0.01 m above the island top, with a small downward push, to test that
            // the island holds them.
            _swimWorld = new Vector3(isle.X, top + 0.01f, isle.Z);
            StepOffDeck(Vector3.Down * 0.05f, SteerInterval);
            Expect(_onIsle && _onDock, "the island did not hold the feet");
            _swimWorld = RelicPoint(isle, top) + Vector3.Up * 0.3f;
            int glassBefore = _sim.Glass;
            WatchRelics();
            Expect(_saga.RelicTaken(isle.Id) && _sim.Glass > glassBefore, "the island's relic was not taken");
            GD.Print($"PLAYTEST island walk: stood at {top:0.0} m, relic taken");
            // She is set apart at 40% of the island radius, and he is placed 1 m from her spot to
            // reunite them.
            _saga.Part(isle.Id, -isle.Radius * 0.4f, 0f);
            Expect(PartedSpot(out Vector3 parted), "no spot for the parted one");
            _swimWorld = parted + new Vector3(1f, 0f, 0f);
            StepParting();
            Expect(!_saga.Parted && _saga.Reunions == 1, "walking to her did not reunite them");
            GD.Print("PLAYTEST parting: found each other");
            PlaceHome();
        }
        else
        {
            Expect(false, "no island to walk");
        }
        sea.Position = 0L;
        using (BinaryReader reader = new BinaryReader(sea)) _sea.Read(reader);
        ApplyVisuals();

        // the save
        SavePath = "user://playtest.save";
        // The deck size is counted as triangles plus squares before saving.
        int sections = _sim.TriangleCount + _sim.SquareCount;
        int savedGlass = _sim.Glass;
        SaveRun();
        // Granting 50 glass after saving changes the state, so the load has to undo it.
        _sim.Grant(Supply.Glass, 50);
        ContinueRun = true;
        LoadRun();
        Expect(_sim.Glass == savedGlass, $"save did not restore glass ({_sim.Glass} vs {savedGlass})");
        Expect(_sim.TriangleCount + _sim.SquareCount == sections, "save did not restore the deck");
        Expect(_sim.HasStation(Station.Loom) && _sim.LanceLevel == 1, "save did not restore stations and tools");
        // The test save file is deleted and the path is set back to RunSave.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SavePath));
        SavePath = RunSave;
        GD.Print($"PLAYTEST save: {sections} sections, glass {savedGlass} restored");

        // Shades were calmed at the start and are released again here.
        _sim.Shades.Calm = false;
        GD.Print(_playFaults == 0 ? "PLAYTEST ok" : $"PLAYTEST {_playFaults} faults");
    }
}
