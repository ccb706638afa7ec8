/*
 * Lays out loot, ledges and pale wall panels inside debris rooms, and runs the portal gun that
 * opens a pair of doors on those panels and carries the host between floor and ledge. AimedPanel
 * casts the camera's forward ray against each panel of the current layout, and FirePortal writes
 * the hit into one of two door slots in turn. ShowDoor builds or moves that door's quad, and
 * StepPortals checks each frame whether the host's feet stand at an open door on their own level.
 * These methods share _doors, _nextDoor, _doorRest and _hostLevel, which ResetPortals clears
 * together. StepDemo drives scripted demo modes, picked by the _demo string, that set the view,
 * tools and menus and can take a screenshot and quit.
 */
using System;
using System.Linq;
using Godot;
using Zenrolix.Rules;
using static Zenrolix.Rules.ShadeSwarm;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// one global indexing helper for every room kind that carries loot
    Vector3 LootSpot(Zenrolix.Rules.DebrisField.Host host, int index)
    {
        // The prize check comes first, so the prize index never reaches the ledge spot or the
        // wrapped loot list.
        if (index == PrizeIndex(host))
        {
            // Room kind 6 puts the prize box at height 1.6; every other kind sets it just
            // in front of the heart, 0.6 further along its Y.
            if (host.Room % Layouts.Length == BallRoom) return new Vector3(BoxAt.X, 1.6f, BoxAt.Y);
            return new Vector3(HeartAt.X, 1.0f, HeartAt.Y + 0.6f);
        }
        // With three or more loot entries, the one LedgeIndex picks goes to the ledge spot; with
        // fewer, every entry stays in the regular spots.
        if (host.Loot.Count >= 3 && index == LedgeIndex(host)) return Layout.LedgeLoot;
        // Indices past the end of Layout.Loot wrap, so with four spots index 5 shares spot 1.
        return Layout.Loot[index % Layout.Loot.Length];
    }
    /// <summary>
    /// Scans from the last loot entry backwards and returns the first one that is neither a Key, a
    /// WayEcho nor the prize, so the ledge holds the latest ordinary item; -1 when none qualifies,
    /// which no loot index equals.
    /// </summary>
    static int LedgeIndex(Zenrolix.Rules.DebrisField.Host host)
    {
        for (int i = host.Loot.Count - 1; i >= 0; i--)
        {
            var kind = host.Loot[i].Kind;
            if (kind != Supply.Key && kind != Supply.WayEcho && i != PrizeIndex(host)) return i;
        }
        return -1;
    }
    /// <summary>
    /// Draws the ledge surface for the room kind and then every wall panel of its layout; panels
    /// are added for every kind, even those whose ledge draws nothing.
    /// </summary>
    void BuildLedge(Node3D room, byte kind)
    {
        var layout = Layouts[kind % Layouts.Length];
        // mid is a 2D midpoint: its X is the world X and its Y is the world Z,
        // as the centre below unpacks it.
        var size = layout.LedgeMax - layout.LedgeMin; var mid = (layout.LedgeMin + layout.LedgeMax) * 0.5f;
        // centre sits at the ledge's walking height, and each slab below is lowered by half its
        // thickness so its top lies at LedgeHeight: the 0.3-thick marble, centred 0.15 down, spans
        // LedgeHeight-0.3 to LedgeHeight.
        var centre = new Vector3(mid.X, layout.LedgeHeight, mid.Y);
        switch (kind % Layouts.Length)
        {
            case 0:
                room.AddChild(Part(new BoxMesh { Size = new Vector3(size.X, 0.3f, size.Y) },
                    Textured("marble", new Color(0.7f, 0.7f, 0.75f), 0.25f), centre - new Vector3(0, 0.15f, 0)));
                // A thin gold rail runs the ledge's full Z depth along its LedgeMax.X edge, 0.9
                // above the walking surface.
                room.AddChild(Part(new BoxMesh { Size = new Vector3(0.08f, 0.08f, size.Y) },
                    Gloss(new Color(0.85f, 0.65f, 0.2f), 0.0f, 0.7f), new Vector3(layout.LedgeMax.X, layout.LedgeHeight + 0.9f, mid.Y)));
                break;
            case 1:
                room.AddChild(Part(new BoxMesh { Size = new Vector3(size.X, 0.4f, size.Y) },
                    Textured("clouds", new Color(0.6f, 0.6f, 0.7f), 0.2f), centre - new Vector3(0, 0.2f, 0)));
                break;
            // Kinds 3 and 4 get no ledge body here, only the panels below.
            case 3:
                break;
            case 4:
                break;
            // Other kinds, 2 among them, get a flared disc with top radius 0.62 and bottom radius
            // 0.5 of the ledge width; its 0.35 height centred 0.18 down puts its top 0.005 under
            // LedgeHeight.
            default:
                room.AddChild(Part(new CylinderMesh { TopRadius = size.X * 0.62f, BottomRadius = size.X * 0.5f,
                    Height = 0.35f, RadialSegments = 20 }, Textured("swirl", new Color(0.9f, 0.4f, 0.8f), 0.3f, 0.2f),
                    centre - new Vector3(0, 0.18f, 0)));
                break;
        }
        foreach (var (point, outward, _) in layout.Panels)
            room.AddChild(PanelNode(point, outward));
    }

    /// a pale panel on its wall, facing the wall's outward way
    static Node3D PanelNode(Vector3 centre, Vector3 normal)
    {
        // LookingAt points the node's -Z along the outward normal, so local +Z runs into the wall:
        // the dark frame sits 0.07 toward the wall and the pale face, 0.16 smaller each way,
        // stands just proud of it at -0.01.
        var panel = new Node3D { Name = "PortalPanel", Position = centre, Basis = Basis.LookingAt(normal, Vector3.Up) };
        panel.AddChild(Part(new BoxMesh { Size = new Vector3(1.46f, 2.16f, 0.12f) }, Gloss(new Color(0.32f, 0.33f, 0.36f), 0.0f, 0.6f), new Vector3(0, 0, 0.07f)));
        panel.AddChild(Part(new BoxMesh { Size = new Vector3(1.3f, 2.0f, 0.04f) }, Gloss(new Color(0.9f, 0.92f, 0.95f), 0.35f), new Vector3(0, 0, -0.01f)));
        return panel;
    }

    /// <summary>Closes both doors and puts the host back on the floor.</summary>
    void ResetPortals() { _doors[0] = -1; _doors[1] = -1; _nextDoor = 0; _doorRest = 0; _hostLevel = 0; for (int d = 0; d < 2; d++) { _doorNodes[d]?.QueueFree(); _doorNodes[d] = null; } }

    /// <summary>Where the iron is pointing: the panel the centre of the screen lands on, or -1 if it lands
    /// on a wall or a floor.</summary>
    int AimedPanel()
    {
        var from = _camera.GlobalPosition; var dir = -_camera.GlobalBasis.Z;
        // at starts at the aim range and shrinks to each accepted hit, so a later panel wins only
        // if it is nearer, and the closest panel hit is returned.
        var panels = Layout.Panels; int best = -1; float at = PortalAimRange;
        for (int i = 0; i < panels.Length; i++)
        {
            var (point, outward, _) = panels[i];
            var mount = RoomOrigin + point;
            float facing = dir.Dot(outward);
            if (facing > -0.05f) continue;                     /// not looking at the panel's face
            // t is the distance along the ray to the panel's wall plane: with the camera 3 in
            // front of a panel and looking straight at it, facing is -1, the offset dotted with
            // outward is -3, and t is 3.
            float t = (mount - from).Dot(outward) / facing;
            if (t < 0.3f || t > at) continue;
            var off = from + dir * t - mount;
            // along is the horizontal axis lying in the wall, so the test below bounds the hit's
            // sideways offset by 1.0 and its vertical offset by 1.35 from the panel centre, a box
            // 2.0 wide and 2.7 tall.
            var along = outward.Cross(Vector3.Up).Normalized();
            if (Mathf.Abs(off.Dot(along)) > 1.0f || Mathf.Abs(off.Y) > 1.35f) continue;   /// off the panel
            best = i; at = t;
        }
        return best;
    }
    /// <summary>Click while the portal gun is in hand. On a panel it opens a door; two doors are open at a time.</summary>
    string FirePortal()
    {
        if (!_diving) return "the portal gun works inside debris";
        var panel = AimedPanel(); HandsCast();             /// the click is the shot whatever it finds
        if (panel < 0) return "a door only opens on a pale panel";
        // Slots fill in turn, so a new panel replaces the door that was not placed most recently.
        int slot = _nextDoor;
        if (_doors[1 - slot] == panel) slot = 1 - slot;    /// one panel is one door
        // With doors [2, 5] and _nextDoor 0, firing at panel 5 rewrites slot 1 and leaves
        // _nextDoor at 0, so the next new panel replaces door 2.
        _doors[slot] = panel; _nextDoor = 1 - slot; ShowDoor(slot);
        if (_doors[0] < 0 || _doors[1] < 0) return "one door open. now the other panel";
        return "both doors open. walk into one";
    }

    /// <summary>
    /// Builds the door's quad, shader material and light once, then on every call moves it to its
    /// panel and restarts the shader's born time; it indexes Layout.Panels with _doors[door], so
    /// that slot must already hold a panel, and it does nothing while no room exists.
    /// </summary>
    void ShowDoor(int door)
    {
        if (_room == null) return;
        if (_doorNodes[door] == null)
        {
            var shader = GD.Load<Shader>("res://Shaders/portal.gdshader");
            var face = new ShaderMaterial { Shader = shader };
            face.SetShaderParameter("rim", DoorColors[door]);
            _doorNodes[door] = new MeshInstance3D
            {
                Name = door == 0 ? "DoorA" : "DoorB", Mesh = new QuadMesh { Size = new Vector2(1.2f, 1.9f) },
                MaterialOverride = face, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            _room.AddChild(_doorNodes[door]);
            // The light sits 0.5 along the door's local +Z, which after the placement below points
            // out of the wall into the room.
            _doorNodes[door].AddChild(new OmniLight3D { LightColor = DoorColors[door], LightEnergy = 1.2f, OmniRange = 3.5f, Position = new Vector3(0, 0, 0.5f) });
        }
        var (point, outward, _) = Layout.Panels[_doors[door]];
        var node = _doorNodes[door];
        var q = RoomOrigin + point + outward * 0.05f;    /// a touch off the wall, because the wall already has a panel drawn on it
        // LookingAt(-outward) points the node's -Z into the wall, turning the quad's +Z face
        // toward the room.
        node.GlobalTransform = new Transform3D(Basis.LookingAt(-outward, Vector3.Up), q);
        ((ShaderMaterial)node.MaterialOverride).SetShaderParameter("born", _time);
    }
    /// <summary>Walk into a door and you come out of the other one, on whichever height it stands.</summary>
    void StepPortals()
    {
        foreach (var node in _doorNodes) (node?.MaterialOverride as ShaderMaterial)?.SetShaderParameter("time_s", _time);
        // _doorRest counts down by the frame time and stops at zero; a jump sets it to 0.8 so the
        // host cannot bounce straight back.
        _doorRest = Mathf.Max(0f, _doorRest - _frame);
        if (_doors[0] < 0 || _doors[1] < 0 || _doorRest > 0f) return;
        // Feet are taken relative to the room origin because panel points are stored in room
        // space.
        var feet = HostFeet() - RoomOrigin;
        for (int d = 0; d < 2; d++)
        {
            var (point, outward, level) = Layout.Panels[_doors[d]];
            if (level != _hostLevel) continue;
            var mount = point + outward * 0.45f;            /// standing at the panel, not merely in the room
            // The trigger is a horizontal circle of radius 0.8 around a point 0.45 out from the
            // panel; height matters only through the level match above.
            if (new Vector2(feet.X - mount.X, feet.Z - mount.Z).Length() > 0.8f) continue;
            var (to, toOutward, toLevel) = Layout.Panels[_doors[1 - d]];
            // The exit is 1.3 out, well past the 0.45 trigger point plus the 0.8 radius, so
            // the host does not land inside the exit door's trigger.
            var exit = to + toOutward * 1.3f;               /// out past the mouth
            _hostPos = new Vector2(exit.X, exit.Z);
            _hostLevel = toLevel; _hop = 0; _motor.Stop();
            // Turns the host to face along the exit's outward normal, away from the wall, by the
            // same atan2(-x, -z) rule the demo aims use.
            _yaw = Mathf.Atan2(-toOutward.X, -toOutward.Z);
            _doorRest = 0.8f;
            _flashTime = 0.25f; _sound.Play("tear", 0.5f, 0.3f);
            Note(toLevel == 1 ? "up on the ledge" : "back down");
            // Only one door fires per frame, and returning skips testing the door just arrived at.
            return;
        }
    }
    string PortalHint()
    {
        var aim = AimedPanel() >= 0 ? "on a panel: click to open a door here" : "aim at a pale panel";
        // Counts how many of the two slots hold a panel, for the hint shown until both are open.
        int open = (_doors[0] >= 0 ? 1 : 0) + (_doors[1] >= 0 ? 1 : 0);
        if (open != 2) return $"portal gun: {aim}    ({open} of 2 doors open)";
        return $"portal gun: walk into a door to come out of the other    {aim}";
    }

    /// <summary>
    /// Runs each frame while a demo mode or a pending screenshot exists, with _demoClock summing
    /// frame time; most modes repeat their setup every frame, while one-time steps are gated by the
    /// clock or by state they change.
    /// </summary>
    void StepDemo()
    {
        if (_demo.Length == 0 && _shotAt < 0f) return;
        _demoClock += _frame;
        // _shotAt is set to -1 before the screenshot so it is taken only once, then the app is
        // asked to quit with code 0.
        if (_shotAt >= 0 && _demoClock >= _shotAt) { _shotAt = -1; TakeShot(); Runtime.Quit(GetTree(), 0); }
        if (_demo == "exit" && _diving) { _yaw = Mathf.Pi; _pitch = 0; }   /// the way home, in shot
        if (_demo == "portal" && _diving)
        {
            // the gun held, and both doors already open
            _bar[4] = Tool.Portal; _slot = 4; PaintBar();
            // Doors go on panels 0 and 1 only while slot 0 is empty, so the layout needs at least
            // two panels.
            if (_doors[0] < 0) { _doors[0] = 0; _doors[1] = 1; ShowDoor(0); ShowDoor(1); }
        }
        // Faces the horizontal direction (cos 0.4, sin 0.4) in X and Z, tilted 0.3 radians.
        if (_demo == "sky") { _yaw = Mathf.Atan2(-Mathf.Cos(0.4f), -Mathf.Sin(0.4f)); _pitch = 0.3f; }
        // Advances the saga one second at a time, at most 2000 steps, until a storm is running,
        // then calms the shades.
        if (_demo == "storm") { for (int i = 0; i < 2000 && !_saga.Storming; i++) _saga.Step(_sim, 1f); _sim.Shades.Calm = true; }
        if (_demo == "ness")
        {
            // Each aim turns a direction d into yaw atan2(-d.X, -d.Z) and pitch atan2(d.Y,
            // horizontal length of d); here d runs from the camera to one unit above the woman.
            var d = _woman.GlobalPosition + Vector3.Up - _camera.GlobalPosition;
            _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        }
        if (_demo == "sluggle" && _sharkPlaced)
        {
            var d = _sharkAt - _camera.GlobalPosition;
            _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        }
        if (_demo == "blade") { _bar[4] = Tool.Blade; _slot = 4; }
        if (_demo == "bow")
        {
            if (!_sim.HasTool(Tool.Bow))
            {
                // The bow's full crafting cost is granted first so TryLearn has the supplies, and
                // only while the bow is unknown.
                foreach (var (supply, wrought) in Crafting.Tools[Tool.Bow].Cost) _sim.Grant(supply, wrought);
                _sim.TryLearn(Tool.Bow, out var _, null);
            }
            _bar[4] = Tool.Bow; _slot = 4; PaintBar();
        }
        if (_demo == "cage")
        {
            /// Three shades laid out in a row, and the shot aims at the middle one.
            if (!_sim.HasTool(Tool.Cage))
            {
                foreach (var (supply, wrought) in Crafting.Tools[Tool.Cage].Cost) _sim.Grant(supply, wrought);
                _sim.TryLearn(Tool.Cage, out var _, null);
                _sim.Shades.Calm = true;
                _sim.Shades.Summon(_sim, 3, ShadeKind.Shade);
                int i = 0;
                // The shades sit 1.5 apart at X -0.5, 1.0 and 2.5, all at one height and depth,
                // and the aim goes to the middle one at X 1.0.
                foreach (var s in _sim.Shades.All) { s.X = -0.5f + i * 1.5f; s.Y = 2.2f; s.Z = -8.422649f; i++; }
                var mid = _sim.Shades.All[1];
                var d = DeckPoint(mid.X, mid.Y, mid.Z) - _camera.GlobalPosition;
                _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
            }
            _bar[4] = Tool.Cage; _slot = 4; PaintBar();
            // fires again only once no shade is caged
            if (_demoClock > 0.5f && _cageCooldown <= 0 && _sim.Shades.All.All(s => s.Caged <= 0f)) UseSlot();
        }
        if (_demo == "vow")
        {
            foreach (var t in new[] { Tool.Blade, Tool.Vow })
                if (!_sim.HasTool(t)) { foreach (var (s, n) in Crafting.Tools[t].Cost) _sim.Grant(s, n); _sim.TryLearn(t, out var _, null); }
            _bar[4] = Tool.Vow; _slot = 4; PaintBar();
            if (_sim.Shades.All.Count == 0 && _demoClock < 0.2f)
            {
                _sim.Shades.Calm = true; _sim.Shades.Summon(_sim, 3, ShadeKind.Shade);
                // Places them 4 apart in X at -3, 1 and 5, each one unit deeper in Z; this runs
                // only while no shade exists and within the first 0.2 seconds.
                int i = 0; foreach (var s in _sim.Shades.All) { s.X = -3f + i * 4f; s.Y = 2.2f; s.Z = -8.422649f - i; i++; }
                var mid = _sim.Shades.All[1];
                var d = DeckPoint(mid.X, mid.Y, mid.Z) - _camera.GlobalPosition;
                _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
            }
            // Used while all three shades remain, gated on the blade cooldown.
            if (_demoClock > 0.5f && _bladeCooldown <= 0 && _sim.Shades.All.Count == 3) UseSlot();
        }
        if (_demo == "sail" && _demoClock < 1.0f)
        {
            /// found by kind, not by position
            var v = _sim.Stations().FirstOrDefault(v => v.Kind == Station.Sail);
            // If there is no sail, FirstOrDefault returns a default whose Kind is checked here
            // before the camera aims at it.
            if (v.Kind == Station.Sail) { var d = DeckPoint(v.X, 1.82f, v.Z) - _camera.GlobalPosition; _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()); }
        }
        // JumpTo(1) moves the saga off index 0, so this runs once.
        if (_demo == "waybench" && _saga.Index == 0) { _saga.JumpTo(1); _yaw = Mathf.Pi * 0.5f; }
        if (_demo == "wings" && !_sim.HasTool(Tool.Wings) && _demoClock < 0.5f)
        {
            foreach (var (supply, wrought) in Crafting.Tools[Tool.Wings].Cost) _sim.Grant(supply, wrought);
            _sim.TryLearn(Tool.Wings, out var why, null);
            // If learning still fails, the reason TryLearn gave is logged as a warning.
            if (!_sim.HasTool(Tool.Wings)) GD.PushWarning($"wings demo: {why}");
            var d = _woman.GlobalPosition + Vector3.Up * 1.3f - _camera.GlobalPosition;
            // 0.04 of a full turn is about 14.4 degrees.
            _yaw = Mathf.Atan2(-d.X, -d.Z) + 0.04f * Mathf.Tau;   /// look a little past her
            _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        }
        if (_demo == "embrace" && _demoClock > 0.6f && _embraceAt < 0)
        {
            // _embraceAt is set to 0 just after, so the placement 0.9 along X from _nessAt and the
            // embrace run once, after 0.6 seconds.
            _sim.Place(_nessAt.X + 0.9f, _nessAt.Y); PlaceFigures();
            Embrace(Me, out var theNote); Note(theNote);
            _embraceAt = 0;
            var d = _woman.GlobalPosition + Vector3.Up * 1.8f - _camera.GlobalPosition;
            _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        }
        if (_demo == "hyper")
        {
            // d is a unit direction with azimuth 1.3 and elevation 0.5, so the pitch computed from
            // it is exactly 0.5 radians.
            var d = new Vector3(Mathf.Cos(1.3f) * Mathf.Cos(0.5f), Mathf.Sin(0.5f), Mathf.Sin(1.3f) * Mathf.Cos(0.5f));
            _yaw = Mathf.Atan2(-d.X, -d.Z); _pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        }
        if (_demo == "heart" && _saga.Index == 0)
        {
            /// straight to the beat
            _saga.JumpTo(4);
            // Aims at deck point (0, 3.82, 0); the jump off index 0 keeps this to one frame.
            var dir = DeckPoint(0, 3.82f, 0) - _camera.GlobalPosition;
            _yaw = Mathf.Atan2(-dir.X, -dir.Z); _pitch = Mathf.Atan2(dir.Y, new Vector2(dir.X, dir.Z).Length());
        }
        if (_demo == "whisper")
        {
            // When the first whisper timer is zero, the rest is cleared and the together time set
            // to WhisperAfter.
            if (_whisperNext[0] == 0) { _whisperRest = 0; _togetherFor = WhisperAfter; }
        }
        if (_demo == "mirrors")
        {
            // After 0.3 seconds in an unsolved mirror room, the four mirrors are set to turns 3,
            // 1, 1 and 0 and repainted.
            if (InMirrorRoom && !_mirrorSolved && _demoClock > 0.3f) { _mirrorTurn[0] = 3; _mirrorTurn[1] = 1; _mirrorTurn[2] = 1; _mirrorTurn[3] = 0; PaintMirrors(); }
        }
        // The blade was already put in slot 4 above; here it swings after 0.6 seconds whenever its
        // cooldown has run out.
        if (_demo == "blade" && _demoClock > 0.6f && _bladeCooldown <= 0f)
        {
            PaintBar();
            UseSlot();
        }
        if (_demo == "lance")
        {
            // A negative SlotOf result falls back to slot 0.
            _slot = Math.Max(0, SlotOf(Tool.Lance));
            PaintBar();
            if (_demoClock > 1.2f && _lanceCooldown <= 0f)
            {
                // The lance is thrown through Act with its own 0.6 cooldown, not through UseSlot.
                _lanceCooldown = 0.6f; Act(Verb.Lance, 0);
            }
        }
        if (_demo == "tear") _demoHold = _demoClock > 0.6f;
        if (_demo == "craft" && _demoClock > 0.5f && !CraftOpen) ToggleCraft();
        if (_demo == "keep" && _demoClock > 0.5f && !KeepOpen) ToggleKeep();
        if (_demo == "map" && _demoClock > 0.5f && !MapOpen) ToggleMap();
        if (_demo == "letters" && _demoClock > 0.5f && !KeepOpen)
        { string relicNote = null; _saga.TakeRelic(_sim, 1, out relicNote); _saga.TakeRelic(_sim, 2, out relicNote); ToggleKeep(); _keepScroll.ScrollVertical = 1350; }
        if (_demo == "bestiary" && _demoClock > 0.5f && !KeepOpen) { _met.Add("wraith"); _met.Add("gazer"); ToggleKeep(); _keepScroll.ScrollVertical = 1650; }
        // settings2 opens tab 1, settings3 tab 2, and any other settings name tab 0, once the
        // pause menu opens after 0.5 seconds.
        if (_demo.StartsWith("settings") && _demoClock > 0.5f && !_pause.Visible)
        { OpenPause(); _pauseMain.Visible = false; _pauseSettings.Visible = true; _settingsPanel.ShowTab(_demo == "settings2" ? 1 : _demo == "settings3" ? 2 : 0); }
        if (_demo == "walk" || _demo.StartsWith("moves")) { _yaw = Mathf.Pi * 0.5f; _pitch = -0.12f; }
        // (int)(clock*3) is even in alternate thirds of a second, so after one second attacks fall
        // in windows such as 1.33 to 1.67 and 2.0 to 2.33.
        if (_demo == "fight" && _demoClock > 1.0f && (int)(_demoClock * 3) % 2 == 0)
        {
            // aimed at the first shade, gated on the cooldown
            var target = _sim.Shades.All.Count > 0 ? _sim.Shades.All[0] : null;
            if (target != null && _lanceCooldown <= 0f)
            {
                var hand = Hand();
                var at = DeckPoint(target.X, target.Y, target.Z);
                // Throws from the hand toward the first shade along the unit direction from hand
                // to target.
                _lanceCooldown = 0.5f; Note(Perform(Me, Verb.Lance, hand, (at - hand).Normalized(), false, 0f, 0f, 0));
            }
        }
    }
}
