/*
 * Builds and positions the scene's visible world. BuildFigures fetches the scene's child nodes,
 * creates the hull meshes, build ghosts, rim lights, core, figures, rods, beads and mote hosts,
 * and ends with SyncHull. After that, PlaceWorld, PaintRifts and PlaceCreatures move motes, rifts
 * and the creature each call, reading the sea, loosh and simulation state and the shared _time and
 * _frame fields. SyncHull rebuilds the hull lattices only when a stamp of the simulation's counts
 * changes, and it shows a build ghost only when the aimed deck point yields a preview.
 * BuildFigures must run first, because the other methods use the nodes and materials it creates.
 */
using Godot;
using System.Collections.Generic;
using Zenrolix.Rules;

using Ness = Zenrolix.Rules.Zenrolix;

namespace Zenrolix;

/// <summary>The buildable ark above the endless water. This part builds the scene's figures,
/// materials and lights, and places the sea, the creature and the rifts.</summary>
public partial class SurvivalScene
{
    private void BuildFigures()
    {
        _spindle = GetNode<MeshInstance3D>("Spindle");
        _core = GetNode<MeshInstance3D>("Core");
        _man = GetNode<Node3D>("Man");
        // Only the woman shows at start; the man stays hidden here.
        _man.Visible = false;
        _woman = GetNode<Node3D>("Woman");
        _filament = GetNode<MeshInstance3D>("Filament");
        _affliction = GetNode<Node3D>("Affliction");

        _upAlbedo = new Color(0.9f, 0.88f, 1f, 1f);
        // The spindle and _shardsDown both use this one material object, so the skin, clearcoat,
        // rim and cull settings applied to _upMat reach both meshes.
        _upMat = ShardMaterial(_upAlbedo, 0.12f);
        // The up-face floor (and so the whole hull) wears the chosen skin.
        DreamFloor(_upMat, "checker", 0.5f);
        // A pearlescent floor: a clearcoat and a rim that halos the hull's silhouette.
        _upMat.ClearcoatEnabled = true; _upMat.Clearcoat = 0.6f; _upMat.ClearcoatRoughness = 0.15f;
        _upMat.RimEnabled = true; _upMat.Rim = 0.35f; _upMat.RimTint = 0.6f;
        _spindle.MaterialOverride = _upMat;

        // A child of the spindle, so it moves with the hull; SyncHull gives it the lattice built
        // with the flag set to true, the same flag the square ghost uses.
        _shardsDown = new MeshInstance3D { Name = "Joints" };
        _shardsDown.MaterialOverride = _upMat;
        _spindle.AddChild(_shardsDown);

        // The boundary starts hidden; the keel and the build ghosts hang off the spindle too.
        _boundary = new MeshInstance3D { Name = "Boundary" };
        _boundary.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.42f, 0.78f, 0.88f, 1f),
            Metallic = 0.25f, Roughness = 0.22f,
            EmissionEnabled = true,
            Emission = new Color(0.28f, 0.72f, 0.86f, 1f),
            EmissionEnergyMultiplier = 0.55f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _boundary.Visible = false;
        _spindle.AddChild(_boundary);

