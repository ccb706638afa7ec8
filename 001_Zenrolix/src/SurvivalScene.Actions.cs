/*
 * Runs the local player's side of the drifting hull: it turns input into verbs, steps the vessel
 * and its side characters, and redraws everything from the simulated state. ReadActions, UseSlot
 * and Throw feed verbs to Act, which cues the hands and reads the deck aim. On the host, Act runs
 * Perform at once and shows the returned text with Note; a guest sends the same values with
 * AskHost instead. StepWorld advances current, sea, simulation, saga and Ness in a fixed order,
 * while CoastWorld only lets the vessel drift. ApplyVisuals copies the sea's pose onto _spindle
 * first, because DeckPoint and every placement after it read that transform.
 */
using System;
using System.Linq;
using Godot;
using Zenrolix.Rules;
using static Zenrolix.Rules.VoidSurvival;
using R = Zenrolix.Rules;

namespace Zenrolix;

/// <summary>
/// The hull in the void. What is walked, built and seen answers to the
/// survival rules; this node is that rule set on a drifting deck.
/// </summary>
public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Steps the whole world for a player on board. Drift is applied before the simulation
    /// advances, and discovery is tested only after the sea has advanced, so islands are found at
    /// the vessel's new position.
    /// </summary>
    void StepWorld(Vector3 localTrim, float dt)
    {
        // Off the deck the player's own steering is zeroed, but RemoteThrust is still added.
        var trim = (_offDeck ? Vector3.Zero : localTrim) + RemoteThrust();
        // A squared length over 0.01 means a trim longer than 0.1; weaker input leaves the sail as
        // it was. Without a sail station no trim is applied at all.
        if (trim.LengthSquared() > 0.01f && _sim.HasStation(Station.Sail))
        {
            _current.Trim(trim.X, trim.Z);
            _current.SailSet = true;
        }
        // Push is told whether a sail exists and yields the horizontal drift that Drift applies,
        // together with Anchored and the hull radius.
        var (dx, dz) = _current.Push(_sim.HasStation(Station.Sail));
        _sea.Drift(dx, dz, Anchored, _sim.HullRadius, _time, dt);
        Me.Landed = _onDock;
        // Adrift holds only when off deck, not on a dock and not diving.
        Me.Adrift = _offDeck && !_onDock && !_diving;
        StepDebris(dt);
        StepGrabs(dt);
        if (_sea.Gliding) _sim.NoteMoving();
        _sim.Advance(dt);
        StepSaga(dt);
        _sea.Advance(dt, _time);
        if (_sea.TryDiscover(_sea.VesselX, _sea.VesselZ,
                out int isle, out string iroom, out int ifirst, out int isym))
            ReachIsland(isle, iroom, ifirst, isym);
        var eye = _camera.GlobalPosition;
        var pose = _sea.PoseAt(_time);
        _loosh.Advance(dt, pose.OriginX, pose.OriginY, pose.OriginZ, eye.X, eye.Y, eye.Z, _time);
        // With a second body present the rest is skipped, so Ness's fighting and the partner's
        // draw run only when one body is in play.
        if (_sim.Bodies.Count > 1) return;
        NessFights(dt);
        _partnerClock += dt;
        // Every 6 seconds the clock resets to zero and PartnerDraw is tried; the note appears only
        // when no other note is still showing (_noteTime at or below 0.05).
        if (_partnerClock >= 6f)
        {
            _partnerClock = 0f;
            if (PartnerDraw() && _noteTime <= 0.05f) Note("she draws ether");
        }
    }

    /// <summary>Ness wanders between free tiles near where she stands.</summary>
    void StepNessWalk()
    {
        // Walks toward the goal at NessPace; for example, a pace of 2 and a _frame of 0.5 give a
        // stride of 1, so a goal 3 away takes three calls to reach.
        var to = _nessGoal - _nessAt;
        float stride = NessPace * _frame;
        if (to.Length() > stride) { _nessAt += to.Normalized() * stride; return; }
        // Within one stride she snaps onto the goal, so she never overshoots it.
        _nessAt = _nessGoal;

        _nessLinger -= _frame;
        if (_nessLinger > 0f) return;
        // After arriving she lingers a random 5 to 13 seconds before a new goal is picked.
        _nessLinger = 5f + (float)_nessRng.NextDouble() * 8f;

        var tiles = _sim.Tiles();
        if (tiles.Count == 0) return;
        // Tiles holding a station are compared by their index against the random pick below.
        var occupied = _sim.Stations().Select(v => v.Tile).ToHashSet();
        // At most 8 random tries; if all fail, the goal stays put and she simply lingers again.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int i = _nessRng.Next(tiles.Count);
            if (occupied.Contains(i)) continue;
            var t = tiles[i];
            // The goal is the tile's centre: the mean of its four corners for a square, or of its
            // three for a triangle.
            float cx = t.Square ? (t.Ax + t.Bx + t.Cx + t.Dx) / 4f : (t.Ax + t.Bx + t.Cx) / 3f;
            float cz = t.Square ? (t.Az + t.Bz + t.Cz + t.Dz) / 4f : (t.Az + t.Bz + t.Cz) / 3f;
            var centre = new Vector2(cx, cz);
            // Tiles whose centre is more than 9 away are rejected, so she keeps to nearby ground.
            if ((centre - _nessAt).Length() > 9f) continue;
            _nessGoal = centre;
            return;
        }
    }

    /// <summary>
    /// Ness herself strikes the nearest shade on her own beat.
    /// </summary>
    void NessFights(float dt)
    {
        _nessClock += dt;
        // The clock is not reset while no shade exists, so once one appears she can strike at
        // once.
        if (_nessClock < NessCadence || _sim.Shades.All.Count == 0) return;
        _nessClock = 0f;
        var struck = _sim.Shades.StrikeNearest(_nessAt.X, _nessAt.Y, NessRange,
            Bonded(Me, NessStrike));
        // A miss still uses up the beat, since the clock was reset above.
        if (struck is null) return;
        if (Duet(-1, struck.Id, DeckPoint(struck.X, struck.Y, struck.Z)) is { Length: > 0 } song)
            Note(song);
        // The bolt starts 1.35 above her figure and ends at the struck shade, converted from deck
        // frame to world.
        DrawBolt(_woman.GlobalPosition + Vector3.Up * 1.35f, DeckPoint(struck.X, struck.Y, struck.Z));
        NessStruck();
        if (_noteTime <= 0.05f) Note("ness strikes at the shade beside her");
    }

    /// <summary>Ness's own harm, growing with the lance.</summary>
    int NessStrike => NessDamage + 10 * Math.Max(0, _sim.LanceLevel - 1);
    /// <summary>Farther once the bow is made.</summary>
    float NessRange => _sim.HasTool(Tool.Bow) ? 12f : NessReach;
    /// <summary>
    /// At bow level 2 her beat is 1.6 seconds; otherwise she strikes every 2.2
    /// seconds.
    /// </summary>
    float NessCadence => _sim.BowLevel == 2 ? 1.6f : NessEvery;

    /// <summary>A vessel no one walks. The sea still moves it.</summary>
    void CoastWorld(float dt)
    {
        // Only the drift runs here: no trim, simulation step, saga or island discovery.
        var (dx, dz) = _current.Push(_sim.HasStation(Station.Sail));
        _sea.Drift(dx, dz, Anchored, _sim.HullRadius, _time, dt);
        _sea.Advance(dt, _time);
    }

    /// <summary>
    /// Polls input actions and turns them into verbs or local effects. Both cooldowns also tick
    /// down here, so they count only while this runs.
    /// </summary>
    void ReadActions()
    {
        // TurnMirror is reached only while diving, because of the short-circuit; when it succeeds,
        // gather is not sent.
        if (Input.IsActionJustPressed("gather") && !(_diving && TurnMirror()))
            Act(Verb.Gather);
        if (Input.IsActionJustPressed("build"))
            ToggleBuild();
        // Press casts, let go recalls.
        if (Input.IsActionJustPressed("hook") || Input.IsActionJustPressed("tether"))
        {
            SelectHook();
            Throw();
        }
        else if (Input.IsActionJustReleased("hook") || Input.IsActionJustReleased("tether"))
        {
            DropHook();
            Act(Verb.Release);
        }
        _lanceCooldown = Mathf.Max(0f, _lanceCooldown - _frame);
        _bladeCooldown = Mathf.Max(0f, _bladeCooldown - _frame);
        // The bow uses the held mouse button, not a fresh press, so holding it fires again each
        // time _lanceCooldown expires: every 0.24 s at bow level 2, otherwise every 0.33 s.
        if (HeldTool == Tool.Bow && !SheetOpen
            && Input.MouseMode == Input.MouseModeEnum.Captured
            && Input.IsMouseButtonPressed(MouseButton.Left)
            && _lanceCooldown <= 0f && !_diving)
        {
            _lanceCooldown = _sim.BowLevel == 2 ? 0.24f : 0.33f;
            Act(Verb.Bow);
        }
        if (Input.IsActionJustPressed("dismantle")) Act(Verb.Dismantle);
        if (Input.IsActionJustPressed("drink")) Act(Verb.Drink);
        if (Input.IsActionJustPressed("rig")) Act(Verb.Rig);
        if (Input.IsActionJustPressed("repair")) Act(Verb.Repair);
        if (Input.IsActionJustPressed("condense")) Act(Verb.Condense);
        if (Input.IsActionJustPressed("chart")) Act(Verb.Chart);
        if (Input.IsActionJustPressed("leave")) Act(Verb.Leave);
        if (Input.IsActionJustPressed("shot")) TakeShot();
        if (Input.IsActionJustPressed("screen")) ToggleWindow();
    }

    /// <summary>
    /// A dash widens the lens for a moment and lets it settle back over a
    /// few frames.
    /// </summary>
    void PaintDash()
    {
        // _dashFov of 0 means no base field of view is stored yet. The first call after a dash
        // records the current one.
        if (_dashKick <= 0f) return;
        if (_dashFov <= 0f) _dashFov = _camera.Fov;
        // The kick falls 4 per second, so a full kick of 1 fades in 0.25 s; halfway, at 0.5, the
        // lens is 4 degrees wider.
        _dashKick = Mathf.Max(0f, _dashKick - _frame * 4f);
        _camera.Fov = _dashFov + 8f * _dashKick;
        // Once the kick reaches zero the stored base is restored and cleared for the next dash.
        if (_dashKick <= 0f)
        {
            _camera.Fov = _dashFov;
            _dashFov = 0f;
        }
    }

    void Dash(bool paused, Vector3 wish)
    {
        if (paused || !Input.IsActionJustPressed("dash")) return;
        var look = -_camera.GlobalBasis.Z;
        // The dash is tried along the camera's forward; only a dash that TryDash accepts plays the
        // sound and starts the lens kick for PaintDash.
        if (_motor.TryDash(wish, look))
        {
            _sound.Play("tether", 0.45f, 0.1f, 2.2f, 0.04f);
            _dashKick = 1f;
            Cue("dash");
        }
    }

    /// <summary>
    /// In the air with the wings made, a fresh press of jump beats the
    /// wings once; holding jump glides.
    /// </summary>
    void Wingbeat(bool paused)
    {
        if (paused || _motor.Grounded || !_sim.HasTool(Tool.Wings)) return;
        // The beat needs both a fresh press and a ready air jump. Otherwise, holding jump glides,
        // including on a press when no air jump is ready.
        if (_motor.AirJumpReady && Input.IsActionJustPressed("jump"))
        {
            _motor.AirJump();
            _wingFlap = 0.4f;
        }
        else if (Input.IsActionPressed("jump"))
            _motor.Glide();
    }

    /// <summary>
    /// Uses the held tool. Paddle, lance, vow and blade each set the shared _bladeCooldown to their
    /// own length, while the cage has its own 8 s wait.
    /// </summary>
    void UseSlot()
    {
        if (SheetOpen || Me.Gone) return;
        switch (HeldTool)
        {
            case Tool.Tether: Throw(); break;
            // Pieces 0 and 1 are placed directly, and Perform reads an argument of 1 as a square.
            case Tool.Build when _piece < 2:
                Act(Verb.Place, _piece);
                break;
            case Tool.Build:
                // Higher pieces are stations, offset by 2 into BuildStations; for example, _piece
                // 3 builds BuildStations[1].
                Act(Verb.Station, (int)BuildStations[_piece - 2]);
                break;
            case Tool.Mend:
                Act(Verb.Mend);
                break;
            case Tool.Portal:
                Cue(StrikeFor(Tool.Portal));
                Note(FirePortal());
                break;
            case Tool.Paddle:
                // The paddle, lance, vow and blade share one cooldown, so switching tools does not
                // reset the wait.
                if (_bladeCooldown > 0f) break;
                _bladeCooldown = 0.75f;
                _swingPulse = 0.3f;
                _sound.Play("tether", 0.5f, 0.15f, 0.8f, 0.04f);
                Act(Verb.Paddle);
                break;
            case Tool.Lance:
                if (_bladeCooldown > 0f) break;
                // At lance level 2 or more the wait is 0.3 s instead of 0.42 s.
                _bladeCooldown = _sim.LanceLevel >= 2 ? 0.3f : 0.42f;
                Act(Verb.Lance);
                break;
            case Tool.Cage:
                if (_cageCooldown <= 0f)
                {
                    _cageCooldown = 8f;
                    Act(Verb.Cage);
                }
                else Note($"the cage is still folding back ({Mathf.CeilToInt(_cageCooldown)} s)");
                break;
            case Tool.Vow:
                if (_bladeCooldown > 0f) break;
                _bladeCooldown = 0.8f;
                _vowAway = 0.45f;
                _sound.Play("tether", 0.6f, 0.15f, 1.8f, 0.04f);
                Act(Verb.Vow);
                break;
            case Tool.Blade:
                if (_bladeCooldown > 0f) break;
                _bladeCooldown = 0.45f;
                _swingPulse = 0.3f;
                _sound.Play("tether", 0.6f, 0.15f, 1.4f, 0.04f);
                Act(Verb.Sweep);
                break;
            default: HandsUse(); break;
        }
    }

    void Throw()
    {
        // A diver's tether goes through the verb path to be resolved by Perform; otherwise the
        // hook is thrown locally.
        if (_diving) Act(Verb.Tether);
        else ThrowHook();
    }

    /// <summary>
    /// Send a verb for this body with the hand, the aim and the deck point
    /// of now: the host performs it at once, a guest asks the host to.
    /// </summary>
    void Act(Verb verb, int arg = 0, Vector3? aim = null)
    {
        CueVerb(verb);
        HandsVerb(verb);
        var origin = Hand();
        // Without an explicit aim, the verb points along the camera's forward.
        var dir = aim ?? -_camera.GlobalBasis.Z;
        bool deckAim = AimDeck(out float ax, out float az);
        if (_net.IsHost)
        {
            // The host shows the result text at once; on a guest no text comes back from this
            // call.
            Note(Perform(Me, verb, origin, dir, deckAim, ax, az, arg));
            return;
        }
        AskHost(verb, origin, dir, deckAim, ax, az, arg);
    }

    /// <summary>What the host does for a body with these wishes.</summary>
    string Perform(Body body, Verb verb, Vector3 origin, Vector3 dir, bool aimed, float aimX, float aimZ, int arg)
    {
        bool square = arg == 1;

        // A body that is gone has no one left to act for.
        if (body.Gone) return "";

        // A diver can only take and surface.
        if (body.Diving && verb is not Verb.Take and not Verb.Surface)
            return "not from in here";

        switch (verb)
        {
            case Verb.Gather:
                // When any body is gone, Embrace is tried before keys, filament or anything else.
                if (_sim.Bodies.Any(b => b.Gone)
                    && Embrace(body, out string bereft)) return bereft;
                if (TryTurnKey(body, out string turned)) return turned;
                if (_sim.TryGather(body)) return "filament";
                if (Embrace(body, out string held)) return held;
                return _sim.FilamentPresent ? "reach the filament" : "no filament yet";
            case Verb.Tether:
                return Suck(body, origin, dir);
            case Verb.Release:
                return LetGo(body);
            case Verb.Repair:
                if (_sim.TryRepair(body)) return "section repaired";
                // The failure text tells a lack of ether apart from nothing being damaged.
                return _sim.Ether <= 0 ? "need ether" : "nothing to repair";
            case Verb.Condense:
                return _sim.TryGenerate() ? "loosh condenses" : "need ash";
            case Verb.Chart:
                return _sim.TryChart() ? "chart set" : "need ash and ether";
            case Verb.Leave:
                // After escaping, Leave just repeats the passage's beat.
                if (_passage.Escaped) return _passage.Beat;
                if (!_sim.HasStation(Station.Beacon))
                    return $"the void does not open. build the beacon ({_sim.WayEchoes} of {3} echoes of the way out)";
                if (_saga.DivideDown == 0)
                    return "the divide stands between you and the way out";
                if (!_passage.TryLeave(_sim))
                    return $"leaving costs {24} loosh";
                // The saga is marked escaped only after TryLeave succeeds; the beacon, divide and
                // cost checks above return before that.
                _saga.Escaped = true;
                return _passage.Beat;
            case Verb.Place:
                // A held filament is checked before the aim, so a player without one is told so
                // even when aiming at nothing.
                if (_sim.FilamentHeld <= 0) return "need a filament";
                if (aimed && _sim.TryPlaceAt(body, square, aimX, aimZ))
                    return square ? "square set" : "triangle set";
                return "nothing to build";
            case Verb.Remove:
                return aimed && _sim.TryRemoveAt(aimX, aimZ)
                    ? "section removed" : "nothing there";
            case Verb.Station:
                if (!aimed) return "look at a section";
                if (_sim.TryBuildStation(body, (Station)arg, aimX, aimZ, out var built))
                    return $"the {Crafting.Stations[(Station)arg].Name} takes shape";
                // On failure, built carries the reason text from TryBuildStation.
                return built;
            case Verb.Learn:
                if (!_sim.TryLearn((Tool)arg, out var made, body)) return made;
                return $"the {Crafting.Tools[(Tool)arg].Name} is made";
            case Verb.Lance:
                return Thrust(body, origin, dir);
            case Verb.Bow:
                return FireBow(body, origin, dir);
            case Verb.Vow:
                return ThrowVow(body, origin, dir);
            case Verb.Cage:
                return ThrowCage(origin, dir);
            case Verb.Drink:
                _sim.TryDrink(body, out var drank);
                return drank;
            case Verb.Dismantle:
                if (!aimed) return "look at a section or a station";
                _sim.TryDismantle(body, aimX, aimZ, out var down);
                return down;
            case Verb.Rig:
                return Rig(body);
            case Verb.Paddle:
                return Paddle(body, dir);
            case Verb.Sweep:
                // The camera direction is turned into the deck's frame, and only its X and Z reach
                // Sweep.
                var swept = _spindle.GlobalBasis.Inverse() * dir;
                _sim.Sweep(body, swept.X, swept.Z, out var shoved);
                return shoved;
            case Verb.Mend:
                if (!aimed) return "look at a section";
                if (!_sim.TryMendAt(aimX, aimZ, out var mended)) return mended;
                // Success can carry its own text; empty success text falls back to "section
                // mended".
                return mended.Length > 0 ? mended : "section mended";
            case Verb.Seal:
                _sim.Debris.TrySeal(_sim, arg, out var sealed_);
                return sealed_;
            case Verb.Dive:
                _sim.Debris.TryDive(_sim, body, arg, out _, out var dived);
                return dived;
            case Verb.Take:
                // Only the low 16 bits carry the debris argument, and the LedgeTake bit is tested
                // separately to count ledge glows.
                if (!_sim.Debris.TryTake(_sim, body, arg & 0xFFFF, out var taken)) return "";
                if ((arg & LedgeTake) != 0)
                {
                    _saga.LedgeGlows++;
                }
                return taken;
            case Verb.Surface:
                return _sim.Debris.Surface(body) ? "back aboard" : "";
        }
        // Verbs with no case fall through to empty text.
        return "";
    }

    /// <summary>The stick's wish flattened onto the ground under the camera.</summary>
    static Vector3 FlatWish(Camera3D camera, Vector2 move)
    {
        // Builds a world-space move from stick input relative to where the camera faces, ignoring
        // its pitch.
        var forward = -camera.GlobalBasis.Z;
        forward.Y = 0f;
        // Looking straight up or down leaves no flat forward, so no movement is produced.
        if (forward.LengthSquared() < 0.0001f) return Vector3.Zero;
        forward = forward.Normalized();
        // forward × Up points to the right, and a negative stick Y means forward; for example, (0,
        // -1) gives the flat forward.
        var wish = forward.Cross(Vector3.Up) * move.X + forward * -move.Y;
        // Only long wishes are shortened: a diagonal (1, -1) has length about 1.41 and becomes 1,
        // while gentle input keeps its size.
        return wish.LengthSquared() > 1f ? wish.Normalized() : wish;
    }

    /// <summary>Where the crosshair meets the deck, in the deck's frame.</summary>
    bool AimDeck(out float x, out float z)
    {
        x = 0f;
        z = 0f;
        var eye = _camera.GlobalPosition;
        var look = -_camera.GlobalBasis.Z;
        var up = _spindle.GlobalBasis.Y;
        // The deck plane sits 0.42 above the spindle origin, along the spindle's up.
        var floor = _spindle.GlobalPosition + up * 0.42f;
        float facing = up.Dot(look);
        // A look almost parallel to the plane has no usable hit.
        if (Mathf.Abs(facing) < 0.0008f) return false;
        // Ray–plane distance: with the eye 1.6 above the plane and looking 45 degrees down, facing
        // is about -0.707 and reach is about 2.26.
        float reach = up.Dot(floor - eye) / facing;
        // Hits closer than 0.15 or farther than 14 are not aimed. A negative reach, from a
        // plane behind the eye, is rejected too.
        if (reach < 0.15f || reach > 14f) return false;
        var hit = eye + look * reach;
        // The hit is turned into the deck's frame, so the height is dropped and only X and Z are
        // returned.
        var local = _spindle.GlobalBasis.Inverse() * (hit - _spindle.GlobalPosition);
        x = local.X;
        z = local.Z;
        return true;
    }

    /// <summary>
    /// Picks the feet position by state: the host's feet while diving, the swim position off deck,
    /// or otherwise the deck point under this body at standing height plus hop.
    /// </summary>
    Vector3 Feet()
    {
        if (_diving) return HostFeet();
        if (_offDeck) return _swimWorld;
        var me = Me;
        return DeckPoint(me.X, StandHeight(me.X, me.Z) + _hop, me.Z);
    }

    void ApplyVisuals()
    {
        // The spindle's transform is set from the sea's pose first, since DeckPoint and all the
        // placements below read it.
        var pose = _sea.PoseAt(_time);
        _spindle.Position = new Vector3(pose.OriginX, pose.OriginY, pose.OriginZ);
        _spindle.Basis = new Basis(
            new Vector3(pose.Xx, pose.Xy, pose.Xz),
            new Vector3(pose.Yx, pose.Yy, pose.Yz),
            new Vector3(pose.Zx, pose.Zy, pose.Zz));
        SyncHull();
        PlaceFigures();
        _core.Position = Vector3.Zero;
        _filament.Visible = _sim.FilamentPresent;
        // The filament bobs 0.05 up and down around height 0.78 on the deck.
        _filament.Position = DeckPoint(1f, 0.78f + Mathf.Sin(_time * 2.2f) * 0.05f, -0.57735026f);
        _affliction.Rotation = Vector3.Zero;
        PlaceWorld();
        PlaceCreatures();
        PlaceShades();
        PlaceBolt();
        WarnThreats();
        PlaceStations();
        PaintSaga();
        PaintAether();
        PlaceDebris();
        SpinLoot();
        PoseHands();
        AnimateFigures();
        _vesselLast = _spindle.Position;
        _hookTime = Mathf.Max(0f, _hookTime - _frame);
        _partnerHookTime = Mathf.Max(0f, _partnerHookTime - _frame);
        _noteTime = Mathf.Max(0f, _noteTime - _frame);
        _flashTime = Mathf.Max(0f, _flashTime - _frame);
        _flash.Visible = _flashTime > 0f;
        // The flash fades linearly, fully opaque at 0.4 seconds left.
        _flash.Modulate = new Color(1f, 1f, 1f, _flashTime / 0.4f);
        PaintHolds();
        PlaceRod(_hook, _hookA, _hookB, _hookTime, 0.035f);
        PlaceRod(_tether, _hookA, _hookB, _hookTime, 0.03f);
        PlaceRod(_partnerHook, _partnerA, _partnerB, _partnerHookTime, 0.035f);
        if (_showBeads && _hookTime > 0f)
        {
            for (int i = 0; i < _beads.Length; i++)
            {
                // Beads sit 0.25 apart along the rope and move 0.65 of its length per second,
                // wrapping with PosMod from the _hookB end toward _hookA.
                float along = Mathf.PosMod(_time * 0.65f + i * 0.25f, 1f);
                _beads[i].Visible = true;
                _beads[i].GlobalPosition = _hookB.Lerp(_hookA, along);
            }
        }
        else
        {
            foreach (var bead in _beads) bead.Visible = false;
        }
        bool whole = !_sim.PlatformDestroyed;
        _spindle.Visible = whole;
        _shardsDown.Visible = whole;
        _worn.Visible = whole && _worn.Mesh != null && _worn.Mesh.GetSurfaceCount() > 0;
        _wornSquares.Visible = whole && _wornSquares.Mesh != null && _wornSquares.Mesh.GetSurfaceCount() > 0;
        _keel.Visible = false;
        _core.Visible = false;
        float integrity = whole ? _sim.PlatformIntegrity / 100f : 0f;
        _upMat.AlbedoColor = whole ? _upAlbedo : new Color(0.09f, 0.1f, 0.12f, 1f);
        _upMat.Emission = whole ? new Color(0.55f, 0.6f, 0.75f, 1f) : new Color(0.04f, 0.05f, 0.06f, 1f);
        _coreMat.EmissionEnergyMultiplier = whole ? 1.4f + 0.7f * integrity : 0.15f;
        // Glow scales with integrity; for example, LatticeGlow 0.5 gives 0.75 at full integrity,
        // and 0.06 once the platform is destroyed.
        float glow = (0.25f + (float)UserOptions.LatticeGlow) * (whole ? 0.45f + 0.55f * integrity : 0.08f);
        _upMat.EmissionEnergyMultiplier = glow;
        _wornMat.EmissionEnergyMultiplier = glow * 0.45f;
        FlashFigures();
        float fov = (float)UserOptions.Fov + (_motor.Sprinting ? 6f : 0f);
        // Exponential easing toward the target field of view, which is 6 degrees wider while
        // sprinting; the 1 - exp(-10·frame) factor keeps the rate independent of frame length.
        _camera.Fov = Mathf.Lerp(_camera.Fov, fov, 1f - Mathf.Exp(-10f * _frame));
        // The eye is 1.58 above the feet plus the motor's offset, so AimDeck and the lights follow
        // the feet.
        _camera.GlobalPosition = Feet() + Vector3.Up * (1.58f + _motor.EyeOffset);
        _camera.Rotation = new Vector3(_pitch, _yaw, 0f);
        GetNode<OmniLight3D>("KeyLight").GlobalPosition =
            _camera.GlobalPosition + _camera.GlobalBasis * new Vector3(0.6f, 0.35f, -1.4f);
        GetNode<OmniLight3D>("FillLight").GlobalPosition =
            _camera.GlobalPosition + _camera.GlobalBasis * new Vector3(-0.8f, 0.2f, -0.4f);
        GetNode<OmniLight3D>("SpireLight").Position =
            _spindle.Position + _spindle.Basis * new Vector3(0f, 2.4f, 0f);
        PaintRifts();
        PaintHud();
    }

    /// <summary>
    /// Builds the beast's status line for this body. While it is dissolved, the clock is shown as
    /// minutes and seconds, so 125 reads "2:05".
    /// </summary>
    string BeastLabel(Body me)
    {
        var beast = _sim.Beast;
        return beast.Current switch
        {
            R.Zenrolix.Mood.Hunting => beast.TargetId == me.Id ? "    sluggle has you"
                : me.Id == 1 ? "    sluggle hunts her" : "    sluggle hunts him",
            R.Zenrolix.Mood.Gnawing => "    sluggle gnaws the hull",
            R.Zenrolix.Mood.Recoiling => "    sluggle recoils",
            R.Zenrolix.Mood.Dissolved =>
                $"    sluggle re-forms in {(int)beast.Clock / 60}:{(int)beast.Clock % 60:00}",
            _ => "",
        };
    }

    /// <summary>A figure that just lost health flashes for a moment.</summary>
    void FlashFigures()
    {
        // A drop in health since the last call starts a 0.45-second flash; a rise or no change
        // only updates the stored value.
        int lead = _sim.Lead.Health;
        if (lead < _leadSeen) _manHurt = 0.45f;
        _leadSeen = lead;
        // Without a second body, the partner is read as full health at 100, so no flash starts.
        int partner = _sim.Bodies.Count > 1 ? _sim.Bodies[1].Health : 100;
        if (partner < _partnerSeen) _womanHurt = 0.45f;
        _partnerSeen = partner;
        _manHurt = Mathf.Max(0f, _manHurt - _frame);
        _womanHurt = Mathf.Max(0f, _womanHurt - _frame);
        // The shader receives the remaining flash as 0 to 1.
        _manMat.SetShaderParameter("hurt", _manHurt / 0.45f);
        _womanMat.SetShaderParameter("hurt", _womanHurt / 0.45f);
    }

    /// <summary>A point in the deck's frame, placed in the world.</summary>
    Vector3 DeckPoint(float x, float y, float z) =>
        _spindle.Position + _spindle.Basis * new Vector3(x, y, z);

    /// <summary>A world point in the deck's frame.</summary>
    Vector3 ToDeckSpace(Vector3 world) =>
        _spindle.Basis.Inverse() * (world - _spindle.Position);

    /// <summary>A direction in the deck's frame.</summary>
    Vector3 ToDeckDir(Vector3 dir) => _spindle.Basis.Inverse() * dir;

    /// <summary>
    /// On deck beside the sail, set or furl it; otherwise drop or weigh the
    /// anchor.
    /// </summary>
    string Rig(Body body)
    {
        // The sail is set or furled only by someone on the deck, not adrift, landed or diving,
        // within 2.8 of a built sail. Everyone else works the anchor.
        if (!body.Adrift && !body.Landed && !body.Diving && _sim.HasStation(Station.Sail)
            && _sim.NearStation(Station.Sail, body.X, body.Z, 2.8f))
        {
            _current.SailSet = !_current.SailSet;
            return _current.SailSet ? "the sail fills" : "the sail is furled";
        }
        // Without a mooring station, the anchor cannot be toggled and only the hint is returned.
        if (!_sim.HasStation(Station.Mooring))
            return "the current carries the vessel. build a void anchor (Tab) to hold it still";
        _current.AnchorDown = !_current.AnchorDown;
        return _current.AnchorDown
            ? "the anchor drops into the aether. the vessel holds still"
            : "the anchor comes up. the current takes the vessel";
    }

    /// <summary>A stroke from the deck's edge pushes the vessel the way it is swept.</summary>
    string Paddle(Body body, Vector3 dir)
    {
        // The checks run in order, so the first unmet one decides the text.
        if (!_sim.HasTool(Tool.Paddle)) return "make a paddle (Tab)";
        if (body.Adrift || body.Landed || body.Diving) return "paddle from the vessel's deck";
        if (!NearEdge(body.X, body.Z)) return "stand at the deck's edge to paddle";
        if (Anchored) return "the anchor holds the vessel. weigh it first (U)";
        // Strokes closer together than 0.6 seconds are dropped silently for each body.
        if (_strokes.TryGetValue(body.Id, out float last) && _time - last < 0.6f) return "";
        // Only the horizontal part of the direction is used, so a straight-down look gives no
        // stroke and returns empty text.
        var stroke = new Vector2(dir.X, dir.Z);
        if (stroke.LengthSquared() < 0.0001f) return "";
        stroke = stroke.Normalized();
        // The stroke time is stored only once a real direction exists, so an empty stroke does not
        // start the 0.6-second wait.
        _strokes[body.Id] = _time;
        bool aground = _sea.Aground;
        // A stroke while aground shoves 2 instead of 0.7, enough to push off.
        float shove = aground ? 2f : 0.7f;
        _sea.Push(stroke.X * shove, stroke.Y * shove);
        return aground ? "you push off the island" : "";
    }

    /// <summary>
    /// Samples 8 points, 45 degrees apart, on a circle of radius 2.5 around the spot. The spot
    /// counts as the edge if any of them is off the deck surface.
    /// </summary>
    bool NearEdge(float x, float z)
    {
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.Tau / 8f;
            if (!_sim.OnSurface(x + Mathf.Cos(angle) * 2.5f, z + Mathf.Sin(angle) * 2.5f))
                return true;
        }
        return false;
    }
}
