/*
 * Runs one player's session in the shared world. _Ready loads options, builds the scene and
 * connects networking. Input handlers turn mouse and keys into look angles, slot choices and tool
 * actions. _Process then runs each frame in a fixed order: local movement, the world step or
 * coast, actions, networking and feedback. The player's body is either on deck, held in deck
 * coordinates by _sim, or off deck, held in sea-world coordinates in _swimWorld; EtherSea.ToWorld
 * and ToDeck convert between the two at the sea's current pose. A ballroom puzzle, built once and
 * then stepped each frame, checks the host's position against a random tile order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

/// <summary>The shared world: vessel, threats, and drawing. The host runs the simulation and
/// everyone else renders. A peer's body moves locally and tells the host, so input never waits
/// on the network.</summary>
public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Falls back to _sim.Lead when FindBody finds no body for _myId.
    /// </summary>
    VoidSurvival.Body Me => _sim.FindBody(_myId) ?? _sim.Lead;

    /// <summary>
    /// True only when the current's anchor flag is set and a Mooring station exists.
    /// </summary>
    bool Anchored => _current.AnchorDown && _sim.HasStation(Station.Mooring);

    /// <summary>
    /// Options load first because later steps read them: true colours here, and Fov below. Only a
    /// fresh interactive host run gets StartLoosh: not when continuing a run, playing a demo or
    /// running headless. Only the host calls LoadRun.
    /// </summary>
    public override void _Ready()
    {
        UserOptions.Load();
        if (OS.GetCmdlineUserArgs().Contains("--true-colours"))
            UserOptions.TryTrueColours();
        TrueColours.Hook(GetTree());
        ControlMap.EnsureActions();
        _net = NetSession.Instance;
        _camera = GetNode<Camera3D>("Camera3D");
        if (_net.Current == NetSession.Mode.Client)
        {
            // A client joins the simulation under its own Godot peer id before anything is built
            // from _sim.
            _myId = Multiplayer.GetUniqueId();
            _sim.Join(_myId);
        }
        ReadStartView();
        ReadDemo();
        if (_net.IsHost && !ContinueRun && _demo.Length == 0 && !Runtime.IsHeadless())
            _sim.TakeLoosh(StartLoosh);
        if (_net.IsHost)
            LoadRun();
        ApplyVoid();
        BuildFigures();
        BuildSea();
        BuildSaga();
        MountStations();
        BuildThreats();
        BuildDebris();
        BuildHands();
        _sound = new SoundBank { Name = "Sound" };
        AddChild(_sound);
        BuildHud();
        _camera.Current = true;
        _camera.Fov = (float)UserOptions.Fov;
        WireNet();
        ApplyVisuals();
        // Headless runs that are not smoke tests report, then quit on a deferred call so _Ready
        // can finish first. They never capture the cursor.
        if (Runtime.IsHeadless() && !NetSession.Smoke)
        {
            Report();
            Callable.From(() => Runtime.Quit(GetTree(), 0)).CallDeferred();
            return;
        }
        PlayCursor();
    }

    public override void _ExitTree()
    {
        // Disconnects the handlers that WireNet connected in _Ready.
        UnwireNet();
    }

    // Optional starting view angles from the command line, in degrees.
    private void ReadStartView()
    {
        // For example "--yaw=90" leaves "90" after the six-character prefix and sets _yaw to about
        // 1.571 rad. Parsing uses the invariant culture, so a decimal point works under any
        // locale. A value that fails to parse is ignored, and a later repeat of a flag overrides
        // an earlier one.
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--yaw=")
                && float.TryParse(arg.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw))
            {
                _yaw = Mathf.DegToRad(yaw);
                continue;
            }
            if (arg.StartsWith("--pitch=")
                && float.TryParse(arg.Substring(8), NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
                _pitch = Mathf.DegToRad(pitch);
        }
    }

    public override void _Notification(int what)
    {
        // Focus notifications that arrive before the node is ready, or in a headless run, are
        // ignored.
        if (!IsNodeReady() || Runtime.IsHeadless()) return;
        // Losing focus gives the mouse back.
        if (what == NotificationWMWindowFocusOut || what == NotificationApplicationFocusOut)
            ReleaseCursor();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // All input is ignored while the pause menu is showing.
        if (Runtime.IsHeadless() || _pause.Visible) return;
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Both the logical and the physical keycode are checked, so either mapping of Alt or
            // Meta counts.
            bool alt = key.Keycode == Key.Alt || key.PhysicalKeycode == Key.Alt;
            bool meta = key.Keycode == Key.Meta || key.PhysicalKeycode == Key.Meta;
            // The key that dashes keeps the cursor.
            if ((alt | meta) && !key.IsAction("dash")) ReleaseCursor();
            if (key.AltPressed && (key.Keycode == Key.Enter || key.PhysicalKeycode == Key.Enter))
                ToggleWindow();
            // The physical key is preferred, so slot keys follow their position on the keyboard;
            // Keycode is used only when no physical key is reported.
            int slot = SlotIndex(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
            if (slot >= 0)
            {
                // If KeepKey returns true it has used the key, and the slot is not selected. The
                // event is consumed either way.
                if (!KeepKey(slot)) Select(slot);
                GetViewport().SetInputAsHandled();
                return;
            }
        }
        // While _lookMute is counting down, mouse motion is thrown away so the view does not jump.
        if (_lookMute > 0f && @event is InputEventMouseMotion)
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            // At sensitivity 1, 100 pixels of motion turns the view by 0.22 rad. Pitch is clamped
            // to ±1.45 rad so the camera never tips past vertical.
            float look = 0.0022f * (float)UserOptions.LookSensitivity;
            _yaw -= motion.Relative.X * look;
            _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * look, -1.45f, 1.45f);
            GetViewport().SetInputAsHandled();
            return;
        }
        // A left-button release is handled before the filter below, which passes presses only.
        // Letting go while holding the tether drops the hook and sends Release.
        if (@event is InputEventMouseButton released && !released.Pressed && released.ButtonIndex == MouseButton.Left
            && HeldTool == Tool.Tether && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            DropHook();
            Act(Verb.Release, 0, null);
            return;
        }
        if (@event is not InputEventMouseButton click || !click.Pressed) return;
        // A click while the cursor is free only recaptures it, so that click never fires a tool.
        if (Input.MouseMode != Input.MouseModeEnum.Captured)
        {
            if (_pause.Visible) return;
            PlayCursor();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Right click switches the build piece while building; otherwise it lets go of a held
        // line.
        if (click.ButtonIndex == MouseButton.Right)
        {
            if (Building) SwitchPiece();
            else if (HoldingLine) Act(Verb.Release, 0, null);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (click.ButtonIndex == MouseButton.Left)
        {
            UseSlot();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        // WatchHeadless runs every frame, even in headless runs that stop right after it.
        Runtime.WatchHeadless(GetTree(), delta);
        bool headless = Runtime.IsHeadless();
        if (headless && !NetSession.Smoke) return;
        // One press of the menu key backs out one level: open sheets close first, then the
        // settings page returns to the pause list, then pause closes. With nothing open, the pause
        // menu opens. It does nothing while a key is being rebound.
        if (!headless && Input.IsActionJustPressed("menu") && !RebindingKey)
        {
            if (SheetOpen) CloseSheets();
            else if (_pause.Visible && PauseSettingsOpen) ShowPauseList();
            else if (_pause.Visible) ClosePause();
            else OpenPause();
        }
        // At most one of craft, keep and map toggles per frame, and none while paused.
        if (!headless && !_pause.Visible && Input.IsActionJustPressed("craft")) ToggleCraft();
        else if (!headless && !_pause.Visible && Input.IsActionJustPressed("keep")) ToggleKeep();
        else if (!headless && !_pause.Visible && Input.IsActionJustPressed("map")) ToggleMap();
        bool paused = _pause.Visible;
        bool gone = Me.Gone;
        // Offline, pausing stops the frame here. Online, the frame keeps running with zero
        // movement input.
        if (paused && !_net.Online) return;
        float dt = (float)delta;
        _frame = dt;
        _time += dt;
        _lookMute = Mathf.Max(0f, _lookMute - dt);
        _camera.Rotation = new Vector3(_pitch, _yaw, 0f);
        // FlatWish turns the stick into a camera-relative move. The wish is zero while paused or
        // faded.
        Vector3 wish = paused || gone
            ? Vector3.Zero
            : FlatWish(_camera, Input.GetVector("move_left", "move_right", "move_forward", "move_back"));
        if (!paused && Input.IsActionJustPressed("sail")) ToggleSheet();
        // A held sheet is let go as soon as the player is no longer at the mast.
        if (_sheet && !AtMast())
        {
            _sheet = false;
            Note("you let go of the sheet. the sail holds its heading");
        }
        StepDemo();
        StepTear(paused || gone);
        // Steer moves the player's own body before the world step. The heading it returns feeds
        // StepWorld on the host and StepNet everywhere.
        Vector3 thrust = gone ? Vector3.Zero : Steer(wish, paused, dt);
        WatchFade();
        if (_net.IsHost) StepWorld(thrust, dt);
        else CoastWorld(dt);
        if (!paused && !gone) ReadActions();
        StepHook(dt);
        SyncDive();
        StepAutosave(dt);
        WatchEnding();
        StepNet(thrust, dt);
        StepSmoke(dt);
        // A drop in health since the last frame starts a 0.45 s hurt flash and plays a sound.
        // _seenHealth is stored after ListenForChanges runs.
        int health = Me.Health;
        if (health < _seenHealth)
        {
            _hurt = 0.45f;
            _sound.Play("hurt", 0.9f, 0.25f, 1f, 0.04f);
        }
        ListenForChanges();
        _seenHealth = health;
        _hurt = Mathf.Max(0f, _hurt - dt);
        ApplyVisuals();
    }

    // Too far from the vessel for the lifeline to leave the swimmer be.
    private bool Lost()
    {
        // Only horizontal distance counts. An offset of (3, y, 4) measures 5 whatever y is.
        Vector3 off = _spindle.GlobalPosition - _swimWorld;
        return new Vector2(off.X, off.Z).Length() > _sim.HullRadius + LifelineFar;
    }

    private bool AtMast()
    {
        var me = Me;
        // The player must be on deck, not diving, and within 2.8 units of the Sail station.
        return !_offDeck && !_diving && _sim.NearStation(Station.Sail, me.X, me.Z, 2.8f);
    }

    private void ToggleSheet()
    {
        // Checks run in order: let go if held, then require a Sail station, then require standing
        // at the mast.
        if (_sheet)
        {
            _sheet = false;
            Note("you let go of the sheet. the sail holds its heading");
            return;
        }
        if (!_sim.HasStation(Station.Sail))
        {
            Note("the vessel goes where the current goes. a paddle steers it a little; an ether sail (Tab) steers it");
            return;
        }
        if (!AtMast())
        {
            Note("stand at the mast to take the sail's sheet");
            return;
        }
        _sheet = true;
        Note("you take the sheet. the sail turns the way you look");
    }

    // Moves the player's own body. Returns the sail's heading while the sheet is held.
    private Vector3 Steer(Vector3 wish, bool paused, float dt)
    {
        // Four modes are tried in priority order: diving, holding the sheet on deck, swimming off
        // deck, then walking. Only the sheet mode returns a non-zero heading.
        if (_diving)
        {
            bool diveJump = !paused && _motor.Grounded && Input.IsActionJustPressed("jump");
            Wingbeat(paused);
            Dash(paused, wish);
            StepHost(_motor.Step(wish, !paused && Input.IsActionPressed("sprint"), diveJump, dt,
                !paused && Input.IsActionPressed("crouch")));
            return Vector3.Zero;
        }
        // The body stands still while the sheet is held. The heading is the camera's forward
        // direction flattened. When the player looks almost straight up or down, that vector is
        // near zero, so zero is returned instead of normalizing it.
        if (_sheet && !_offDeck)
        {
            _motor.Stop();
            _hop = 0f;
            if (paused) return Vector3.Zero;
            Vector3 look = -_camera.GlobalBasis.Z;
            look.Y = 0f;
            if (!(look.LengthSquared() > 0.0001f)) return Vector3.Zero;
            return look.Normalized();
        }
        if (_offDeck && Swimming())
        {
            StepSwim(wish, paused, dt);
            return Vector3.Zero;
        }
        bool jump = !paused && _motor.Grounded && Input.IsActionJustPressed("jump");
        Wingbeat(paused);
        Dash(paused, wish);
        bool sprint = !paused && Input.IsActionPressed("sprint");
        bool crouch = !paused && Input.IsActionPressed("crouch");
        Vector3 move = _motor.Step(wish, sprint, jump, dt, crouch);
        if (_offDeck) StepOffDeck(move, dt);
        else StepOnDeck(move);
        // The drift timer resets when the player is back on deck or standing on ground.
        if (!_offDeck || _onDock) _adrift = 0f;
        return Vector3.Zero;
    }

    /// <summary>
    /// Movement is applied in deck coordinates. Vertical motion builds up in _hop, and the edge is
    /// checked only once _hop is back at or below zero.
    /// </summary>
    private void StepOnDeck(Vector3 move)
    {
        var me = Me;
        _sim.Move(me, move.X, move.Z);
        _hop += move.Y;
        if (_hop > 0f) return;
        if (_sim.Inside(me))
        {
            _hop = 0f;
            _motor.Land();
            return;
        }
        // Walked off the edge: carry on in the sea's own coordinates.
        EtherSea.ToWorld(_sea.PoseAt(_time), me.X, StandHeight(me.X, me.Z) + _hop, me.Z,
            out float x, out float y, out float z);
        _swimWorld = new Vector3(x, y, z);
        _offDeck = true;
        _onDock = false;
        _hop = 0f;
        _motor.Leave();
    }

    private void StepOffDeck(Vector3 move, float dt)
    {
        var me = Me;
        // If HoldTorn returns true it has handled this frame, and no motion is applied.
        if (HoldTorn(dt)) return;
        _swimWorld += move;
        // Once the saga has parted, every player except the host (id 1) gets no lifeline pull.
        bool cutLoose = _saga.Parted && !(_myId == 1);
        // The timer grows while the player is lost, and keeps growing once past LifelineDelay even
        // back in range, so a reel in progress finishes. Otherwise it resets to zero.
        _adrift = (Lost() || _adrift > LifelineDelay) && !cutLoose ? _adrift + dt : 0f;
        if (_adrift > LifelineDelay && Reel(me, dt)) return;
        EtherSea.ToDeck(_sea.PoseAt(_time), _swimWorld.X, _swimWorld.Y, _swimWorld.Z,
            out float x, out float y, out float z);
        float stand = StandHeight(x, z);
        // The landing window grows with fall speed: a drop of 1 unit this frame gives a reach of
        // 1.5. Slow falls still get at least 0.6, so a fast fall cannot pass through the deck
        // within one frame.
        float reach = Mathf.Max(0.6f, -move.Y * 1.5f);
        if (_sim.OnSurface(x, z) && y <= stand + 0.02f && y >= stand - reach)
        {
            _sim.Place(me, x, z);
            _offDeck = false;
            _onDock = false;
            _onIsle = false;
            _hop = 0f;
            _motor.Land();
            return;
        }
        // Standing on ground lets the player follow terrain up by StepUp and down by StepDown.
        // Arriving from the air needs the tighter bounds instead. The body's deck position is
        // still updated through Place.
        if (_sea.Ground(_swimWorld.X, _swimWorld.Z, out float ground, out int isle)
            && _swimWorld.Y <= ground + (_onDock ? StepUp : 0.02f)
            && _swimWorld.Y >= ground - (_onDock ? StepDown : reach))
        {
            _swimWorld.Y = ground;
            _onDock = true;
            _onIsle = true;
            _isleUnder = isle;
            _sim.Place(me, x, z);
            _motor.Land();
            return;
        }
        _onDock = false;
        _onIsle = false;
        if (_motor.Grounded) _motor.Leave();
    }

    private bool Swimming()
    {
        return !_onDock && _swimWorld.Y < Aether.Height(_swimWorld.X, _swimWorld.Z, _time) - SwimLine + 0.3f;
    }

    private void StepSwim(Vector3 wish, bool paused, float dt)
    {
        float surface = Aether.Height(_swimWorld.X, _swimWorld.Z, _time);
        float floatLine = surface - SwimLine;
        bool rise = !paused && Input.IsActionPressed("rise");
        bool sink = !paused && (Input.IsActionPressed("sink") || Input.IsActionPressed("crouch"));
        // Pressing rise within 0.6 below the float line tries to climb out first.
        if (!paused && Input.IsActionJustPressed("rise") && _swimWorld.Y > floatLine - 0.6f && TryClimb())
            return;
        Vector3 velocity = _motor.Velocity;
        // Horizontal velocity eases toward wish times SwimSpeed, changing by at most SwimAccel per
        // second.
        Vector2 flat = new Vector2(velocity.X, velocity.Z)
            .MoveToward(new Vector2(wish.X, wish.Z) * SwimSpeed, SwimAccel * dt);
        // One vertical rule applies. Sink heads toward -SwimDive, and rise heads toward +SwimDive
        // while below the float line. More than 0.4 under the line, the body drifts up toward 1.2.
        // Otherwise a spring pulls it to the line: 0.5 below aims at 1.5 upward.
        float up = sink ? Mathf.MoveToward(velocity.Y, -SwimDive, 9f * dt)
            : rise && _swimWorld.Y < floatLine ? Mathf.MoveToward(velocity.Y, SwimDive, 9f * dt)
            : _swimWorld.Y < floatLine - 0.4f ? Mathf.MoveToward(velocity.Y, 1.2f, 6f * dt)
            : Mathf.MoveToward(velocity.Y, (floatLine - _swimWorld.Y) * 3f, 12f * dt);
        _motor.Velocity = new Vector3(flat.X, up, flat.Y);
        _motor.Leave();
        Vector3 step = _motor.Velocity * dt;
        float floor = surface - DiveLimit;
        // The step is cut short so the swimmer never goes deeper than DiveLimit below the surface.
        if (_swimWorld.Y + step.Y < floor) step.Y = floor - _swimWorld.Y;
        Vector3 next = _swimWorld + step;
        // No rising up through an island from below.
        if (_sea.Ground(next.X, next.Z, out float ground, out _) && ground > surface + 0.3f
            && next.Y > ground - 3.5f && _swimWorld.Y <= ground - 3.5f)
            step.Y = Mathf.Min(step.Y, 0f);
        // The swim step goes through StepOffDeck, which handles landings and the lifeline.
        StepOffDeck(step, dt);
    }

    // Looks ahead of the swimmer for a deck or a shore to pull up onto.
    private bool TryClimb()
    {
        Vector3 ahead = -_camera.GlobalBasis.Z;
        ahead.Y = 0f;
        if (ahead.LengthSquared() < 0.0001f) return false;
        ahead = ahead.Normalized();
        var pose = _sea.PoseAt(_time);
        // Probes 0.6, 1.2 and 1.8 ahead along the camera's flattened facing. The 1.81 bound allows
        // for float rounding in the sum. A deck surface is tried before island ground at each
        // distance.
        for (float d = 0.6f; d <= 1.81f; d += 0.6f)
        {
            Vector3 at = _swimWorld + ahead * d;
            EtherSea.ToDeck(pose, at.X, at.Y, at.Z, out float x, out _, out float z);
            if (_sim.OnSurface(x, z))
            {
                _sim.Place(Me, x, z);
                _offDeck = false;
                _onDock = false;
                _onIsle = false;
                _hop = 0f;
                _adrift = 0f;
                _motor.Land();
                Note("you climb aboard");
                return true;
            }
            // Island ground counts only if it is at least as high as 0.3 below the water surface
            // there.
            if (_sea.Ground(at.X, at.Z, out float ground, out int isle)
                && ground > Aether.Height(at.X, at.Z, _time) - 0.3f)
            {
                _swimWorld = new Vector3(at.X, ground, at.Z);
                _onDock = true;
                _onIsle = true;
                _isleUnder = isle;
                _motor.Land();
                return true;
            }
        }
        return false;
    }

    private void ListenForChanges()
    {
        // Sound plays only when a total rises; falls are silent. No sound plays while the stored
        // total is negative.
        int stuff = _sim.Ether + _sim.Ash + _sim.Glass + _sim.Echoes + _sim.WayEchoes + _sim.Scales + _sim.FilamentHeld;
        if (_heardStuff >= 0 && stuff > _heardStuff) _sound.Play("pickup", 0.7f, 0.12f, 1f, 0.04f);
        _heardStuff = stuff;
        int sections = _sim.TriangleCount + _sim.SquareCount + _sim.Stations().Count;
        if (_heardSections >= 0 && sections > _heardSections) _sound.Play("build", 0.8f, 0.06f, 1f, 0.04f);
        _heardSections = sections;
        bool tearing = _tear.Amount > 0.02f;
        // The tear sound plays only on the frame the tear amount first goes above 0.02.
        if (tearing && !_heardTear) _sound.Play("tear", 0.8f, 0.6f, 1f, 0.04f);
        _heardTear = tearing;
    }

    private void WatchFade()
    {
        bool gone = Me.Gone;
        // Notes are written only on the frames where the faded state changes. A player raised by
        // another stays where they were; everyone else is sent home.
        if (gone && !_wasGone)
            Note(_sim.CanBeLifted(Me) ? "you fall..." : "you fade into the void...");
        if (!gone && _wasGone)
        {
            if (Me.WasRaised)
                Note("you open your eyes in their arms");
            else
            {
                PlaceHome();
                Note("you re-form on the deck");
            }
        }
        _wasGone = gone;
        _fade.Visible = gone;
        if (gone && Me.RaisedBy != 0)
        {
            // While being raised, the red overlay clears as Raising nears 3: Raising 1.5 gives
            // alpha 0.3.
            _fade.Color = new Color(0.35f, 0.05f, 0.2f, 0.6f * (1f - Me.Raising / 3f));
            return;
        }
        // Darkness grows by 0.1 for each point of Faded, from 0.4. It stops at 0.6 if the body can
        // be lifted, or 0.85 if not. Faded 3 gives 0.7, capped to 0.6 when liftable.
        if (gone)
            _fade.Color = new Color(0.02f, 0.01f, 0.05f,
                Mathf.Min(_sim.CanBeLifted(Me) ? 0.6f : 0.85f, 0.4f + Me.Faded * 0.1f));
    }

    private void PlaceHome()
    {
        var me = Me;
        bool host = me.Id == 1;
        _offDeck = false;
        _onDock = false;
        _hop = 0f;
        _adrift = 0f;
        _motor.Stop();
        // The host goes to x = 1 and every other player to x = -1, with the same z.
        _sim.Place(me, host ? 1f : -1f, 0.57735026f);
    }

    // Pulls a lost swimmer back along the lifeline, faster the longer they drift.
    private bool Reel(VoidSurvival.Body me, float dt)
    {
        // With no tiles there is no anchor, so the reel does nothing.
        if (_sim.TileCount == 0) return false;
        Vector3 anchor = LifelineAnchor(_swimWorld);
        Vector3 toAnchor = anchor - _swimWorld;
        // Reel speed starts near 1 unit/s just past LifelineDelay, grows by LifelineReel each
        // second and stops growing at LifelineMax.
        float pull = Mathf.Min(LifelineMax, (_adrift - LifelineDelay) * LifelineReel + 1f) * dt;
        _motor.Velocity = Vector3.Zero;
        // The hook visuals are renewed each frame with a 0.1 s life, so the line shows only while
        // reeling.
        _hookA = Hand();
        _hookB = anchor;
        _hookTime = 0.1f;
        _showBeads = false;
        // The swimmer is placed on the deck once the anchor is within one frame's pull plus 0.35.
        if (toAnchor.Length() > pull + 0.35f)
        {
            _swimWorld += toAnchor.Normalized() * pull;
            return false;
        }
        EtherSea.ToDeck(_sea.PoseAt(_time), anchor.X, anchor.Y, anchor.Z, out float x, out _, out float z);
        _sim.Place(me, x, z);
        _offDeck = false;
        _onDock = false;
        _hop = 0f;
        _adrift = 0f;
        _motor.Land();
        Note("the lifeline brings you home");
        return true;
    }

    // The centre of the deck tile nearest the given point.
    private Vector3 LifelineAnchor(Vector3 world)
    {
        // The point is turned into deck coordinates, then compared by squared distance to each
        // tile's centre. A square's centre averages four corners and a triangle's three. The
        // nearest centre goes back to world space through DeckPoint.
        EtherSea.ToDeck(_sea.PoseAt(_time), world.X, world.Y, world.Z, out float x, out _, out float z);
        float bestX = 0f, bestZ = 0f, best = float.MaxValue;
        foreach (var tile in _sim.Tiles())
        {
            float cx = tile.Square ? (tile.Ax + tile.Bx + tile.Cx + tile.Dx) * 0.25f : (tile.Ax + tile.Bx + tile.Cx) / 3f;
            float cz = tile.Square ? (tile.Az + tile.Bz + tile.Cz + tile.Dz) * 0.25f : (tile.Az + tile.Bz + tile.Cz) / 3f;
            float dist = (cx - x) * (cx - x) + (cz - z) * (cz - z);
            if (dist < best)
            {
                best = dist;
                bestX = cx;
                bestZ = cz;
            }
        }
        return DeckPoint(bestX, StandHeight(bestX, bestZ), bestZ);
    }

    private void BuildBallroom(Node3D room, Random rng)
    {
        room.AddChild(Part(new BoxMesh { Size = new Vector3(11f, 0.2f, 14.5f) }, Textured("checker",
            new Color(0.12f, 0.08f, 0.16f), 0.5f), new Vector3(0f, -0.1f, -5.4f)));
        var candle = Gloss(new Color(0.85f, 0.88f, 0.96f), 0f, 0.95f);
        // Two rows of four pillars stand at x ±5.2, with z at 1, -3, -7 and -11.
        foreach (var x in new[] { -5.2f, 5.2f })
            for (int h = 0; h < 4; h++)
                room.AddChild(Part(new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.22f, Height = 5f }, candle,
                    new Vector3(x, 2.5f, 1f - h * 4f)));
        var bead = Gloss(new Color(1f, 0.9f, 0.95f), 1.5f, 0.2f);
        // Twelve beads circle BoxAt at radius 1.2. Their heights cycle through 4.2, 3.95 and 3.7.
        for (int b = 0; b < 12; b++)
        {
            float a = b * Mathf.Tau / 12f;
            room.AddChild(Part(new SphereMesh { Radius = .1f, Height = .2f }, bead,
                new Vector3(BoxAt.X + Mathf.Cos(a) * 1.2f, 4.2f - b % 3 * 0.25f, BoxAt.Y + Mathf.Sin(a) * 1.2f)));
        }
        room.AddChild(Part(new TorusMesh { InnerRadius = 1.1f, OuterRadius = 1.25f },
            Gloss(new Color(1f, .78f, 0.3f), 0.3f, 0.85f),
            new Vector3(BoxAt.X, 4.5f, BoxAt.Y)));
        // The dance's floor: tread the tiles in the order the music box plays them and its lid
        // opens. A wrong tile flares red and the music box plays the dance again.
        _tileGlow.Clear();
        // There is one material per dance tile. Its index matches DanceTiles and DanceColours, and
        // StepBallroom changes these materials every frame.
        for (int t = 0; t < DanceTiles.Length; t++)
        {
            var mat = new StandardMaterial3D { AlbedoColor = DanceColours[t] * 0.18f,
                EmissionEnabled = true, Emission = DanceColours[t], EmissionEnergyMultiplier = 0.15f,
                Roughness = 0.1f, ClearcoatEnabled = true };
            _tileGlow.Add(mat);
            room.AddChild(Part(new BoxMesh { Size = new Vector3(2.2f, 0.06f, 2.2f) }, mat,
                new Vector3(DanceTiles[t].X, 0.03f, DanceTiles[t].Y)));
        }
        var crystal = Gloss(new Color(.85f, 0.3f, .5f), 0.2f, 0.4f);
        var lid = Gloss(new Color(1f, .78f, 0.3f), 0.3f, 0.85f);
        // The music box sits under the ring of beads.
        room.AddChild(Part(new CylinderMesh { TopRadius = .35f, BottomRadius = .45f, Height = .7f },
            Gloss(new Color(.95f, .93f, .97f), 0f, 0.2f), new Vector3(BoxAt.X, 0.35f, BoxAt.Y)));
        _musicBox = new Node3D { Position = new Vector3(BoxAt.X, 0.85f, BoxAt.Y) };
        _musicBox.AddChild(Part(new BoxMesh { Size = new Vector3(0.7f, .3f, 0.5f) }, crystal, Vector3.Zero));
        // The pivot sits at the box's back edge and the lid is offset forward from it, so turning
        // the pivot about X swings the lid open on that hinge.
        var pivot = new Node3D { Name = "Lid", Position = new Vector3(0, 0.15f, 0.25f) };
        pivot.AddChild(Part(new BoxMesh { Size = new Vector3(0.72f, 0.06f, 0.52f) }, lid,
            new Vector3(0, 0.03f, -0.26f)));
        _musicBox.AddChild(pivot);
        room.AddChild(_musicBox);
        // A warm lamp and a cool one over the hall.
        Lamp(room, new Vector3(0f, 4f, -3f), new Color(1f, .8f, 0.9f), 2.2f, 12f);
        Lamp(room, new Vector3(0f, 4f, -10f), new Color(.85f, .85f, 1f), 2.2f, 12f);
        // The dance's order: a permutation of the four tiles.
        var order = new List<int> { 0, 1, 2, 3 };
        // Picking without replacement fills _dance[0..3] with a random permutation of the four
        // tiles. The dance state then resets.
        for (int d = 0; d < 4; d++)
        {
            int pick = rng.Next(order.Count);
            _dance[d] = order[pick]; order.RemoveAt(pick);
        }
        _danceStep = 0;
        _onTile = -1;
        _danceClock = 0;
        _danceSolved = false;
    }

    /// <summary>The dance tile that contains the point, or -1.</summary>
    private int TileUnder(Vector2 at)
    {
        // A point counts as inside a tile when it is within TileHalf of its centre on both axes.
        // The first tile that matches wins.
        for (int i = 0; i < DanceTiles.Length; i++)
        {
            var d = at - DanceTiles[i];
            if (Mathf.Abs(d.X) <= TileHalf && Mathf.Abs(d.Y) <= TileHalf) return i;
        }
        return -1;
    }

    private void StepOnTile(int tile)
    {
        // This is called only when the tile underfoot changes, so standing still counts once, and
        // stepping off onto no tile is ignored. With the order [2,0,3,1], stepping on 2, off it,
        // and back on 2 is wrong, because 0 is expected next.
        if (_danceSolved || tile < 0) return;
        if (tile == _dance[_danceStep])
        {
            _danceStep++;
            if (_danceStep >= _dance.Length)
            {
                _danceSolved = true;
                Note("the music box opens. you remember the rest of the dance");
            }
            return;
        }
        // Wrong tile: the box gives nothing back, restarts its song, and the floor flares.
        _danceStep = 0;
        _wrongFlash = 0.6f;
        _danceClock = 0;
        Note("a wrong step. the music box plays the dance again");
    }

    private void StepBallroom()
    {
        if (!InBallroom) return;
        // Only the host's position on level 0 is checked against the tiles.
        int tile = _hostLevel == 0 ? TileUnder(_hostPos) : -1;
        if (tile != _onTile) { _onTile = tile; StepOnTile(tile); }
        _danceClock += _frame;
        _wrongFlash = Mathf.Max(0f, _wrongFlash - _frame);
        // The music box plays the dance while it waits, one tile lit at a time, then rests.
        int lit = -1;
        // The demo plays only before the first correct step and until solved. The cycle is four
        // lit beats and two rest beats: with a 0.5 s beat it lasts 3 s, and a clock of 1.2 s
        // lights _dance[2].
        if (!_danceSolved && _danceStep == 0)
        {
            float cycle = DanceBeat * (_dance.Length + 2);
            int beat = (int)(_danceClock % cycle / DanceBeat);
            if (beat < _dance.Length) lit = _dance[beat];
        }
        for (int t = 0; t < _tileGlow.Count; t++)
        {
            // A tile counts as done once its place in the order is below _danceStep. A wrong-step
            // flash overrides every tile for 0.6 s. Otherwise done tiles glow at 1.6, the lit tile
            // at 2.5, and the rest at 0.15.
            bool done = _danceSolved || Array.IndexOf(_dance, t) < _danceStep;
            float target = _wrongFlash > 0f ? 0.05f : (done ? 1.6f : t == lit ? 2.5f : 0.15f);
            _tileGlow[t].EmissionEnergyMultiplier = target;
            _tileGlow[t].AlbedoColor = _wrongFlash > 0f
                ? new Color(0.6f, 0.1f, 0.15f)
                : DanceColours[t] * (done || t == lit ? 1f : 0.18f);
        }
        if (_danceSolved)
        {
            // The shutter swings back once.
            var lidNode = _musicBox?.GetNodeOrNull<Node3D>("Lid");
            if (lidNode != null)
                lidNode.Rotation = new Vector3(Mathf.MoveToward(lidNode.Rotation.X, -1.4f, _frame * 1.5f), 0, 0);
        }
    }
}
