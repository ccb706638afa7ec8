using Godot;
using System;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    private void ThrowHook()
    {
        // The throw is ignored while diving, while a line is already held, while a hook is in
        // flight, or once Me is gone, so only one hook can exist at a time.
        if (_diving || HoldingLine || HookOut || Me.Gone) return;
        var dir = -_camera.GlobalBasis.Z;
        // The hook starts 0.4 ahead of the hand along the camera's forward axis (Godot cameras
        // look down -Z).
        _hookAt = Hand() + dir * 0.4f;
        // The launch velocity is HookThrow along the view plus HookLift straight up, so even a
        // level throw arcs up before gravity in StepHook brings it down.
        _hookSpeed = dir * HookThrow + Vector3.Up * HookLift;
        _hookFlight = HookFlight.Out;
        _sound.Play("tether", 0.6f, 0.15f, 1.3f, 0.04f);
        Cue("throw");
    }

    /// <summary>
    /// Clearing the flight state is enough: StepHook sees HookOut false on its next call and hides
    /// the head.
    /// </summary>
    private void DropHook() => _hookFlight = HookFlight.None;

    // The thrown hook: out in an arc until it lands or reaches its length, then
    // back to the hand; whatever it passes near gets tethered.
    private void StepHook(float dt)
    {
        // The head mesh is built lazily on the first step, so every later line can assume
        // _hookHead is not null.
        EnsureHookHead();
        // Leaving flight or starting a dive both reset the state and hide the head here, before
        // any sea sampling.
        if (!HookOut || _diving) { _hookFlight = HookFlight.None; _hookHead.Visible = false; return; }
        var hand = Hand();
        // The sea height is sampled at the old position first; the outbound branch samples it
        // again after moving so the landing test uses the height under the new position.
        var sea = Aether.Height(_hookAt.X, _hookAt.Z, _time);
        if (_hookFlight == HookFlight.Out)
        {
            // Simple ballistic step: gravity HookFall lowers the vertical speed, then the position
            // advances by the full velocity times dt.
            _hookSpeed.Y -= HookFall * dt;
            _hookAt += _hookSpeed * dt;
            // The reach is measured from the current hand, not from the throw point, so moving
            // while the hook flies changes when the 28 limit is hit.
            var flown = (_hookAt - hand).Length();
            sea = Aether.Height(_hookAt.X, _hookAt.Z, _time);
            // Outbound ends either by touching the surface (within 0.1 of it) or by reaching 28
            // units from the hand; both switch to the return leg.
            if (_hookAt.Y <= sea + 0.1f || flown >= 28f)
            {
                // A hook that sank below the surface in one step is lifted back to 0.1 above it.
                _hookAt.Y = Mathf.Max(_hookAt.Y, sea + 0.1f);
                _hookFlight = HookFlight.Back;
                // The splash sound plays only for a surface landing, not when the hook stops at
                // full length in the air.
                if (flown < 28f) _sound.Play("tether", 0.35f, 0.2f, 0.7f, 0.04f);
            }
        }
        else
        {
            // The return path is steered on the horizontal plane only; height is set separately
            // below.
            var toward = new Vector3(hand.X - _hookAt.X, 0f, hand.Z - _hookAt.Z);
            var flat = toward.Length();
            // The hook counts as caught once it is within 1.2 of the hand, measured on the
            // flat plane only. The divide on the next step relies on this early return, because
            // flat is never below 1.2 there.
            if (flat < 1.2f)
            {
                _hookFlight = HookFlight.None;
                _hookHead.Visible = false;
                return;
            }
            // Moves toward the hand at HookThrow * 0.75 per second, capped at the remaining
            // distance so it cannot overshoot in one step.
            _hookAt += toward / flat * Mathf.Min(flat, HookThrow * 0.75f * dt);
            // Within 3 units the hook rises from sea + 0.15 toward 0.4 below the hand; e.g. at
            // flat = 1.5 the lerp weight is 0.5, halfway between the two heights. Farther out it
            // skims at sea + 0.15.
            var height = flat < 3f ? Mathf.Lerp(hand.Y - 0.4f, sea + 0.15f, flat / 3f) : sea + 0.15f;
            _hookAt.Y = height;
        }
        // A target is checked every step in both phases, so the hook can catch something on the
        // way out or on the way back.
        if (HookTarget(_hookAt, out var point))
        {
            _hookFlight = HookFlight.None;
            _hookHead.Visible = false;
            // The tether is aimed along the direction from the hand to the caught point, not to
            // where the hook head is.
            Act(Verb.Tether, 0, (point - hand).Normalized());
            return;
        }
        // The line is drawn from the hand to the head; the beads are switched off while the hook
        // is out.
        _hookA = hand;
        _hookB = _hookAt;
        _hookTime = Mathf.Max(_hookTime, 0.05f);
        _showBeads = false;
        _hookHead.Visible = true;
        _hookHead.GlobalPosition = _hookAt;
        // Outbound the head faces along its velocity, and on return it faces away from the hand.
        var tumble = _hookFlight == HookFlight.Out ? _hookSpeed : _hookAt - hand;
        // LookAt cannot build a basis when the direction is zero or nearly parallel to the up
        // vector, so near-vertical or near-zero directions keep the previous orientation.
        if (tumble.LengthSquared() > 0.001f && Mathf.Abs(tumble.Normalized().Dot(Vector3.Up)) < 0.98f)
            _hookHead.LookAt(_hookAt + tumble, Vector3.Up);
    }

    /// <summary>
    /// Picks the closest catchable thing to a point: a sea spark within HookCatch, a rift within
    /// about 1.96 (3.84 squared), or drifting debris within 2.6 (6.76 squared). It returns false
    /// when none qualify, leaving target at zero.
    /// </summary>
    private bool HookTarget(Vector3 at, out Vector3 target)
    {
        target = Vector3.Zero;
        var best = float.MaxValue;
        // A spark from the sea is found first, and its squared distance d becomes the value to
        // beat. The rifts and debris below compare squared distances against it.
        if (_sea!.Nearest(at.X, at.Y, at.Z, HookCatch, _time, out var i, out var d) &&
            _sea.SparkAt(i, _time, out var x, out var y, out var z))
        {
            best = d;
            target = new Vector3(x, y, z);
        }
        foreach (var rift in _rifts)
        {
            var mark = new Vector3(rift.X, rift.Y, rift.Z);
            var dd = mark.DistanceSquaredTo(at);
            if (dd <= 3.84f && dd < best) { best = dd; target = mark; }
        }
        foreach (var piece in _sim!.Debris.All)
        {
            // Only drifting debris can be hooked; pieces in any other state are skipped.
            if (piece.State != DebrisState.Drifting) continue;
            var mark = new Vector3(piece.X, piece.Y, piece.Z);
            var dd = mark.DistanceSquaredTo(at);
            if (dd <= 6.76f && dd < best) { best = dd; target = mark; }
        }
        // best stays at float.MaxValue only when nothing was in range.
        return best < float.MaxValue;
    }

    private void EnsureHookHead()
    {
        // Built once and reused for every throw; it stays hidden between throws.
        if (_hookHead != null) return;
        var brass = new StandardMaterial3D
        {
            AlbedoColor = new Color(1, 0.8f, 0.35f),
            Metallic = 0.8f,
            Roughness = 0.2f,
            EmissionEnabled = true,
            Emission = new Color(1, 0.7f, 0.3f),
            EmissionEnergyMultiplier = 0.8f,
        };
        _hookHead = new Node3D { Name = "HookHead", Visible = false };
        // The cylinder is turned a quarter turn about X so its length lies along Z, matching the
        // axis LookAt aims along.
        var shaft = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.025f, BottomRadius = 0.025f, Height = 0.36f, RadialSegments = 8 },
            MaterialOverride = brass,
            Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f),
        };
        _hookHead.AddChild(shaft);
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.035f, OuterRadius = 0.06f, Rings = 12, RingSegments = 6 },
            MaterialOverride = brass,
            Position = new Vector3(0f, 0f, 0.2f),
            Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f),
        };
        _hookHead.AddChild(ring);
        // Three barbs spaced 120 degrees about the shaft axis, each tilted back from the front
        // end.
        for (var i = 0; i < 3; i++)
        {
            var barb = new Node3D { Rotation = new Vector3(0f, 0f, i * Mathf.Pi * 2f / 3f) };
            var fang = new MeshInstance3D
            {
                Mesh = new CylinderMesh
                    { TopRadius = 0f, BottomRadius = 0.022f, Height = 0.2f, RadialSegments = 6 },
                MaterialOverride = brass,
                Position = new Vector3(0f, 0.08f, -0.12f),
                Rotation = new Vector3(-0.9f, 0f, 0f),
            };
            barb.AddChild(fang);
            _hookHead.AddChild(barb);
        }
        AddChild(_hookHead);
    }

    /// <summary>
    /// Room geometry is placed relative to HostBase, and host positions are stored as offsets from
    /// it.
    /// </summary>
    private Vector3 RoomOrigin => HostBase;
    /// <summary>
    /// Indexing modulo the table length keeps any room kind within the layout table.
    /// </summary>
    private RoomLayout Layout => Layouts[_roomKind % Layouts.Length];

    /// <summary>
    /// Level 1 is the ledge; any other level stands on the floor at height 0.
    /// </summary>
    private float LevelHeight(int level) => level == 1 ? Layout.LedgeHeight : 0f;

    /// <summary>
    /// _hostPos is a 2D offset whose Y is world Z; the feet height is the level height plus the
    /// current hop.
    /// </summary>
    private Vector3 HostFeet() => RoomOrigin + new Vector3(
        _hostPos.X, LevelHeight(_hostLevel) + _hop, _hostPos.Y);

    /// <summary>
    /// Bounds are inclusive on both edges.
    /// </summary>
    private static bool Within(Vector2 min, Vector2 max, Vector2 at) =>
        at.X >= min.X && at.X <= max.X && at.Y >= min.Y && at.Y <= max.Y;

    private static Vector2 ClampTo(Vector2 min, Vector2 max, Vector2 at) =>
        new(Mathf.Clamp(at.X, min.X, max.X), Mathf.Clamp(at.Y, min.Y, max.Y));

    private void StepHost(Vector3 move)
    {
        // Time in the room accumulates per frame; TendHost uses it to hold back the exit for the
        // first 1.5 seconds.
        _hostTime += _frame;
        var layout = Layout;
        var next = _hostPos + new Vector2(move.X, move.Z);
        // On the ledge, a step that leaves the ledge area either drops to the floor (if still
        // inside the room) or is clamped back onto the ledge.
        if (_hostLevel == 1 && !Within(layout.LedgeMin, layout.LedgeMax, next))
        {
            if (Within(layout.Min, layout.Max, next))      // off the edge: drop down
            {
                _hostLevel = 0;
                // The ledge height is moved into the hop so the feet keep their height at the
                // moment of the drop; e.g. with a ledge height of 2 and a hop of 0, the level
                // becomes 0 and the hop becomes 2, so the feet stay at 2 and then fall.
                _hop += layout.LedgeHeight;
                _motor.Leave();
                _hostPos = next;
            }
            else _hostPos = ClampTo(layout.LedgeMin, layout.LedgeMax, next);
        }
        else _hostPos = _hostLevel == 1 ? next : ClampTo(layout.Min, layout.Max, next);
        _hop += move.Y;
        // The hop never goes below the floor of the current level; reaching it counts as landing.
        if (_hop <= 0f) { _hop = 0f; _motor.Land(); }
        StepPortals();
    }

    private void ShowRoomFor(byte kind, int seed, int key, DebrisField.Host? host)
    {
        // Calling again with the same key while a room exists does nothing, so this can run every
        // frame.
        if (_room != null && _roomKey == key) return;
        ClearRoom();
        _roomKey = key;
        // The kind is stored after the modulo so the switch and Layout agree; kind 4 and any kind
        // with no case of its own build the road.
        _roomKind = (byte)(kind % Layouts.Length);
        _room = new Node3D { Name = "Host", Position = RoomOrigin };
        AddChild(_room);
        // The room builders draw from a Random seeded here, so the same seed gives the same
        // choices in those builders.
        var rng = new Random(seed);
        switch (_roomKind)
        {
            case 0: BuildGallery(_room, rng); break;
            case 1: BuildBridge(_room, rng); break;
            case 2: BuildCarpet(_room, rng); break;
            case 3: BuildMotel(_room, rng); break;
            case 5: BuildMirrors(_room, rng); break;
            case 6: BuildBallroom(_room, rng); break;
            default: BuildRoad(_room, rng); break;
        }
        if (host != null && _roomKind == 5)
            Note("a hall of mirrors. E turns the mirror you stand by: bring the light into the heart");
        if (host != null && _roomKind == 6)
            Note("a ballroom, and a music box. watch the tiles it lights, then dance them in order");
        BuildExitTear(_room, Layout.Exit);
        BuildLedge(_room, _roomKind);
        // The three spots use Layout.Loot[0..2], so every layout needs at least three loot
        // positions.
        if (host == null)
        {
            // without a host the room still shows three small pickups
            for (var i = 0; i < 3; i++)
                _room.AddChild(LootNode(Supply.Glass, Layout.Loot[i], 0.55f));
        }
    }

    private void ClearRoom()
    {
        _room?.QueueFree();
        _room = null;
        // A key of -1 forces the next ShowRoomFor call to rebuild.
        _roomKey = -1;
        // The loot node map is cleared with the room because those nodes are freed along with it.
        _lootNodes.Clear();
    }

    private void TendHost(DebrisField.Host host)
    {
        if (_room == null) return;
        var layout = Layout;
        var foot = HostFeet();
        // Loot nodes are created lazily and keyed by loot id, so each item gets one node for as
        // long as the room exists.
        for (var i = 0; i < host.Loot.Count; i++)
        {
            var loot = host.Loot[i];
            if (!_lootNodes.TryGetValue(loot.Id, out var node))
            {
                node = LootNode(loot.Kind, LootSpot(host, i), 1f);
                _room.AddChild(node);
                _lootNodes[loot.Id] = node;
            }
            node.Visible = !loot.Taken;
            // _lootAsked makes each Take request one-shot per id, even while the server has not
            // yet marked the loot taken.
            if (loot.Taken || _lootAsked.Contains(loot.Id)) continue;
            // The ledge flag applies only when there are at least three loot items and this is the
            // ledge index; it is OR'd into the id sent with Take.
            var perched = host.Loot.Count >= 3 && i == LedgeIndex(host);
            // The prize cannot be picked up until PrizeOpen is true.
            if (i == PrizeIndex(host) && !PrizeOpen) continue;
            var at = node.GlobalPosition;
            // Pickup needs the feet within 1.1 horizontally and within 1.1 of one unit below the
            // node's height.
            if (new Vector2(at.X - foot.X, at.Z - foot.Z).Length() >= 1.1f ||
                Mathf.Abs(at.Y - 1f - foot.Y) >= 1.1f) continue;
            _lootAsked.Add(loot.Id);
            Act(Verb.Take, loot.Id | (perched ? LedgeTake : 0));
        }
        StepMirrors();
        StepBallroom();
        var exit = RoomOrigin + layout.Exit;
        // Surfacing is asked for once, only after 1.5 seconds in the room, on floor level, within
        // one unit of the exit on the horizontal plane.
        if (!_surfaceAsked && _hostTime > 1.5f && _hostLevel == 0 &&
            new Vector2(exit.X - foot.X, exit.Z - foot.Z).Length() < 1f)
        {
            _surfaceAsked = true;
            Act(Verb.Surface);
        }
    }

    private Node3D LootNode(Supply kind, Vector3 at, float scale)
    {
        // Keys have their own model; every other kind is built below.
        if (kind == Supply.Key) return KeyLootNode(at, scale);
        var root = new Node3D { Name = $"Loot{kind}", Position = at };
        Color color;
        Mesh mesh;
        float shrink;
        (color, mesh, shrink) = kind switch
        {
            Supply.Ether => (new Color(0.7f, 0.95f, 1f), (Mesh)SpindleMesh.BuildDiamond(), 0.45f),
            Supply.Loosh => (new Color(1f, 0.4f, 0.72f), SpindleMesh.BuildDiamond(), 0.5f),
            Supply.WayEcho => (new Color(1, 0.97f, 0.8f), new SphereMesh { Radius = 0.35f, Height = 0.7f }, 1f),
            _ => (new Color(1f, 0.78f, 0.3f), new SphereMesh { Radius = 0.25f, Height = 0.5f }, 1f),
        };
        var spin = new Node3D { Name = "Spin" };
        // The scale factor shrinks the whole model, e.g. 0.55 for the pickups in a room without a
        // host.
        spin.AddChild(Part(mesh, Gloss(color, 2.4f), Vector3.Zero, "", Vector3.One * shrink * scale));
        // WayEcho also gets a flat ring around its sphere.
        if (kind == Supply.WayEcho)
            spin.AddChild(Part(new TorusMesh { InnerRadius = 0.5f, OuterRadius = 0.58f },
                Gloss(color, 3f), Vector3.Zero, "", null, new Vector3(Mathf.Pi / 2f, 0f, 0f)));
        root.AddChild(spin);
        // The light energy scales with the model, so small pickups glow less.
        var glow = new OmniLight3D { LightColor = color, LightEnergy = 1.4f * scale, OmniRange = 4f };
        root.AddChild(glow);
        return root;
    }

    private void BuildExitTear(Node3D room, Vector3 at)
    {
        // the exit is a glowing ring, and inside it a window onto the back view
        room.AddChild(new MeshInstance3D
        {
            Name = "ExitTear",
            Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1.02f, Rings = 24, RingSegments = 6 },
            Position = at,
            Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f),
            Scale = new Vector3(0.75f, 1, 1.25f),
            MaterialOverride = Gloss(new Color(0.55f, 0.95f, 1f), 3f),
        });
        // The quad shows the back view render target; X is mirrored so the picture reads like a
        // window, and culling is off so both sides show it.
        room.AddChild(new MeshInstance3D
        {
            Name = "ExitWindow",
            Mesh = new QuadMesh { Size = new Vector2(1.4f, 2.2f) },
            Position = at,
            Scale = new Vector3(-1f, 1f, 1f),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoTexture = BackView().GetTexture(),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            },
        });
    }

    private SubViewport BackView()
    {
        // One viewport and camera are shared by every exit tear; they are created the first time
        // an exit is built.
        if (_backView != null) return _backView;
        _backView = new SubViewport { Name = "BackView", Size = new Vector2I(384, 600),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        AddChild(_backView);
        // Current makes this the camera that renders inside its own SubViewport.
        _backCam = new Camera3D { Name = "BackCam", Current = true, Fov = 60f, Far = 500f };
        _backView.AddChild(_backCam);
        return _backView;
    }

    private void PaintBackView()
    {
        if (_backView == null || _backCam == null) return;
        // The update mode is set on every call, so rendering stops as soon as the dive ends.
        _backView.RenderTargetUpdateMode = _diving ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        if (!_diving) return;
        // the back camera looks at the Spindle from where the dive began
        var focus = _spindle.GlobalPosition + Vector3.Up * 1.2f;
        var from = _spindle.GlobalPosition + _diveFrom + Vector3.Up * 1.5f;
        // The camera is moved only when the two points are more than 0.5 apart, since LookingAt
        // needs a direction that is not zero.
        if ((focus - from).LengthSquared() > 0.25f)
            _backCam.GlobalTransform = new Transform3D(Basis.LookingAt(focus - from), from);
    }
    private static StandardMaterial3D Textured(string name, Color fallback, float density, float glow = 0f)
    {
        // World triplanar mapping tiles the texture by world position at the given density, so
        // boxes of any size share one material without stretching.
        var material = new StandardMaterial3D
        {
            AlbedoColor = fallback,
            Roughness = 0.35f,
            Uv1Triplanar = true,
            Uv1WorldTriplanar = true,
            Uv1Scale = Vector3.One * density,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps,
        };
        var path = $"res://Textures/{name}.png";
        // When the texture file is absent, the fallback color stays as a plain material.
        if (ResourceLoader.Exists(path))
        {
            material.AlbedoTexture = GD.Load<Texture2D>(path);
            // With a texture loaded the tint is set to white so the texture shows its own colors.
            material.AlbedoColor = Colors.White;
            if (glow > 0f)
            {
                material.EmissionEnabled = true;
                // A positive glow makes the texture itself emissive.
                material.EmissionTexture = material.AlbedoTexture;
                material.EmissionEnergyMultiplier = glow;
            }
        }
        return material;
    }

    private static void Lamp(Node3D room, Vector3 at, Color color, float energy, float range) =>
        room.AddChild(new OmniLight3D { Position = at, LightColor = color, LightEnergy = energy, OmniRange = range });

    // A marble base with a face on top: eyes, nose and mouth on its -Z side.
    private static Node3D FacePillar(Color skin)
    {
        var post = new Node3D();
        post.AddChild(Part(new BoxMesh { Size = new Vector3(0.9f, 0.5f, 0.9f) },
            Textured("marble", new Color(0.8f, 0.8f, 0.82f), 0.25f), new Vector3(0f, 0.25f, 0f)));
        post.AddChild(Part(new BoxMesh { Size = new Vector3(0.75f, 1.7f, 0.3f) },
            Gloss(skin, 0.15f), new Vector3(0f, 1.35f, 0f)));
        var teeth = Gloss(new Color(0.95f, 0.95f, 0.9f));
        var socket = Gloss(new Color(0.03f, 0.02f, 0.02f));
        foreach (var x in new[] { -0.17f, 0.17f })
        {
            post.AddChild(Part(new SphereMesh { Radius = 0.11f, Height = 0.22f },
                teeth, new Vector3(x, 1.7f, -0.16f)));
            post.AddChild(Part(new SphereMesh { Radius = 0.05f, Height = 0.1f },
                socket, new Vector3(x, 1.7f, -0.25f)));
        }
        post.AddChild(Part(new BoxMesh { Size = new Vector3(0.12f, 0.45f, 0.18f) },
            Gloss(skin.Darkened(0.2f)), new Vector3(0f, 1.45f, -0.22f)));
        // The mouth is a sphere squashed into a wide flat shape.
        post.AddChild(Part(new SphereMesh { Radius = 0.15f, Height = 0.3f },
            Gloss(new Color(0.9f, 0.25f, 0.12f)), new Vector3(0f, 1.05f, -0.17f), "",
            new Vector3(1.6f, 0.5f, 0.6f)));
        return post;
    }

    // The gallery: checker floor, marble walls, framed pictures, faces on pillars.
    private void BuildGallery(Node3D room, Random rng)
    {
        // The floor is 17 deep centred at z = -6, reaching from z = 2.5 to -14.5, just in front of
        // the back wall at -14.6.
        room.AddChild(Part(new BoxMesh { Size = new Vector3(10f, 0.2f, 17f) },
            Textured("checker", new Color(0.85f, 0.85f, 0.85f), 0.5f), new Vector3(0, -0.1f, -6)));
        var wall = Textured("marble", new Color(0.55f, 0.56f, 0.6f), 0.25f);
        room.AddChild(Part(new BoxMesh { Size = new Vector3(0.3f, 4.5f, 17f) }, wall, new Vector3(-5.1f, 2.2f, -6)));
        room.AddChild(Part(new BoxMesh { Size = new Vector3(0.3f, 4.5f, 17f) }, wall, new Vector3(5.1f, 2.2f, -6)));
        room.AddChild(Part(new BoxMesh { Size = new Vector3(10f, 4.5f, 0.3f) }, wall, new Vector3(0, 2.2f, -14.6f)));
        // framed pictures along the side walls
        for (var i = 0; i < 4; i++)
        {
            // Pictures alternate left and right walls at z = -2, -5.2, -8.4 and -11.6.
            var z = -2f - i * 3.2f;
            var side = i % 2 == 0 ? -4.92f : 4.92f;
            room.AddChild(Part(new BoxMesh { Size = new Vector3(0.08f, 1.5f, 1.9f) },
                Gloss(new Color(0.85f, 0.65f, 0.2f), 0f, 0.7f), new Vector3(side, 2.3f, z)));
            // The inner panel sits slightly inward of its gold frame so it shows in front of it.
            room.AddChild(Part(new BoxMesh { Size = new Vector3(0.1f, 1.25f, 1.65f) },
                Textured(i % 2 == 0 ? "swirl" : "clouds", new Color(0.5f, 0.3f, 0.6f), 0.6f, 0.3f),
                new Vector3(side * 0.995f, 2.3f, z)));
        }
        var colors = new[] { new Color(0.2f, 0.65f, 0.3f), new Color(0.25f, 0.55f, 0.75f), new Color(0.75f, 0.35f, 0.65f) };
        foreach (var (x, z) in new[] { (-3f, -4f), (3f, -4f), (-3f, -8.5f), (3f, -8.5f), (0f, -12.5f) })
        {
            var post = FacePillar(colors[rng.Next(colors.Length)]);
            post.Position = new Vector3(x, 0f, z);
            // A half turn moves each face from -Z to +Z; side pillars are then turned a further
            // 0.6 radians so they face the centre line.
            post.Rotation = new Vector3(0, Mathf.Pi + (x == 0 ? 0f : x < 0 ? 0.6f : -0.6f), 0);
            room.AddChild(post);
        }
        Lamp(room, new Vector3(0, 3.8f, -3), new Color(1, 0.95f, 0.9f), 3f, 14f);
        Lamp(room, new Vector3(0, 3.8f, -10), new Color(0.9f, 0.9f, 1f), 3f, 14f);
    }
}
