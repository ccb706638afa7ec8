/*
 * Builds and animates the keyhole quest's 3D pieces and the overhead map panel for the survival
 * scene. PaintKeyhole is the per-call driver: each visual is created the first time `_saga` state
 * calls for it, then only shown, hidden, moved and turned from `_saga`, `_time` and `_diving`. It
 * ends in PaintWatcher, which poses the watcher's eye through Pose and fits the beam nodes made by
 * MakeBeam and FanMesh. TryTurnKey and KeyholeTarget read the same saga state to gate the key turn
 * and to pick a guidance point by matching the next step's text exactly. MountMap has to run
 * before MapOpen, ToggleMap or PaintMap, since they dereference `_map`.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Zenrolix;

using Rules;

public partial class SurvivalScene : Node3D
{
    bool MapOpen => _map.Visible;

    /// The key: a gold body with a pink gem; the bow pearls keep their own
    /// material. None of its pieces cast shadows.
    Node3D MakeKey(float size)
    {
        // When LoadSaga returns null, an empty Node3D stands in, so the wrapper below still exists
        // but shows nothing.
        Node3D k = LoadSaga("key") ?? new Node3D();
        var gold = new StandardMaterial3D
        {
            AlbedoColor = new Color(1.0f, 0.74f, 0.28f, 1f), Metallic = 0.85f, Roughness = 0.18f,
            EmissionEnabled = true, Emission = new Color(1.0f, 0.70f, 0.25f, 1f),
            EmissionEnergyMultiplier = 0.35f, RimEnabled = true, Rim = 0.4f,
        };
        var pink = new StandardMaterial3D
        {
            AlbedoColor = new Color(1.0f, 0.2f, 0.5f, 1f), Roughness = 0.05f,
            EmissionEnabled = true, Emission = new Color(1.0f, 0.25f, 0.55f, 1f),
            EmissionEnergyMultiplier = 1.2f,
        };
        // Passing owned = false matches MeshInstance3D descendants whether or not they have an
        // owner, so meshes inside the loaded model are found too.
        foreach (Node child in k.FindChildren("*", "MeshInstance3D", true, false))
        {
            var m = (MeshInstance3D)child;
            string nm = child.Name.ToString();
            // The name prefix picks the material: "Gem..." meshes get pink, "BowPearl..." meshes
            // keep their own, and every other mesh gets gold.
            if (nm.StartsWith("Gem")) m.MaterialOverride = pink;
            else if (!nm.StartsWith("BowPearl")) m.MaterialOverride = gold;
            m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        // The lift scales with size, so the key keeps the same proportion above the wrapper's
        // origin; for size 2.2 it is 0.374.
        k.Position = new Vector3(0f, 0.17f * size, 0f);
        k.Scale = Vector3.One * size;
        // Callers place and turn this wrapper, which leaves the inner offset and scale untouched.
        var node = new Node3D { Name = "Key" };
        node.AddChild(k);
        return node;
    }

    /// A key lying as loot: a spinning key under a warm light.
    Node3D KeyLootNode(Vector3 at, float scale)
    {
        var loot = new Node3D { Name = "LootKey", Position = at };
        // The key sits under its own Spin node, so turning that node rotates the key in place
        // without changing the loot's Position.
        var spin = new Node3D { Name = "Spin" };
        // At scale 1 the loot key is built at size 2.2, lifted 0.374 inside its wrapper.
        spin.AddChild(MakeKey(2.2f * scale));
        loot.AddChild(spin);
        var gl = new OmniLight3D
        {
            LightColor = new Color(1.0f, 0.78f, 0.35f, 1f),
            LightEnergy = 2.0f * scale, OmniRange = 5.0f,
        };
        loot.AddChild(gl);
        return loot;
    }

    /// <summary>
    /// Returns true only when the key is found but not yet used, the body holds it, and it stands
    /// within 8.5 units of the keyhole. Only then is _saga.TurnKey called to fill note; otherwise
    /// note stays empty.
    /// </summary>
    bool TryTurnKey(VoidSurvival.Body body, out string note)
    {
        note = "";
        if (!_saga.KeyFound || _saga.Unlocked || body.Id != _saga.KeyHolder) return false;
        // The keyhole's Y is discarded, so the reach test is horizontal only.
        _saga.KeyholePoint(_sim, out float kx, out float _, out float kz);
        // Example: a holder 6 units off in both X and Z is about 8.49 away and passes; at 6 and
        // 6.1 the distance is about 8.56 and it fails.
        if (new Vector2(body.X - kx, body.Z - kz).Length() > 8.5f) return false;
        _saga.TurnKey(_sim, body, out note);
        return true;
    }

    /// <summary>
    /// Picks a world point and label for the current quest step. A null next step becomes "", and
    /// any unmatched step returns false with a zero point and an empty name.
    /// </summary>
    bool KeyholeTarget(out Vector3 at, out string name)
    {
        at = Vector3.Zero; name = "";
        string step = _saga.NextStep(_sim)?.Text ?? "";
        // The comparison is exact, so the step text has to match this string character for
        // character.
        if (step == "find the key: a gold-lit clock drifts near the vessel. draw it in with the tether, tear it open (T) and dive (E). the key is inside")
        {
            var clock = _sim.Debris.Find(_sim.Debris.KeyPiece);
            // Even with the step matched, a missing clock piece yields no target.
            if (clock == null) return false;
            at = PiecePoint(clock) + Vector3.Up * 1.4f;
            // A Drifting clock still has to be drawn in; in any other state it is ready to tear and
            // dive.
            name = clock.State == DebrisState.Drifting ? "the key's clock: draw it in" : "the key's clock: tear it, dive";
            return true;
        }
        if (step == "carry the key to the keyhole (it comes to the vessel's edge) and turn it: E beside it")
        {
            at = KeyholeAt();
            // Players who do not hold the key see a plain "keyhole"; the holder sees "coming"
            // while KeyholeNear is below 1, then the turn prompt.
            name = _saga.KeyHolder != _myId ? "keyhole"
                 : _saga.KeyholeNear < 1f ? "keyhole: it is coming" : "keyhole: E to turn the key";
            return true;
        }
        return false;
    }

    /// The keyhole, the key in the holder's hand or at the carrier's side,
    /// and the marker over the key's clock.
    void PaintKeyhole()
    {
        // The keyhole hangs at the vessel's edge, bobbing and turned toward
        // the spindle.
        bool hangs = _saga.KeyholeHangs && !_diving;
        // Built once on the first frame it should hang; it is hidden rather than freed when it
        // stops hanging, including while diving.
        if (hangs && _keyhole == null)
        {
            _keyhole = MakeKeyhole();
            _keyhole.Name = "Keyhole";
            var glow = new OmniLight3D
            {
                Name = "Glow",
                Position = new Vector3(0f, -0.5f, 1.6f),
                LightColor = new Color(1.0f, 0.8f, 0.45f, 1f), LightEnergy = 3f, OmniRange = 9f,
            };
            _keyhole.AddChild(glow);
            _sagaRoot.AddChild(_keyhole);
        }
        if (_keyhole != null)
        {
            _keyhole.Visible = hangs;
            if (hangs)
            {
                // The keyhole bobs up to 0.25 above and below KeyholeAt, with a period of about 9
                // seconds (2π / 0.7).
                _keyhole.GlobalPosition = KeyholeAt() + Vector3.Up * 0.25f * Mathf.Sin(_time * 0.7f);
                // The spindle's point is flattened to the keyhole's height, so LookAt only yaws
                // it.
                Vector3 point = _spindle.GlobalPosition; point.Y = _keyhole.GlobalPosition.Y;
                // LookAt is skipped when the spindle lies within about 0.71 horizontally (√0.5),
                // where the look direction would be degenerate.
                if ((point - _keyhole.GlobalPosition).LengthSquared() > 0.5f)
                    _keyhole.LookAt(point, Vector3.Up, true);
                // Resets the model: lid rotations go to zero, rays are hidden because open is not
                // above 0.03, the pupil is at scale 1, and the eye is not turned.
                Pose(_keyhole, 0f, 1f, false, null);
            }
        }

        // The unlock, once: a flash and a sound at the watcher.
        if (_saga.Unlocked && !_unlockedSeen && _saga.Boss is { Kind: BossKind.Keyhole })
        {
            // The flash goes to the boss node when one exists, else to the keyhole point.
            FlashAt(_bossNode?.GlobalPosition ?? KeyholeAt());
            _sound.Play("build", 1.0f, 0.3f, 0.7f, 0.04f);
        }
        // _unlockedSeen follows Unlocked every call, so the flash fires on the first frame
        // Unlocked is true. If the boss is not the keyhole kind on that frame, the flash is
        // skipped for good.
        _unlockedSeen = _saga.Unlocked;

        // The holder sees the key in their own hand.
        bool inHand = _saga.KeyFound && !_saga.Unlocked && _saga.KeyHolder == _myId;
        // The in-hand key is parented to _handCam, so it follows the view; it sits below and left
        // of centre, 0.75 ahead.
        if (inHand && _keyInHand == null)
        {
            _keyInHand = MakeKey(0.32f);
            _keyInHand.Position = new Vector3(-0.42f, -0.26f, -0.75f);
            _handCam.AddChild(_keyInHand);
        }
        if (_keyInHand != null)
        {
            _keyInHand.Visible = inHand;
            // Small sine terms on X and Y make the held key sway at two different rates.
            _keyInHand.Rotation = new Vector3(0.25f + 0.05f * Mathf.Sin(_time * 1.3f),
                                              0.6f + 0.15f * Mathf.Sin(_time * 0.8f), 0.35f);
        }
        // Another player carries the key: it shows at their side.
        bool nearby = _saga.KeyFound && !_saga.Unlocked && _saga.KeyHolder != 0 && _saga.KeyHolder != _myId && !_saga.Parted;
        // A KeyHolder of 0 counts as no carrier, and a Parted saga also hides the carried key.
        if (nearby && _keyAtSide == null)
        {
            _keyAtSide = MakeKey(0.9f);
            var gl = new OmniLight3D
            {
                LightColor = new Color(1.0f, 0.8f, 0.4f, 1f),
                LightEnergy = 0.8f, OmniRange = 2.5f,
            };
            _keyAtSide.AddChild(gl);
            _sagaRoot.AddChild(_keyAtSide);
        }
        if (_keyAtSide != null)
        {
            // Holder id 1 maps to _man; any other id maps to _woman.
            Node3D carrier = _saga.KeyHolder == 1 ? _man : _woman;
            _keyAtSide.Visible = nearby && carrier.Visible;
            if (_keyAtSide.Visible)
            {
                // The offset is in the carrier's local space and goes through its full global
                // transform, so the key follows the carrier's turning and scale.
                _keyAtSide.GlobalPosition = carrier.GlobalTransform * new Vector3(0.38f, 1.05f, 0.15f);
                _keyAtSide.Rotation = new Vector3(0f, _time * 1.2f, 0.2f);
            }
        }

        // The key clock's marker: one ring over the drifting piece.
        DebrisField.Piece clock = _saga.NextStep(_sim)?.Text == "find the key: a gold-lit clock drifts near the vessel. draw it in with the tether, tear it open (T) and dive (E). the key is inside"
            ? _sim.Debris.Find(_sim.Debris.KeyPiece) : null;
        // clock stays null unless the next step is the find-the-key step, so the marker only
        // appears during that step.
        if (clock != null && _keyMarker == null)
        {
            _keyMarker = new Node3D { Name = "KeyClock" };
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1.0f, 0.8f, 0.35f, 1f),
                EmissionEnabled = true, Emission = new Color(1.0f, 0.75f, 0.30f, 1f),
                EmissionEnergyMultiplier = 2.0f,
            };
            // A thin torus, 1.55 to 1.65 in radius, with only 4 segments around its tube.
            var ring = new MeshInstance3D { Name = "Ring",
                Mesh = new TorusMesh { InnerRadius = 1.55f, OuterRadius = 1.65f, Rings = 40, RingSegments = 4 },
                MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _keyMarker.AddChild(ring);
            var gl = new OmniLight3D
            {
                LightColor = new Color(1.0f, 0.78f, 0.35f, 1f), LightEnergy = 3f, OmniRange = 7f,
            };
            _keyMarker.AddChild(gl);
            _sagaRoot.AddChild(_keyMarker);
        }
        if (_keyMarker != null)
        {
            // The marker is hidden, not freed, when there is no clock or the player is diving.
            _keyMarker.Visible = clock != null && !_diving;
            if (clock != null)
            {
                _keyMarker.GlobalPosition = PiecePoint(clock);
                // The tilt wobbles around 0.5 rad while the ring spins about Y at 0.9 rad/s.
                _keyMarker.Rotation = new Vector3(0.5f + 0.3f * Mathf.Sin(_time * 0.6f), _time * 0.9f, 0f);
            }
        }

        // The watcher's eye and its beam.
        PaintWatcher();
    }

    /// Poses an eye model: the top lid turns about local X by -pi/2*open and
    /// the bottom lid mirrors it, the rays lengthen with the opening and
    /// brighten while shining, the pupil scales with the dilation, and the
    /// eye turns toward a point within its forward half.
    void Pose(Node3D model, float open, float dilate, bool shining, Vector3? lookAt)
    {
        // The lids turn in opposite directions about X; at open 1 they reach -90° and +90°.
        if (model.FindChild("LidTop", true, false) is Node3D top) top.Rotation = new Vector3(-Mathf.Pi / 2f * open, 0f, 0f);
        if (model.FindChild("LidBottom", true, false) is Node3D bottom) bottom.Rotation = new Vector3(Mathf.Pi / 2f * open, 0f, 0f);
        var rays = model.FindChild("Rays", true, false) as Node3D;
        if (rays != null)
        {
            // Rays hide once open drops to 0.03 or less.
            rays.Visible = open > 0.03f;
            rays.Scale = new Vector3(1f, Mathf.Max(0.01f, open), 1f);    // rays lengthen as the lids open
            // Example: shining gives 2.6 for RayGold meshes and 3.38 for the others; not shining
            // gives 1.2 and 1.56.
            foreach (Node child in rays.FindChildren("*", "MeshInstance3D", true, false))
            {
                // Only ShaderMaterial overrides receive energy. RayGold meshes take the full
                // factor, the others are multiplied by 1.3.
                if (((MeshInstance3D)child).MaterialOverride is ShaderMaterial ray)
                    ray.SetShaderParameter("energy", (shining ? 2.6f : 1.2f)
                        * (child.Name.ToString().StartsWith("RayGold") ? 1f : 1.3f));
            }
        }
        var pupil = model.FindChild("Pupil", true, false) as Node3D;
        // Dilation widens the pupil in X and Y only; its depth stays 1.
        if (pupil != null) pupil.Scale = new Vector3(dilate, dilate, 1f);
        if (lookAt is Vector3 look && model.FindChild("Eye", true, false) is Node3D eye)
        {
            // The target direction is brought into the model's local frame using an
            // orthonormalized basis, so model scale does not skew it.
            var dir = (model.GlobalBasis.Orthonormalized().Inverse() * (look - eye.GlobalPosition)).Normalized();
            // Clamping local forward Z to at least 0.6 keeps the gaze in the front half; a target
            // straight to the side, (1,0,0), becomes (1,0,0.6)/1.166, about 59° off forward
            // instead of 90°.
            dir.Z = Mathf.Max(dir.Z, 0.6f);
            dir = dir.Normalized();
            // The look point is rebuilt in world space one unit from the eye along the clamped
            // direction.
            Vector3 point = eye.GlobalPosition + model.GlobalBasis.Orthonormalized() * dir;
            if ((point - eye.GlobalPosition).LengthSquared() > 1e-3f)
                eye.LookAt(point, model.GlobalBasis.Y.Normalized(), true);
        }
    }

    void PaintWatcher()
    {
        var boss = _saga.Boss;
        // The beam is shown only when a keyhole boss exists, its node is built, and _bossShown
        // says the keyhole boss is on screen.
        if (boss == null || boss.Kind != BossKind.Keyhole || _bossNode == null || _bossShown != BossKind.Keyhole)
        {
            HideBeam();
            return;
        }
        // The lids follow the boss's rise and shut when the eye contracts;
        // the pupil widens while dilated and pulses while charging.
        float target = boss.Eye == EyeState.Blink ? 0f : Mathf.Clamp(boss.Rise * 1.6f, 0f, 1f);
        // Closing moves at a fixed 6 per second, opening at 1.2 per second.
        _lidOpen = Mathf.MoveToward(_lidOpen, target, _frame * (target < _lidOpen ? 6f : 1.2f));
        // Not dilated gives 1; dilated and charging pulses 1.9 ± 0.15 at 14 rad/s; dilated
        // otherwise gives 2.1.
        float goal = !boss.Dilated ? 1f : boss.Charging ? 1.9f + 0.15f * Mathf.Sin(_time * 14f) : 2.1f;
        // The pupil moves toward its goal at 4 units per second of _frame.
        _dilate = Mathf.MoveToward(_dilate, goal, _frame * 4f);
        Vector3 mark = DeckPoint(boss.BeamX, 0.47f, boss.BeamZ);
        // While charging or shining the eye looks at the beam's mark,
        // otherwise at the camera.
        bool lured = boss.Charging || boss.Shining;
        Pose(_bossNode, _lidOpen, _dilate, boss.Shining, lured ? mark : _camera.GlobalPosition);
        // When neither charging nor shining, the eye still gets posed but the beam is hidden.
        if (!lured) { HideBeam(); return; }
        // MakeBeam sets the fan, pool, ring, spot and material together, so a null _watcherFan
        // means none of them exist yet.
        if (_watcherFan == null) MakeBeam();
        Vector3 origin = _bossNode.GlobalPosition;
        Vector3 rel = mark - origin;
        float reach = rel.Length();
        // The 0.01 floor keeps the division finite when the mark sits on the boss origin.
        Vector3 axis = rel / Mathf.Max(0.01f, reach);
        // The apex starts 1.98 (0.9 × 2.2) along the axis from the boss's origin.
        Vector3 apex = origin + axis * 0.9f * 2.2f,
                cover = -axis;
        // Example: a mark 10 away gives a cone length of 8.02; the length never drops below 0.5.
        float length = Mathf.Max(0.5f, reach - 0.9f * 2.2f);             // apex to the mark
        // The helper vector switches to Right when cover is near vertical, so the cross product
        // never degenerates.
        Vector3 ortho = cover.Cross(Mathf.Abs(cover.Y) < 0.95f ? Vector3.Up : Vector3.Right).Normalized();
        Vector3 normal = ortho.Cross(cover).Normalized();
        float wire = boss.Shining ? 2.6f : 0.35f;             // beam radius at the mark
        // FanMesh runs from y 0 down to y -1 with rim radius 1. With -axis × length as the Y
        // column, its -Y points along the axis and the rim lands on the mark with radius wire.
        _watcherFan.GlobalTransform = new Transform3D(new Basis(ortho * wire, cover * length, normal * wire), apex);
        _watcherFan.Visible = true;
        // This compares horizontal distance only. The beam drops to 0.18 of its energy while the
        // camera stands within wire + 0.6 of the mark.
        float gate = new Vector2(_camera.GlobalPosition.X - mark.X,
                                 _camera.GlobalPosition.Z - mark.Z).Length() < wire + 0.6f ? 0.18f : 1f;
        // Shining holds 1.3; charging flickers 0.5 ± 0.3 at 12 rad/s; both are then multiplied by
        // gate.
        _watcherMat.SetShaderParameter("energy", (boss.Shining ? 1.3f : 0.5f + 0.3f * Mathf.Sin(_time * 12f)) * gate);
        _watcherMat.SetShaderParameter("tail", boss.Shining ? 0.55f : 0.2f);
        _watcherRing.Visible = boss.Charging;
        _watcherRing.GlobalPosition = mark + Vector3.Up * 0.03f;
        // The charging ring pulses its size by ±6% at 10 rad/s.
        _watcherRing.Scale = Vector3.One * (1f + 0.06f * Mathf.Sin(_time * 10f));
        _watcherPool.Visible = boss.Shining;
        _watcherPool.GlobalPosition = mark + Vector3.Up * 0.02f;
        _watcherSpot.Visible = true;
        _watcherSpot.GlobalPosition = apex;
        // The spot is not turned when the mark is within 0.1 of the apex.
        if ((mark - apex).LengthSquared() > 0.01f)
            _watcherSpot.LookAt(mark, Mathf.Abs(axis.Y) < 0.95f ? Vector3.Up : Vector3.Right);
        // The spot reaches 6 units past the mark.
        _watcherSpot.SpotRange = reach + 6f;
        // The spot's half-angle covers 2.99 (2.6 × 1.15) at the cone's length; with a length of
        // 8.02 that is about 20.4°.
        _watcherSpot.SpotAngle = Mathf.RadToDeg(Mathf.Atan2(2.6f * 1.15f, length));
        _watcherSpot.LightEnergy = boss.Shining ? 5f : 1f;
    }

    void HideBeam()
    {
        // Nothing exists to hide until MakeBeam has run.
        if (_watcherFan == null) return;
        _watcherFan.Visible = _watcherPool.Visible = _watcherRing.Visible = _watcherSpot.Visible = false;
    }

    /// An open cone of unit height and radius, narrowed to a small ring at
    /// the apex; U runs around it, V from apex to rim.
    static ArrayMesh FanMesh(int sides = 40, float apex = 0.12f)
    {
        // Builds sides + 1 columns of two vertices each (apex ring at y 0, rim at y -1). The
        // repeated seam column lets U reach 1 without wrapping.
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        for (int i = 0; i <= sides; i++)
        {
            float angle = i * Mathf.Tau / sides;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            verts.Add(new Vector3(cos * apex, 0f, sin * apex));
            uvs.Add(new Vector2((float)i / sides, 0f));
            verts.Add(new Vector3(cos, -1f, sin));
            uvs.Add(new Vector2((float)i / sides, 1f));
        }
        for (int i = 0; i < sides; i++)
        {
            // Each strip between columns i and i+1 is two triangles; with 40 sides that is 82
            // vertices and 240 indices.
            int k = i * 2;
            indices.AddRange(new[] { k, k + 2, k + 1, k + 1, k + 2, k + 3 });
        }
        var arrays = new Godot.Collections.Array();
        // The array is sized to Mesh.ArrayType.Max, as AddSurfaceFromArrays expects; slots not set
        // here stay empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// The watcher's beam: the light cone, the pool it leaves while shining,
    /// the ring marking its aim while charging, and a spot light.
    void MakeBeam()
    {
        // The shader is loaded by resource path, and the fan starts hidden until PaintWatcher
        // first places it.
        _watcherMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/keyhole_light.gdshader") };
        _watcherMat.SetShaderParameter("bands", 18f);
        _watcherFan = new MeshInstance3D
        {
            Name = "WatcherLight", Mesh = FanMesh(40, 0.12f), MaterialOverride = _watcherMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
        };
        _sagaRoot.AddChild(_watcherFan);

        var poolMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            AlbedoColor = new Color(1.0f, 0.7f, 0.25f, 0.55f),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // The pool's radius of 2.6 equals the beam's shining radius at the mark.
        _watcherPool = new MeshInstance3D
        {
            Name = "WatcherPool",
            Mesh = new CylinderMesh { TopRadius = 2.6f, BottomRadius = 2.6f, Height = 0.02f, RadialSegments = 40, Rings = 1 },
            MaterialOverride = poolMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
        };
        _sagaRoot.AddChild(_watcherPool);

        var ringMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(1.0f, 0.85f, 0.4f, 0.9f),
            EmissionEnabled = true, Emission = new Color(1.0f, 0.8f, 0.3f, 1f),
            EmissionEnergyMultiplier = 2.5f,
        };
        // The ring's outer radius of 2.6 equals the shining beam radius, with a 0.14-wide band
        // inside it.
        _watcherRing = new MeshInstance3D
        {
            Name = "WatcherRing",
            Mesh = new TorusMesh { InnerRadius = 2.6f - 0.14f, OuterRadius = 2.6f, Rings = 48, RingSegments = 4 },
            MaterialOverride = ringMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
        };
        _sagaRoot.AddChild(_watcherRing);

        _watcherSpot = new SpotLight3D
        {
            Name = "WatcherSpot",
            LightColor = new Color(1.0f, 0.82f, 0.45f, 1f), ShadowEnabled = true,
            SpotAttenuation = 0.6f, Visible = false,
        };
        _sagaRoot.AddChild(_watcherSpot);
    }

    /// The map panel, centred on its own layer above the given one: a title,
    /// the drawn map, and a legend.
    void MountMap(CanvasLayer layer)
    {
        // MouseFilter Ignore lets clicks pass through the panel and its children.
        _map = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        StyleBoxFlat style = Flat(new Color(0.02f, 0.02f, 0.05f, 0.97f));
        style.SetCornerRadiusAll(10);
        style.SetContentMarginAll(14f);
        style.BorderColor = new Color(0.35f, 0.75f, 0.8f, 1f);
        style.SetBorderWidthAll(2);
        _map.AddThemeStyleboxOverride("panel", style);
        // Centred with ±330 offsets, the panel is a 660 × 660 box that grows evenly both ways if
        // its content needs more.
        _map.SetAnchorsPreset(Control.LayoutPreset.Center);
        _map.GrowHorizontal = Control.GrowDirection.Both;
        _map.GrowVertical = Control.GrowDirection.Both;
        _map.OffsetLeft = -330f;
        _map.OffsetRight = 330f;
        _map.OffsetTop = -330f;
        _map.OffsetBottom = 330f;
        // The map lives on its own CanvasLayer two above the given one, so it draws over that
        // layer.
        var mapLayer = new CanvasLayer { Name = "MapLayer", Layer = layer.Layer + 2 };
        AddChild(mapLayer);
        mapLayer.AddChild(_map);
        var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _map.AddChild(column);
        Label title = Text(20, Ink);
        title.Text = "the aether from above    (M closes)";
        title.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(title);
        // DrawMap draws the map whenever a redraw of this 620 × 560 canvas is queued.
        _mapCanvas = new Control { CustomMinimumSize = new Vector2(620f, 560f), MouseFilter = Control.MouseFilterEnum.Ignore };
        _mapCanvas.Draw += DrawMap;
        column.AddChild(_mapCanvas);
        Label legend = Text(13, Dim);
        legend.Text = "the vessel (pink)    islands: violet, ♥ while a relic waits, ✦ a shrine (gold once open)    teal arrow: the current    gold arrow: the sail";
        legend.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The legend's minimum width gives autowrap a width to break lines against.
        legend.CustomMinimumSize = new Vector2(620f, 0f);
        column.AddChild(legend);
    }

    void ToggleMap()
    {
        // Opening the map queues an immediate redraw, so it never shows a stale drawing.
        _map.Visible = !_map.Visible;
        if (_map.Visible) _mapCanvas.QueueRedraw();
    }

    void PaintMap()
    {
        // The canvas is redrawn on each call only while the map is open.
        if (_map.Visible) _mapCanvas.QueueRedraw();
    }
}
