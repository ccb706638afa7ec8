/*
 * Runs a startup self-check of the survival scene. It prints one line per subsystem, then pushes a
 * Godot error for each expectation that fails. The mesh and rig helpers below feed that report.
 * CheckLifeline really moves the player body through the simulation and restores it afterwards.
 * The same partial class also reads the optional tail of a save, picks the objective marker in a
 * fixed priority order, and builds the saga's pylons, shrines, halos and wings hidden or parked at
 * Nowhere.
 */
using System.Linq;
using Zenrolix.Rules;
using Godot;

namespace Zenrolix;

public partial class SurvivalScene
{
    private void Report()
    {
        // The environment is fetched once and used both for the printed colours and for the sky
        // checks further down.
        Godot.Environment environment = GetNode<WorldEnvironment>("WorldEnvironment").Environment;
        Godot.Color backgroundColor = environment.BackgroundColor;
        Godot.Color ambientColor = environment.AmbientLightColor;
        // These counts are reused below: each must reach 100, and equal counts are read as the
        // same mesh loaded twice.
        var manVertices = VertexCount(_manBody.Mesh);
        var womanVertices = VertexCount(_womanBody.Mesh);
        // The AABB is in mesh space, so Size.Y is the figure's height and Position.Y its lowest
        // point; both are checked below.
        Godot.Aabb manBounds = _manBody.Mesh.GetAabb();
        Godot.Aabb womanBounds = _womanBody.Mesh.GetAabb();
        Godot.Vector3 manSize = manBounds.Size;
        Godot.Vector3 womanSize = womanBounds.Size;
        // CountLights walks every node under this scene node at any depth, counting each Light3D,
        // the key light and sun included.
        int lightCount = CountLights(this);
        Godot.OmniLight3D keyLight = GetNode<Godot.OmniLight3D>("KeyLight");
        GD.Print($"MAN body {_man.Name} figure={_man.GetMeta("figure")} vertices={manVertices} bones={_manRig.GetBoneCount()} y={_man.Position.Y:0.00} size={manSize.X:0.00},{manSize.Y:0.00},{manSize.Z:0.00}");
        GD.Print($"WOMAN body {_woman.Name} figure={_woman.GetMeta("figure")} vertices={womanVertices} bones={_womanRig.GetBoneCount()} y={_woman.Position.Y:0.00} size={womanSize.X:0.00},{womanSize.Y:0.00},{womanSize.Z:0.00}");
        GD.Print($"LIGHT {keyLight.Name} OmniLight3D energy={keyLight.LightEnergy:0.00} count={lightCount}");
        // If there is no sky, or its material is not a ProceduralSkyMaterial, the null checks fall
        // through and the red channels print as 0.000.
        GD.Print($"HORIZON sky {(environment.Sky?.SkyMaterial as Godot.ProceduralSkyMaterial)?.SkyHorizonColor.R ?? 0f:0.000} top {(environment.Sky?.SkyMaterial as Godot.ProceduralSkyMaterial)?.SkyTopColor.R ?? 0f:0.000}");
        GD.Print($"VOID background {backgroundColor.R:0.000} {backgroundColor.G:0.000} {backgroundColor.B:0.000} ambient {ambientColor.R:0.000} {ambientColor.G:0.000} {ambientColor.B:0.000}");
        GD.Print($"PLATFORM vessel triangles {_sim.TriangleCount} squares {_sim.SquareCount}");
        GD.Print($"ISLANDS {_sea.LivingIsles}");
        GD.Print($"LOOSH sources {_rifts.Count} loosh {_sim.Loosh}");
        GD.Print($"STORY {_passage.Beat}");
        GD.Print($"AETHER surface {(GetNode<MeshInstance3D>("Horizon").Mesh == null ? "missing" : "on")} nearest island {NearestIsleGap():0} m");
        GD.Print(_sim.BodyInsideSafeArea ? "BODY inside safe area" : "BODY outside safe area");
        // CheckLifeline steps the simulation and moves the body, then puts it back. It runs before
        // Playtest, and its time is printed only after Playtest.
        float lifelineWalkTime = CheckLifeline();
        Playtest();
        GD.Print($"LIFELINE home in {lifelineWalkTime:0.0}s");
        GD.Print("REPORT ok");
        if (manVertices < 100 || womanVertices < 100 || manVertices == womanVertices) GD.PushError($"figures are not distinct meshes man={manVertices} woman={womanVertices}");
        if (_manBody.Skin == null || _womanBody.Skin == null) GD.PushError("figure skin was dropped");
        if (_manRig.GetBoneCount() < 30 || _womanRig.GetBoneCount() < 30) GD.PushError($"figure rig was dropped man={_manRig.GetBoneCount()} woman={_womanRig.GetBoneCount()}");
        if (manSize.Y <= womanSize.Y) GD.PushError("man body is not taller than the woman body");
        // Height must lie within 1.4 to 2.2 m. For example, a man of 1.80 and a woman of 1.65 pass
        // this check and the taller-man check above.
        if (manSize.Y < 1.4f || womanSize.Y < 1.4f || manSize.Y > 2.2f || womanSize.Y > 2.2f) GD.PushError($"figures are not human scale man={manSize.Y:0.00} woman={womanSize.Y:0.00}");
        // The lowest point must sit within -0.02 to 0.08 of the mesh origin, so the feet rest on
        // the pivot that is placed on the deck.
        if (manBounds.Position.Y < -0.02f || womanBounds.Position.Y < -0.02f || manBounds.Position.Y > 0.08f || womanBounds.Position.Y > 0.08f) GD.PushError("figure feet are off the deck pivot");
        CheckRig(_man, _manRig, "man");
        CheckRig(_woman, _womanRig, "woman");
        // Node Y is separate from mesh bounds: the figure nodes themselves must stand at least 0.2
        // above the deck.
        if (_man.Position.Y < 0.2f || _woman.Position.Y < 0.2f) GD.PushError("figures are not floating");
        if (lightCount < 4) GD.PushError($"expected boundary lights, found {lightCount}");
        // The else branch runs only when the pattern matched, so horizonSky is always assigned
        // there. Only the red channels are compared against 0.08.
        if (environment.BackgroundMode != Godot.Environment.BGMode.Sky || environment.Sky?.SkyMaterial is not Godot.ProceduralSkyMaterial horizonSky) GD.PushError("horizon sky is missing");
        else if (horizonSky.SkyHorizonColor.R > 0.08f || horizonSky.SkyTopColor.R > 0.08f) GD.PushError("void is not dark");
        if (GetNode<Godot.DirectionalLight3D>("Sun").LightEnergy < 0.5f) GD.PushError("sun is too dim to read the lattice");
        if (_spindle.Mesh == null || _shardsDown.Mesh == null || _spindle.Mesh.GetSurfaceCount() == 0)
        {
            GD.PushError("shard platform mesh missing");
        }
        else
        {
            // At least six upward-facing triangles across the spindle and the downward shards
            // together count as tops that face up.
            int upwardTriangles = UpwardNormals(_spindle.Mesh) + UpwardNormals(_shardsDown.Mesh);
            if (upwardTriangles < 6) GD.PushError($"shard tops do not face up ({upwardTriangles})");
        }
        if (!_sim.BodyInsideSafeArea) GD.PushError("player body did not start inside the safe area");
        if (_sea.LivingIsles == 0) GD.PushError("the aether has no islands charted");
        // 150 is the least gap allowed between the vessel and the nearest island.
        if (NearestIsleGap() < 150f) GD.PushError("an island starts on top of the vessel");
        if (_rifts.Count < 1) GD.PushError("no loosh source");
        // Both phrases are matched case-sensitively within the current story beat.
        if (!_passage.Beat.Contains("two lovers") || !_passage.Beat.Contains("void")) GD.PushError("opening story is missing");
        if (GetNode<MeshInstance3D>("Horizon").Mesh == null || !GetNode<MeshInstance3D>("Horizon").Visible) GD.PushError("the aether's surface is missing");
        var camera = GetNode<Camera3D>("Camera3D");
        // The camera's forward is flattened onto XZ. If it points almost straight up or down, it
        // stays unnormalised and the -Z check fails.
        var forward = -camera.GlobalBasis.Z;
        var flat = new Vector3(forward.X, 0f, forward.Z);
        if (flat.LengthSquared() > 1e-4f) flat = flat.Normalized();
        // For flat = (0,0,-1), the cross product with Up is (1,0,0), which is exactly the +X the
        // strafe check expects.
        var right = flat.Cross(Vector3.Up);
        if (flat.Dot(new Vector3(0f, 0f, -1f)) < 0.99f) GD.PushError($"forward is not -Z ({flat})");
        if (right.Dot(Vector3.Right) < 0.99f) GD.PushError($"strafe is not +X ({right})");
        // Eye height means at least 1 m above the man's node position.
        if (camera.GlobalPosition.Y < _man.Position.Y + 1f) GD.PushError("camera is not at eye height");
        // The same deck-local point (1, 0.39, 0.5) is mapped twice: through the sea's pose at
        // _time, and through the spindle node's local transform. The two results must agree within
        // 1 mm.
        EtherSea.ToWorld(_sea.PoseAt(_time), 1f, 0.39f, 0.5f, out float fx, out float fy, out float fz);
        var feltByEye = _spindle.Position + _spindle.Basis * new Vector3(1f, 0.39f, 0.5f);
        if (feltByEye.DistanceTo(new Vector3(fx, fy, fz)) > 1e-3f) GD.PushError($"deck frame disagrees ({feltByEye.DistanceTo(new Vector3(fx, fy, fz)):0.0000})");
    }

