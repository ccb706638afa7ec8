/*
 * Presents the debris field and its tear on top of the rule simulation in `_sim`. `BuildDebris`
 * creates the debris root, an offscreen viewport with its own camera, and a full-screen shader
 * rect; later per-frame calls use all of these. `StepDebris` advances the rules and routes their
 * messages. `PlaceDebris` keeps one node per piece and eases it toward its point. `StepTear` picks
 * a target, drives `_tear`, requests dives and seals through `Act`, then repaints the shader.
 * `SyncDive` flips `_diving` whenever the rules report a host for the local id, which ends a
 * pending dive request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// The standing height, the same everywhere.
    float StandHeight(float x, float z)
    {
        return 0.39f;
    }

    void Note(string text)
    {
        // An empty string leaves the current note and its timer untouched, so a blank message
        // cannot wipe a note that is still showing.
        if (text.Length == 0) return;
        _note = text;
        // Each new note replaces the old one and restarts the full 2.4 timer.
        _noteTime = 2.4f;
    }

    // --- world --------------------------------------------------------------

    void BuildDebris()
    {
        // Every piece node made in `PlaceDebris` hangs under this root.
        _debrisRoot = new Node3D { Name = "Debris" };
        AddChild(_debrisRoot);

        // A private viewport and camera render the room behind the tear.
        _tearView = new SubViewport
        {
            Name = "TearView",
            Size = new Vector2I(960, 540),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        };
        // The viewport starts with rendering disabled; `PaintTear` turns it on only while an
        // occupied piece's tear is drawn.
        _tearView.TransparentBg = false;
        AddChild(_tearView);
        // `Current` here makes this the camera of the sub-viewport, not of the main view.
        _tearCam = new Camera3D { Name = "TearCam", Current = true, Fov = 75f, Far = 400f };
        _tearView.AddChild(_tearCam);

        // The draw itself is a full-screen rect that ignores the mouse and is
        // hidden until a seam opens.
        _tearLayer = new CanvasLayer { Name = "Tear", Layer = 0 };
        AddChild(_tearLayer);
        _tearMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/tear.gdshader") };
        // The shader samples the viewport's texture, so what `_tearCam` sees appears inside the
        // tear.
        _tearMat.SetShaderParameter("host_tex", _tearView.GetTexture());
        _tearRect = new ColorRect
        {
            Name = "TearRect", Material = _tearMat,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        _tearRect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _tearLayer.AddChild(_tearRect);
    }

    void StepDebris(float dt)
    {
        var pose = _sea.PoseAt(_time);
        // The sea pose origin at `_time` is handed to the rules together with `dt`.
        _sim.Debris.Step(_sim, pose.OriginX, pose.OriginY, pose.OriginZ, dt, _time);
        while (_sim.Debris.TryEvent(out int who, out string text)) Tell(who, text);
    }

    void Tell(int who, string text)
    {
        // Messages for the local player become a note. A host forwards other players' messages by
        // RPC only to peers in `_readyPeers`; any other messages are dropped.
        if (who == _myId) { Note(text); return; }
        if (_net.Current == NetSession.Mode.Host && _readyPeers.Contains(who))
            RpcId(who, MethodName.Told, text);
    }

    /// A debris piece's point, bobbing gently.  Parked pieces ride with the
    /// sea's pose.
    Vector3 PiecePoint(DebrisField.Piece piece)
    {
        // Parked pieces store offsets from the sea pose origin and bob 0.12 at 1.1 rad/s. Other
        // pieces use world coordinates and bob 0.3 at 0.7 rad/s. `Id` shifts the phase so pieces
        // don't bob in step; for example, `Id` 3 at time 0 gives `sin(3)` ≈ 0.141, a 0.017 lift
        // when parked.
        if (piece.State == DebrisState.Parked)
        {
            var pose = _sea.PoseAt(_time);
            return new Vector3(
                pose.OriginX + piece.X,
                pose.OriginY + piece.Y + MathF.Sin(_time * 1.1f + piece.Id) * 0.12f,
                pose.OriginZ + piece.Z);
        }
        return new Vector3(
            piece.X,
            piece.Y + MathF.Sin(_time * 0.7f + piece.Id) * 0.3f,
            piece.Z);
    }

    void PlaceDebris()
    {
        // Ids found this frame; anything in `_debrisNodes` not seen is freed below.
        var seen = new HashSet<int>();
        foreach (var piece in _sim.Debris.All)
        {
            seen.Add(piece.Id);
            var target = PiecePoint(piece);
            if (!_debrisNodes.TryGetValue(piece.Id, out Node3D node))
            {
                node = MakeDebris(piece);
                _debrisRoot.AddChild(node);
                _debrisNodes[piece.Id] = node;
                // Snapping avoids a visible glide from the origin on the first frame.
                node.Position = target;          // a new one appears where the rules put it
            }
            float rate = piece.State == DebrisState.Parked ? 8f : 6f;
            // The weight `1 - exp(-rate*frame)` keeps easing independent of frame rate: at rate 8
            // and a 1/60 frame it is about 0.125, so roughly an eighth of the remaining gap closes
            // each frame.
            node.Position = node.Position.Lerp(target, 1f - MathF.Exp(-rate * _frame));

            // Drifting pieces spin slowly and tumble about X. Other pieces spin faster while their
            // X and Z tilt eases back to zero with weight `frame*3`.
            node.RotateY(_frame * (piece.State == DebrisState.Drifting ? 0.25f : 0.6f));
            if (piece.State == DebrisState.Drifting)
                node.RotateX(_frame * 0.1f);
            else
                node.Rotation = new Vector3(
                    Mathf.LerpAngle(node.Rotation.X, 0f, _frame * 3f),
                    node.Rotation.Y,
                    Mathf.LerpAngle(node.Rotation.Z, 0f, _frame * 3f));
        }

        // `ToList` copies the stale keys first, because removing from a dictionary while
        // enumerating its keys would throw.
        foreach (int id in _debrisNodes.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            _debrisNodes[id].QueueFree();
            _debrisNodes.Remove(id);
        }
    }

    /// Standing, childlike pictures of things.  Glb first, shapes as backup.
    Node3D MakeDebris(DebrisField.Piece piece)
    {
        // The model path is built from the lower-case shape name; if no such resource exists, a
        // primitive is built instead.
        string glb = "res://Models/debris/" + piece.Shape.ToString().ToLowerInvariant() + ".glb";
        Node3D graphic = ResourceLoader.Exists(glb)
            ? GD.Load<PackedScene>(glb).Instantiate<Node3D>()
            : DebrisPrimitive(piece.Shape);

        // The holder carries the piece id in its name and keeps the aura beside the graphic
        // without touching the graphic's transform.
        var holder = new Node3D { Name = $"Debris{piece.Id}" };
        holder.AddChild(graphic);

        // Sealed pieces wear a faint tint so "keeper" reads at a glance.
        if (piece.Sealed)
        {
            // A large, nearly clear sphere with front faces culled, so only its inner side draws.
            var aura = new MeshInstance3D
            {
                Name = "Aura",
                Mesh = new SphereMesh { Radius = 1.25f, Height = 2.5f, RadialSegments = 14, Rings = 8 },
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.55f, 0.85f, 1f, 0.09f),
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Front,
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            holder.AddChild(aura);
        }
        return holder;
    }

    /// Simple standing shapes, so the debris scene can never be short one.
    static Node3D DebrisPrimitive(DebrisShape shape)
    {
        // Each shape is assembled from a few meshes around the local origin; the `Part` and
        // `Gloss` arguments are passed as given.
        var root = new Node3D();
        switch (shape)
        {
            case DebrisShape.Teapot:
                var red = Gloss(new Color(0.85f, 0.08f, 0.1f), 0.2f);
                root.AddChild(Part(new SphereMesh { Radius = 0.55f, Height = 0.9f }, red, Vector3.Zero));
                root.AddChild(Part(new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.14f, Height = 0.7f }, red, new Vector3(0.6f, 0.1f, 0f), "", null, new Vector3(0f, 0f, -0.9f)));
                root.AddChild(Part(new TorusMesh { InnerRadius = 0.18f, OuterRadius = 0.27f }, red, new Vector3(-0.58f, 0.05f, 0f), "", null, new Vector3(Mathf.Pi / 2f, 0f, 0f)));
                root.AddChild(Part(new SphereMesh { Radius = 0.1f, Height = 0.2f }, red, new Vector3(0f, 0.5f, 0f)));
                break;
            case DebrisShape.Duck:
                var yellow = Gloss(new Color(1f, 0.85f, 0.1f), 0.2f);
                root.AddChild(Part(new SphereMesh { Radius = 0.5f, Height = 0.8f }, yellow, Vector3.Zero, "", new Vector3(1.2f, 1f, 1f)));
                root.AddChild(Part(new SphereMesh { Radius = 0.3f, Height = 0.6f }, yellow, new Vector3(0.35f, 0.55f, 0f)));
                root.AddChild(Part(new CylinderMesh { TopRadius = 0f, BottomRadius = 0.12f, Height = 0.3f },
                    Gloss(new Color(1f, 0.45f, 0.05f), 0f), new Vector3(0.7f, 0.5f, 0f), "", null, new Vector3(0f, 0f, -Mathf.Pi / 2f)));
                break;
            case DebrisShape.Pawn:
                var yolk = Gloss(new Color(0.15f, 0.8f, 0.85f), 0.25f);
                root.AddChild(Part(new CylinderMesh { TopRadius = 0.35f, BottomRadius = 0.45f, Height = 0.25f }, yolk, new Vector3(0f, -0.55f, 0f)));
                root.AddChild(Part(new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.32f, Height = 0.7f }, yolk, new Vector3(0f, -0.1f, 0f)));
                root.AddChild(Part(new SphereMesh { Radius = 0.26f, Height = 0.52f }, yolk, new Vector3(0f, 0.42f, 0f)));
                break;
            case DebrisShape.Door:
                root.AddChild(Part(new BoxMesh { Size = new Vector3(0.9f, 1.9f, 0.12f) }, Gloss(new Color(0.55f, 0.28f, 0.12f), 0f), Vector3.Zero));
                root.AddChild(Part(new SphereMesh { Radius = 0.06f, Height = 0.12f }, Gloss(new Color(1f, 0.8f, 0.2f), 0.4f, 0.9f), new Vector3(0.32f, 0f, -0.1f)));
                break;
            case DebrisShape.Television:
                root.AddChild(Part(new BoxMesh { Size = new Vector3(1.1f, 0.85f, 0.8f) }, Gloss(new Color(0.35f, 0.33f, 0.38f), 0f), Vector3.Zero));
                root.AddChild(Part(new BoxMesh { Size = new Vector3(0.82f, 0.6f, 0.04f) }, Gloss(new Color(0.25f, 0.55f, 1f), 1.6f), new Vector3(0f, 0.02f, -0.41f)));
                break;
            // Any shape without its own case gets this pink seat, back and four legs.
            default:
                var pink = Gloss(new Color(1f, 0.45f, 0.7f), 0.2f);
                root.AddChild(Part(new BoxMesh { Size = new Vector3(0.8f, 0.1f, 0.8f) }, pink, Vector3.Zero));
                root.AddChild(Part(new BoxMesh { Size = new Vector3(0.8f, 0.9f, 0.1f) }, pink, new Vector3(0f, 0.5f, 0.35f)));
                // One leg goes at each corner, ±0.35 on X and Z.
                foreach (var (px, pz) in new[] { (-0.35f, -0.35f), (0.35f, -0.35f), (-0.35f, 0.35f), (0.35f, 0.35f) })
                    root.AddChild(Part(new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.04f, Height = 0.6f }, pink, new Vector3(px, -0.33f, pz)));
                break;
        }
        return root;
    }

    // --- the tear -----------------------------------------------------------

    /// The piece the tear would open: the one already held, else the best one
    /// within reach ahead of the camera.
    DebrisField.Piece TearTarget()
    {
        // A held target is kept only while it is still Parked; otherwise a fresh one is picked.
        if (_tearTarget >= 0)
        {
            // The held piece may have been removed (`Find` then gives null) or may have left
            // `Parked`; either way a new search follows.
            var held = _sim.Debris.Find(_tearTarget);
            if (held != null && held.State == DebrisState.Parked) return held;
        }

        var origin = _camera.GlobalPosition;
        // The camera looks down its negative Z axis.
        var ahead = -_camera.GlobalBasis.Z;
        DebrisField.Piece best = null;
        float bestScore = float.MinValue;
        foreach (var piece in _sim.Debris.All)
        {
            if (piece.State != DebrisState.Parked) continue;
            var to = PiecePoint(piece) - origin;
            float distance = to.Length();
            if (distance > TearReach) continue;

            float facing = to.Normalized().Dot(ahead);
            // A piece outside the cone is skipped unless it is within `TearNear`, so a very close
            // piece can be chosen even when the camera is not facing it.
            if (facing < TearCone && distance > TearNear) continue;
            // Facing counts 4 and each unit of distance costs 0.25. For example, a dead-ahead
            // piece at 4 units scores 3.0, while one at facing 0.9 and 1 unit scores 3.35 and
            // wins.
            float score = facing * 4f - distance * 0.25f;

            if (score > bestScore) { bestScore = score; best = piece; }
        }
        // Null when no parked piece qualifies.
        return best;
    }

    string TearHint()
    {
        // The hint shows only while a tear is not closed, the tear tool is held, or the tear
        // action is pressed.
        if (_tear.Closed && HeldTool != Tool.Tear && !Input.IsActionPressed("tear")) return "";

        var target = _tearTarget >= 0 ? _sim.Debris.Find(_tearTarget) : null;
        if (target == null)
            return HeldTool != Tool.Tear ? ""
                : "tear: hold click (or T) near a humming piece you have drawn in";
        // Committing is checked first, because a committing tear may also count as open.
        if (_tear.Committing) return "through...";
        if (!_tear.Open) return "pull it open...";
        return target.Occupied
            ? $"something is in there.    E dive ({_sim.DiveToll} loosh)    let go to seal"
            : "it is empty.    let go and it crumbles to glass";
    }

    void StepTear(bool paused)
    {
        // Pulling needs no pause, no open sheet and no dive, plus one of three inputs: the demo
        // hold, the tear action, or a left click with the tear tool while the mouse is captured.
        bool pulling = !paused && !SheetOpen && !_diving
            && (_demoHold || Input.IsActionPressed("tear")
                || (HeldTool == Tool.Tear && Input.MouseMode == Input.MouseModeEnum.Captured
                    && Input.IsMouseButtonPressed(MouseButton.Left)));

        // A new target is chosen only once the last one has closed again.
        if (_tear.Closed && !_tear.Committing)
        {
            // Targets are picked only while pulling; otherwise the id falls back to -1.
            var target = pulling ? TearTarget() : null;
            _tearTarget = target != null ? target.Id : -1;
        }

        var piece = _tearTarget >= 0 ? _sim.Debris.Find(_tearTarget) : null;
        // While committing, the id is kept even if the piece is gone, so the dive request below
        // still carries it.
        if (piece == null && !_tear.Committing) _tearTarget = -1;

        // Read before `Step`, so a release just after the peak is still seen this frame.
        bool wasPeak = _tear.Peaked;
        // With no piece, the tear is stepped as not pulled.
        _tear.Step(pulling && piece != null, _frame);

        if (piece != null && _tear.Open && !_tear.Committing && !paused
            && Input.IsActionJustPressed("gather"))
        {
            // On a successful commit, the piece's offset from the spindle is stored in
            // `_diveFrom`.
            if (!piece.Occupied)
                Note("it is empty inside");
            else if (_sim.Loosh < _sim.DiveToll)
                Note($"the dive costs {_sim.DiveToll} loosh");
            else if (_tear.TryCommit())
                _diveFrom = PiecePoint(piece) - _spindle.Position;
        }
        // Fully open, the dive is asked for once; the answer gets two seconds.
        if (_tear.Full && !_tearAsked) { _tearAsked = true; _tearWait = 2f; Act(Verb.Dive, _tearTarget); }
        // The request waits until `SyncDive` sets `_diving` or two seconds pass, about 120 frames
        // at 60 fps. Either way the tear and target are cleared.
        if (_tearAsked)
        {
            _tearWait -= _frame;
            if (_diving || _tearWait <= 0f) { _tearAsked = false; _tear.Reset(); _tearTarget = -1; }
        }

        // letting go sews it back, exactly where it came from
        if (!pulling && wasPeak && piece != null && !piece.Occupied && !_tear.Committing)
        {
            // Only an empty piece is sealed on release after the peak; an occupied one just has
            // its tear reset in the branch below.
            Act(Verb.Seal, piece.Id);
            _tear.Reset();
            _tearTarget = -1;
        }
        else if (!pulling && wasPeak && !_tear.Committing)
            _tear.Reset();

        // Painting runs every call, so the rect is hidden once the tear shuts.
        PaintTear(piece);
    }

    /// Feed the picture to the fabric.  Only drawn while a seam is actually open,
    /// so the rest of the time the shader never runs.
    void PaintTear(DebrisField.Piece piece)
    {
        // Below 0.001 the tear counts as closed, and the rect is hidden.
        bool drawn = _tear.Amount > 0.001f;
        _tearRect.Visible = drawn;
        _tearView.RenderTargetUpdateMode = drawn && piece != null && piece.Occupied
            ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        if (!drawn) return;

        var size = GetViewport().GetVisibleRect().Size;
        var centre = new Vector2(0.5f, 0.5f);
        if (piece != null)
        {
            var point = PiecePoint(piece);
            // A point behind the camera keeps the screen centre. Otherwise the pixel position is
            // divided by the screen size to get a 0..1 coordinate.
            if (!_camera.IsPositionBehind(point))
                centre = _camera.UnprojectPosition(point) / size;
            if (piece.Occupied) ShowRoomFor(piece.Room, piece.Seed, piece.Id, null);

            // The room camera copies the main camera's orientation but stands at `RoomOrigin +
            // RoomEye`, so the room inside turns with the player's look.
            _tearCam.GlobalTransform = new Transform3D(
                _camera.GlobalBasis, RoomOrigin + RoomEye);
            _tearCam.Fov = _camera.Fov;
            // The room renders at 60% of screen size, at least 320×180; 1920×1080 gives 1152×648.
            var viewSize = new Vector2I(Mathf.Max(320, (int)(size.X * 0.6f)),
                                        Mathf.Max(180, (int)(size.Y * 0.6f)));
            // Size is assigned only when it differs.
            if (_tearView.Size != viewSize) _tearView.Size = viewSize;
        }

        // The centre follows the piece until `amount` reaches 0.66 and then moves linearly to
        // mid-screen by 1. For example, `amount` 0.83 puts it halfway between the piece and the
        // middle.
        _tearMat.SetShaderParameter("amount", _tear.Amount);
        // It grows towards the middle of the screen as it opens, not from a corner.
        _tearMat.SetShaderParameter("centre", centre.Lerp(new Vector2(0.5f, 0.5f),
            Mathf.Max(0f, _tear.Amount - 0.66f) / (1f - 0.66f)));
        _tearMat.SetShaderParameter("aspect", size.X / Mathf.Max(1f, size.Y));
        _tearMat.SetShaderParameter("seed", (float)(_tearTarget % 97));
        _tearMat.SetShaderParameter("occupied", piece != null && piece.Occupied ? 1f : 0f);
        _tearMat.SetShaderParameter("time_s", _time);
        // Matches the 0.66 threshold used for the centre blend above.
        _tearMat.SetShaderParameter("window", 0.66f);
    }

    // --- the dive -----------------------------------------------------------

    /// Follow the rules into and out of a host, and tend it while inside.
    void SyncDive()
    {
        // The rules decide whether the local body is inside a host; `_diving` only mirrors that,
        // switching on a change.
        var host = _sim.Debris.HostOf(_myId);

        if (host != null && !_diving) EnterHost(host);
        else if (host == null && _diving) ExitHost();

        if (_diving && host != null) TendHost(host);
    }

    /// Step into a host's room.
    void EnterHost(DebrisField.Host host)
    {
        // Entry clears tear, deck, hook, grab and bead state, so nothing from the surface carries
        // into the room.
        _diving = true;
        _sheet = false;
        _tear.Clear();
        _tearAsked = false;
        _tearTarget = -1;
        _offDeck = false;
        _onDock = false;
        _adrift = 0f;
        _holdTime = 0f;
        _hookTime = 0f;
        _showBeads = false;
        _grabs.Remove(_myId);
        _emerge = 1f;
        ResetPortals();
        _sound.Play("dive", 1f, 0.5f, 1f, 0.04f);
        ClearRoom();
        ShowRoomFor(host.Room, host.Seed, host.Id, host);        // the heart, not the spindle
        // The walking position starts at the room eye's X and Z.
        _hostPos = new Vector2(RoomEye.X, RoomEye.Z);
        _hostTime = 0f;
        _hop = 0f;
        _motor.Stop();
        _lootAsked.Clear();
        _surfaceAsked = false;
        Note("inside. walk into the glows, then back through the tear");
    }

    void ExitHost()
    {
        // `_diving` is cleared before the room is torn down and home is placed.
        _diving = false;
        _tear.Clear();
        _emerge = 1f;
        ResetPortals();
        _tearTarget = -1;
        PlaceHome();
        _flashTime = 0.4f;
        ClearRoom();
        TearAwayPending();
    }

    // --- companionship -------------------------------------------------------

    static string NameOf(int id) => id == 1 ? "loch" : "ness";

    /// A fallen companion is raised by living company.  Otherwise two living
    /// bodies close together hold each other.
    bool Embrace(VoidSurvival.Body body, out string note)
    {
        // Every false return leaves the note empty.
        note = "";
        if (body.Diving || body.Gone) return false;

        // Raising a gone companion is tried first; if `TryRaise` refuses, the code falls through
        // to an ordinary embrace.
        var fallen = _sim.Bodies.FirstOrDefault(b => b.Id != body.Id && b.Gone);
        if (fallen != null && _sim.TryRaise(body, fallen))
        {
            note = "you kneel and hold " + NameOf(fallen.Id) + ". stay close";
            return true;
        }

        if (_saga.Parted) return false;
        var living = _sim.Bodies.FirstOrDefault(b =>
            b.Id != body.Id && !b.Gone && !b.Diving);
        // With no other living body, the point `_nessAt` serves as the partner, but only when this
        // is the sole body.
        var partner = living != null ? new Vector2(living.X, living.Z) : _nessAt;
        if (_sim.Bodies.Count > 1 && living == null) return false;
        if (new Vector2(body.X, body.Z).DistanceTo(partner) > EmbraceReach) return false;

        // Within `EmbraceRest` of the last embrace, it reports success without raising a heart or
        // moving `_embraceAt`.
        if (_time - _embraceAt < EmbraceRest) { note = "you hold on a moment longer"; return true; }
        _embraceAt = _time;
        // The heart rises at the midpoint between the two at height 2.32; `partner.Y` holds the
        // partner's Z.
        RiseHeart(DeckPoint((body.X + partner.X) * 0.5f, 2.32f, (body.Z + partner.Y) * 0.5f));
        note = "you hold each other. for a moment the void is very quiet";
        return true;
    }

}
