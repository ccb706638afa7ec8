/*
 * Runs the two-player link for the survival scene: the host keeps the simulation and streams
 * compressed binary snapshots to every peer that has said Hello. A client sends its own pose and
 * thrust back as Stride, and sends actions as Ask, which the host performs and may answer with
 * Told. _readyPeers, filled by Hello, decides who receives snapshots and mirrored lines, and
 * _sendClock paces both directions. Pack and Unpack must walk the same field order. A scripted
 * smoke run drives both ends through tether, dive and parting, then exits with a pass or fail
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Failed checks are only counted in _playFaults and logged; nothing throws, so the caller
    /// carries on after a failure.
    /// </summary>
    private void Expect(bool ok, string what)
    {
        if (ok) return;
        _playFaults++;
        GD.PushError("PLAYTEST " + what);
    }

    // What the crew line says of the link. On a host alone the port stays
    // closed until someone dials it, so the face has to say how to dial
    // rather than reporting a vacant seat as the crew being thin.
    private string CrewLabel()
    {
        return _net.Current switch
        {
            NetSession.Mode.Host => _sim.Bodies.Count > 1 ? "    partner aboard"
                : "    waiting at " + SessionEndpoint.Address(),
            NetSession.Mode.Client => "    aboard her vessel",
            _ => "",
        };
    }

    // Her thrust as the game counts it, or nothing once she has let go.
    private Vector3 RemoteThrust()
    {
        // _remoteThrustAge is reset by every Stride and grown by StepNet, so a client that stops
        // reporting stops pushing once ThrustStale passes.
        return _remoteThrustAge >= ThrustStale ? Vector3.Zero : _remoteThrust;
    }

    // The host streams snapshots to every ready peer; a client reports its
    // stride to the host at a fixed cadence.
    private void StepNet(Vector3 thrust, float dt)
    {
        // The age grows before the online check, so thrust still goes stale after the session
        // drops.
        _remoteThrustAge += dt;
        if (!_net.Online) return;
        _sendClock += dt;
        if (_net.IsHost)
        {
            // With no ready peers the clock is not reset, so the first snapshot goes out on the
            // first step after someone joins.
            if (_sendClock < SnapshotInterval || _readyPeers.Count == 0) return;
            _sendClock = 0f;
            // Packed and compressed once, and the same bytes go to every peer.
            var packed = Squeeze(Pack());
            foreach (var peer in _readyPeers)
                RpcId(peer, MethodName.Snapshot, packed, MyMien());
            return;
        }
        if (_sendClock < SteerInterval) return;
        _sendClock = 0f;
        // Peer 1 is the host. While diving the client reports itself off deck and landed, and its
        // thrust is zeroed whenever it is off deck or diving.
        MyPose(out var off, out var v);
        RpcId(1, MethodName.Stride, off || _diving, v, _yaw, _onDock || _diving,
            _offDeck || _diving ? Vector3.Zero : thrust, MyMien());
    }

    /// <summary>
    /// Off deck the pose is the world swim point; on deck it is the body's X and Z, with the hop
    /// height carried in Y.
    /// </summary>
    private void MyPose(out bool off, out Vector3 v)
    {
        off = _offDeck;
        var me = Me;
        v = off ? _swimWorld : new Vector3(me.X, _hop, me.Z);
    }

    private Vector3 PoseFeet(bool off, Vector3 v)
    {
        // On deck, Y is read as height above the standing surface and turned into a world point;
        // off deck v is already a world point.
        return off ? v : DeckPoint(v.X, StandHeight(v.X, v.Z) + v.Y, v.Z);
    }

    private void PlaceFigures()
    {
        // About 1.2 cm of sway, applied only on deck.
        float bob = Mathf.Sin(_time * 1.3f) * 0.012f;
        var feet = Feet() + Vector3.Up * (_offDeck ? 0f : bob);
        // On the host the local figure is placed but hidden, and the woman figure stands for
        // whoever else is aboard.
        if (_myId == 1)
        {
            _man.Position = feet;
            _man.Rotation = new Vector3(0f, _yaw, 0f);
            _man.Visible = false;
            _woman.Visible = true;
            if (_sim.Bodies.Count > 1)
            {
                // Bodies[1] is the joined partner, and her figure is hidden while she is inside
                // debris.
                _woman.Visible = !_sim.Bodies[1].Diving;
                Follow(_woman, PoseFeet(_partnerOff, _partnerV), _partnerYaw);
                _womanTilt = Lie(_woman, _sim.Bodies[1].Gone, _womanTilt);
                DrawLifeline(_woman, _sim.Bodies[1]);
                return;
            }
            float sway = Mathf.Sin(_time * 0.8f + 1f) * 0.012f;
            // With no partner she is scripted. In these demos she paces along z = -0.023 +
            // 1.3·sin(0.9t), which is -0.023 at t = 0.
            if (_demo == "walk" || _demo.StartsWith("moves"))
            {
                float z = 0.57735026f + Mathf.Sin(_time * 0.9f) * 1.3f - 0.6f;
                _woman.Position = DeckPoint(-1f, StandHeight(-1f, z), z);
                // She faces π while cos is non-negative, that is while z is rising, so she turns
                // round at each end of her path.
                _woman.Rotation = new Vector3(0f, Mathf.Cos(_time * 0.9f) >= 0f ? Mathf.Pi : 0f, 0f);
                return;
            }
            if (PartedSpot(out var parted))
            {
                _woman.Position = parted;
                var toHim = _man.Position - parted;
                // Atan2 of the negated offset gives the yaw that faces the man under Godot's -Z
                // forward.
                _woman.Rotation = new Vector3(0f, Mathf.Atan2(-toHim.X, -toHim.Z), 0f);
                return;
            }
            var was = _nessAt;
            if (!NessComesForHim()) StepNessWalk();
            _woman.Position = DeckPoint(_nessAt.X, StandHeight(_nessAt.X, _nessAt.Y) + sway, _nessAt.Y);
            var step = _nessAt - was;
            // She turns only when she has actually moved, so she keeps her last heading while
            // standing. The blend is about 0.095 at a 1/60 s frame.
            if (step.LengthSquared() > 1e-5f)
                _woman.Rotation = new Vector3(0f,
                    Mathf.LerpAngle(_woman.Rotation.Y, Mathf.Atan2(-step.X, -step.Y), 1f - Mathf.Exp(-6f * _frame)), 0f);
            return;
        }
        _woman.Position = feet;
        _woman.Visible = false;
        _man.Visible = !_sim.Lead.Diving;
        Follow(_man, PoseFeet(_leadOff, _leadV), _leadYaw);
        _manTilt = Lie(_man, _sim.Lead.Gone, _manTilt);
        DrawLifeline(_man, _sim.Lead);
    }

    private void DrawLifeline(Node3D figure, VoidSurvival.Body body)
    {
        // The line runs from chest height to the anchor, and its 0.1 s life means it fades unless
        // it is redrawn while she stays adrift.
        if (!body.Adrift) return;
        _partnerA = figure.Position + Vector3.Up * 1.35f;
        _partnerB = LifelineAnchor(figure.Position);
        _partnerHookTime = 0.1f;
    }

    private void Follow(Node3D figure, Vector3 feet, float yaw)
    {
        // At 1/60 s the blend is about 0.26 per frame. Beyond 3 m (9 squared) the figure snaps so
        // a jump is not slid across.
        float blend = 1f - Mathf.Exp(-18f * _frame);
        bool snap = figure.Position.DistanceSquaredTo(feet) > 9f;
        figure.Position = snap ? feet : figure.Position.Lerp(feet, blend);
        float turned = Mathf.LerpAngle(figure.Rotation.Y, yaw, snap ? 1f : blend);
        figure.Rotation = new Vector3(0f, turned, 0f);
    }

    private void AskHost(Verb verb, Vector3 origin, Vector3 dir, bool aimed, float aimX, float aimZ, int arg)
    {
        // The verb travels as an int, and Ask rejects anything outside 0 to 24.
        RpcId(1, MethodName.Ask, (int)verb, origin, dir, aimed, aimX, aimZ, arg);
    }

    private void ShowLine(int who, Vector3 from, Vector3 to, bool beads, float life)
    {
        DrawLine(who, from, to, beads, life);
        // Only the host mirrors lines to peers; a client's line is drawn only on its own screen.
        if (_net.Current != NetSession.Mode.Host) return;
        foreach (var peer in _readyPeers)
            RpcId(peer, MethodName.Line, who, from, to, beads, life);
    }

    private void DrawLine(int who, Vector3 from, Vector3 to, bool beads, float life)
    {
        // A line with this player's id drives its own hook and hand cast; any other id fills the
        // partner's line.
        if (who == _myId)
        {
            HandsCast();
            _hookA = from;
            _hookB = to;
            _hookTime = life;
            _showBeads = beads;
            return;
        }
        _partnerA = from;
        _partnerB = to;
        _partnerHookTime = life;
    }

    private byte[] Pack()
    {
        using var ms = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(ms))
        {
            // Layout: host time, pose flag, position, yaw, then each subsystem in a fixed order
            // that Unpack reads back.
            writer.Write(_time);
            MyPose(out var off, out var v);
            writer.Write(off);
            writer.Write(v.X);
            writer.Write(v.Y);
            writer.Write(v.Z);
            writer.Write(_yaw);
            _sim.Write(writer);
            _sea.Write(writer);
            _loosh.Write(writer);
            _passage.Write(writer);
            _saga.Write(writer, _sim);
            _current.Write(writer);
            _saga.WriteLater(writer, _sim);
        }
        return ms.ToArray();
    }

    private void Unpack(byte[] data)
    {
        var me = Me;
        // The client owns its own X, Z and Landed, so these are saved before the snapshot
        // overwrites the body and restored afterwards.
        float keepX = me.X;
        float keepZ = me.Z;
        bool keepLanded = me.Landed;
        using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
        float hostTime = reader.ReadSingle();
        _leadOff = reader.ReadBoolean();
        _leadV = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        _leadYaw = reader.ReadSingle();
        _sim.Read(reader);
        _sea.Read(reader);
        _loosh.Read(reader);
        _passage.Read(reader);
        ReadNewer(reader);
        // If the snapshot has no body for this client yet, one is joined locally so it can be
        // placed.
        var mine = _sim.FindBody(_myId) ?? _sim.Join(_myId);
        _sim.Place(mine, keepX, keepZ);
        mine.Landed = keepLanded;
        // Time resyncs only past 0.25 s of drift: a local 10.0 against a host 10.2 is kept, but
        // against 10.3 it jumps.
        if (Mathf.Abs(hostTime - _time) > 0.25f)
            _time = hostTime;
        _snapshots++;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Hello()
    {
        // Only the server registers the sender, both as a simulated body and as a snapshot
        // receiver.
        if (!Multiplayer.IsServer()) return;
        long peer = Multiplayer.GetRemoteSenderId();
        _sim.Join((int)peer);
        _readyPeers.Add(peer);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered, TransferChannel = 1)]
    private void Snapshot(byte[] data, int mien)
    {
        // Authority mode lets only the host call this; the host ignores its own copy.
        if (Multiplayer.IsServer()) return;
        _leadMien = mien;
        Unpack(Unsqueeze(data));
    }

    private static byte[] Squeeze(byte[] data)
    {
        using var ms = new System.IO.MemoryStream();
        // Raw deflate at the fastest level trades size for speed on every snapshot, and Unsqueeze
        // must inflate with the same raw format.
        using (var deflate = new System.IO.Compression.DeflateStream(
            ms, System.IO.Compression.CompressionLevel.Fastest))
        {
            deflate.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    private static byte[] Unsqueeze(byte[] data)
    {
        using var inflate = new System.IO.Compression.DeflateStream(
            new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
        using var ms = new System.IO.MemoryStream();
        inflate.CopyTo(ms);
        return ms.ToArray();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered, TransferChannel = 2)]
    private void Stride(bool off, Vector3 v, float yaw, bool landed, Vector3 thrust, int mien)
    {
        if (!Multiplayer.IsServer()) return;
        // Strides from a sender without a body are dropped.
        var body = _sim.FindBody(Multiplayer.GetRemoteSenderId());
        if (body == null) return;
        _partnerOff = off;
        _partnerV = v;
        _partnerYaw = yaw;
        _partnerMien = mien;
        body.Landed = landed;
        // The partner counts as adrift when off deck but not landed. Only on-deck positions move
        // her body, while off-deck points stay in _partnerV.
        body.Adrift = off && !landed;
        if (!off)
            _sim.Place(body, v.X, v.Z);
        // The furthest X she has reached feeds the host's smoke check.
        _partnerPeakX = Mathf.Max(_partnerPeakX, body.X);
        // Thrust is clamped per axis to ±1 whatever the client sends.
        _remoteThrust = thrust.Clamp(-Vector3.One, Vector3.One);
        _remoteThrustAge = 0f;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Ask(int verb, Vector3 origin, Vector3 dir, bool aimed, float aimX, float aimZ, int arg)
    {
        if (!Multiplayer.IsServer() || verb < 0 || verb > 24) return;
        long peer = Multiplayer.GetRemoteSenderId();
        var body = _sim.FindBody((int)peer);
        if (body == null) return;
        _actsServed++;
        // Told is sent back only when Perform returns text.
        string said = Perform(body, (Verb)verb, origin, dir, aimed, aimX, aimZ, arg);
        if (said.Length > 0)
            RpcId(peer, MethodName.Told, said);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Told(string note)
    {
        // Counted so the client smoke check can confirm the host answered.
        _told++;
        Note(note);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Line(int who, Vector3 from, Vector3 to, bool beads, float life)
    {
        DrawLine(who, from, to, beads, life);
    }

    private void StepSmoke(float dt)
    {
        // The scripted run has both processes following a clock. The client walks for 2.5 s,
        // tethers at 1.5 s and dives after 2.6 s. The host sets up a calm scene with 40 loosh and
        // a parked piano.
        if (!NetSession.Smoke) return;
        _smokeClock += dt;
        if (_net.Current == NetSession.Mode.Client && _smokeClock < 2.5f)
            _sim.Move(Me, 0.35f * dt, 0f);
        if (_net.Current == NetSession.Mode.Client && !_smokeActed && _smokeClock > 1.5f)
        {
            _smokeActed = true;
            Act(Verb.Tether);
        }
        if (_net.Current == NetSession.Mode.Host && !_smokeSetUp)
        {
            _smokeSetUp = true;
            _sim.Shades.Calm = true;
            _sim.TakeLoosh(40);
            var heldPiece = _sim.Debris.Place(DebrisShape.Piano, true, true, 0f, 0f, 0f, 2);
            _sim.Debris.Find(heldPiece).State = DebrisState.Parked;
            _sim.Debris.Find(heldPiece).Slot = 0;
        }
        if (_net.Current == NetSession.Mode.Client)
        {
            if (!_smokeDove && _smokeClock > 2.6f)
            {
                // The dive target is the first parked piece, which is the piano the host parked.
                var dug = _sim.Debris.All.FirstOrDefault(p => p.State == DebrisState.Parked);
                if (dug != null)
                {
                    _smokeDove = true;
                    Act(Verb.Dive, dug.Id);
                }
            }
            if (_diving)
            {
                _smokeWasInside = true;
                var host = _sim.Debris.HostOf(_myId);
                if (host != null)
                {
                    int prize = PrizeIndex(host);
                    // Picks the first untaken loot, skipping the prize slot unless PrizeOpen. The
                    // steer level is 1 when the spot is above 2 m. With nothing left after 1.6 s
                    // inside, it heads for the exit.
                    int reach = host.Loot.FindIndex(l =>
                        !l.Taken && (PrizeOpen || host.Loot.IndexOf(l) != prize));
                    if (reach >= 0)
                    {
                        var spot = LootSpot(host, reach);
                        _hostLevel = spot.Y > 2f ? 1 : 0;
                        _hostPos = new Vector2(spot.X, spot.Z);
                    }
                    else if (_hostTime > 1.6f)
                    {
                        _hostLevel = 0;
                        _hostPos = new Vector2(Layout.Exit.X, Layout.Exit.Z);
                    }
                }
            }
        }
        if (_net.Current == NetSession.Mode.Host && _readyPeers.Count > 0 && _sim.Bodies.Count > 1)
        {
            var partner = _sim.Bodies[1];
            // The parting fires once, after 6 s, and only while the partner is on deck and outside
            // debris. It is set 40% of the radius in from the first isle's centre, and every peer
            // is told where.
            if (_smokePartAt < 0 && _smokeClock > 6f && !partner.Diving
                && _sim.Debris.HostOf(partner.Id) == null)
            {
                _sea.FillIsles(_isles);
                var railIsle = _isles[0];
                _saga.Part(railIsle.Id, -railIsle.Radius * 0.4f, 0f);
                if (PartedSpot(out var snapped))
                    foreach (var peer in _readyPeers)
                        RpcId(peer, MethodName.TornAway, snapped);
                _smokePartAt = _smokeClock;
            }
            if (_smokePartAt >= 0 && _saga.Parted && _smokeClock > _smokePartAt + 1f
                && PartedSpot(out var drifting))
            {
                // One second later the host is put in the water 1 m along X from the partner's
                // hand, lowered to foot height, and stepped through the parting.
                _offDeck = true; _onDock = true; _onIsle = true;
                _swimWorld = (_sim.Bodies.Count > 1 ? HandOf(_sim.Bodies[1]) - Vector3.Up * 1.35f
                    : drifting) + new Vector3(1f, 0f, 0f);
                StepParting();
            }
        }
        if (_net.Current == NetSession.Mode.Client && _onIsle && _saga.Parted) _smokeTorn = true;
        if (_smokeClock < NetSession.SmokeSeconds) return;
        bool ok;
        if (_net.Current == NetSession.Mode.Host)
        {
            var far = _partnerPeakX > -0.5f;
            // The host passes if the partner got past X = -0.5, at least one act was served and
            // exactly one reunion happened.
            ok = far && _actsServed >= 1 && _saga.Reunions == 1;
            GD.Print($"NET host check partner_peak_x={_partnerPeakX:0.00} acts={_actsServed} reunions={_saga.Reunions} {(ok ? "ok" : "FAILED")}");
        }
        else
        {
            bool dove = _smokeWasInside && !_diving && _sim.Glass > 0;
            bool torn = _smokeTorn && _saga.Reunions == 1;
            // The client passes with over 20 snapshots, six tiles, two bodies, a Told, a dive that
            // ended with glass, and one reunion after being torn away.
            ok = _snapshots > 20 && _sim.TileCount == 6 && _sim.Bodies.Count == 2
                && _told >= 1 && dove && torn;
            GD.Print($"NET client check snapshots={_snapshots} tiles={_sim.TileCount} bodies={_sim.Bodies.Count} " +
                $"told={_told} dove={dove} torn={_smokeTorn} reunions={_saga.Reunions} " +
                $"glass={_sim.Glass} me={Me.X:0.00},{Me.Z:0.00} note=\"{_note}\" {(ok ? "ok" : "FAILED")}");
        }
        // The exit code is 0 on pass and 1 on fail, so a runner can read the result.
        Runtime.Quit(GetTree(), ok ? 0 : 1);
    }

    private void BuildOnFresh(Station kind)
    {
        // One filament is granted so a single section can grow; the newest tile is the last in the
        // list.
        _sim.Grant(Supply.Filament, 1);
        Expect(_sim.TryCraft(), "could not grow a section");
        var tiles = _sim.Tiles();
        var made = tiles[tiles.Count - 1];
        // Tile centroid: corners (0,0), (3,0) and (0,3) give (1,1), and Place then gets (0.85,
        // 0.85).
        float cx = (made.Ax + made.Bx + made.Cx) / 3f, cz = (made.Az + made.Bz + made.Cz) / 3f;
        // The station's full cost is granted so the build is limited only by placement.
        foreach (var (supply, count) in Crafting.Stations[kind].Cost)
            _sim.Grant(supply, count);
        _sim.Place(cx * 0.85f, cz * 0.85f);
        Expect(_sim.TryBuildStation(Me, kind, cx, cz, out var why), $"{kind} not built ({why})");
    }
}
