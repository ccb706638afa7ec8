using System.Linq;
using Godot;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    // One notice, wherever the body is.
    private void Tell(Zenrolix.Rules.VoidSurvival.Body body, string note)
    {
        // An empty note shows nothing, so neither a local notice nor a network call is made.
        if (note.Length == 0)
            return;
        if (body.Id == _myId)
        {
            Note(note);
            return;
        }
        // Only the host may message another body; on a client a note for someone else is dropped.
        if (_net.Current == NetSession.Mode.Host)
            RpcId(body.Id, MethodName.Told, note);
    }

    // The hook and Loosh line, ours or seen through the other's eyes; the host passes
    // it on to every ready peer.
    private void ShowHold(int who, Vector3 from, Vector3 to, bool loosh, bool send)
    {
        DrawHold(who, from, to, loosh);
        // Only the host relays, and only for holds it originates or receives, so peers do not echo
        // each other.
        if (!send || _net.Current != NetSession.Mode.Host)
            return;
        foreach (long peer in _readyPeers)
            RpcId(peer, MethodName.Hold, who, from, to, loosh);
    }

    /// <summary>
    /// Only the authority may call this, and it is not run locally; the sender draws through
    /// ShowHold instead. Unreliable ordered suits a line resent every frame, where stale packets
    /// can be dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered, TransferChannel = 2)]
    private void Hold(int who, Vector3 from, Vector3 to, bool loosh)
    {
        DrawHold(who, from, to, loosh);
    }

    private void DrawHold(int who, Vector3 from, Vector3 to, bool loosh)
    {
        MountCarry();
        if (who == _myId)
        {
            // Our own hook starts at the hand, not the sent origin, so it stays attached as the
            // view moves.
            _hookA = Hand();
            _hookB = to;
            // Max keeps a longer hook display already running from being cut short by a fresh
            // hold.
            _hookTime = Mathf.Max(_hookTime, 0.15f);
            _showBeads = loosh;
            _holdTime = 0.15f;
        }
        else
        {
            _partnerA = from;
            _partnerB = to;
            _partnerHookTime = Mathf.Max(_partnerHookTime, 0.15f);
            _partnerHoldTime = 0.15f;
        }
    }

    // The carried orbs, mounted once: one for this seat and one for the partner's.
    private void MountCarry()
    {
        // Mounted once and reused; later calls only return.
        if (_carry != null)
            return;
        MeshInstance3D Orb(string name, Color color)
        {
            var orb = new MeshInstance3D { Name = name, Visible = false,
                Mesh = new SphereMesh { Radius = 0.22f, Height = 0.44f,
                    RadialSegments = 12, Rings = 6 },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = color } };
            AddChild(orb);
            return orb;
        }
        _carry = Orb("Carry", new Color(0.85f, 1f, 0.95f));
        _partnerCarry = Orb("PartnerCarry", new Color(1f, 0.85f, 0.55f));
    }

    // Paint the carried orbs while their holds last; ours bobs at the hook's end.
    private void PaintHolds()
    {
        // Both holds count down every frame and floor at zero; a hold stays visible only while it
        // is refreshed faster than 0.15s.
        _holdTime = Mathf.Max(0f, _holdTime - _frame);
        _partnerHoldTime = Mathf.Max(0f, _partnerHoldTime - _frame);
        if (_carry == null || _partnerCarry == null)
            return;
        _carry.Visible = _holdTime > 0f;
        if (_carry.Visible)
        {
            // Our hook's start follows the hand each frame while the orb is shown.
            _hookA = Hand();
            _carry.GlobalPosition = _hookB;
            // Pulses the orb's size by ±15% about twice a second.
            _carry.Scale = Vector3.One * (1f + Mathf.Sin(_time * 12f) * 0.15f);
        }
        _partnerCarry.Visible = _partnerHoldTime > 0f;
        if (_partnerCarry.Visible)
            _partnerCarry.GlobalPosition = _partnerB;
    }

    // Which set is in the hand AND armed; anything unarmed falls back to the bare hand.
    private HandSet Holding()
    {
        // Each tool group checks its own unlock: lances need a lance level, blades a blade level,
        // listed tools must be owned, and any other tool in the table counts as armed.
        if (HeldTool is Rules.Tool t && HeldBy.TryGetValue(t, out var set) &&
            (t is Rules.Tool.Lance or Rules.Tool.LanceTwo or Rules.Tool.LanceThree
                ? _sim.LanceLevel > 0
                : t is Rules.Tool.Blade or Rules.Tool.BladeTwo
                    ? _sim.BladeLevel > 0
                    : t is Rules.Tool.Mend or Rules.Tool.Bow or Rules.Tool.BowTwo or Rules.Tool.Vow
                        ? _sim.HasTool(t)
                        : true))
            return set;
        // Reached when no tool is held, the tool has no set, or it is not armed.
        return Unarmed;
    }

    // The hands get their own viewport - its own world and its own camera - rendered as a
    // transparent overlay above the game view, so the knuckles always sit between the lens
    // and the world.
    private void BuildHands()
    {
        // Starts at 1280x720; PoseHands resizes it to the visible window every frame.
        _handView = new SubViewport { Name = "HandView", TransparentBg = true, OwnWorld3D = true, Size = new Vector2I(1280, 720) };
        AddChild(_handView);
        // A near plane of 0.02 keeps hands close to the lens from clipping; far 5 covers only the
        // rig.
        _handCam = new Camera3D { Name = "HandCam", Current = true, Near = 0.02f, Far = 5f };
        _handView.AddChild(_handCam);
        _handRig = new Node3D { Name = "Hands" };
        _handCam.AddChild(_handRig);
        // Gear light rides the camera for the same reason the hands do: a key fixed in
        // the world would leave the gear dark.
        _handCam.AddChild(new DirectionalLight3D { Name = "GearKey", LightEnergy = 1.6f, LightColor = new Color(1f, 0.95f, 1f), Rotation = new Vector3(-0.7f, 0.5f, 0f) });
        _handCam.AddChild(new OmniLight3D { Name = "GearFill", LightEnergy = 1.2f, LightColor = new Color(0.6f, 0.85f, 1f), OmniRange = 4f, Position = new Vector3(-0.6f, 0.3f, 0.2f) });
        _handView.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.55f, 0.5f, 0.7f), AmbientLightEnergy = 0.8f,
            Sky = new Sky { SkyMaterial = new ProceduralSkyMaterial
            {
                SkyTopColor = new Color(0.25f, 0.12f, 0.55f),
                SkyHorizonColor = new Color(1f, 0.6f, 0.85f),
                GroundHorizonColor = new Color(0.45f, 0.85f, 0.95f),
                GroundBottomColor = new Color(0.05f, 0.03f, 0.12f)
            } },
            ReflectedLightSource = Godot.Environment.ReflectionSource.Sky
        } });
        var layer = new CanvasLayer { Name = "HandLayer", Layer = 1 };
        AddChild(layer);
        // Ignoring the mouse lets clicks pass through the overlay to the game.
        var view = new TextureRect { Texture = _handView.GetTexture(), MouseFilter = Control.MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.Scale };
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(view);
        // Without the hands model the overlay stays empty and the hand nodes stay null, so
        // PoseHands returns early.
        if (!ResourceLoader.Exists("res://Models/hands.glb"))
            return;
        var model = GD.Load<PackedScene>("res://Models/hands.glb").Instantiate<Node3D>();
        var skin = SkinMaterial(_myId == 1 ? "man" : "woman",
            _myId == 1 ? new Color(1f, 0.38f, 0.78f) : new Color(0.45f, 0.9f, 1f));
        // Clears the glow parameter so the skin starts without it.
        skin.SetShaderParameter("glow", default(Variant));
        _skin = skin;
        // Drive the glTF's own AnimationPlayer when it ships the tear clip.
        if (model.FindChild("AnimationPlayer", true, false) is AnimationPlayer moves && moves.HasAnimation("tear"))
        {
            _handRig.AddChild(model);
            _handMoves = moves;
            foreach (var mesh in model.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            {
                mesh.MaterialOverride = skin;
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
            _handR = model.FindChild("HandR", true, false) as Node3D;
            _handL = model.FindChild("HandL", true, false) as Node3D;
            _pinchR = model.FindChild("PinchR", true, false) as Node3D;
            _handMoves.Play("idle", -1, 1, false);
            MountPalmGlow();
            // Gear mounts exist only on the animated model, so the fallback path mounts no gear.
            MountGear(model);
            return;
        }
        // Fallback: without the clips, take each hand mesh out of the model and pose it by hand.
        foreach (var handName in new[] { "HandR", "HandL" })
        {
            if (model.FindChild(handName, true, false) is not MeshInstance3D mesh)
                continue;
            mesh.GetParent().RemoveChild(mesh);
            // Clearing the owner before reparenting stops the mesh from pointing at a scene root
            // it no longer sits under.
            mesh.Owner = null;
            mesh.MaterialOverride = skin;
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            var pose = new Node3D { Name = handName + "Pose", Scale = Vector3.One * 0.85f };
            // The mesh keeps its local transform only; once it is lifted out of its ancestors, a
            // leftover local offset would place it wrongly, so it is reset and posed by the new
            // parent.
            mesh.Transform = Transform3D.Identity;   // glTF transforms live on the ancestors
            pose.AddChild(mesh);
            _handRig.AddChild(pose);
            if (handName == "HandR") _handR = pose; else _handL = pose;
        }
        // The hand meshes have been moved out already, so freeing the model drops only the rest of
        // the imported scene.
        model.QueueFree();
        MountPalmGlow();
    }

    // The gear is real meshes: each piece loads from Models/gear/<name>.glb onto its mount,
    // and the lance's tip gets a point light.
    private void MountGear(Node3D hands)
    {
        foreach (var name in GearModels)
        {
            var path = "res://Models/gear/" + name + ".glb";
            if (!ResourceLoader.Exists(path))
                continue;
            // A piece is skipped when either its file or its mount is absent, so the gear table
            // holds only mounted pieces.
            if (hands.FindChild("Mount_" + name, true, false) is not Node3D mount)
                continue;
            var model = GD.Load<PackedScene>(path).Instantiate<Node3D>();
            // Hidden until PoseGear picks it as the shown piece.
            model.Visible = false;
            foreach (var mesh in model.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            mount.AddChild(model);
            _gear[name] = model;
        }
        if (_gear.TryGetValue("lance", out var lance) &&
            lance.FindChild("Tip", true, false) is Node3D tip)
            tip.AddChild(new OmniLight3D { Name = "Point", LightColor = new Color(1f, 0.55f, 1f), LightEnergy = 0.4f, OmniRange = 1.5f });
        if (_gear.TryGetValue("bow", out var bow))
        {
            _bowStringTop = bow.FindChild("StringTop", true, false) as Node3D;
            _bowStringBottom = bow.FindChild("StringBottom", true, false) as Node3D;
            _bowArrow = bow.FindChild("Arrow", true, false) as Node3D;
            _bowNock = bow.FindChild("Nock", true, false) as Node3D;
        }
        if (_gear.TryGetValue("vow", out var ring))
            _vowRings = ring.FindChild("Rings", true, false) as Node3D;
    }

    // The gear piece that's mounted right now (at most one).
    private Node3D ShownGear()
    {
        foreach (var m in _gear.Values)
            if (m.Visible)
                return m;
        return null;
    }

    // The bolt leaves the shown gear's tip, projected through the overlay camera so the
    // world bolt lands there; without a tip it leaves the hand.
    private Vector3 BoltFrom(Vector3 hand)
    {
        if (ShownGear()?.FindChild("Tip", true, false) is not Node3D tip)
            return hand;
        // Maps the tip from the overlay camera's space into the game camera's space: tip position
        // relative to the hand camera, re-expressed from the main camera, so the bolt starts where
        // the tip appears on screen.
        return _camera.GlobalTransform * (_handCam.GlobalTransform.AffineInverse() * tip.GlobalPosition);
    }

    // The gear rides its mounts: the lance's light follows the fire pulse, the staff's orb
    // spins, the vow's rings spin. Posed every frame.
    private void PoseGear()
    {
        var tear = _tear.Amount;
        // Gear is hidden during any tear above 0.01 and while reeling; the dictionary keys are
        // matched against the held set's gear name, so at most one piece shows.
        var shown = tear <= 0.01f && !Reeling() ? Holding().Gear : null;
        foreach (var (name, model) in _gear)
            model.Visible = name == shown;
        if (_gear.TryGetValue("lance", out var lance) &&
            lance.FindChild("Point", true, false) is OmniLight3D point)
            point.LightEnergy = 0.4f + (_firePulse / 0.18f) * 3f;
        if (_gear.TryGetValue("staff", out var staff) &&
            staff.FindChild("SpinOrb", true, false) is Node3D orb)
            orb.Rotation = new Vector3(0f, _time * 1.6f, 0f);
        // The vow rings drop from view partway through a throw.
        _vowAway = Mathf.Max(0f, _vowAway - _frame);
        if (_vowRings != null)
        {
            // The rings hide only while the countdown is between 0 and 0.23, so they vanish
            // partway through a throw and return before it ends.
            _vowRings.Visible = _vowAway <= 0f || _vowAway > 0.23f;
            _vowRings.Rotation = new Vector3(0f, _time * 0.8f, 0f);
        }
        if (shown == "bow")
            PoseBowString();
        // The gait: the rig bobs as the body runs - bigger run, bigger bob - damped so the
        // rig catches up rather than rides.
        var stride = Mathf.Clamp(_motor.Speed / RunClipSpeed, 0f, 1.6f) * (_motor.Grounded ? 1f : 0.15f);
        _handPhase += _frame * (2.2f + _motor.Speed * 1.25f);
        var bobTarget = new Vector3(Mathf.Sin(_handPhase) * 0.011f, -Mathf.Abs(Mathf.Cos(_handPhase)) * 0.013f, 0f) * stride;
        // Frame-rate independent smoothing: the fraction closed per frame is 1 - e^(-12·dt), about
        // 18% at 60 fps.
        _handBob = _handBob.Lerp(bobTarget, 1f - Mathf.Exp(-12f * _frame));
        // The pull: the commit draws the hands back toward the body, and the emerge eases
        // them back in.
        var pull = _tear.Committing ? Mathf.Clamp((tear - 0.66f) / (1f - 0.66f), 0f, 1f) : 0f;
        _emerge = Mathf.Max(0f, _emerge - _frame * 1.8f);
        // Squaring makes the emerge ease in fast and settle slowly as it counts down.
        var e = _emerge * _emerge;
        // Z uses pull squared, so the draw-back starts gently and reaches 0.7 at a full commit.
        _handRig.Position = _handBob + new Vector3(0f, pull * 0.04f - e * 0.3f, -pull * pull * 0.7f + e * 0.12f);
        _handRig.Rotation = new Vector3(-e * 0.5f, 0f, _handBob.X * 0.6f);
    }

    // The bow's string lands on the grip: the top and bottom segments span from their
    // own positions to the pinch, each stretched along its slope (a stick mesh points -Z,
    // so the scale's Z is its length). The arrow shows only while the right hand is drawn
    // near the nock.
    private void PoseBowString()
    {
        if (_bowStringTop == null || _bowStringBottom == null || _bowNock == null
            || _pinchR == null || !_gear.TryGetValue("bow", out var bow))
            return;
        // Early in the release clip the string goes back to the nock.
        var releasing = _handMoves.AssignedAnimation == "bow_release"
            && _handMoves.CurrentAnimationPosition < 0.12;
        var nock = _bowNock.Position;
        var pinch = bow.ToLocal(_pinchR.GlobalPosition);
        // The arrow counts as drawn only when the pinch is near the nock and the release clip is
        // past its first 0.12s.
        var drawn = !releasing && pinch.DistanceTo(nock) < 0.6f;
        var grip = drawn ? pinch : nock;
        foreach (var segment in new[] { _bowStringTop, _bowStringBottom })
        {
            var span = grip - segment.Position;
            // A floor of 0.01 keeps the normalising divide and the look direction defined when the
            // grip sits on the segment's own position.
            var length = Mathf.Max(0.01f, span.Length());
            // Scaling Z after looking along the span stretches the stick to reach the grip
            // exactly.
            segment.Basis = Basis.LookingAt(span / length, Vector3.Back) * Basis.FromScale(new Vector3(1f, 1f, length));
        }
        if (_bowArrow != null)
        {
            _bowArrow.Visible = drawn;
            _bowArrow.Position = grip;
        }
    }

    // Off the deck and adrift, or holding the line, while not diving.
    private bool Reeling() => (!_diving && _offDeck && !_onDock && _adrift > LifelineDelay) || (HoldingLine && !_diving);

    private bool HookOut => _hookFlight != 0;

    // The lance's palm glow and light sit inside the right hand; visible only while the
    // lance is held.
    private void MountPalmGlow()
    {
        _palmGlow = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.035f, Height = 0.07f, RadialSegments = 10, Rings = 6 },
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, 0.55f, 1f) },
            Visible = false
        };
        _palmLight = new OmniLight3D { LightColor = new Color(1f, 0.5f, 0.95f), LightEnergy = 0f, OmniRange = 2.5f };
        _handR?.AddChild(_palmGlow);
        _handR?.AddChild(_palmLight);
        _palmGlow.Position = new Vector3(0f, -0.05f, -0.08f);
        _palmLight.Position = _palmGlow.Position;
    }

    // Casting snaps the hands out; the portal gun plays its own use clip instead of the cast.
    private void HandsCast()
    {
        _castPulse = 0.35f;
        // Portal gun use falls on the held set's use clip; all other tools cast.
        _handQueued = HeldTool == Rules.Tool.Portal ? Holding().Use : "cast";
        _sound.Play("tether", 0.8f, 0.06f, 1f, 0.04f);
    }

    // A fire press: the lance and bow play their use clip.
    private void HandsFire()
    {
        _firePulse = 0.18f;
        // Other tools still pulse and play the sound, but queue no clip.
        if (Holding().Gear is "lance" or "bow")
            _handQueued = Holding().Use;
        _sound.Play("lance", 0.7f, 0.05f, 1f, 0.05f);
    }

    private void HandsVerb(Verb verb)
    {
        // Verbs outside the table leave any queued clip untouched.
        var clip = verb switch
        {
            Verb.Repair or Verb.Place or Verb.Remove or Verb.Station or Verb.Mend or Verb.Dismantle => "build",
            Verb.Learn => "craft",
            Verb.Sweep => Holding().Use,
            Verb.Vow or Verb.Cage => "throw",
            _ => null
        };
        if (clip != null)
            _handQueued = clip;
    }

    private void HandsUse() => _handQueued = Unarmed.Use;

    // One-shot clips drive the hand pose for their length; otherwise the held pose loops.
    private void PlayHands()
    {
        var moves = _handMoves;
        _handOneShot = Mathf.Max(0f, _handOneShot - _frame);
        var tear = _tear.Amount;
        var gear = Holding();
        // A tear above 0.01 drops the queued clip and any running one-shot.
        if (tear > 0.01f)
        {
            // A tear overrides any queued clip.
            _handQueued = null;
            _handOneShot = 0f;
            if (!_tear.Committing && _tear.Open && moves.HasAnimation("tear_hold"))
            {
                moves.SpeedScale = 1f;
                if (moves.CurrentAnimation != "tear_hold")
                    moves.Play("tear_hold", 0.08, 1);
            }
            else
            {
                // The tear clip is scrubbed by the tear's progress, then by the commit.
                var phase1 = Mathf.Min(1f, tear / 0.66f) * (0.8f / 0.6f);
                var phase2 = _tear.Committing
                    ? Mathf.Clamp((tear - 0.66f) / (1f - 0.66f), 0f, 1f) * 0.6666667f
                    : 0f;
                if (moves.CurrentAnimation != "tear")
                    moves.Play("tear", 0, 1);
                // Speed zero freezes the clip so the seek alone sets the pose; a running clip
                // would drift off the tear's progress.
                moves.SpeedScale = 0f;
                moves.Seek(phase1 + phase2, true);
            }
        }
        else if (_handQueued is { } clip && moves.HasAnimation(clip))
        {
            _handQueued = null;
            moves.SpeedScale = 1f;
            moves.Play(clip, 0.04, 1);
            // Restarts from zero even when the same clip is queued again while it plays.
            moves.Seek(0, true);
            // The clip's own length holds off the looping pose until the one-shot finishes.
            _handOneShot = (float)moves.GetAnimation(clip).Length;
        }
        else if (_handOneShot <= 0f)
        {
            _handQueued = null;
            var held = Reeling() ? "reel" : gear.Hold;
            // Holding the left button with the bow draws it.
            if (gear.Gear == "bow" && Input.IsMouseButtonPressed(MouseButton.Left)
                && Input.MouseMode == Input.MouseModeEnum.Captured && !SheetOpen)
                held = "bow_draw";
            if (!moves.HasAnimation(held))
                held = "idle";
            // Idle and reach speed up with the body's speed; all other held clips run at normal
            // rate.
            moves.SpeedScale = (held == "idle" || held == "reach") ? 1f + _motor.Speed * 0.12f : 1f;
            // Playing only on change keeps a looping pose from restarting every frame.
            if (moves.AssignedAnimation != held)
                moves.Play(held, 0.15, 1);
        }
        // The palm glow stands in for the lance only when no lance model is mounted.
        var palm = HeldTool == Rules.Tool.Lance && _sim.LanceLevel > 0 &&
            !_gear.ContainsKey("lance") && tear <= 0.01f && !Reeling();
        _palmGlow.Visible = palm;
        _palmLight.LightEnergy = palm ? 0.6f + 2.5f * (_firePulse / 0.18f) : 0f;
        if (palm)
            _palmGlow.Scale = Vector3.One * (1f + Mathf.Sin(_time * 7f) * 0.15f + _firePulse * 4f);
    }

    // The hands, hung off the camera so they never leave the view: right hand dominant
    // (the lance / build hand), left hand low.
    private void PoseHands()
    {
        if (_handR == null || _handL == null)
            return;
        _swingPulse = Mathf.Max(0f, _swingPulse - _frame);
        // The animated rig poses itself and returns; everything below is the manual fallback for
        // loose hand meshes.
        if (_handMoves != null)
        {
            var port = GetViewport().GetVisibleRect().Size;
            // A 64-pixel floor keeps the subviewport usable when the window is minimised or tiny.
            var vsize = new Vector2I(Mathf.Max(64, (int)port.X), Mathf.Max(64, (int)port.Y));
            if (_handView.Size != vsize)
                _handView.Size = vsize;
            // Matching the game camera's field of view keeps the hands' perspective consistent
            // with the world.
            _handCam.Fov = _camera.Fov;
            _castPulse = Mathf.Max(0f, _castPulse - _frame);
            _firePulse = Mathf.Max(0f, _firePulse - _frame);
            PlayHands();
            PoseGear();
            return;
        }
        var rect = GetViewport().GetVisibleRect().Size;
        var size = new Vector2I(Mathf.Max(64, (int)rect.X), Mathf.Max(64, (int)rect.Y));
        if (_handView.Size != size)
            _handView.Size = size;
        _handCam.Fov = _camera.Fov;
        var dt = _frame;
        _castPulse = Mathf.Max(0f, _castPulse - dt);
        _firePulse = Mathf.Max(0f, _firePulse - dt);
        _handPhase += dt * (1.2f + _motor.Speed * 1.4f);
        var bobX = Mathf.Sin(_handPhase) * (0.006f + _motor.Speed * 0.003f);
        var bobY = Mathf.Cos(_handPhase * 2f) * (0.004f + _motor.Speed * 0.002f);

        var rightPos = new Vector3(0.20f + bobX, -0.27f + bobY, -0.42f);
        var leftPos = new Vector3(-0.20f + bobX, -0.28f - bobY, -0.44f);
        var rightRot = new Vector3(-0.15f, 0.25f, -0.35f);
        var leftRot = new Vector3(-0.15f, -0.25f, 0.35f);

        var tear = _tear.Amount;
        var reel = _offDeck && !_onDock && _adrift > LifelineDelay;
        if (tear > 0.01f)
        {
            // The tear: the hands grip close, then spread apart as the tear opens.
            var rip = Mathf.Min(1f, tear / 0.66f);
            // Hands spread from 0.05 to 0.31 over the open phase, then up to 0.17 more through the
            // commit, reaching 0.48 at a full tear.
            var spread = 0.05f + rip * 0.26f + Mathf.Max(0f, tear - 0.66f) * 0.5f;
            rightPos = new Vector3(spread, -0.06f, -0.40f);
            leftPos = new Vector3(-spread, -0.06f, -0.40f);
            rightRot = new Vector3(0.25f, 0.40f, -1.45f);
            leftRot = new Vector3(0.25f, -0.40f, 1.45f);
        }
        else if (reel)
        {
            // Reeling: the hands wind back and forth.
            var flail = Mathf.Sin(_time * 9f);
            rightPos = new Vector3(0.10f, -0.12f + flail * 0.06f, -0.38f - flail * 0.05f);
            leftPos = new Vector3(-0.08f, -0.12f - flail * 0.06f, -0.38f + flail * 0.05f);
            rightRot = new Vector3(-0.60f, 0.20f, -0.90f);
            leftRot = new Vector3(-0.60f, -0.20f, 0.90f);
        }
        else if (HeldTool == Rules.Tool.Lance && _sim.LanceLevel > 0)
        {
            var pulse = _firePulse / 0.18f;
            rightPos = new Vector3(0.18f, -0.25f, -0.48f + pulse * 0.08f);
            rightRot = new Vector3(0.95f + pulse * 0.3f, 0.10f, -0.15f);  // cranked overhead, ready to fire
        }
        else if (Building || HeldTool == Rules.Tool.Build)
        {
            rightPos = new Vector3(0.14f, -0.20f, -0.50f);
            rightRot = new Vector3(0.3f, 0.10f, -0.20f);  // out near the build organ
        }
        if (_castPulse > 0f)
        {
            // Thrust out then ease back.
            var t = 1f - _castPulse / 0.35f;
            // Push rises 0..1 over the first 35% of the cast, then falls back over the rest.
            var push = t < 0.35f ? t / 0.35f : 1f - (t - 0.35f) / 0.65f;
            rightPos = rightPos.Lerp(new Vector3(0.10f, -0.10f, -0.62f), push);
            rightRot = rightRot.Lerp(new Vector3(1.35f, 0f, 0f), push);
        }

        Ease(_handR, rightPos, rightRot, dt);
        Ease(_handL, leftPos, leftRot, dt);
        var lanceHeld = HeldTool == Rules.Tool.Lance && _sim.LanceLevel > 0 && tear <= 0.01f && !reel;
        _palmGlow.Visible = lanceHeld;
        _palmLight.LightEnergy = lanceHeld ? 0.6f + 2.5f * (_firePulse / 0.18f) : 0f;
        if (lanceHeld)
            _palmGlow.Scale = Vector3.One * (1f + Mathf.Sin(_time * 7f) * 0.15f + _firePulse * 4f);
    }

    // Springs the hand toward its pose so it flicks into the gesture and settles,
    // rather than sitting parked in it.
    private static void Ease(Node3D hand, Vector3 pos, Vector3 rot, float dt)
    {
        // Frame-rate independent spring: about 23% of the gap closes per frame at 60 fps.
        var follow = 1f - Mathf.Exp(-16f * dt);
        hand.Position = hand.Position.Lerp(pos, follow);
        // Normalizing keeps rounding from drifting the rotation off unit length over many frames.
        var q = hand.Quaternion.Slerp(Quaternion.FromEuler(rot), follow).Normalized();
        hand.Quaternion = q;
        // The first-person hands are drawn about 15% smaller.
        hand.Scale = Vector3.One * 0.85f;
    }
}
