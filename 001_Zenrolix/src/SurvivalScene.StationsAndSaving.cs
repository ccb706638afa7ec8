/*
 * Builds and updates the station meshes on the deck, saves and restores a run, and shows the
 * ending screen. MountStations must run before PlaceStations, because it creates the station root
 * and the placement ghost that PlaceStations fills, moves and recolours. PlaceStations keeps
 * _stationNodes, keyed by tile, in step with what the simulation reports, and passes each node to
 * AnimateStation and Rig. SaveRun and LoadRun read and write the same binary layout through Pack
 * and the component Read methods. WatchEnding runs once after escape: it deletes the save and
 * builds the closing screen.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>Whether this run is resuming the saved one.</summary>
    public static bool ContinueRun { get; set; }
    public static bool HasSave() => FileAccess.FileExists(RunSave);

    // Stations with moving parts hang them off named nodes, which follow the simulation here.
    private void Rig(Node3D node, Station kind)
    {
        // Fraction of the gap closed in each call, so moving parts settle smoothly; for example,
        // _frame = 0.1 gives 1 − e^−0.3 ≈ 0.26.
        float ease = 1f - Mathf.Exp(-3f * _frame);
        if (kind == Station.Sail)
        {
            // the disc swings to face where the pressure points
            float yaw = Mathf.Atan2(-_current.SailX, -_current.SailZ);
            // LerpAngle goes the short way around, so the disc never spins the long way when the
            // yaw wraps past ±π.
            node.Rotation = new Vector3(0, Mathf.LerpAngle(node.Rotation.Y, yaw, ease), 0);
            // and most of its cloth comes in when the sail is not set
            if (node.FindChild("sailCloth*", true, false) is Node3D cloth)
            {
                float want = _current.SailSet ? 1f : 0.12f;
                cloth.Scale = new Vector3(1, Mathf.Lerp(cloth.Scale.Y, want, ease), 1);
            }
            return;
        }
        if (kind != Station.Mooring) return;
        var weight = node.GetNodeOrNull<Node3D>("Weight");
        if (weight == null) return;
        float height = Anchored ? -3.2f : 1.1f;
        weight.Position = new Vector3(0, Mathf.Lerp(weight.Position.Y, height, ease), 0.9f);
        // the rode runs from wherever the weight is up to the deck
        if (node.GetNodeOrNull<MeshInstance3D>("Chain") is MeshInstance3D chain)
        {
            const float deck = 1.25f;
            // The Y scale is the gap from the weight up to the deck. With the weight at −3.2 that
            // gap is 4.45, and the centre below sits at 1.25 − 2.225 = −0.975. The 0.05 floor
            // keeps the scale positive.
            float length = Mathf.Max(0.05f, deck - weight.Position.Y);
            chain.Scale = new Vector3(1, length, 1);
            chain.Position = new Vector3(0, deck - length * 0.5f, 0.9f);
        }
    }
    private void MountStations()
    {
        // Both the root and the ghost hang off _spindle, so they follow its transform.
        _stationRoot = new Node3D { Name = "Stations" };
        _spindle.AddChild(_stationRoot);
        _stationGhost = new MeshInstance3D
        {
            Name = "StationGhost",
            Mesh = new CylinderMesh { TopRadius = 0.9f, BottomRadius = 0.9f, Height = 0.06f, RadialSegments = 18 },
            Visible = false,
        };
        // The ghost gets its own material instance because PlaceStations casts MaterialOverride
        // back to StandardMaterial3D and recolours it.
        _stationGhost.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.5f, 1f, 0.9f, 0.35f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        _spindle.AddChild(_stationGhost);
    }
    private static void AnimateStation(Node3D node, VoidSurvival.StationView view)
    {
        if (node.FindChild("Pulse*", true, false) is Node3D pulse)
            pulse.Scale = Vector3.One * (0.85f + 0.3f * view.Progress);
    }
    private void PlaceStations()
    {
        var present = new HashSet<int>();
        foreach (var view in _sim.Stations())
        {
            present.Add(view.Tile);
            // When the tile has no entry yet, made is the default tuple with a null node, so the
            // ?. below frees nothing. A tile whose kind changed gets its old node freed and a new
            // one built.
            if (!_stationNodes.TryGetValue(view.Tile, out var made) || made.kind != view.Kind)
            {
                made.node?.QueueFree();
                made = (view.Kind, MakeStation(view.Kind));
                _stationRoot!.AddChild(made.node!);
                _stationNodes[view.Tile] = made;
            }
            // floating just over the deck it stands on, so the hull under it stays readable
            made.node!.Position = new Vector3(view.X, 0.42f, view.Z);
            AnimateStation(made.node!, view);
            Rig(made.node!, view.Kind);
        }
        // The stale keys are copied with ToList first, because the dictionary cannot be changed
        // while it is being enumerated.
        foreach (int gone in _stationNodes.Keys.Where(t => !present.Contains(t)).ToList())
        {
            _stationNodes[gone].node!.QueueFree();
            _stationNodes.Remove(gone);
        }
        _stationGhost!.Visible = false;
        // The first two build pieces are not stations, so piece 2 maps to BuildStations[0].
        if (!Building || _piece < 2 || !AimDeck(out var x, out var z)) return;
        var kind = BuildStations[_piece - 2];
        string refusal = _sim.StationBlock(Me, kind, x, z, out int under);
        // A negative under means no tile lies beneath the aim, and the ghost stays hidden.
        if (under < 0) return;
        var tile = _sim.Tiles()[under];
        // The ghost's centre is the mean of the tile's corners: four corners for a square tile,
        // three for a triangle.
        float cx = tile.Square ? (tile.Ax + tile.Bx + tile.Cx + tile.Dx) / 4 : (tile.Ax + tile.Bx + tile.Cx) / 3;
        float cz = tile.Square ? (tile.Az + tile.Bz + tile.Cz + tile.Dz) / 4 : (tile.Az + tile.Bz + tile.Cz) / 3;
        _stationGhost!.Position = new Vector3(cx, 0.46f, cz);
        _stationGhost!.Visible = true;
        ((StandardMaterial3D)_stationGhost!.MaterialOverride!).AlbedoColor = refusal.Length == 0
            ? new Color(0.5f, 1f, 0.9f, 0.4f) : new Color(1f, 0.35f, 0.45f, 0.4f);
    }
    // A glossy material with a little metal and an optional glow.
    private static StandardMaterial3D Gloss(Color color, float glow = 0, float metal = 0.2f) => new()
    {
        AlbedoColor = color, Roughness = 0.14f, Metallic = metal,
        EmissionEnabled = glow > 0, Emission = color, EmissionEnergyMultiplier = glow,
    };
    private static MeshInstance3D Part(Mesh mesh, Material material, Vector3 at, string name = "",
        Vector3? scale = null, Vector3? rotation = null)
    {
        var part = new MeshInstance3D { Mesh = mesh, MaterialOverride = material, Position = at };
        // With an empty name the node keeps its default name.
        if (name.Length > 0) part.Name = name;
        if (scale.HasValue) part.Scale = scale.Value;
        if (rotation.HasValue) part.Rotation = rotation.Value;
        return part;
    }
    private string SagaObjective()
    {
        var chapter = _saga.Current;
        if (chapter == null) return "free: you left the void together";
        var goal = _saga.NextStep(_sim);
        if (goal == null) return chapter.Title;
        var (done, need) = _saga.Progress(_sim, goal);
        // The counter appears only when more than one is needed, for example "  (2/5)".
        string count = need > 1 ? $"  ({done}/{need})" : "";
        return $"{chapter.Title}    {goal.Text}{count}";
    }
    private void SaveRun()
    {
        // Only the host writes, and not after escape, so an escaped run is not written back to
        // disk.
        if (!_net.IsHost || _passage.Escaped) return;
        using var file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
        // If the file cannot be opened, the run goes on unsaved with just a warning.
        if (file == null) { GD.PushWarning($"could not save ({FileAccess.GetOpenError()})"); return; }
        file.StoreBuffer(Pack());
    }
    private void LoadRun()
    {
        if (!ContinueRun) return;
        // The flag is cleared before reading, so a later scene load starts fresh unless the flag
        // is set again.
        ContinueRun = false;
        if (!FileAccess.FileExists(SavePath)) return;
        byte[] data = FileAccess.GetFileAsBytes(SavePath);
        try
        {
            using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            // The reads must follow the exact order in which Pack wrote the fields. A mismatch
            // throws or misreads, and throwing lands in the catch below.
            _time = reader.ReadSingle();
            reader.ReadBoolean();
            _ = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            _yaw = reader.ReadSingle();
            _sim.Read(reader); _sea.Read(reader); _loosh.Read(reader); _passage.Read(reader);
            // Runs after the four component reads, because it consumes what follows them in the
            // buffer.
            ReadNewer(reader);
            // only the first body is carried across; everyone else is dropped
            foreach (var b in _sim.Bodies.Where(b => b.Id != 1).ToList()) _sim.Leave(b.Id);
            // and a saved grip holds on hulls that no longer exist
            _sim.Debris.ClearHosts(_sim);
            var me = _sim.Lead;
            // If the lead body is not inside the vessel, it is set back at a fixed spot.
            if (!_sim.Inside(me)) _sim.Place(me, 1f, 1f / Mathf.Sqrt(3));
            Note("the vessel remembers");
        }
        catch (System.Exception problem)
        {
            // A bad file leaves whatever state was read up to the failure, and the run carries on.
            GD.PushWarning("save could not be read: " + problem.Message);
        }
    }
    private void StepAutosave(float dt)
    {
        if (!_net.IsHost || Runtime.IsHeadless()) return;
        _autosave += dt;
        if (_autosave < AutosaveInterval) return;
        // The accumulator is reset rather than reduced, so time past the interval is dropped.
        _autosave = 0;
        SaveRun();
    }
    // ending: going through it clears the save and offers the way back to the menu
    private void WatchEnding()
    {
        // The check on _ending makes this run once; the screen is built the first time escape is
        // seen.
        if (!_passage.Escaped || _ending != null) return;
        // The file is removed only when the run is using the default save path.
        if (HasSave() && SavePath == RunSave) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(RunSave));
        var layer = new CanvasLayer { Name = "Ending", Layer = 5 };
        AddChild(layer);
        // MouseFilter Stop keeps clicks from reaching anything beneath the overlay.
        _ending = new ColorRect { Color = new Color(0.98f, 0.96f, 1, 0), MouseFilter = Control.MouseFilterEnum.Stop };
        _ending.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_ending);
        var column = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        column.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        column.AddThemeConstantOverride("separation", 14);
        _ending.AddChild(column);
        var union = Text(54, new Color(0.18f, 0.1f, 0.35f, 1));
        union.Text = "NØKK";
        union.AddThemeColorOverride("font_outline_color", new Color(1, 1, 1, 0.6f));
        union.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(union);
        var beats = new List<Label>();
        // Each caption starts fully transparent and is collected, so the tween below can fade them
        // in order.
        void beat(string text, int size, Color color)
        {
            var caption = Text(size, color);
            caption.Text = text;
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Modulate = new Color(1, 1, 1, 0);
            column.AddChild(caption);
            beats.Add(caption);
        }
        for (int i = 0; i < 4; i++)
        {
            // Only the memories taken in this run get a line.
            if (_saga.Taken(i)) beat(Saga.MemoryText[i], 19, new Color(0.55f, 0.25f, 0.5f, 1));
        }
        beat("they escape the void together. out of the dark, his hand still in hers", 26,
            new Color(0.3f, 0.15f, 0.45f, 1));
        int minutes = (int)(_time / 60f);
        string[] felled =
        {
            _saga.MothDown > 0 ? "the ash moth" : "",
            _saga.ChoirDown > 0 ? "the choir" : "",
            _saga.WardenDown > 0 ? "the warden" : "",
            _saga.EclipseDown > 0 ? "the eclipse" : "",
            _saga.DivideDown > 0 ? "the divide" : "",
        };
        // Bosses not brought down leave empty strings, which are filtered out so the list has no
        // stray commas.
        var slain = string.Join(", ", felled.Where(name => name.Length > 0));
        // The count of sections adds triangles and squares. "time" becomes "times" unless the
        // sluggle was driven off exactly once.
        beat($"{minutes} minutes in the void    {_sim.TriangleCount + _sim.SquareCount} sections    " +
            $"{_sim.Debris.Dives} dives    {_saga.Islands} islands opened    {_saga.Memories} of 4 memories\n" +
            $"{_sim.Shades.Killed} shades put out    sluggle driven off {_sim.Beast.DrivenOff} " +
            $"time{(_sim.Beast.DrivenOff == 1 ? "" : "s")}{(slain.Length > 0 ? "    " + slain + " brought down" : "")}",
            16, new Color(0.4f, 0.3f, 0.55f, 1));
        // Clamped so the count never exceeds the number of letters; it reads "every letter" only
        // when all were found.
        int found = Mathf.Min(_saga.Relics, Saga.Letters.Length);
        if (found > 0)
        {
            beat(found == Saga.Letters.Length ? "every letter found, every one of them read twice"
                : $"{found} of their letters found, the rest still drifting somewhere, waiting", 17,
                new Color(0.45f, 0.35f, 0.6f, 1));
        }
        beat("loch: we made it", 22, new Color(0.25f, 0.45f, 0.85f, 1));
        beat("ness: we were always going to", 22, new Color(0.85f, 0.3f, 0.55f, 1));
        beat("the end. or the first page of the rest of it", 15, new Color(0.5f, 0.45f, 0.6f, 1));
        var back = new Button
        {
            Text = "Back to the menu",
            CustomMinimumSize = new Vector2(320, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        MenuChrome.ApplyButton(back);
        back.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
        column.AddChild(back);
        // Tweeners in one Tween run one after another. The backdrop fades in over 3 s, then each
        // caption waits 0.6 s and fades over 1.6 s; six captions take 3 + 6 × 2.2 = 16.2 s.
        var tween = CreateTween();
        tween.TweenProperty(_ending, "color:a", 1f, 3.0);
        foreach (var caption in beats) tween.TweenProperty(caption, "modulate:a", 1f, 1.6).SetDelay(0.6);
        // the button needs a cursor, so the mouse is released again
        if (!Runtime.IsHeadless()) Input.MouseMode = Input.MouseModeEnum.Visible;
    }
    private static void TintDivide(Node3D divide)
    {
        StandardMaterial3D Half(Color tint) => new()
        {
            AlbedoColor = tint, Metallic = 0.25f, Roughness = 0.12f,
            ClearcoatEnabled = true, Clearcoat = 1f,
            EmissionEnabled = true, Emission = tint, EmissionEnergyMultiplier = 0.25f,
            RimEnabled = true, Rim = 0.5f,
        };
        var loch = Half(new Color(0.95f, 0.42f, 0.62f, 1));
        var ness = Half(new Color(0.45f, 0.72f, 1f, 1));
        var rift = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.97f, 0.92f, 1),
            EmissionEnabled = true, Emission = new Color(1f, 0.95f, 0.85f, 1), EmissionEnergyMultiplier = 4f,
        };
        string[] parts = { "Body", "Shoulder", "Head", "Arm", "Hand" };
        // The search is recursive and includes children not owned by the scene, so meshes nested
        // in instanced parts are reached too.
        foreach (var child in divide.FindChildren("*", "MeshInstance3D", true, false))
        {
            var mesh = (MeshInstance3D)child;
            string name = mesh.Name.ToString();
            // Names are matched by prefix, with Rift tested first. A mesh matching none of the
            // prefixes keeps its own material.
            if (name.StartsWith("Rift")) mesh.MaterialOverride = rift;
            else if (parts.Any(p => name.StartsWith("Loch" + p))) mesh.MaterialOverride = loch;
            else if (parts.Any(p => name.StartsWith("Ness" + p))) mesh.MaterialOverride = ness;
        }
        // The light sits near the rift so it brightens the two halves around it.
        divide.AddChild(new OmniLight3D
        {
            Name = "RiftLight", Position = new Vector3(0, 0.8f, -0.6f),
            LightColor = new Color(1f, 0.95f, 0.88f, 1), LightEnergy = 3f, OmniRange = 9f,
        });
    }
}
