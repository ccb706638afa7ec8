using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using Zenrolix.Rules;
using static Zenrolix.Rules.VoidSurvival;

namespace Zenrolix;

/// <summary>
///  The void-world survival scene: you stand on a small craft in an endless grey void,
///  hook debris out of it, build, and keep the shades away.
/// </summary>
public partial class SurvivalScene : Node3D
{
    // -- input and settings ----------------------------------------------------------------

    /// <summary>Whether the pause's settings panel is open.</summary>
    private bool PauseSettingsOpen => _pauseSettings.Visible;

    /// <summary>A panel's key prompt owns the keyboard; Escape cancels there, not the game.</summary>
    private bool RebindingKey => _settingsPanel.Listening;

    /// <summary>Back to the pause list from its settings panel.</summary>
    private void ShowPauseList()
    {
        _pauseSettings.Visible = false;
        _pauseMain.Visible = true;
    }

    /// <summary>One row of the pause list.</summary>
    private Button PauseChoice(string text, Action press)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(280, 48), FocusMode = Control.FocusModeEnum.None };
        MenuChrome.ApplyButton(button);
        button.Pressed += press;
        return button;
    }

    private void OpenPause()
    {
        // Other sheets and the map close first so only the pause takes the input.
        CloseSheets();
        _map.Visible = false;
        _pause.Visible = true;
        _cursor.Visible = false;
        // The mouse is freed: the only way back to the system.
        if (!Runtime.IsHeadless()) Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    private void ClosePause()
    {
        ShowPauseList();
        _pause.Visible = false;
        PlayCursor();
    }

    // The five toolbelt slots, 1-5 and KP_1-KP_5; -1 otherwise.
    private static int SlotIndex(Key key) => key switch
    {
        Key.Key1 or Key.Kp1 => 0,
        Key.Key2 or Key.Kp2 => 1,
        Key.Key3 or Key.Kp3 => 2,
        Key.Key4 or Key.Kp4 => 3,
        Key.Key5 or Key.Kp5 => 4,
        _ => -1,
    };

    /// <summary>The slot's set key: 1-5.</summary>
    private static string SlotKey(int slot) => (slot + 1).ToString();

    /// <summary>The hand's name, in lowercase, for screen text: "tether", or "empty".</summary>
    private static string HeldName(Held held) => held == Held.Hook ? "tether" : "empty";

    /// <summary>Click into the game: capture the mouse to look.</summary>
    private void PlayCursor()
    {
        if (Runtime.IsHeadless()) return;
        // A short mute on looking after capture keeps the jump of the first mouse motion from
        // turning the view.
        _lookMute = 0.12f;
        _cursor.Visible = true;
        // Without window focus the mouse cannot be captured, so it is left visible until the
        // player clicks in.
        Input.MouseMode = GetWindow().HasFocus() ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
    }

    private void ReleaseCursor()
    {
        // Already visible means there is nothing to release, and no note is repeated.
        if (Runtime.IsHeadless() || Input.MouseMode == Input.MouseModeEnum.Visible) return;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        _cursor.Visible = false;
        Note("click to look");
    }
    private void ToggleWindow()
    {
        if (Runtime.IsHeadless()) return;
        UserOptions.TogglePresentation();
        Note(UserOptions.PresentationLabel);
    }

    /// <summary>Save the frame as a PNG named by the second and millisecond:
    /// the player's own picture to share.</summary>
    private void TakeShot()
    {
        var image = GetViewport().GetTexture().GetImage();
        if (image == null) { Note("shot failed"); return; }

        // In the editor: user://screenshots. Installed copies: the folder beside the executable.
        string folder = OS.HasFeature("editor")
            ? ProjectSettings.GlobalizePath("user://screenshots")
            : Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".", "screenshots");
        // Each failure returns with the same note, so no partial state is left and the player
        // always sees one line.
        if (DirAccess.MakeDirRecursiveAbsolute(folder) != Error.Ok) { Note("shot failed"); return; }

        // Local time down to the millisecond keeps two shots in the same second from sharing a
        // name.
        string name = $"zenrolix-{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.png";
        string path = Path.Combine(folder, name);
        if (image.SavePng(path) != Error.Ok) { Note("shot failed"); return; }

        GD.Print("SHOT " + path);
        Note("shot saved");
    }

    // -- the interface ---------------------------------------------------------------------

    private void PaintHud()
    {
        Body me = Me;
        string role = _myId == 1 ? "LOCH" : "NESS";
        string whereIs = _diving ? "inside" : _onDock ? "on an island" : _offDeck
            ? (_adrift > 1f ? "the lifeline draws you home" : SwimPlace())
            : !_sim.Inside(me) ? "off the vessel"
            : _sheet ? "at the mast" : "on the vessel";
        // A fallen body's line replaces any place.
        if (me.Gone) whereIs = FallenLine(me);
        string paired = Together(me) ? "    ♥ together" : "";
        _vitals.Text = $"{role}  {me.Health}    loosh {_sim.Loosh}{(_sim.Hungry ? "  hungry" : "")}    {whereIs}{paired}{CrewLabel()}";

        string next = NextUpgrade();
        _goal.Text = "→ " + Objective() + (next.Length > 0 ? "\n" + next : "");
        _healthBar.Value = me.Health;

        string arrowsText = _sim.HasTool(Tool.Bow) ? $"   arrows {_sim.BowCharge}" : "";
        _bag.Text = $"ether {_sim.Ether}   ash {_sim.Ash}   filament {_sim.FilamentHeld}{(_sim.FilamentPresent ? "+" : "")}   glass {_sim.Glass}   echoes {_sim.Echoes}   way {_sim.WayEchoes}/3{(_sim.Scales > 0 ? $"   scales {_sim.Scales}" : "")}{(_sim.Silk > 0 ? $"   starsilk {_sim.Silk}" : "")}{(_sim.Tonics > 0 ? $"   tonics {_sim.Tonics} (H)" : "")}{arrowsText}";
        _story.Text = _passage.Escaped ? _passage.Beat : (_saga.Current?.Opening ?? _passage.Beat);

        // The aftermath is the part that can be won: said before it happens, with the count.
        string hull = _sim.PlatformDestroyed
            ? "vessel broken"
            : $"vessel {_sim.PlatformIntegrity}    {_sim.TriangleCount + _sim.SquareCount} sections";
        string beast = BeastLabel(me).Trim();
        int attacking = _sim.Shades.All.Count;
        string shadeLine = attacking > 0
            ? $"{attacking} shade{(attacking == 1 ? "" : "s")} on the vessel"
            : "shades in " + Clock(_sim.Shades.NextWave);
        // The leech line is added after the wave line, so it shows with either.
        if (_sim.Shades.Leeches > 0) shadeLine += _sim.Shades.Leeches == 1
            ? "    a leech goes for the hull!" : $"    {_sim.Shades.Leeches} leeches go for the hull!";
        _threat.Text = $"{CurrentLabel()}\n{hull}\n{(beast.Length > 0 ? beast : "sluggle circles")}\n{shadeLine}" +
            (_sim.WardActive ? "\nward on" : "");
        _whisperLabel.Text = _whisper;
        _whisperLabel.AddThemeColorOverride("font_color", _whisper.StartsWith("loch")
            ? new Color(0.7f, 0.85f, 1f) : new Color(1f, 0.75f, 0.88f));
        _whisperPanel.Visible = _whisper.Length > 0;
        // The panel fades over its last half second: at 0.25 s left it is half clear.
        _whisperPanel.Modulate = new Color(1, 1, 1, Mathf.Clamp(_whisperClock / 0.5f, 0f, 1f));
        _noteLabel.Text = _noteTime > 0f ? _note : "";
        _notePanel.Visible = _noteLabel.Text.Length > 0;
        _notePanel.Modulate = new Color(1, 1, 1, Mathf.Clamp(_noteTime / 0.6f, 0f, 1f));
        _hint.Text = ToolHint();
        _hintPanel.Visible = _hint.Text.Length > 0;

        // The keys list shows while the keys action is held, filled as it opens.
        bool keysHeld = Input.IsActionPressed("keys");
        // The list is built only on the frame it opens, not every frame while held.
        if (keysHeld && !_keyList.Visible) _keyList.Text = KeyList();
        _keyList.Visible = keysHeld;

        WatchNewTools();
        StepSheets();
    }

    /// <summary>What the board says now: the current, any storm, and the nearest island.</summary>
    private string CurrentLabel()
    {
        string isle = IsleLabel();
        if (_saga.Storming)
        {
            string storm = $"ether storm    {Clock(_saga.StormLeft)} left: debris pours past";
            isle = isle.Length > 0 ? storm + "\n" + isle : storm;
        }
        return isle.Length > 0 ? CurrentLine() + "\n" + isle : CurrentLine();
    }

    /// <summary>Where in the sea the swimmer is: on the surface, or down, and how far.</summary>
    private string SwimPlace()
    {
        float level = Aether.Height(_swimWorld.X, _swimWorld.Z, _time);
        if (_swimWorld.Y < level - SwimLine - 1.2f)
        {
            return $"under the aether, {Mathf.RoundToInt(level - _swimWorld.Y)} m down";
        }
        return Swimming() ? "swimming" : "falling";
    }

    /// <summary>The nearest island by distance, and what to do about it.</summary>
    private string IsleLabel()
    {
        if (_diving || _onIsle || _isles.Count == 0) return "";
        Vector3 at = _spindle.GlobalPosition;
        // Squared length orders the same as length, so the root is taken only once, for the winner
        // below.
        var near = _isles.OrderBy(i => new Vector2(i.X - at.X, i.Z - at.Z).LengthSquared()).First();
        // The gap is to the island's edge, not its centre, and goes negative inside the radius;
        // the rounding below clamps that to zero.
        float gap = new Vector2(near.X - at.X, near.Z - at.Z).Length() - near.Radius;
        // Beyond 320 m of edge, no island line is shown at all.
        if (gap > 320f) return "";
        if (_sea.Aground)
        {
            // Aground, the way out is said where the player is stuck; anchored, the beach.
            if (Anchored) return "at an island's beach, anchored: step off onto it";
            return "aground on an island: step off onto the beach. to leave, paddle away from it, or drop the anchor (" +
                ControlMap.KeyName("rig") + ") to stay";
        }
        int metres = Mathf.Max(0, Mathf.RoundToInt(gap));
        if (_sim.HasStation(Station.Sail))
        {
            return $"an island {metres} m off: take the sheet at the mast ({ControlMap.KeyName("sail")}) and look toward it";
        }
        if (_sim.HasTool(Tool.Paddle))
        {
            return $"an island {metres} m off: paddle toward it from the deck's edge, or let the current take you";
        }
        return $"an island {metres} m off: the current may carry you there. a paddle (Tab) steers a little";
    }

    /// <summary>The current's line on the board, with the sail and the anchor in it.</summary>
    private string CurrentLine()
    {
        float len = new Vector2(_sea.SpeedX, _sea.SpeedZ).Length();
        if (Anchored) return "anchored: the vessel holds still    " + ControlMap.KeyName("rig") + " weighs the anchor";
        if (_sheet) return $"you hold the sheet: the sail turns the way you look    {len:0.0} m/s";
        if (_sim.HasStation(Station.Sail) && _current.SailSet) return $"under sail    {len:0.0} m/s";
        if (_sea.Aground) return "aground";
        return $"drifting on the current    {len:0.0} m/s";
    }

    /// <summary>The next tool worth making and what it takes, for the objective line; empty
    /// when there is nothing to suggest, the saga has not begun, or the passage is escaped.</summary>
    private string NextUpgrade()
    {
        if (_saga.Index < 1 || _passage.Escaped) return "";
        string step = _saga.NextStep(_sim)?.Text ?? "";
        foreach (Tool tool in UpgradePath)
        {
            if (_sim.HasTool(tool) || !Crafting.Tools.TryGetValue(tool, out Recipe recipe)) continue;
            if (recipe.NeedsTool != Tool.None && !_sim.HasTool(recipe.NeedsTool)) continue;
            // The recipe name is cut at its first " (" so a name with a bracketed note still
            // matches the saga's wording.
            if (step.Contains(recipe.Name.Split(" (")[0])) continue;   // the saga already asks for it
            // Only the items short of their amount are listed, each with what is held over what is
            // needed.
            var missing = recipe.Cost.Where(c => _sim.Count(c.Item1) < c.Item2)
                .Select(c => $"{Crafting.Name(c.Item1)} {_sim.Count(c.Item1)}/{c.Item2}").ToList();
            string where = recipe.Needs != Station.None ? $", at the {Crafting.Stations[recipe.Needs].Name}" : "";
            return missing.Count > 0
                ? $"   next upgrade: {recipe.Name}{where}    need {string.Join(", ", missing)}"
                : $"   next upgrade: {recipe.Name}{where}    ready to make (Tab)";
        }
        return "";
    }

    /// <summary>What the player seems to need to do next, in this world's terms.</summary>
    private string Objective()
    {
        if (_passage.Escaped) return "you escaped the void together";
        if (OtherFallen(out Body downed)) return FallenObjective(downed);
        if (_sim.Hungry && Me.Health < 90) return "you are hungry: tether a pink loosh diamond (Q) to feed";
        return SagaObjective();
    }

    /// <summary>Minutes and seconds, for a countdown that reaches minutes.</summary>
    private static string Clock(float seconds)
    {
        // Negative time left shows as 0:00; a fractional second is cut down, so 59.9 shows 0:59.
        int total = Mathf.Max(0, (int)seconds);
        // The seconds are padded to two digits: 125 seconds shows 2:05.
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>What the held tool does, and the keys for the sheets the player is at.</summary>
    private string ToolHint()
    {
        if (_sheet) return $"at the mast: the sail turns the way you look    {ControlMap.KeyName("sail")} let go    {ControlMap.KeyName("rig")} furl";
        if (_offDeck && !_onDock && Swimming())
            return $"WASD swim    {ControlMap.KeyName("rise")} up (at the deck or a beach: climb out)    {ControlMap.KeyName("sink")} dive";
        if (HeldTool == Tool.Paddle && !_offDeck && !_diving)
            return "paddle: click at the deck's edge, and the vessel goes the way you look";
        if (_diving && HeldTool == Tool.Portal)
        {
            return PortalHint();
        }
        if (_diving && InBallroom)
        {
            return _danceSolved
                ? "the music box is open: take the starsilk    the tear takes you back"
                : $"watch the tiles the music box lights, then step on them in that order    {_danceStep} of 4";
        }
        if (_diving && InMirrorRoom)
        {
            return _mirrorSolved
                ? "the heart is open: walk in and take the prize    the tear takes you back"
                : "E turns the mirror you stand by    bring the light into the pink heart    one mirror is a decoy";
        }
        if (_diving)
            return _sim.HasTool(Tool.Portal)
                ? "walk into the glows to take them    a glow up high? the portal gun reaches it    the tear takes you back"
                : "walk into the glows to take them    a glow up high needs the portal gun (workbench)    the tear takes you back";
        string tear = TearHint();
        if (tear.Length > 0) return tear;
        return HeldTool switch
        {
            Tool.Tether => "tether: click to throw the hook, hold while it catches something to draw it in. let go or right click to drop    F1 keys    Tab craft",
            Tool.Tear => "tear: hold click on debris waiting beside the hull to look inside",
            Tool.Build => "build " + PieceName(_piece) +
                (_piece >= 2 ? $": click a grown section    {Crafting.Describe(Crafting.Stations[BuildStations[_piece - 2]])}    right click next"
                : ": click an open edge (1 filament)    right click next piece"),
            Tool.Lance => "lance: click to thrust. it reaches 5 m: meet them close    free to use",
            Tool.Bow => $"ether bow: hold click to shoot    {_sim.BowCharge} arrows charged, 1 loosh per 3",
            Tool.Mend => "mend: click a worn section (1 ether), or a whole one to plate it (2 glass, triple life)",
            Tool.Blade => $"ward blade: click to sweep. it cuts every shade within {(_sim.BladeLevel == 2 ? 4f : 3f):0} m in front. costs nothing",
            Tool.Vow => _sim.VowLevel == 2
                ? "the eternal vow: click to throw. it leaps through 4 shades within 8 m of each other. costs nothing"
                : "the vow: click to throw the rings. they leap through 3 shades within 6 m of each other and come home. costs nothing",
            Tool.Cage => $"tesseract cage: {(_cageCooldown > 0 ? $"folding back    {Mathf.CeilToInt(_cageCooldown)} s" : "click to throw. it holds every shade within 4 m of where it lands for 3 s")}",
            Tool.Portal => _diving
                ? PortalHint()
                : "portal gun: it works inside debris. click a pale panel for each door, then walk through",
            null => "an empty slot    B opens the keep to put a tool here",
            _ => "",
        };
    }

    // -- islands, monuments, relics --------------------------------------------------------

    /// <summary>The surface an island's platform and beach start from.</summary>
    private float IsleTop(EtherSea.IsleView isle) => isle.Top;

    /// <summary>Where a relic sits on its shrine: out toward the east edge, just under the top.</summary>
    private static Vector3 RelicPoint(EtherSea.IsleView isle, float top) =>
        new(isle.X + isle.Radius * 0.55f, top - GroundInset, isle.Z);

    /// <summary>Place the seen islands, and free those no longer in the list.</summary>
    private void PlaceIsles()
    {
        var seen = new HashSet<int>();
        Vector3 eye = _camera.GlobalPosition;
        foreach (EtherSea.IsleView isle in _isles)
        {
            seen.Add(isle.Id);
            if (!_isleShows.TryGetValue(isle.Id, out IsleShow? shown))
            {
                shown = MakeIsle(isle);
                _isleShows[isle.Id] = shown;
            }
            float gap = new Vector2(isle.X - eye.X, isle.Z - eye.Z).Length() - isle.Radius;
            shown.Root.Visible = gap < IsleDrawFar;
            if (shown.Root.Visible)
            {
                bool lit = gap < IsleLightFar;
                foreach (OmniLight3D light in shown.Lights) light.Visible = lit;
                if (shown.Monument.FindChild("Spin", true, false) is Node3D spin)
                    spin.Rotation = new Vector3(_time * 0.3f, _time * 0.45f, _time * 0.2f);
                // The relic shows on a shrine-less island until it is taken.
                shown.Relic.Visible = isle.Shrine < 0 && !_saga.RelicTaken(isle.Id);
                // A landmark with a "Board" turns its sign toward the player.
                if (shown.Landmark.FindChild("Board", true, false) is not null)
                {
                    Vector3 to = eye - shown.Landmark.GlobalPosition;
                    // Atan2 of the negated offset turns the node's minus Z toward the eye.
                    float aim = Mathf.Atan2(-to.X, -to.Z);       // the node's -Z front toward the player
                    shown.Landmark.Rotation = new Vector3(0f,
                        Mathf.LerpAngle(shown.Landmark.Rotation.Y, aim, 1f - Mathf.Exp(-1.5f * _frame)), 0f);
                }
            }
        }
        // The keys are copied to a list first, since removing from the dictionary while iterating
        // it would throw.
        foreach (int id in _isleShows.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            _isleShows[id].Root.QueueFree();
            _isleShows.Remove(id);
        }
        // Shrines are placed after the views are freed, so one whose island just left the list is
        // handled in the same frame.
        PlaceShrines();   // a view's shrine may have just left its list
    }

    /// <summary>One island, as the models give it; a plain disc stands in for `isle.glb`
    /// when that model is missing. The monument, relic and landmark sit on its top.</summary>
    private IsleShow MakeIsle(EtherSea.IsleView isle)
    {
        var shown = new IsleShow { Root = new Node3D { Name = $"Isle{isle.Id}", Position = new Vector3(isle.X, 0f, isle.Z) } };
        _isleRoot.AddChild(shown.Root);
        float radius = isle.Radius;
        float top = isle.Top;
        Node3D body;
        if (ResourceLoader.Exists("res://Models/isle.glb"))
        {
            body = GD.Load<PackedScene>("res://Models/isle.glb").Instantiate<Node3D>();
            // The model's top is measured once, and the body is set so that top meets the island's.
            if (_isleUnitTop < 0f) _isleUnitTop = MeasureTop(body);
            body.Scale = new Vector3(radius, radius * 0.7f, radius);
            // The model's top rises with the vertical scale: with a unit top of 0.42 and a radius
            // of 10, it sits 2.94 up, so the body is lowered by that much to put its top at the
            // island's top.
            body.Position = new Vector3(0f, top - _isleUnitTop * radius * 0.7f, 0f);
        }
        else
        {
            var mesh = new MeshInstance3D { Mesh = SpindleMesh.BuildIsle() };
            // The fallback disc is scaled by the top directly, so its height is the island's top
            // rather than a fraction of the radius.
            mesh.Scale = new Vector3(radius, top, radius);
            body = mesh;
        }
        body.Name = "Body";
        shown.Root.AddChild(body);
        // The beach is drawn down to the mud, so the island has a floor past its banks.
        shown.Root.AddChild(new MeshInstance3D
        {
            Name = "Beach", Mesh = BeachMesh(radius, top), MaterialOverride = BeachMaterial(),
        });
        Node3D monument = LoadSaga("monument") ?? new Node3D();
        monument.Name = "Monument";
        monument.Position = new Vector3(0f, top - 0.3f, 0f);
        // The clamp keeps a tiny island's monument from vanishing and a large one's from towering
        // past three times its size.
        monument.Scale = Vector3.One * Mathf.Clamp(radius / 14f, 1.2f, 3f);
        var monumentLight = new OmniLight3D
        {
            Position = new Vector3(0f, 9f, 0f), LightColor = new Color(0.7f, 0.85f, 1f),
            LightEnergy = 3f, OmniRange = 30f,
        };
        monument.AddChild(monumentLight);
        shown.Lights.Add(monumentLight);
        shown.Root.AddChild(monument);
        shown.Monument = monument;
        Node3D relic = LoadSaga("shrine") ?? new Node3D();
        relic.Name = "Relic";
        var glow = new OmniLight3D { Name = "Glow", Position = new Vector3(0f, 1.6f, 0f),
            LightColor = new Color(1f, 0.85f, 0.5f), LightEnergy = 3f, OmniRange = 8f };
        relic.AddChild(glow);
        relic.AddChild(Envelope());
        // The relic point is in world space; subtracting the root's position makes it local to the
        // island.
        relic.Position = RelicPoint(isle, top) - shown.Root.Position;
        shown.Lights.Add(glow);
        shown.Root.AddChild(relic);
        shown.Relic = relic;
        // One landmark from the folder, by the island's own identity, so every island has a
        // different face; a missing file builds nothing.
        string name = Landmarks[Mathf.PosMod(isle.Id + _landmarkShift, Landmarks.Length)];
        string path = "res://Models/isle/" + name + ".glb";
        // A missing model leaves an empty node, so the light and name below still attach and the
        // island's show keeps its shape.
        Node3D landmark = ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path).Instantiate<Node3D>() : new Node3D();
        landmark.Name = "Landmark";
        // The diner sign gets its lettering as a Label3D on the sign's face.
        if (name == "diner_sign")
        {
            landmark.AddChild(new Label3D
            {
                Text = "OPEN 24 HRS", FontSize = 96, PixelSize = 0.006f,
                Modulate = new Color(1f, 0.45f, 0.75f), OutlineModulate = new Color(0.4f, 0f, 0.2f), OutlineSize = 18,
                Position = new Vector3(0f, 5.4f, -0.2f), Rotation = new Vector3(0f, Mathf.Pi, 0f), Shaded = false,
            });
        }
        // The landmark models carry no lights of their own: a pink neon glow is added here.
        var shine = new OmniLight3D { Position = new Vector3(0f, 4f, -1f),
            LightColor = new Color(1f, 0.6f, 0.85f), LightEnergy = 2f, OmniRange = 12f };
        landmark.AddChild(shine);
        shown.Lights.Add(shine);
        landmark.Position = new Vector3(-radius * 0.4f, top - GroundInset, radius * 0.25f);
        landmark.Scale = Vector3.One * Mathf.Clamp(radius / 12f, 1f, 2.2f);
        shown.Root.AddChild(landmark);
        shown.Landmark = landmark;
        return shown;
    }

    /// <summary>The tallest mesh's top in the model, at scale 1.</summary>
    private static float MeasureTop(Node3D model)
    {
        float top = 0f;
        foreach (MeshInstance3D piece in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            // The mesh's box is moved into the model's space by its own transform, so a child set
            // high still counts at its real height; only the direct transform is applied, not any
            // parent's.
            top = Mathf.Max(top, (piece.Transform * piece.GetAabb()).End.Y);
        }
        // An empty or flat model gives zero, which would leave the body placed as if its top sat
        // at the ground; the fallback keeps the placement of the disc.
        return top > 0f ? top : 0.42f;   // the shape the fallback disc was sized by
    }

    /// <summary>The beach: a lip of sand around the disc, sloping down a long way.</summary>
    private static ArrayMesh BeachMesh(float radius, float top)
    {
        (float Scale, float Y)[] rings =
        {
            (0.82f, top - 0.04f),     // the bank: a hair proud of the disc, so it laps it
            (0.84f, top),
            (1.05f, -0.8f),           // under the water
            (1.15f, -3.8f),
            (1.15f, -4.2000003f),
            (0.84f, -4.8f),           // far below: the lip the far sand vanishes into
        };
        Vector3 P(float angle, int ring) => new(
            Mathf.Cos(angle) * radius * rings[ring].Scale, rings[ring].Y, Mathf.Sin(angle) * radius * rings[ring].Scale);

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Each pair of neighbouring rings makes one band, so six rings give five bands of 64 quads
        // each.
        for (int ring = 0; ring + 1 < rings.Length; ring++)
        {
            for (int step = 0; step < 64; step++)
            {
                float a = step * Mathf.Tau / 64f;
                float b = (step + 1) * Mathf.Tau / 64f;
                Vector3 p00 = P(a, ring), p10 = P(b, ring), p01 = P(a, ring + 1), p11 = P(b, ring + 1);
                Vector3 face = (p10 - p00).Cross(p01 - p00).Normalized();
                // Taken this way round the cross product faces out of the sand on every band, up on
                // the bank, outward on the slopes below.
                if (face.Y < 0f && ring < 2) face = -face;   // the bank faces up wherever its corners sit
                // Two triangles per quad, wound p00, p01, p11 and p00, p11, p10: clockwise seen
                // from the face normal just set, the side the engine draws.
                foreach (Vector3 vertex in new[] { p00, p01, p11, p00, p11, p10 })
                {
                    tool.SetNormal(face);
                    // The U coordinate runs along the angle scaled by the radius, so sand grain
                    // keeps a similar size on small and large islands; it jumps where the angle
                    // wraps past pi.
                    tool.SetUV(new Vector2(Mathf.Atan2(vertex.Z, vertex.X) * radius / 6f, new Vector2(vertex.X, vertex.Z).Length() / 6f));
                    tool.AddVertex(vertex);
                }
            }
        }
        return tool.Commit();
    }

    /// <summary>The bank and beach, one material for every island: a dreamy cream-rose
    /// crystal dirt, lit from within.</summary>
    private StandardMaterial3D BeachMaterial()
    {
        if (_beachMat is not null) return _beachMat;
        _beachMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.92f, 0.78f, 0.82f),     // the dirt's own dreamy cream-rose base
            Roughness = 0.55f,
            EmissionEnabled = true,
            Emission = new Color(0.55f, 0.35f, 0.5f),
            EmissionEnergyMultiplier = 0.22f,                   // the dream lit from within
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,  // lit from either side, under the water
        };
        DreamFloor(_beachMat, "marble", 0.18f);
        return _beachMat;
    }
}
