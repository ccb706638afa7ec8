using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;
using static Zenrolix.Rules.VoidSurvival;

namespace Zenrolix;

public partial class SurvivalScene
{
	/// A figure that stands again after being raised gets a rising heart, shown once on every screen.
	void StepEmbrace()
	{
		// Only a lone host or offline player gets the companion; a client never does, since the
		// host decides for the shared simulation.
		_sim.Companion = _sim.Bodies.Count == 1 && !_saga.Parted && _net.Current != NetSession.Mode.Client;
		foreach (var body in _sim.Bodies)
		{
			if (body.Gone) { _fallenSeen.Add(body.Id); continue; }
			// Remove succeeds only for a body that was gone on an earlier step, so the heart rises
			// once per fall and only when it stood up after being raised.
			if (_fallenSeen.Remove(body.Id) && body.WasRaised)
			{
				RiseHeart(DeckPoint(body.X, 1.82f, body.Z));
				if (body.Id != _myId) Note($"{NameOf(body.Id)} rises in your arms");
			}
		}
	}

	/// <summary>
	/// The companion walks to the fallen player and raises him once she is within reach. Returns true
	/// while she is the one coming, so the companion does not also try to follow.
	/// </summary>
	bool NessComesForHim()
	{
		var me = Me;
		if (!_sim.Companion || !me.Gone || !_sim.CanBeLifted(me)) return false;

		//Reach him at arm's length.
		Vector2 toHim = new Vector2(me.X, me.Z) - _nessAt;
		const float reach = 1.08f;
		if (toHim.Length() > reach)
		{
			// The step is capped by the remaining gap beyond reach, so she stops exactly at arm's
			// length rather than overshooting him.
			_nessAt += toHim.Normalized() * Mathf.Min(NessRush * _frame, toHim.Length() - reach);
			_nessGoal = _nessAt;
			return true;
		}
		else if (me.RaisedBy == 0) _sim.NessRaises(me);
		return true;
	}

	/// One line to a fallen figure: how they may be raised, or how long until they restand.
	string FallenLine(Body me)
	{
		// A RaisedBy of -1 is shown under figure 2's name; the percentage assumes a raise that
		// takes 3 units of Raising.
		if (me.RaisedBy != 0) return $"{NameOf(me.RaisedBy == -1 ? 2 : me.RaisedBy)} holds you    {Mathf.RoundToInt(100f * me.Raising / 3f)}%";
		int reform = Mathf.CeilToInt(_sim.ReformAfter(me) - me.Faded);
		if (!_sim.CanBeLifted(me)) return $"faded. re-forming in {reform}";
		string name = NameOf(me.Id == 1 ? 2 : 1);
		return _sim.Companion ? $"fallen. {name} is coming for you"
			: $"fallen. {name} can lift you (E beside you)    re-forming alone in {reform}";
	}

	/// <summary>The other present figure, fallen and still liftable, while this figure stands.</summary>
	bool OtherFallen(out Body fallen)
	{
		fallen = _sim.Bodies.FirstOrDefault(b => b.Id != _myId && b.Gone && _sim.CanBeLifted(b));
		// A fallen partner is only this figure's objective while this figure stands itself.
		return fallen != null && !Me.Gone;
	}

	string FallenObjective(Body fallen)
	{
		string name = NameOf(fallen.Id);
		if (fallen.RaisedBy != 0) return $"you hold {name}. stay close    {Mathf.RoundToInt(100f * fallen.Raising / 3f)}%";
		int reform = Mathf.CeilToInt(_sim.ReformAfter(fallen) - fallen.Faded);
		return $"{name} has fallen! go to {(fallen.Id == 1 ? "him" : "her")} and press E to lift {(fallen.Id == 1 ? "him" : "her")}    {reform} s";
	}