        _keel = new MeshInstance3D { Name = "Keel" };
        _keel.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.78f, 0.84f, 0.88f, 1f),
            Metallic = 0.62f, Roughness = 0.28f,
            EmissionEnabled = true,
            Emission = new Color(0.55f, 0.7f, 0.78f, 1f),
            EmissionEnergyMultiplier = 0.55f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _spindle.AddChild(_keel);

        _ghost = new MeshInstance3D { Name = "OpenPoints" };
        // Alpha 0.16 with alpha transparency draws the ghost as a faint glass outline of the piece
        // being placed.
        _ghost.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.45f, 0.7f, 0.8f, 0.16f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true,
            Emission = new Color(0.3f, 0.62f, 0.78f, 1f),
            EmissionEnergyMultiplier = 0.28f,
            Roughness = 0.4f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _spindle.AddChild(_ghost);

        _squareGhost = new MeshInstance3D { Name = "SquareGhost" };
        // The same material object as _ghost, not a copy, so a change to one ghost's material
        // shows on both.
        _squareGhost.MaterialOverride = _ghost.MaterialOverride;
        _spindle.AddChild(_squareGhost);

        // The worn hull: triangles and squares share one material.
        _wornMat = ShardMaterial(new Color(0.45f, 0.4f, 0.55f, 1f), 0.08f);
        // Replaces the dim blue-grey emission that ShardMaterial gives every shard with a darker
        // reddish tint for worn tiles.
        _wornMat.Emission = new Color(0.28f, 0.1f, 0.2f, 1f);
        DreamFloor(_wornMat, "marble", 0.35f);
        _worn = new MeshInstance3D { Name = "Worn", MaterialOverride = _wornMat };
        _wornSquares = new MeshInstance3D { Name = "WornSquares", MaterialOverride = _wornMat };
        _spindle.AddChild(_worn);
        _spindle.AddChild(_wornSquares);

        // Faces seen from the back must still draw, so the hull is not backface-culled.
        _upMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        _wornMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;

        // Rim lights ringing the hull: the first six go round it; the last two, brighter and
        // reaching further, sit at bow and stern.
        _rim = new OmniLight3D[8];
        for (int i = 0; i < _rim.Length; i++)
        {
            // Indices 6 and 7 are the bow and stern lights; SyncHull places them apart from the
            // ring of six. None of the eight casts shadows.
            bool bowOrStern = i >= 6;
            var omni = new OmniLight3D
            {
                Name = i switch { 6 => "BowLight", 7 => "SternLight", _ => $"Rim{i}" },
                LightColor = new Color(0.8f, 0.95f, 1f, 1f),
                LightEnergy = bowOrStern ? 3.2f : 2.15f, OmniRange = bowOrStern ? 14f : 8.5f, ShadowEnabled = false,
            };
            _spindle.AddChild(omni);
            _rim[i] = omni;
        }

        _core.Mesh = SpindleMesh.BuildCore();
        _coreMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.45f, 0.9f, 0.92f, 1f),
            EmissionEnabled = true,
            Emission = new Color(0.35f, 0.85f, 0.9f, 1f),
            EmissionEnergyMultiplier = 2.1f, Metallic = 0.4f, Roughness = 0.18f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _core.MaterialOverride = _coreMat;

        // Figures wear skin materials over their default colours.
        _manMat = SkinMaterial("man", new Color(1f,0.38f,0.78f,1f));
        _womanMat = SkinMaterial("woman", new Color(0.45f,0.9f,1f,1f));
        // MountFigure hands back the body and rig through out parameters, which are stored for
        // later use by other methods.
        MountFigure(_man, "res://Models/man.glb", _manMat, out _manBody, out _manRig);
        _man.SetMeta("figure", "man");
        MountFigure(_woman, "res://Models/woman.glb", _womanMat, out _womanBody, out _womanRig);
        _woman.SetMeta("figure", "woman");
        _woman.Rotation = new Vector3(0, -Mathf.Pi / 2, 0);
        // The woman turns a quarter turn about Y and stands at x = -1, z = 1/√3 ≈ 0.577, with her
        // height taken from StandHeight at that same point.
        _woman.Position = new Vector3(-1f, StandHeight(-1f, 1f / Mathf.Sqrt(3)), 1f / Mathf.Sqrt(3));

        _filament.Mesh = SpindleMesh.BuildFilament();
        // When the model file exists, the built filament mesh is cleared and the model is added as
        // a child instead, so only one of the two draws.
        if (ResourceLoader.Exists("res://Models/filament.glb"))
        {
            _filament.Mesh = null;
            _filament.AddChild(GD.Load<PackedScene>("res://Models/filament.glb").Instantiate<Node3D>());
        }
        _filament.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.55f, 0.95f, 0.88f, 1f),
            EmissionEnabled = true,
            Emission = new Color(0.3f, 0.95f, 0.82f, 1f),
            EmissionEnergyMultiplier = 1.5f, Roughness = 0.2f,
        };

        // The affliction node starts unrotated and hidden.
        _affliction.Rotation = Vector3.Zero;
        _affliction.Visible = false;

        _shark = MountZenrolix();

        // Loosh: the hook, the partner's hook and the tether are glowing rods, and the beads
        // are small glowing motes.
        _hook = Rod("Hook", new Color(0.7f, 0.9f, 0.86f, 1f));
        _partnerHook = Rod("PartnerHook", new Color(0.85f, 0.72f, 0.4f, 1f));
        _tether = Rod("Tether", new Color(0.95f, 0.58f, 0.78f, 1f));
        // Four beads, each with its own material, are parented to the scene rather than the
        // spindle, so they do not move with the hull.
        _beads = new MeshInstance3D[4];
        for (int i = 0; i < _beads.Length; i++)
        {
            _beads[i] = new MeshInstance3D { Name = $"LooshBead{i}", Mesh = SpindleMesh.BuildMote() };
            _beads[i].Visible = false;
            _beads[i].Scale = new Vector3(0.4f, 0.4f, 0.4f);
            _beads[i].CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            _beads[i].MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.95f, 0.62f, 0.78f, 1f),
                EmissionEnabled = true,
                Emission = new Color(1f, 0.45f, 0.7f, 1f),
                EmissionEnergyMultiplier = 1.8f, Roughness = 0.2f,
            };
            AddChild(_beads[i]);
        }
        // Rifts and isles get their own parent nodes; MakeDiamond adds each new rift under
        // _riftRoot.
        _riftRoot = new Node3D { Name = "Rifts" };
        AddChild(_riftRoot);
        _isleRoot = new Node3D { Name = "Isles" };
        AddChild(_isleRoot);

        // Three mote hosts, one per bucket that PlaceWorld sorts the sea's sparks into.
        _openMotes = Motes("OpenMotes", new Color(0.45f, 0.92f, 0.78f, 1f), new Color(0.2f, 0.85f, 0.7f, 1f));
        _shoreMotes = Motes("ShoreMotes", new Color(0.92f, 0.78f, 0.36f, 1f), new Color(0.85f, 0.55f, 0.16f, 1f));
        _ashMotes = Motes("AshMotes", new Color(0.78f, 0.66f, 0.9f, 1f), new Color(0.62f, 0.48f, 0.86f, 1f));

        // Builds the hull meshes and places the rim lights as soon as the stamp differs from the
        // stored one.
        SyncHull();
        // Seen from first light: the starting health must not read as an injury.
        _seenHealth = Me.Health;
    }

    /// <summary>
    /// Refreshes the isles first, then refills the spark list and sorts it into three buckets. Ash
    /// kind wins over shore, so an ash spark on the shore goes to the ash list; the other shore
    /// sparks go to the shore list; everything else is open water. The three lists are cleared and
    /// refilled on every call.
    /// </summary>
    private void PlaceWorld()
    {
        _sea.FillIsles(_isles);
        PlaceIsles();
        _sea.FillSparks(_time, _sparks);
        _openSparks.Clear();
        _shoreSparks.Clear();
        _ashSparks.Clear();
        foreach (var s in _sparks)
        {
            if (s.Kind == EtherSea.MoteKind.Ash) _ashSparks.Add(s);
            else if (s.Shore) _shoreSparks.Add(s);
            else _openSparks.Add(s);
        }
        // Scale factors per bucket: open water 1, shore 1.35, ash 0.85.
        Paint(_openMotes, _openSparks, 1f);
        Paint(_shoreMotes, _shoreSparks, 1.35f);
        // Ash motes draw smaller than the live ones.
        Paint(_ashMotes, _ashSparks, 0.85f);
    }

    /// <summary>
    /// Writes one transform per spark into the host's MultiMesh, so an empty list leaves zero
    /// instances and nothing draws.
    /// </summary>
    private static void Paint(MultiMeshInstance3D host, List<EtherSea.SparkView> sparks, float scale)
    {
        var multi = host.Multimesh;
        // The instance count is set only when it differs, because setting InstanceCount resizes
        // the instance buffer; every transform is rewritten below either way.
        if (multi.InstanceCount != sparks.Count) multi.InstanceCount = sparks.Count;
        // One uniform scale with no rotation, so every mote in a bucket has the same size and
        // orientation.
        var basis = Basis.Identity.Scaled(new Vector3(scale, scale, scale));
        for (int i = 0; i < sparks.Count; i++)
        {
            var s = sparks[i];
            multi.SetInstanceTransform(i, new Transform3D(basis, new Vector3(s.X, s.Y, s.Z)));
        }
    }

    /// <summary>Places the creature by its mood: circling the hull, hunting a figure,
    /// gnawing at a seam of the deck, or feasting far out above the water.</summary>
    private void PlaceCreatures()
    {
        var centre = _spindle.Position;
        // The default path circles the spindle at 0.35 rad/s. Its radius swings between 13 and 25
        // and its height between 3 and 11.
        float around = _time * 0.35f;
        float lead = 19f + Mathf.Sin(_time * 0.21f) * 6f;
        Vector3 at = centre + new Vector3(Mathf.Cos(around) * lead, 7f + Mathf.Sin(_time * 0.47f) * 4f, Mathf.Sin(around) * lead);
        Ness beast = _sim.Beast;
        // What the creature faces: the figure it is chasing, or the seam it gnaws on.
        // Null means it looks the way it is already heading.
        Vector3? face = null;
        float rate = 2.5f;

        switch (beast.Current)
        {
            case Ness.Mood.Hunting:
                // A TargetId of 1 chases the man; any other value chases the woman.
                var quarry = beast.TargetId == 1 ? _man.Position : _woman.Position;
                // Orbits the quarry at radius 5, 2.2 above it, moving faster than the default
                // circle.
                at = quarry + new Vector3(Mathf.Cos(_time * 0.9f) * 5f, 2.2f, Mathf.Sin(_time * 0.9f) * 5f);
                face = quarry;
                rate = 3f;
                break;
            case Ness.Mood.Gnawing:
                var snap = new Vector3(beast.GnawX, 0f, beast.GnawZ);
                // The unit direction from the origin out through the gnaw point. It falls back to
                // Forward when the point lies within 0.1 of the origin, because normalising a
                // near-zero vector there is not usable.
                var outward = snap.LengthSquared() > 0.01f ? snap.Normalized() : Vector3.Forward;
                var seam = DeckPoint(beast.GnawX, 0.2f, beast.GnawZ);
                var above = seam + outward * 3.6f + Vector3.Up * 2.4f;
                face = seam;
                // Moves from its circling path down to the seam as the next bite nears.
                float touch = 1f - Mathf.Clamp(beast.NextGnaw / Ness.GnawWindup, 0f, 1f);
                // With NextGnaw at half of GnawWindup, touch is 0.5, then 0.8 after the ×1.6, and
                // SmoothStep gives 0.896 of the way to the hover point. From touch 0.625 onward it
                // sits fully above the seam.
                at = at.Lerp(above, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, touch * 1.6f)));
                rate = 4f;
                break;
            case Ness.Mood.Recoiling:
                // Recoiling flies out to radius 70 at height 30 and eases slowly. Moods not listed
                // keep the default circle at rate 2.5.
                at = centre + new Vector3(Mathf.Cos(around) * 70f, 30f, Mathf.Sin(around) * 70f);
                rate = 1.2f;
                break;
        }

        // Ease toward the target at the mood's own rate; the first placement jumps straight there.
        Vector3 toward = _sharkPlaced ? _sharkAt.Lerp(at, 1f - Mathf.Exp(-rate * _frame)) : at;

        // StepCreature receives the already eased point and uses beast.Present to show or hide the
        // body.
        StepCreature(_shark, ref _sharkAt, ref _sharkPrev, ref _sharkPlaced, toward, beast.Present, face);
        AnimateZenrolix(beast);
    }

    /// <summary>Place one creature and turn it: toward what it faces, easing round, or else
    /// the way it is moving.</summary>
    private void StepCreature(Node3D body, ref Vector3 at, ref Vector3 prev, ref bool placed, Vector3 next, bool alive, Vector3? face = null)
    {
        // On the first call only the position is set and prev is seeded; rotation starts on the
        // next call, once a movement delta exists.
        at = next;
        body.Visible = alive;
        body.Position = next;
        if (!placed) { placed = true; prev = next; return; }

        Vector3 moved = next - prev;
        prev = next;
        // With something to face it eases round toward it; a body barely moving keeps its
        // last bearing.
        Vector3 aim;
        if (face != null)
        {
            aim = face.Value;
            var flat = new Vector3(aim.X - next.X, 0f, aim.Z - next.Z);
            if (flat.LengthSquared() > 0.01f)
            {
                // Atan2(-x, -z) is the yaw that points the body's -Z axis at the target in the XZ
                // plane. The turn eases at rate 4 and touches only the Y rotation.
                float toward = Mathf.Atan2(-flat.X, -flat.Z);
                body.Rotation = new Vector3(0f, Mathf.LerpAngle(body.Rotation.Y, toward, 1f - Mathf.Exp(-4f * _frame)), 0f);
            }
            // With a face target, movement never sets the bearing, even when the target is within
            // 0.1 horizontally and no turn happens.
            return;
        }
        // A step shorter than 0.02 (squared 0.0004) keeps the last bearing, so the body does not
        // jitter when nearly still.
        if (moved.LengthSquared() < 0.0004f) return;
        var dir = moved.Normalized();
        // When the direction is almost vertical, Right is used as the up vector, because LookAt
        // cannot use an up vector parallel to the view direction.
        var up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
        body.LookAt(next + dir, up);
    }

    private void SyncHull()
    {
        // The tile list is fetched on every call, but it is used only when the stamp changes.
        var tiles = _sim.Tiles();
        // Rebuild the hull only when its counts change.
        int stamp = System.HashCode.Combine(_sim.TileCount, _sim.SectionHealth, _sim.TriangleCount, _sim.SquareCount);
        if (_builtStamp != stamp)
        {
            _builtStamp = stamp;
            // The same tiles are built four times, with the flag false and then true. The last two
            // arguments are 0.66 to 1.01 for the bright material and 0 to 0.66 for the worn one.
            _spindle.Mesh = SpindleMesh.BuildLattice(tiles, false, 0f, 0.66f, 1.01f);
            _shardsDown.Mesh = SpindleMesh.BuildLattice(tiles, true, 0f, 0.66f, 1.01f);
            _worn.Mesh = SpindleMesh.BuildLattice(tiles, false, 0f, 0f, 0.66f);
            _wornSquares.Mesh = SpindleMesh.BuildLattice(tiles, true, 0f, 0f, 0.66f);

            // The rims follow the hull's span: six on a ring round it, one at the bow and
            // one at the stern.
            float rim = Mathf.Max(2.4f, _sim.Extent);
            for (int k = 0; k < 6; k++)
            {
                // Six ring lights, 60° apart, at height 1.25.
                float a = k * Mathf.Tau / 6;
                _rim[k].Position = new Vector3(Mathf.Cos(a) * rim, 1.25f, Mathf.Sin(a) * rim);
            }
            _rim[6].Position = new Vector3(0, 1.6f, rim * 0.58f);
            _rim[7].Position = new Vector3(0, 1.35f, -rim * 0.55f);
            GetNode<OmniLight3D>("KeyLight").OmniRange = 36f + rim;
            GetNode<OmniLight3D>("FillLight").OmniRange = 28f + rim;
        }

        // Both ghosts are hidden on every call and reshown only when all checks pass. Because the
        // checks short-circuit, PreviewAt runs only while building, with _piece 0 or 1, after
        // AimDeck finds a deck point. A _piece of 2 or more never shows a ghost.
        _ghost.Visible = false;
        _squareGhost.Visible = false;
        VoidSurvival.TileShape shape = default;
        if (Building && _piece < 2 && AimDeck(out var deckX, out var deckZ) &&
            _sim.PreviewAt(Me, _piece == 1, deckX, deckZ, out shape))
        {
            // The visible ghost's one-tile mesh is rebuilt on every call, so it follows the aim
            // point as it moves.
            if (_piece == 1)
            {
                _squareGhost.Visible = true;
                _squareGhost.Mesh = SpindleMesh.BuildLattice(new[] { shape }, true, 0.04f, 0f, 1.01f);
            }
            else
            {
                _ghost.Visible = true;
                _ghost.Mesh = SpindleMesh.BuildLattice(new[] { shape }, false, 0.04f, 0f, 1.01f);
            }
        }
    }

    private void PaintRifts()
    {
        // The node pool only grows; with 5 nodes and 3 rifts, nodes 3 and 4 are hidden rather than
        // freed and are reused when more rifts appear.
        _loosh.Fill(_rifts);
        while (_riftNodes.Count < _rifts.Count) _riftNodes.Add(MakeDiamond());
        for (int i = 0; i < _riftNodes.Count; i++)
        {
            bool live = i < _rifts.Count;
            var n = _riftNodes[i];
            n.Visible = live;
            if (!live) continue;
            var r = _rifts[i];
            // GlobalPosition places each rift at its world coordinates regardless of how _riftRoot
            // is placed.
            n.GlobalPosition = new Vector3(r.X, r.Y, r.Z);
            float s = r.Scale;
            n.Scale = new Vector3(s, s, s);
            // The spin advances at 0.6 rad/s, and adding the index offsets each rift's yaw so
            // neighbours do not turn in step.
            n.Rotation = new Vector3(0.2f, _time * 0.6f + i, 0.4f);
        }
    }

    private Node3D MakeDiamond()
    {
        // When the model file exists, each call instantiates a new copy of it; otherwise it builds
        // a diamond mesh with its own material. Either way the node goes under _riftRoot.
        if (ResourceLoader.Exists("res://Models/rift.glb"))
        {
            var diamond = GD.Load<PackedScene>("res://Models/rift.glb").Instantiate<Node3D>();
            _riftRoot.AddChild(diamond);
            return diamond;
        }
        var n = new MeshInstance3D { Name = "Diamond", Mesh = SpindleMesh.BuildDiamond() };
        n.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        n.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.9f, 0.36f, 0.58f, 1f),
            EmissionEnabled = true,
            Emission = new Color(1f, 0.42f, 0.68f, 1f),
            EmissionEnergyMultiplier = 1.6f, Roughness = 0.16f, Metallic = 0.35f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _riftRoot.AddChild(n);
        return n;
    }

    /// <summary>A rod of one segment standing between two points. Hidden when its life has
    /// run out or the two points nearly meet.</summary>
    private static void PlaceRod(MeshInstance3D rod, Vector3 from, Vector3 to, float life, float thickness = 0.035f)
    {
        // Life at or below zero hides the rod and skips all placement.
        rod.Visible = life > 0f;
        if (life <= 0f) return;
        var span = to - from;
        float len = span.Length();
        // Ends closer than 0.05 would give an unstable direction, so the rod hides instead.
        if (len < 0.05f) { rod.Visible = false; return; }
        // The rod is centred on the midpoint. LookAt aims its -Z axis at `to`, and scaling Z by
        // the span length stretches it along that axis, so it spans both ends.
        rod.Position = (from + to) * 0.5f;
        var axial = span / len;
        // When the rod is near vertical, Right is used as the up vector, because LookAt cannot
        // take an up vector parallel to the axis.
        var up = Mathf.Abs(axial.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
        rod.LookAt(to, up);
        rod.Scale = new Vector3(thickness, thickness, len);
    }

    private MeshInstance3D Creature(string name, Mesh mesh, Color albedo, Color emission)
    {
        // Each call makes a separate material and parents the mesh to the scene root.
        var m = new MeshInstance3D { Name = name, Mesh = mesh };
        m.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = albedo,
            Roughness = 0.42f, Metallic = 0.18f,
            EmissionEnabled = true,
            Emission = emission,
            EmissionEnergyMultiplier = 0.45f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        AddChild(m);
        return m;
    }

    private MeshInstance3D Rod(string name, Color color)
    {
        // Rods start hidden; PlaceRod shows them once given a positive life and a long enough
        // span.
        var m = new MeshInstance3D { Name = name, Mesh = SpindleMesh.BuildRod() };
        m.Visible = false;
        m.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = color,
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = 0.8f,
            Roughness = 0.3f,
        };
        AddChild(m);
        return m;
    }

    private MultiMeshInstance3D Motes(string name, Color albedo, Color emission)
    {
        var host = new MultiMeshInstance3D { Name = name };
        host.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        host.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = albedo,
            EmissionEnabled = true,
            Emission = emission,
            EmissionEnergyMultiplier = 1.1f,
            Roughness = 0.25f,
        };
        // The host starts with zero instances, so nothing draws until Paint fills it. Only the
        // host named "AshMotes" gets the ash mesh; any other name gets the ether mesh.
        host.Multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = MoteMesh(name == "AshMotes" ? "ash_mote" : "ether_mote"),
            InstanceCount = 0,
        };
        AddChild(host);
        return host;
    }

    /// <summary>
    /// Returns a new material on each call, so callers may change the emission, cull mode and skin
    /// without affecting other shards.
    /// </summary>
    private static StandardMaterial3D ShardMaterial(Color albedo, float metallic) => new()
    {
        AlbedoColor = albedo,
        Metallic = metallic,
        Roughness = 0.58f,
        EmissionEnabled = true,
        Emission = new Color(0.18f, 0.24f, 0.28f, 1f),
        EmissionEnergyMultiplier = 0.3f,
    };
}
