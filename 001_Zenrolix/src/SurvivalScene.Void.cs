/*
 * Draws the survival scene's per-frame visuals and ambient narration: ward and cage shells on
 * nodes, the shot bolt and its flash, the vessel heart with its chapter rings, the whispered
 * exchanges, and the sea, sky and stars. The Build and Apply methods create nodes and materials
 * once. The Paint, Place, Step and Warn methods run each frame, reading the shared `_time` and
 * `_frame` fields. Fields such as `_seenWaves`, `_seenMood`, `_ringsShown` and `_bossWatched` hold
 * the value seen on the last frame, so sounds and notes fire only when something changes.
 * PaintAether uses `_aetherMat`, so BuildSea must have run before it.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
	// ----- ward -------------------------------------------------------------------

	/// <summary>An active ward reads as a faint golden dome.</summary>
	private void Ward(Node3D node, bool warded)
	{
		// The shell is made on the first warded call and found by name afterwards, so each node
		// has at most one WardShell. A node that was never warded gets none, and every ward shell
		// shares `_wardMat`.
		var shell = node.GetNodeOrNull<MeshInstance3D>("WardShell");
		if (shell == null)
		{
			if (!warded) return;
			_wardMat ??= new ShaderMaterial { Shader = new Shader { Code = WardShader } };
			shell = new MeshInstance3D
			{
				Name = "WardShell",
				Mesh = new SphereMesh { Radius = 0.62f, Height = 1.24f, RadialSegments = 16, Rings = 8 },
				MaterialOverride = _wardMat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			};
			node.AddChild(shell);
		}
		shell.Visible = warded;
		// The dome pulses by up to 6% either way: when the sine is 1 the scale is 1.06, and when
		// it is -1 the scale is 0.94.
		if (warded)
			shell.Scale = Vector3.One * (1.0f + 0.06f * Mathf.Sin(_time * 5f));
	}

	// ----- shades and sluggle -------------------------------------------------------

	/// <summary>A held shade is wrapped in something with yellow in it.</summary>
	private void Caged(Node3D node, bool held)
	{
		// Uses the same create-once-by-name pattern as Ward, but with a 1.3 box and its own shared
		// material built from the same shader code.
		var shell = node.GetNodeOrNull<MeshInstance3D>("CageShell");
		if (shell == null)
		{
			if (!held) return;
			_cageMat ??= new ShaderMaterial { Shader = new Shader { Code = WardShader } };
			// The tint goes on the shared material, so it applies to every cage shell at once.
			_cageMat.SetShaderParameter("tint", new Vector3(1.0f, 0.85f, 0.3f));
			shell = new MeshInstance3D
			{
				Name = "CageShell",
				Mesh = new BoxMesh { Size = Vector3.One * 1.3f },
				MaterialOverride = _cageMat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			};
			node.AddChild(shell);
		}
		shell.Visible = held;
		// The rotation comes straight from `_time`, so the box tumbles steadily on two axes at
		// different rates.
		if (held)
			shell.Rotation = new Vector3(_time * 0.7f, _time * 1.1f, 0f);
	}

	private void ShowBolt(int who, Vector3 from, Vector3 to)
	{
		// Only the shooter's own client plays the hand effect and shifts the start point through
		// BoltFrom. Everyone else draws from the given point.
		if (who == _myId)
		{
			HandsFire();
			from = BoltFrom(from);
		}
		DrawBolt(from, to);
		// Only the host relays the shot. A client draws its own bolt locally and sends nothing.
		if (_net.Current != NetSession.Mode.Host) return;
		foreach (long id in _readyPeers)
			RpcId(id, nameof(Bolt), who, from, to);
	}

	private void DrawBolt(Vector3 from, Vector3 to)
	{
		// The rod starts 0.4 units along the line toward the target. For example, from (0,0,0) to
		// (0,0,10) gives a start of (0,0,0.4).
		_boltA = from + (to - from).Normalized() * 0.4f;
		_boltB = to;
		// The bolt's lifetime in seconds, counted down by PlaceBolt.
		_boltTime = 0.12f;
		_boltFlash.GlobalPosition = to;
		_boltFlash.Visible = true;
	}

	/// <summary>
	/// Only the authority may call this, it does not run on the sender, and delivery is unreliable,
	/// so a lost packet only costs one visual.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false,
		TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void Bolt(int who, Vector3 from, Vector3 to)
	{
		if (who == _myId)
		{
			HandsFire();
			from = BoltFrom(from);   // the shared shot starts where yours starts
		}
		DrawBolt(from, to);
	}

	private void WarnThreats()
	{
		// A negative `_seenWaves` skips the warning sound, but the note on the next check still
		// appears.
		if (_sim.Shades.Waves > _seenWaves && _seenWaves >= 0)
			_sound.Play("warning", 0.9f, 1f, 1f, 0.04f);
		if (_sim.Shades.Waves > _seenWaves)
			Note(_sim.Shades.All.Count == 1
				? "a shade comes out of the void"
				: $"{_sim.Shades.All.Count} shades come out of the void");
		_seenWaves = _sim.Shades.Waves;

		var mood = _sim.Beast.Current;
		// Mood reactions run once per change, not on every frame the mood holds.
		if (mood != _seenMood)
		{
			if (mood is Zenrolix.Rules.Zenrolix.Mood.Hunting or Zenrolix.Rules.Zenrolix.Mood.Gnawing)
				_sound.Play("zenrolix", 1f, 2f, 1f, 0.04f);
			// The branches are exclusive, so going straight from Dissolved to Gnawing shows the
			// gnawing warning rather than the re-formed note.
			if (mood == Zenrolix.Rules.Zenrolix.Mood.Gnawing)
				Note("sluggle closes on the hull. drive it off or wound it!");
			else if (mood == Zenrolix.Rules.Zenrolix.Mood.Dissolved)
				Note("sluggle comes apart");
			else if (_seenMood == Zenrolix.Rules.Zenrolix.Mood.Dissolved)
				Note("sluggle has re-formed");
		}
		_seenMood = mood;
	}

	// ----- bolt -------------------------------------------------------------------

	private void PlaceBolt()
	{
		// Clamped at zero, so the remaining time passed to PlaceRod never goes negative.
		_boltTime = Mathf.Max(0f, _boltTime - _frame);
		PlaceRod(_bolt, _boltA, _boltB, _boltTime, 0.06f);
		if (_boltFlash.Visible)
		{
			// Each frame the flash scale is multiplied by (1 - 8·_frame). At 60 fps that factor is
			// about 0.867, so a flash starting at scale 1 falls below 0.08 after about 18 frames.
			float k = _boltFlash.Scale.X * (1f - 8f * _frame);   // shrinks over its life
			_boltFlash.Scale = Vector3.One * k;
			if (k < 0.08f)
			{
				_boltFlash.Visible = false;
				// The scale is reset to full so the next DrawBolt shows a full-size flash.
				_boltFlash.Scale = Vector3.One;
			}
		}
	}

	// ----- vessel heart ------------------------------------------------------------

	private void BuildVesselHeart()
	{
		_vesselHeart = LoadSaga("vessel_heart");
		// With no saga model there is no heart and no pillar, and PaintVesselHeart returns at
		// once.
		if (_vesselHeart == null) return;
		_vesselHeart.Name = "VesselHeart";
		_vesselHeart.Scale = Vector3.One * 0.7f;      // an orrery piece in hand, not a standing statue
		var glow = new OmniLight3D { LightColor = new Color(1f, 0.55f, 0.78f), LightEnergy = 0.5f,
			OmniRange = 5f, ShadowEnabled = false };
		_vesselHeart.AddChild(glow);
		var mat = new StandardMaterial3D
		{
			AlbedoColor = new Color(1f, 0.42f, 0.68f), Roughness = 0.08f, Metallic = 0.2f,
			ClearcoatEnabled = true, EmissionEnabled = true, Emission = new Color(1f, 0.3f, 0.6f), EmissionEnergyMultiplier = 0.7f,
		};
		if (_vesselHeart.FindChild("Beat", true, false) is Node3D beat)
			foreach (Node child in beat.FindChildren("*", "MeshInstance3D", true, false))
				((MeshInstance3D)child).MaterialOverride = mat;
		// One lit ring per chapter.
		Color[] ringHues =
		{
			new Color(0.55f, 0.85f, 1f),
			new Color(0.35f, 1f, 0.7f),
			new Color(1f, 0.8f, 0.3f),
			new Color(0.6f, 0.65f, 1f),
			new Color(1f, 0.4f, 0.4f),
			new Color(0.9f, 0.5f, 1f),
			new Color(1f, 0.95f, 0.8f),
		};
		// ringHues has seven entries indexed by i. A missing Ring{i} leaves a null slot, which
		// PaintVesselHeart skips.
		for (int i = 0; i < _chapterRings.Length; i++)
		{
			_chapterRings[i] = _vesselHeart.FindChild($"Ring{i}", true, false) as Node3D;
			if (_chapterRings[i] is { } ringNode)
			{
				var ringMat = new StandardMaterial3D
				{
					AlbedoColor = ringHues[i], Metallic = 0.6f, Roughness = 0.1f,
					EmissionEnabled = true, Emission = ringHues[i], EmissionEnergyMultiplier = 0.8f,
				};
				foreach (Node child in ringNode.FindChildren("*", "MeshInstance3D", true, false))
					((MeshInstance3D)child).MaterialOverride = ringMat;
			}
		}
		_sagaRoot.AddChild(_vesselHeart);

		// A thin glowing pillar beneath the heart.
		_heartPillar = new MeshInstance3D
		{
			Name = "HeartPillar",
			Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.09f, Height = PillarTop,
				RadialSegments = 10, Rings = 1 },
			MaterialOverride = new StandardMaterial3D
			{
				AlbedoColor = new Color(1f, 0.75f, 0.88f, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
				Roughness = 0.05f, Metallic = 0.3f,
				EmissionEnabled = true, Emission = new Color(1f, 0.45f, 0.7f), EmissionEnergyMultiplier = 0.6f,
			},
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		// The pillar is a sibling of the heart, not its child, so the heart's 0.7 scale does not
		// shrink it. Its position is set each frame in PaintVesselHeart.
		_sagaRoot.AddChild(_heartPillar);
	}

	private void PaintVesselHeart()
	{
		if (_vesselHeart == null) return;
		_vesselHeart.GlobalPosition = DeckPoint(0f, 3.82f, 0f);
		if (_heartPillar != null)
		{
			_heartPillar.GlobalPosition = DeckPoint(0f, 1.845f, 0f);
			// The pillar takes the spindle's orientation, so it tilts with the deck.
			_heartPillar.GlobalBasis = _spindle.GlobalBasis;
			_heartPillar.Visible = _vesselHeart.Visible;
		}
		var beat = _vesselHeart.FindChild("Beat", true, false) as Node3D;
		// A saga index past the ring count shows every ring; a negative index shows none.
		int shown = Mathf.Clamp(_saga.Index, 0, _chapterRings.Length);
		// A negative `_ringsShown` makes the first paint record the count without announcing it.
		// Going from 2 rings to 3 starts a 1.6 second settle.
		if (_ringsShown >= 0 && shown > _ringsShown)
		{
			_ringSettle = 1.6f;   // the ring taking
			Note("a ring of light closes round the vessel's heart");
		}
		_ringsShown = shown;
		_ringSettle = Mathf.Max(0f, _ringSettle - _frame);
		for (int i = 0; i < _chapterRings.Length; i++)
		{
			// A ring is up once its chapter's been earned, and the saga's
			// latest one swells in as it closes.
			if (_chapterRings[i] is { } ring)
			{
				ring.Visible = i < shown;
				// Only the newest ring swells. At settle 1.6 its scale is 1 + 1.6·0.8 = 2.28, and
				// it shrinks back to 1 as the settle counts down.
				bool fresh = i == shown - 1 && _ringSettle > 0f;
				ring.Scale = Vector3.One * (fresh ? 1f + _ringSettle * 0.8f : 1f);
			}
		}
		// Raising |sin| to the 8th power turns it into a short spike, so the heart mostly rests at
		// scale 1 and briefly beats up to 1.1. It beats faster when Together(Me) holds.
		if (beat != null) beat.Scale = Vector3.One * (1f + 0.1f * Mathf.Pow(Mathf.Abs(Mathf.Sin(_time * (Together(Me) ? 2.6f : 1.6f))), 8f));
	}

	// ----- whispers ----------------------------------------------------------------

	/// <summary>What the two say when a boss falls.</summary>
	private static (string Loch, string Ness) Victory(BossKind kind)
	{
		// The default arm covers None and any kind not listed.
		return kind switch
		{
			BossKind.Choir => ("the masks went quiet", "it's ours now, the song. nobody else gets to sing it"),
			BossKind.Warden => ("the warden's gone", "then nothing stands at the door. nothing but us"),
			BossKind.Eclipse => ("the sun and the moon met", "they always do, in the end. that's the whole story"),
			BossKind.Keyhole => ("it was watching us the whole time", "let it. all it ever saw was us looking out for each other"),
			_ => ("both hearts", "both hearts. still beating, still ours"),
		};
	}

	/// <summary>Counts quiet time spent together and now and then queues the chapter's
	/// next exchange; queued lines play one at a time.</summary>
	private void StepWhispers()
	{
		// Set one off when a boss clears.
		var bossNow = _saga.Boss?.Kind ?? BossKind.None;
		// Fires on the frame a watched boss disappears. Also requiring a null Boss keeps a present
		// boss whose kind is None from counting as cleared.
		if (_bossWatched != BossKind.None && bossNow == BossKind.None && _saga.Boss == null)
			Say(Victory(_bossWatched));
		_bossWatched = bossNow;
		_whisperRest = Mathf.Max(0f, _whisperRest - _frame);
		// No shades, no boss, no dive, no storm:
		bool quiet = _sim.Shades.All.Count == 0 && _saga.Boss == null && !_diving && !_saga.Storming;
		// The timer resets whenever the pair are apart or anything stirs, so only unbroken quiet
		// time counts.
		_togetherFor = Together(Me) && quiet ? _togetherFor + _frame : 0f;
		// An exchange is only queued when the queue is empty, so two exchanges never interleave.
		if (_togetherFor >= WhisperAfter && _whisperRest <= 0f && _whisperLines.Count == 0)
		{
			int ch = Mathf.Clamp(_saga.Index, 0, Whispers.Length - 1);
			var exchanges = Whispers[ch];
			int next = _whisperNext[ch];
			// Each chapter keeps its own next index. Once a chapter runs out of exchanges, the
			// rest timer and together timer still reset but nothing is said.
			if (next < exchanges.Length) { _whisperNext[ch] = next + 1; Say(exchanges[next]); }
			_whisperRest = WhisperRest;
			_togetherFor = 0f;
		}
		_whisperClock -= _frame;
		if (_whisperClock <= 0f)
		{
			// Each dequeued line shows for WhisperLine seconds. With an empty queue the text
			// clears and the clock is set to 0, so the queue is checked again on the next frame.
			_whisper = _whisperLines.Count > 0 ? _whisperLines.Dequeue() : "";
			_whisperClock = _whisper.Length > 0 ? WhisperLine : 0f;
		}
	}

	/// <summary>Queues an exchange: loch's line, then ness's.</summary>
	private void Say((string Loch, string Ness) exchange)
	{
		_whisperLines.Enqueue($"loch: {exchange.Loch}");
		_whisperLines.Enqueue($"ness: {exchange.Ness}");
	}

	// ----- sea and sky ------------------------------------------------------------

	private void BuildSea()
	{
		// Maps an angle and a radius to a point on the flat XZ plane.
		Vector3 P(float f, float r) => new(Mathf.Cos(f) * r, 0f, Mathf.Sin(f) * r);
		// Concentric rings out to 3200 m.
		var rings = new List<float> { 0f };
		// The ring spacing is max(0.8, 6% of the radius), so rings are 0.8 apart near the centre
		// and grow geometrically past about 13.3 m. At a radius of 100 the next step is 6.
		while (rings[^1] < 3200f)
			rings.Add(rings[^1] + Mathf.Max(0.8f, rings[^1] * 0.06f));
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		st.SetNormal(Vector3.Up);
		for (int ring = 0; ring + 1 < rings.Count; ring++)
			for (int seg = 0; seg < 160; seg++)
			{
				float a = seg * Mathf.Tau / 160f, b = (seg + 1) * Mathf.Tau / 160f;
				var q0 = P(a, rings[ring]); var q1 = P(b, rings[ring]);
				var q2 = P(a, rings[ring + 1]); var q3 = P(b, rings[ring + 1]);
				st.AddVertex(q0); st.AddVertex(q3); st.AddVertex(q2);
				// The first ring starts at radius 0, where q0 and q1 coincide, so its second
				// triangle would be degenerate and is skipped.
				if (ring > 0)
				{
					st.AddVertex(q0); st.AddVertex(q1); st.AddVertex(q3);
				}
			}
		var mesh = st.Commit();
		// A fixed bounding box covering the whole disc, 4 units above and below the plane, set by
		// hand.
		mesh.CustomAabb = new Aabb(new Vector3(-3200, -4, -3200), new Vector3(6400, 8, 6400));

		_aetherMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/aether.gdshader") };
		if (ResourceLoader.Exists("res://Textures/swirl.png", ""))
			_aetherMat.SetShaderParameter("swirl", GD.Load<Texture2D>("res://Textures/swirl.png"));
		var field = GetNode<MeshInstance3D>("Horizon");
		field.Mesh = mesh;
		field.MaterialOverride = _aetherMat;
		field.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		field.Visible = true;
	}

	private void PaintAether()
	{
		var field = GetNode<MeshInstance3D>("Horizon");
		var origin = _camera.GlobalPosition;
		// The disc follows the camera in X and Z, so its fine inner rings always sit under the
		// viewer.
		field.Position = new Vector3(origin.X, 0f, origin.Z);
		_aetherMat.SetShaderParameter("time_now", _time);

		// The violet under-light, once the camera sinks below the aether.
		bool under = !_diving && origin.Y < Aether.Height(origin.X, origin.Z, _time);
		// Fades in or out at 6 per second, so a full transition takes about a sixth of a second.
		_underAether = Mathf.MoveToward(_underAether, under ? 1f : 0f, _frame * 6f);
		// Once fully faded, the fog values are left as they were last set.
		if (_underAether <= 0.001f) return;
		var env = GetNodeOrNull<WorldEnvironment>("WorldEnvironment")?.Environment;
		if (env == null) return;
		env.FogEnabled = true;
		env.FogLightColor = new Color(0.16f, 0.07f, 0.32f);
		env.FogLightEnergy = 1f;
		// Lerping from the current density each frame eases it toward 0.045 instead of snapping.
		env.FogDensity = Mathf.Lerp(env.FogDensity, 0.045f, _underAether);
		env.FogSkyAffect = _underAether;
	}

	private void ApplyVoid()
	{
		var sky = new ProceduralSkyMaterial
		{
			SkyTopColor = new Color(0.004f, 0.005f, 0.012f),
			SkyHorizonColor = new Color(0.012f, 0.014f, 0.022f),
			SkyCurve = 0.05f,
			GroundBottomColor = new Color(0.002f, 0.002f, 0.006f),
			GroundHorizonColor = new Color(0.008f, 0.009f, 0.014f),
			GroundCurve = 0.05f,
			SunAngleMax = 8f,
			EnergyMultiplier = 0.35f,
		};
		var env = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.Sky,
			Sky = new Sky { SkyMaterial = sky },
			AmbientLightSource = Godot.Environment.AmbientSource.Color,
			AmbientLightColor = new Color(0.03f, 0.035f, 0.05f),
			AmbientLightEnergy = 0.4f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
			TonemapExposure = 1.0f,
			FogEnabled = false,
			GlowEnabled = true,
			GlowIntensity = 0.55f,
			GlowStrength = 0.9f,
			GlowBloom = 0.04f,
			GlowHdrThreshold = 1.05f,
			GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Softlight,
		};
		// The whole environment is replaced rather than edited, so the scene's earlier environment
		// settings are not kept.
		GetNode<WorldEnvironment>("WorldEnvironment").Environment = env;

		var sun = GetNode<DirectionalLight3D>("Sun");
		sun.LookAt(new Vector3(-2.2f, -7f, -4.5f), Vector3.Up);
		sun.ShadowBias = 0.08f;
		sun.ShadowNormalBias = 3f;
		sun.ShadowEnabled = true;
		GetNode<OmniLight3D>("KeyLight").ShadowEnabled = false;
		sun.LightColor = new Color(1f, 0.9f, 0.74f);
		sun.LightEnergy = 2.35f;
		sun.ShadowEnabled = false;
		sun.DirectionalShadowMaxDistance = 480f;

		HangStars();
	}

	/// <summary>
	/// A faint set of stars over the deck, never enough to startle.
	/// </summary>
	private void HangStars()
	{
		// Each star is a very low-poly sphere, which keeps 160 instances cheap.
		var mesh = new SphereMesh { Radius = 0.45f, Height = 0.9f, RadialSegments = 4, Rings = 2 };
		var multi = new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
			Mesh = mesh,
			InstanceCount = 160,
		};
		// A fixed seed gives the same star layout on every run.
		var rng = new System.Random(90210);
		for (int i = 0; i < multi.InstanceCount; i++)
		{
			// Spread over a sphere around the deck.
			float u = (float)(rng.NextDouble() * 2 - 1), phi = (float)(rng.NextDouble() * Mathf.Tau);
			float rr = 420f + (float)rng.NextDouble() * 700f;
			var dir = new Vector3(Mathf.Sqrt(Mathf.Max(0, 1 - u * u)) * Mathf.Cos(phi), u,
				Mathf.Sqrt(Mathf.Max(0, 1 - u * u)) * Mathf.Sin(phi));
			multi.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(
				Vector3.One * (0.45f + (float)rng.NextDouble() * 1.6f)), dir * rr));
		}
		var stars = new MultiMeshInstance3D
		{
			Name = "Stars",
			Multimesh = multi,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		var starMat = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			AlbedoColor = new Color(0.86f, 0.9f, 1f),
			EmissionEnabled = true,
			Emission = new Color(0.9f, 0.94f, 1f),
			EmissionEnergyMultiplier = 1.6f,
		};
		stars.MaterialOverride = starMat;
		AddChild(stars);
	}
}