	/// Turns a figure prone while held. Rotation only: the feet stay at the figure's origin.
	float Lie(Node3D figure, bool down, float tilt)
	{
		// Moves toward prone at 3 radians a second, so lying down takes about half a second.
		tilt = Mathf.MoveToward(tilt, down ? -1.45f : 0f, _frame * 3f);
		figure.Rotation = new Vector3(tilt, figure.Rotation.Y, figure.Rotation.Z);
		return tilt;
	}

	/// <summary>
	/// A body has stood back up: a glowing heart rises from it and fades.
	/// </summary>
	void RiseHeart(Vector3 at)
	{
		var heart = LoadSaga("heart") ?? new Node3D();
		heart.Scale = Vector3.One * 0.22f;
		var glow = new StandardMaterial3D { AlbedoColor = new Color(1f, 0.4f, 0.65f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			EmissionEnabled = true, Emission = new Color(1f, 0.35f, 0.6f), EmissionEnergyMultiplier = 1.2f };
		foreach (var mesh in heart.FindChildren("*", "MeshInstance3D", true, false)) ((MeshInstance3D)mesh).MaterialOverride = glow;

		AddChild(heart);
		heart.GlobalPosition = at;
		var tween = CreateTween().SetParallel();
		tween.TweenProperty(heart, "global_position", at + Vector3.Up * 1.6f, 2.2f);
		tween.TweenProperty(glow, "albedo_color:a", 0f, 2.2f).SetDelay(0.6f);
		tween.Chain().TweenCallback(Callable.From(heart.QueueFree));
	}

	/// <summary>
	/// The strike clip for a held tool; bare hands and tools without one punch.
	/// </summary>
	static string StrikeFor(Tool? tool)
		=> tool.HasValue && Wield.TryGetValue(tool.Value, out var kit) ? kit.use : "punch";

	private void Cue(string clip)
	{
		int a = Array.IndexOf(Acts, clip);
		// Index 0 of Acts is the empty act and a clip that is not found gives -1; neither is sent,
		// so an unknown or empty clip leaves the mien as it was.
		if (a <= 0) return;
		// The countup wraps at 256, so only its change is meaningful, never its size; each cue
		// counts one, even when the clip repeats.
		_cueAct = a; _cueSeq = _cueSeq + 1 & 255;
	}

	/// <summary>
	/// Plays the clip that belongs to what the figure just did, through the mien so the far screen
	/// agrees.
	/// </summary>
	void CueVerb(Verb verb)
	{
		string clip = verb switch
		{
			Verb.Tether or Verb.Vow or Verb.Cage => "throw",
			Verb.Repair or Verb.Place or Verb.Remove or Verb.Station or Verb.Mend or Verb.Dismantle => "build",
			Verb.Condense or Verb.Learn or Verb.Drink => "craft",
			Verb.Gather or Verb.Seal or Verb.Take => "reach",
			Verb.Lance or Verb.Sweep or Verb.Bow => StrikeFor(HeldTool),
			Verb.Dive => "tear_dive",
			_ => "",
		};
		Cue(clip);
	}

	/// <summary>
	/// What the figure is doing and with what, packed into one number. The low byte is the held tool,
	/// then the stance bits, then the current action and a countup the far side watches for a change,
	/// so a repeated action still reads as one action each.
	/// </summary>
	int MyMien()
	{
		var tool = HeldTool;
		// Tools are stored off by one so that zero can stand for an empty hand; PlayMoves
		// subtracts the one again.
		int held = tool.HasValue ? (int)tool.Value + 1 : 0;
		bool adrift = !_diving && _offDeck && !_onDock && _adrift > LifelineDelay;
		int mien = held & 255;
		if (_motor.Crouching) mien |= MienCrouch;
		if (!_motor.Grounded) mien |= MienAir;
		if (_tear.Amount > 0.01f) mien |= MienTear;
		if (adrift || (HoldingLine && !_diving)) mien |= MienReel;
		// Layout: bits 0-7 held tool (0 means bare hands, otherwise the tool index plus one), the
		// stance flags above them, bits 16-23 the index into Acts and bits 24-31 the countup. With
		// _cueAct 3 and _cueSeq 7 the top half reads 0x07030000.
		return mien | _cueAct << 16 | _cueSeq << 24;
	}

	/// <summary>What the companion is doing, in the same packing as <see cref="MyMien"/>.</summary>
	int NessMien() => _nessAct << 16 | _nessSeq << 24;

	/// <summary>
	/// The demo figure's states, cycling through the tools and, between them, building or crafting.
	/// </summary>
	int DemoMien()
	{
		var tools = new Tool?[] { Tool.Lance, Tool.Portal, Tool.Bow, Tool.Blade, Tool.HaloTwo, null };
		int phase = (int)(_demoClock / 4f);
		var tool = tools[phase % tools.Length];
		// The countup changes every 1.3 seconds, so the demo figure repeats its strike at
		// that beat.
		int seq = (int)(_demoClock / 1.3f);
		string clip = tool.HasValue ? StrikeFor(tool)
			: (phase / tools.Length % 2) == 0 ? "build" : "craft";
		int mien = (tool.HasValue ? (int)tool.Value + 1 : 0) | Array.IndexOf(Acts, clip) << 16 | ((seq & 255) << 24);
		if (_demo.EndsWith(":crouch")) mien |= MienCrouch;
		return mien;
	}

	/// <summary>
	/// The companion strikes: a bow release when the bow is at hand, otherwise a punch.
	/// </summary>
	void NessStruck()
	{
		_nessAct = Array.IndexOf(Acts, _sim.HasTool(Tool.Bow) ? "bow_release" : "punch");
		_nessSeq = _nessSeq + 1 & 255;
	}

	// -------- figure animation --------

	/// <summary>
	/// Loads the shared animation set once and attaches it to both figures. They keep the procedural
	/// fallback when the file is missing or carries no animation library.
	/// </summary>
	void MountMoves()
	{
		_movesMounted = true;
		// With no file the figures stay on the procedural pose; the flag is set first so the load
		// is not tried every frame.
		if (!ResourceLoader.Exists("res://Models/figure_moves.glb", "")) return;
		var source = GD.Load<PackedScene>("res://Models/figure_moves.glb")!.Instantiate<Node3D>();
		if (source.FindChild("AnimationPlayer", true, false) is not AnimationPlayer player
			|| !player.HasAnimationLibrary(""))
		{ source.Free(); return; }

		var library = player.GetAnimationLibrary("");
		var sourceRig = source.FindChild("Skeleton3D", true, false) as Skeleton3D;
		int sourceRoot = sourceRig?.FindBone("Root") ?? -1;
		var sourceHips = sourceRoot >= 0 ? sourceRig!.GetBoneRest(sourceRoot).Origin : Vector3.Zero;

		_manMoves = Attach(_man, _manRig, library, sourceHips);
		_womanMoves = Attach(_woman, _womanRig, library, sourceHips);
		source.Free();
	}

	/// <summary>
	/// Instantiates the set against one figure's rig and builds its state machine. Returns null if the
	/// figure has no skeleton or rig node to animate: the procedural fallback then poses it.
	/// </summary>
	static Moves? Attach(Node3D figure, Skeleton3D? skeleton, AnimationLibrary source, Vector3 sourceHips)
	{
		if (skeleton == null || figure.GetNodeOrNull<Node3D>("Rig") is not Node3D rigNode) return null;
		string skeletonPath = rigNode.GetPathTo(skeleton).ToString();

		int root = skeleton.FindBone("Root");
		var hips = root >= 0 ? skeleton.GetBoneRest(root).Origin : sourceHips;
		// A source without a Root bone has zero hips, so the scale falls back to 1 instead of
		// dividing by near zero.
		float height = sourceHips.Y > 0.1f ? hips.Y / sourceHips.Y : 1f;

		var library = new AnimationLibrary();
		foreach (var name in source.GetAnimationList())
		{
			var clip = (Animation)source.GetAnimation(name).Duplicate(true);
			// Tracks are walked backward because RemoveTrack shifts the indices of the tracks
			// after it.
			for (int t = clip.GetTrackCount() - 1; t >= 0; t--)
			{
				string bone = clip.TrackGetPath(t).GetConcatenatedSubNames();
				var kind = clip.TrackGetType(t);
				bool rootMotion = bone == "Root" && kind == Animation.TrackType.Position3D;
				// Only rotations of named bones and the hips' own travel are kept; scale and other
				// position tracks would stretch a rig whose proportions differ from the source.
				if (bone.Length == 0 || kind == Animation.TrackType.Scale3D || (kind == Animation.TrackType.Position3D && !rootMotion))
				{ clip.RemoveTrack(t); continue; }
				clip.TrackSetPath(t, new NodePath(skeletonPath + ":" + bone));
				//The hips' travel across the ground is scaled to this figure's own legs, so a taller
				//man walks a longer step without having to be refitted.
				if (rootMotion) for (int k = 0; k < clip.TrackGetKeyCount(t); k++)
				{
					var p = clip.TrackGetKeyValue(t, k).AsVector3();
					// Example: source hips at height 1.0 and these hips at 1.1 give a scale of
					// 1.1, so a 0.5 step in the clip becomes 0.55 from this figure's rest.
					clip.TrackSetKeyValue(t, k, hips + (p - sourceHips) * height);
				}
			}
			string clipName = name.ToString();
			clip.LoopMode = LocoClips.Contains(clipName) || clipName.StartsWith("hold_") || clipName == "tether_reel"
				? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
			library.AddAnimation(name, clip);
		}

		var tree = new AnimationTree { Name = "Moves" };
		rigNode.AddChild(tree);
		tree.AddAnimationLibrary("", library);
		tree.TreeRoot = BuildTree(library, skeletonPath);
		tree.Active = true;
		return new Moves { Tree = tree };
	}

	/// <summary>
	/// Locomotion, then a legs one-shot, an upper-body hold blend, an upper-body action one-shot and a
	/// whole-body one-shot on top; each layer takes over only while it is asked to.
	/// </summary>
	static AnimationNodeBlendTree BuildTree(AnimationLibrary library, string skelPath)
	{
		var graph = new AnimationNodeBlendTree();
		int node = 0;

		AnimationNodeTransition Pick(string name, string[] clips, float xfade, bool scaled)
		{
			// Locomotion is picked every frame and must not restart itself on a repeated request;
			// the one-shot layers allow it so a repeated gesture plays again.
			var pick = new AnimationNodeTransition { XfadeTime = xfade, AllowTransitionToSelf = !scaled };
			graph.AddNode(name, pick, new Vector2(0, node++ * 80));
			foreach (var clip in clips)
			{
				pick.AddInput(clip);
				string inner = name + "_" + clip;
				// A clip the set lacks is replaced by idle, so every input of the transition still
				// has a playing node.
				graph.AddNode(inner, new AnimationNodeAnimation { Animation = library.HasAnimation(clip) ? clip : "idle" },
					new Vector2(-400, node++ * 80));
				if (scaled)
				{
					//A time scale per clip, so its rate can follow the figure's measured ground speed.
					graph.AddNode(inner + "_speed", new AnimationNodeTimeScale(), new Vector2(-200, node * 80));
					graph.ConnectNode(inner + "_speed", 0, inner);
					// The transition's new input is the last one added, so its port is the current
					// input count minus one.
					graph.ConnectNode(name, pick.GetInputCount() - 1, inner + "_speed");
				}
				else graph.ConnectNode(name, pick.GetInputCount() - 1, inner);
			}
			return pick;
		}

		void Upper(AnimationNode node)
		{
			node.FilterEnabled = true;                     // legs and hips keep their clip
			foreach (var bone in UpperBones) node.SetFilterPath(skelPath + ":" + bone, true);
		}

		Pick("loco", LocoClips, 0.2f, true);
		Pick("legs_pick", LegShots, 0.0f, false);
		Pick("hold_pick", HoldClips, 0.2f, false);
		// Acts[0] is the empty act and gets no input, so act_pick ports run one behind Acts
		// indices.
		Pick("act_pick", Acts[1..], 0.0f, false);
		Pick("top_pick", TopShots, 0.0f, false);

		var legs = new AnimationNodeOneShot { FadeInTime = 0.06, FadeOutTime = 0.15 };
		var hold = new AnimationNodeBlend2();
		Upper(hold);
		var act = new AnimationNodeOneShot { FadeInTime = 0.07, FadeOutTime = 0.18 };
		Upper(act);
		//A hit reaction rides above everything: the body is being struck regardless of what its arms
		//were doing.
		var top = new AnimationNodeOneShot { FadeInTime = 0.05, FadeOutTime = 0.2 };

		graph.AddNode("legs", legs, new Vector2(400, 0));
		graph.AddNode("hold", hold, new Vector2(600, 0));
		graph.AddNode("act", act, new Vector2(800, 0));
		graph.AddNode("top", top, new Vector2(1000, 0));
		graph.ConnectNode("legs", 0, "loco");
		graph.ConnectNode("legs", 1, "legs_pick");
		graph.ConnectNode("hold", 0, "legs");
		graph.ConnectNode("hold", 1, "hold_pick");
		graph.ConnectNode("act", 0, "hold");
		graph.ConnectNode("act", 1, "act_pick");
		graph.ConnectNode("top", 0, "act");
		graph.ConnectNode("top", 1, "top_pick");
		graph.ConnectNode("output", 0, "top");
		return graph;
	}

	/// <summary>
	/// Each figure poses by the state carried in its mien, so both screens derive the same clip from
	/// the same numbers.
	/// </summary>
	void AnimateFigures()
	{
		if (!_movesMounted) MountMoves();

		//This screen's own figure reads the state it is sending, so it answers at once; the far
		//figure reads what arrived over the wire.
		bool iAmLead = _myId == 1;
		int leadMien = iAmLead ? MyMien() : _leadMien;
		int womanMien = !iAmLead ? MyMien()
			: _sim.Bodies.Count > 1 ? _partnerMien
			: _demo.StartsWith("moves") ? DemoMien() : NessMien();

		AnimateFigure(_man, _manRig, _manGait, _manMoves, _sim.Lead, leadMien);
		AnimateFigure(_woman, _womanRig, _womanGait, _womanMoves, _sim.Bodies.Count > 1 ? _sim.Bodies[1] : null, womanMien);
	}

	void AnimateFigure(Node3D figure, Skeleton3D? rig, Gait gait, Moves? moves, Body? body, int mien)
	{
		if (rig == null || _frame <= 0f) return;

		//Speed comes from this figure's own displacement rather than the input alone, so a leg cycle
		//does not run in place. Vessel travel is subtracted so the moving hull does not read as the
		//figure walking.
		var from = figure.GlobalPosition;
		if (!gait.Placed) { gait.Placed = true; gait.Last = from; }
		// With the hull moving 0.1 and the figure carried 0.1 with it, the step reads as zero and
		// the figure stands rather than walks.
		var moved = from - gait.Last - (_spindle.Position - _vesselLast);
		gait.Last = from;
		float walk = new Vector2(moved.X, moved.Z).Length() / _frame;
		// Above 30 units a second the displacement is taken as a jump in placement, such as a
		// respawn, and counts as no motion at all.
		if (walk > 30f) walk = 0f;                          // a teleport is not a stride
		// Exponential smoothing independent of frame rate: at 60 frames a second each frame closes
		// about 12% of the gap, and the result is capped at 9.
		gait.Speed = Mathf.Lerp(gait.Speed, Mathf.Min(walk, 9f), 1f - Mathf.Exp(-8f * _frame));
		bool adrift = body != null && body.Adrift;

		//The imported set drives the whole body when it mounted; otherwise the bones are posed below.
		if (moves != null) { PlayMoves(moves, gait.Speed, adrift, body, mien); return; }
		// A hidden figure skips the procedural pose, but its gait was still tracked above so it
		// does not read a teleport when shown.
		if (!figure.Visible) return;

		// --- Procedural fallback for a figure without the imported set. ---
		float pace = Mathf.Clamp(gait.Speed / RunClipSpeed, 0f, 1.6f);
		gait.Phase += _frame * (2.2f + 5.5f * pace);
		float stride = Mathf.Sin(gait.Phase);
		float reach = 0.55f * Mathf.Min(1f, pace);
		float sway = Mathf.Sin(_time * 1.6f) * 0.03f;
		float armHang = adrift ? 0.2f : 1.05f;

		Turn(rig, "LeftUpLeg", Vector3.Right, -stride * reach);
		Turn(rig, "RightUpLeg", Vector3.Right, stride * reach);
		Turn(rig, "LeftLeg", Vector3.Right, Mathf.Max(0f, -stride) * reach * 1.2f);
		Turn(rig, "RightLeg", Vector3.Right, Mathf.Max(0f, stride) * reach * 1.2f);

		if (adrift) { //Nothing opposite to push: arms up, slow paddling
			float paddle = Mathf.Sin(_time * 5f) * 0.4f;
			Turn(rig, "LeftArm", Vector3.Back, -armHang + paddle, Vector3.Right, -1.2f);
			Turn(rig, "RightArm", Vector3.Back, armHang - paddle, Vector3.Right, -1.2f);
		} else {
			//Arms swing with each stride.
			Turn(rig, "LeftArm", Vector3.Back, -armHang - sway, Vector3.Right, stride * reach * 0.8f);
			Turn(rig, "RightArm", Vector3.Back, armHang + sway, Vector3.Right, -stride * reach * 0.8f);
		}
		Turn(rig, "LeftForeArm", Vector3.Right, -0.25f - 0.2f * pace);
		Turn(rig, "RightForeArm", Vector3.Right, -0.25f - 0.2f * pace);
		Turn(rig, "Spine1", Vector3.Right, sway * 0.5f + 0.06f * pace);
	}

	/// <summary>
	/// Drives the imported state machine for one figure from its ground speed, its mien and its
	/// health. The hold layer blends in through <see cref="Gait.HoldAmount"/> rather than switching.
	/// </summary>
	void PlayMoves(Moves m, float speed, bool adrift, Body? body, int mien)
	{
		var t = m.Tree;
		bool crouched = (mien & MienCrouch) != 0;
		bool airborne = (mien & MienAir) != 0 && !adrift;
		string loco = adrift ? "adrift" : airborne ? "jump_air"
			: crouched ? (speed > 0.3f ? "crouch_walk" : "crouch_idle")
			: speed > 2.8f ? "run" : speed > 0.35f ? "walk" : "idle";
		if (loco != m.Loco) { m.Loco = loco; t.Set("parameters/loco/transition_request", loco); }

		//Clip rates follow the figure's ground speed.
		t.Set("parameters/loco_walk_speed/scale", Mathf.Clamp(speed / WalkClipSpeed, 0.6f, 2f));
		t.Set("parameters/loco_run_speed/scale", Mathf.Clamp(speed / RunClipSpeed, 0.65f, 1.7f));
		t.Set("parameters/loco_crouch_walk_speed/scale", Mathf.Clamp(speed / CrouchClipSpeed, 0.5f, 1.8f));

		//Takeoff and landing fire on a change of the air bit, never on its level.
		if (airborne != m.WasAir && !adrift) Shoot(t, "legs", airborne ? "jump_start" : "jump_land");
		m.WasAir = airborne;

		int held = mien & 255;
		Tool? tool = held != 0 ? (Tool)(held - 1) : null;
		string grip = (mien & MienTear) != 0 ? "tear_open"
			: (mien & MienReel) != 0 ? "tether_reel"
			: !adrift && tool.HasValue && Wield.TryGetValue(tool.Value, out var kit) ? kit.hold : "";
		// The transition is requested only on a change of grip; an empty grip keeps the previous
		// clip, which then fades out through HoldAmount.
		if (grip.Length > 0 && grip != m.Hold) t.Set("parameters/hold_pick/transition_request", grip);
		m.Hold = grip;
		m.HoldAmount = Mathf.MoveToward(m.HoldAmount, grip.Length > 0 ? 1f : 0f, _frame * 6f);
		t.Set("parameters/hold/blend_amount", m.HoldAmount);

		// The reader must unpack the same bit layout that MyMien and DemoMien pack; a change to
		// one side has to be matched on the other.
		int seq = mien >> 24 & 255;
		int actAt = mien >> 16 & 255;
		// The first mien seen only records the countup, so a figure appearing mid-game does not
		// replay whatever gesture was last sent.
		if (m.Seq < 0) m.Seq = seq;                        // first mien carries no history
		else if (seq != m.Seq)
		{
			m.Seq = seq;
			// The act is only trusted inside Acts, so a value from a peer with a different list
			// does not index out of range.
			if (actAt > 0 && actAt < Acts.Length) Strike(m, Acts[actAt]);
		}

		//A hurt reaction whenever the body loses health while it stands.
		if (body != null)
		{
			// A negative stored health marks a figure not yet seen, so its first reading never
			// counts as damage; a fallen figure takes no hurt clip.
			if (m.Health >= 0 && body.Health < m.Health && !body.Gone) Shoot(t, "top", "hurt");
			m.Health = body.Health;
		}

		//A queued clip fires once its delay has run out.
		m.BowQuiet += _frame;
		if (m.Queued != null)
		{
			m.QueueIn -= _frame;
			if (m.QueueIn <= 0f) { string clip = m.Queued; m.Queued = null; Shoot(t, "act", clip); }
		}
	}

	/// <summary>Routes a gesture to its own layer. Only the bow winds up, and only once it has not
	/// been released for a beat.</summary>
	void Strike(Moves m, string clip)
	{
		if (Array.IndexOf(TopShots, clip) >= 0) { Shoot(m.Tree, "top", clip); return; }
		if (clip == "bow_release")
		{
			// The bow winds up only after 0.7 s without a release; quicker shots release directly,
			// and any other strike drops a pending release.
			bool wound = m.BowQuiet > 0.7f; m.BowQuiet = 0f;
			if (wound) { Shoot(m.Tree, "act", "bow_draw"); m.Queued = "bow_release"; m.QueueIn = 0.27f; return; }
		}
		m.Queued = null;
		Shoot(m.Tree, "act", clip);
	}

	/// <summary>Picks a momentary clip and fires its one-shot. The crossfade is carried by the layer's
	/// own fade-in and fade-out times.</summary>
	static void Shoot(AnimationTree tree, string layer, string clip)
	{
		tree.Set("parameters/" + layer + "_pick/transition_request", clip);
		tree.Set("parameters/" + layer + "/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
	}

	static void Turn(Skeleton3D rig, string bone, Vector3 axis, float angle, Vector3? axis2 = null, float angle2 = 0f)
	{
		int i = rig.FindBone(bone); if (i < 0) return;
		var global = rig.GetBoneGlobalRest(i).Basis.Orthonormalized();
		var rest = rig.GetBoneRest(i).Basis.GetRotationQuaternion();
		var delta = new Quaternion((global.Inverse() * axis).Normalized(), angle);
		if (axis2 is Vector3 a2) delta *= new Quaternion((global.Inverse() * a2).Normalized(), angle2);
		rig.SetBonePoseRotation(i, rest * delta);
	}


	// -------- Holding a line: bring in debris or a haul --------

	bool HoldingLine => _holdTime > 0f;

	void HoldDebris(Body body, int debrisId)
	{
		// Removing first discards any earlier hold, so each body holds at most one line.
		_grabs.Remove(body.Id);
		_grabs[body.Id] = new Grab { DebrisId = debrisId };
	}

	void HoldHaul(Body body, Tether.Haul haul)
	{
		_grabs.Remove(body.Id);
		_grabs[body.Id] = new Grab { Haul = haul, Point = new Vector3(haul.X, haul.Y, haul.Z) };
	}

	/// Lets go. Returns the reason, for the toast. Released debris drifts where it is.
	string LetGo(Body body)
	{
		// A body that held nothing returns an empty reason, so no toast appears.
		if (!_grabs.Remove(body.Id, out var grab)) return "";
		if (grab.DebrisId != 0)
		{
			_sim.Debris.Release(body.Id);
			return "you let it go. it drifts where it is";
		}
		return "it slips back into the void";
	}

	/// Where a body's in-hand anchor is: this screen's own hand, or above the other figure.
	Vector3 HandOf(Body body) => body.Id == _myId
		? Hand() : (body.Id == 1 ? _man : _woman).GlobalPosition + Vector3.Up * 1.35f;

	/// Steps every held line toward its holder, complete at arm's length. A line whose grab has been
	/// lost, or whose holder has vanished, lets go rather than trying again.
	void StepGrabs(float dt)
	{
		if (_grabs.Count == 0) return;
		_holdSend -= dt;
		// Tugs are sent at most every 0.05 s, about twenty a second, however fast the frame rate.
		bool sendTug = _holdSend <= 0;
		if (sendTug) _holdSend = 0.05f;

		// The keys are copied because grabs are removed inside the loop.
		foreach (int bodyId in _grabs.Keys.ToList())
		{
			var grab = _grabs[bodyId];
			var body = _sim.FindBody(bodyId);
			// A holder who falls or dives lets go through LetGo so held debris is also freed in
			// the simulation; a vanished holder just loses the entry.
			if (body == null || body.Gone || body.Diving) { if (body != null) LetGo(body); else _grabs.Remove(bodyId); continue; }
			var hand = HandOf(body);

			if (grab.DebrisId != 0)
			{
				//Debris is the simulation's to move, so it is re-hauled every step rather than being
				//chased toward a point of our own.
				_sim.Debris.Haul(bodyId, hand.X, hand.Y, hand.Z);
				var piece = _sim.Debris.Find(grab.DebrisId);
				// The simulation may hand the piece to another holder or drop it; the grab is then
				// forgotten without releasing it again.
				if (piece == null || piece.State != DebrisState.Reeling || piece.ReelBy != bodyId) { _grabs.Remove(bodyId); continue; }
				ShowHold(bodyId, hand, new Vector3(piece.X, piece.Y, piece.Z), false, sendTug);
				continue;
			}

			var toward = hand - grab.Point;
			float gained = HaulSpeed * dt;
			// The extra 0.4 lets a fast step finish at arm's length instead of passing through the
			// hand.
			if (toward.Length() <= gained + 0.4f)
			{
				_grabs.Remove(bodyId);
				Tether.Grant(_sim, grab.Haul!, body);
				Tell(body, HaulNote(grab.Haul!));
			}
			else
			{
				grab.Point += toward.Normalized() * gained;
				ShowHold(bodyId, hand, grab.Point, grab.Haul!.Loosh > 0, sendTug);
			}
		}
	}
}