    /// <summary>
    /// Counts triangles whose first vertex normal has Y above 0.5, that is, within about 60 degrees
    /// of straight up.
    /// </summary>
    private static int UpwardNormals(Godot.Mesh mesh)
    {
        var count = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var arrays = mesh.SurfaceGetArrays(surface);
            // The normal array is read here, not positions.
            var normals = arrays[(int)Godot.Mesh.ArrayType.Normal].AsVector3Array();
            // The stride of 3 samples one normal per triple, which is one per triangle when the
            // surface is a plain triangle list.
            for (var i = 0; i < normals.Length; i += 3)
            {
                if (normals[i].Y > 0.5f) count++;
            }
        }
        return count;
    }

    /// <summary>A figure whose joints are renamed or re-flipped will still pass the
    /// vertex and bone counts above, so read the body, not its numbers.  The rig
    /// must carry its bone names from the file, the toes must point the way the holder
    /// faces, and the shoulders must lie across it.</summary>
    private static void CheckRig(Godot.Node3D holder, Godot.Skeleton3D rig, string who)
    {
        // This uses the global rest pose, not the animated pose, so the result depends only on the
        // imported rig and the holder's transform.
        Godot.Vector3 Bone(int index) => rig.ToGlobal(rig.GetBoneGlobalRest(index).Origin);
        var foot = rig.FindBone("LeftFoot"); var toe = rig.FindBone("LeftToeBase");
        var shoulderLeft = rig.FindBone("LeftShoulder"); var shoulderRight = rig.FindBone("RightShoulder");
        // FindBone gives -1 for an absent name. The message then lists up to the first eight bone
        // names actually present.
        if (foot < 0 || toe < 0 || shoulderLeft < 0 || shoulderRight < 0)
        {
            var names = new string[System.Math.Min(8, rig.GetBoneCount())];
            for (var b = 0; b < names.Length; b++) names[b] = rig.GetBoneName(b);
            GD.PushError($"{who} rig bones were renamed ({string.Join(",", names)})");
            return;
        }
        // Foot-to-toe is flattened to the ground plane. It must lie within about 26 degrees of the
        // holder's forward, since its dot product must be at least 0.9.
        var toward = Bone(toe) - Bone(foot); toward.Y = 0f;
        if (toward.LengthSquared() < 1e-4f) { GD.PushError($"{who} toes are not in front of the foot"); return; }
        toward = toward.Normalized();
        var ahead = -holder.GlobalBasis.Z; ahead.Y = 0f; ahead = ahead.Normalized();
        if (toward.Dot(ahead) < 0.9f) GD.PushError($"{who} faces {toward} not {ahead}");
        // Right shoulder minus left shoulder must run along the holder's +X. If it runs the other
        // way, the rig reads as mirrored.
        var across = Bone(shoulderRight) - Bone(shoulderLeft); across.Y = 0f;
        var side = holder.GlobalBasis.X; side.Y = 0f;
        if (across.LengthSquared() < 1e-4f || side.LengthSquared() < 1e-4f) { GD.PushError($"{who} shoulders are stacked"); return; }
        if (across.Normalized().Dot(side.Normalized()) < 0.9f) GD.PushError($"{who} rig is mirrored");
    }

    /// <summary>
    /// Sums each surface's vertex array length. For indexed surfaces, shared vertices are counted
    /// once.
    /// </summary>
    private static int VertexCount(Godot.Mesh mesh)
    {
        var count = 0;
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var arrays = mesh.SurfaceGetArrays(surface);
            count += arrays[(int)Godot.Mesh.ArrayType.Vertex].AsVector3Array().Length;
        }
        return count;
    }

    private static int CountLights(Godot.Node node)
    {
        // The starting node itself counts if it is a light, so this total includes the node passed
        // in.
        var count = node is Godot.Light3D ? 1 : 0;
        foreach (Godot.Node child in node.GetChildren()) count += CountLights(child);
        return count;
    }

    /// <summary>Stand on the bow and walk straight off, then set the figure out past
    /// the lifeline's reach and time how long it takes to be brought home.</summary>
    private float CheckLifeline()
    {
        // The old X and Z are saved so the body can be set back where it was once the test ends.
        var body = Me;
        var oldX = body.X;
        var oldZ = body.Z;
        // The body is placed 0.05 inside the bow edge on -Z, the forward direction the camera
        // check expects. A single 0.3 step forward should then leave the deck.
        _sim.Place(body, 0f, -_sim.Extent + 0.05f);
        StepOnDeck(new Vector3(0f, 0f, -0.3f));
        if (!_offDeck) GD.PushError("walking off the bow did not leave the deck");

        var deepest = _swimWorld.Y;
        // Up to 8 s at 60 steps per second, which is 480 steps with no input. The loop stops early
        // if the figure gets back on deck.
        for (var t = 0f; t < 8f && _offDeck; t += 1f / 60f)
        {
            if (Swimming()) StepSwim(Vector3.Zero, false, 1f / 60f);
            else StepOffDeck(_motor.Step(Vector3.Zero, false, false, 1f / 60f), 1f / 60f);
            // The lowest Y over the whole fall is tracked, but the surface it is compared with is
            // sampled only once, at the end.
            deepest = Mathf.Min(deepest, _swimWorld.Y);
        }
        var surface = Aether.Height(_swimWorld.X, _swimWorld.Z, _time);
        if (!_offDeck || !Swimming()) GD.PushError("a figure off the bow is not swimming in the aether");
        else if (Mathf.Abs(_swimWorld.Y - (surface - SwimLine)) > 0.6f) GD.PushError($"the swimmer does not float at the surface ({_swimWorld.Y - surface:0.0})");
        if (deepest < surface - 6f) GD.PushError($"the figure sank too far into the aether ({deepest:0.0})");

        // Now be taken: set out past the lifeline's reach and let the pull bring the figure home
        _swimWorld += new Vector3(0f, 0f, -(_sim.HullRadius + LifelineFar + 10f));
        var walk = 0f;
        // Capped at 60 simulated seconds; the elapsed time is what the report prints as the
        // lifeline home time.
        while (_offDeck && walk < 60f) { StepSwim(Vector3.Zero, false, 1f / 60f); walk += 1f / 60f; }
        if (_offDeck) GD.PushError("the lifeline did not bring the figure home");
        else if (!_sim.Inside(body)) GD.PushError("the lifeline set the figure down off the deck");
        // All off-deck flags, the drift value and the motor are reset, so the test leaves no trace
        // on the live state.
        _offDeck = false; _onDock = false; _onIsle = false; _sim.Place(body, oldX, oldZ);
        _adrift = 0f; _motor.Stop();
        return walk;
    }

    /// <summary>Reads the parts of a save that older saves lack, each only while the
    /// stream still has data left.</summary>
    private void ReadNewer(System.IO.BinaryReader r)
    {
        // An older save ends here. Each later section is read in fixed order, and only while bytes
        // remain: saga, then current, then the later saga part.
        if (r.BaseStream.Position >= r.BaseStream.Length) return;
        _saga.Read(r, _sim);
        if (r.BaseStream.Position < r.BaseStream.Length) _current.Read(r);
        if (r.BaseStream.Position < r.BaseStream.Length) _saga.ReadLater(r, _sim);
    }


    #region objective

    /// <summary>
    /// Returns false with a zero point and an empty name when diving, or when nothing below
    /// matches. The earlier checks take priority over anything read from the saga text.
    /// </summary>
    private bool ObjectiveTarget(out Vector3 at, out string name)
    {
        at = Vector3.Zero; name = "";
        if (_diving) return false;
        // Your fallen lover first
        if (OtherFallen(out Zenrolix.Rules.VoidSurvival.Body fallen))
        {
            // Body id 1 maps to the man node and any other id to the woman; the marker is lifted
            // by 0.6 so it sits above the fallen figure rather than at its feet.
            at = (fallen.Id == 1 ? _man : _woman).GlobalPosition + Vector3.Up * 0.6f;
            name = NameOf(fallen.Id); return true;
        }
        // Which label is used depends only on _myId: id 1 gets the first name, and any other id
        // gets the second.
        if (PartedSpot(out at)) { name = _myId == 1 ? "ness" : "loch"; return true; }
        // The property pattern both tests that there is a boss and binds it, so the deck point
        // uses the boss's own coordinates.
        if (_saga.Boss is { } boss) { at = DeckPoint(boss.X, boss.Y, boss.Z); name = boss.Name; return true; }
        if (KeyholeTarget(out at, out name)) return true;
        // The lock marker floats 9 units above the lock top.
        if (_saga.LockWaiting) { at = new Vector3(_saga.LockX, _lockTop + 9f, _saga.LockZ); name = "island lock"; return true; }
        // With no next step the text is empty, no text branch matches, and the method returns
        // false.
        var text = _saga.NextStep(_sim)?.Text ?? "";

        if (text.Contains("filament") && _sim.FilamentPresent)
        {
            at = _filament.GlobalPosition + Vector3.Up * 0.6f; name = "filament"; return true;
        }
        // "dive inside" targets parked, occupied pieces; otherwise the targets are drifting
        // pieces. Either way, the one nearest the camera is chosen, and the marker sits 1.2 above
        // it.
        if (text.Contains("drifting objects") || text.Contains("dive inside"))
        {
            bool inside = text.Contains("dive inside");
            float best = float.MaxValue;
            foreach (var piece in _sim.Debris.All)
            {
                if (inside ? piece.State != DebrisState.Parked || !piece.Occupied : piece.State != DebrisState.Drifting) continue;
                Vector3 point = PiecePoint(piece);
                float d2 = point.DistanceSquaredTo(_camera.GlobalPosition);
                if (d2 < best) { best = d2; at = point + Vector3.Up * 1.2f; name = inside ? DebrisField.Name(piece.Shape) + ": dive" : DebrisField.Name(piece.Shape); }
            }
            if (best < float.MaxValue) return true;
            // The fallback takes the first sealed drifting piece in list order, not the nearest
            // one.
            if (inside)
            {
                foreach (var piece in _sim.Debris.All)
                {
                    if (piece.State != DebrisState.Drifting || !piece.Sealed) continue;
                    at = PiecePoint(piece) + Vector3.Up * 1.2f; name = DebrisField.Name(piece.Shape) + ": draw it in";
                    return true;
                }
            }
            // The debris branch returns here even on failure, so the shrine, station and island
            // branches are never tried for this text.
            return false;
        }
        // Shrines already taken or still hidden are skipped. If none remain, control falls through
        // to the later branches.
        if (text.Contains("shrine") || text.Contains("shore"))
        {
            float best = float.MaxValue;
            foreach (var (i, sh) in _shrines)
            {
                if (_saga.Taken(i) || !sh.Visible) continue;
                float d2 = sh.GlobalPosition.DistanceSquaredTo(_camera.GlobalPosition);
                if (d2 < best) { best = d2; at = sh.GlobalPosition + Vector3.Up * 2f; name = _saga.Solved(i) ? "open shrine" : "island shrine"; }
            }
            if (best < float.MaxValue) return true;
        }

        Station? needs = text.Contains("workbench") ? Station.Bench
            : text.Contains("resonator") ? Station.Resonator : null;
        // A station is targeted only when the text starts with "make". The first built station of
        // that kind is used, with the marker at deck height 2.02.
        if (needs is { } station && text.StartsWith("make"))
        {
            var built = _sim.Stations().FirstOrDefault(v => v.Kind == station);
            if (built.Kind == station) { at = DeckPoint(built.X, 2.02f, built.Z); name = Crafting.Stations[station].Name; return true; }
        }
        if (text.Contains("sluggle") && _sharkPlaced) { at = _sharkAt; name = "sluggle"; return true; }
        // Relic candidates are islands with no shrine, meaning Shrine below zero, whose relic is
        // not yet taken. The nearest one in the ground plane is picked.
        if (text.Contains("echoes of the way out") && _isles.Count > 0)
        {
            var fresh = _isles.Where(i => i.Shrine < 0 && !_saga.RelicTaken(i.Id)).ToList();
            if (fresh.Count > 0)
            {
                var island = fresh.OrderBy(i => new Vector2(i.X - _camera.GlobalPosition.X, i.Z - _camera.GlobalPosition.Z).LengthSquared()).First();
                at = RelicPoint(island, IsleTop(island)) + Vector3.Up * 2f; name = "island relic"; return true;
            }
        }
        if (text.Contains("island") && _isles.Count > 0)
        {
            // Nearest island in plan, at an altitude above its crown
            var nearest = _isles.OrderBy(i => new Vector2(i.X - _camera.GlobalPosition.X, i.Z - _camera.GlobalPosition.Z).LengthSquared()).First();
            at = new Vector3(nearest.X, IsleTop(nearest) + 4f, nearest.Z);
            name = "island"; return true;
        }
        return false;
    }

    #endregion

    #region the saga

    // A saga model, or null where its file is missing.
    private static Node3D? LoadSaga(string name)
    {
        var path = $"res://Models/saga/{name}.glb";
        if (!ResourceLoader.Exists(path)) return null;
        // Each call instantiates a fresh copy, so every pylon and shrine owns its own node tree.
        return GD.Load<PackedScene>(path).Instantiate<Node3D>();
    }

    /// <summary>
    /// Builds the saga's props under one root. Pylons and shrines start at Nowhere with their
    /// lights at zero energy; halos and wings start hidden.
    /// </summary>
    private void BuildSaga()
    {
        _sagaRoot = new Node3D { Name = "Saga" };
        AddChild(_sagaRoot);
        BuildVesselHeart();

        _orbMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(0.75f, 0.3f, 1f, 1f),
            EmissionEnabled = true, Emission = new Color(0.8f, 0.35f, 1f, 1f), EmissionEnergyMultiplier = 3f,
        };
        // Four saga indices, each with three pylons and one shrine: 12 pylons and 4 shrines in
        // all.
        for (var s = 0; s < 4; s++)
        {
            for (var p = 0; p < 3; p++)
            {
                // If the model file is missing, a bare Node3D stands in, so rings and light are
                // still attached.
                var holder = LoadSaga("pylon") ?? new Node3D();
                holder.Name = $"Pylon{s}_{p}";
                holder.Position = Nowhere;
                _sagaRoot.AddChild(holder);
                // Each pylon gets its own material instance, so changing one pylon's emission
                // leaves the others as they are.
                var mat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.4f, 0.45f, 0.6f, 1f),
                    EmissionEnabled = true, Emission = new Color(0.4f, 0.9f, 1f, 1f), EmissionEnergyMultiplier = 0f,
                    Roughness = 0.1f, Metallic = 0.6f,
                };
                // Rings stack 0.42 apart starting at 0.7. For example, three rings sit at 0.70,
                // 1.12 and 1.54.
                for (var i = 0; i < Saga.Rings(s, p); i++)
                {
                    var ring = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.32f, OuterRadius = 0.4f, Rings = 20, RingSegments = 6 }, MaterialOverride = mat };
                    ring.Position = new Vector3(0f, 0.7f + i * 0.42f, 0f);
                    holder.AddChild(ring);
                }
                var pylonGlow = new OmniLight3D { Position = new Vector3(0f, 2.2f, 0f), LightColor = new Color(0.45f, 0.95f, 1f, 1f), LightEnergy = 0f, OmniRange = 5f };
                holder.AddChild(pylonGlow);
                // Each entry records the saga index and pylon index along with the node, material
                // and light, so they can be looked up later.
                _pylons.Add((s, p, holder, mat, pylonGlow));
            }
            var node = LoadSaga("shrine") ?? new Node3D();
            node.Name = $"Shrine{s}";
            // Held off-scene until first seen
            node.Position = Nowhere;
            var glow = new OmniLight3D { Name = "Glow", Position = new Vector3(0f, 1.6f, 0f), LightColor = new Color(1f, 0.55f, 0.8f, 1f), LightEnergy = 0f, OmniRange = 7f };
            node.AddChild(glow);
            _sagaRoot.AddChild(node);
            _shrines.Add((s, node));
        }

        // One halo and one set of wings is made per figure. All of them are added to the scene
        // itself, not to the figures.
        _haloMan = Halo(_man);
        _haloWoman = Halo(_woman);
        _wingsMan = Wings();
        _wingsWoman = Wings();

        MeshInstance3D Halo(Node3D figure)
        {
            var m = new MeshInstance3D { Name = "Halo", Mesh = new TorusMesh { InnerRadius = 0.2f, OuterRadius = 0.26f, Rings = 24, RingSegments = 6 } };
            m.MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1f, 0.95f, 0.7f, 1f),
                EmissionEnabled = true, Emission = new Color(1f, 0.9f, 0.6f, 1f), EmissionEnergyMultiplier = 3f,
            };
            m.Visible = false;
            m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // The halo hangs off the scene rather than the saga root, and casts no shadow.
            AddChild(m);
            return m;
        }
        Node3D Wings()
        {
            // Two translucent petals, one to each side, hidden until shown.
            var node = new Node3D { Name = "Wings", Visible = false };
            var mat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.5f, 0.32f, 0.85f, 0.6f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                EmissionEnabled = true, Emission = new Color(0.55f, 0.3f, 1f, 1f), EmissionEnergyMultiplier = 0.25f,
            };
            // The side value, -1 or +1, mirrors each petal's X offset and its Z tilt, so the left
            // and right pivots are symmetric.
            foreach (float side in new[] { -1f, 1f })
            {
                var pivot = new Node3D { Name = side < 0f ? "Left" : "Right" };
                var feather = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.4f, Height = 0.8f, RadialSegments = 12, Rings = 6 } };
                feather.MaterialOverride = mat;
                feather.Position = new Vector3(side * 0.42f, 0.12f, 0f);
                // The 0.06 Z scale flattens each sphere into a thin petal, and shadows are turned
                // off for it.
                feather.Scale = new Vector3(1f, 0.55f, 0.06f);
                feather.Rotation = new Vector3(0f, 0f, side * 0.5f);
                feather.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                pivot.AddChild(feather);
                // A second, tighter petal under each
                var quill = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.28f, Height = 0.56f, RadialSegments = 12, Rings = 6 } };
                quill.MaterialOverride = mat;
                quill.Position = new Vector3(side * 0.3f, -0.28f, 0f);
                quill.Scale = new Vector3(1f, 0.6f, 0.06f);
                quill.Rotation = new Vector3(0f, 0f, -side * 0.4f);
                quill.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                pivot.AddChild(quill);
                node.AddChild(pivot);
            }
            AddChild(node);
            return node;
        }
    }

    #endregion
}
