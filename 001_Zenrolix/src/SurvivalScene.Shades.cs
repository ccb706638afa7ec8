/*
 * Builds and updates the 3D look of the simulation's shade swarm. PlaceShades drives it: it keeps
 * one node per shade Id in _shadeNodes, creating nodes with MakeShade and styling them by kind
 * with DressShade, then smoothing their positions and facing, and frees nodes whose shades are
 * gone. It then redraws the gold volley streaks, the Gazer beams and the threads between Twin
 * pairs as rods. The rods come from two pools, _beams and _threads, which grow but never shrink,
 * and from the fading _volleys list. The wing-joint lists each Seraph needs are cached in _wings.
 */
using Godot;
using Zenrolix.Rules;
using System.Collections.Generic;
using System.Linq;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
	private Node3D MakeShade()
	{
		// With a shade model set, an instance of it replaces the built-in figure; either way the
		// returned node already sits under _shadeRoot, which DressShade's Twin colouring relies
		// on.
		if (_shadeModel != null)
		{
			Node3D shade = _shadeModel.Instantiate<Node3D>();
			_shadeRoot.AddChild(shade);
			return shade;
		}
		Node3D node = new() { Name = "Shade" };
		MeshInstance3D bodyMesh = new() { Mesh = new SphereMesh { Radius = 0.42f, Height = 0.84f, RadialSegments = 10, Rings = 6 } };
		bodyMesh.Scale = new Vector3(0.82f, 1.05f, 0.42f);
		bodyMesh.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.95f, 0.93f, 0.98f, 1f), Roughness = .12f,
			EmissionEnabled = true, Emission = new Color(0.6f, .62f, .9f, 1f), EmissionEnergyMultiplier = 0.6f };
		node.AddChild(bodyMesh);
		StandardMaterial3D eyeMat = new() { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0.02f, 0f, 0.05f, 1f) };
		// Both eyes share one material, mirrored at x = ±0.13.
		foreach (float eyeX in new[] { -0.13f, +0.13f })
		{
			node.AddChild(new MeshInstance3D
			{
				Mesh = new SphereMesh { Radius = 0.075f, Height = 0.15f, RadialSegments = 6, Rings = 4 },
				Position = new Vector3(eyeX, 0.08f, -0.17f),
				Scale = new Vector3(1f, 1.5f, 0.5f),
				MaterialOverride = eyeMat,
			});
		}
		StandardMaterial3D swirlMat = new() { AlbedoColor = new Color(0.05f, 0.02f, 0.12f, 0.75f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			EmissionEnabled = true, Emission = new Color(0.25f, .08f, 0.45f, 1f), EmissionEnergyMultiplier = 0.8f };
		// The swirls shrink and trail back and down: radii 0.3, 0.22 and 0.14 at z 0.35, 0.67 and
		// 0.99 and y -0.25, -0.37 and -0.49.
		for (int swirl = 0; swirl < 3; swirl++)
		{
			float r = 0.3f - swirl * 0.08f;
			node.AddChild(new MeshInstance3D { Name = $"Wisp{swirl}",
				Mesh = new SphereMesh { Radius = r, Height = r * 2f, RadialSegments = 8, Rings = 4 },
				Position = new Vector3(0f, -0.25f - swirl * 0.12f, 0.35f + swirl * 0.32f),
				MaterialOverride = swirlMat });
		} // a tail of drifting swirls — the soul still trailing behind
		_shadeRoot.AddChild(node);
		return node;
	}

	private static void DressShade(Node3D node, ShadeKind kind)
	{
		// Plain shades keep the figure MakeShade built.
		if (kind == ShadeKind.Shade)
		{
			return;
		}
		if (kind == ShadeKind.Twin)
		{
			// Colour alternates by the node's index under its parent, so neighbouring twins tend
			// to differ.
			Color col = node.GetIndex() % 2 == 0 ? new Color(1f, 0.4f, 0.65f, 1f) : new Color(0.35f, 0.85f, 0.9f, 1f);
			StandardMaterial3D disguise = new() { AlbedoColor = new Color(col, 0.85f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
			// Code-built children have no Owner, so FindChildren must be called with owned set to
			// false to reach them. The overlay is drawn over each mesh's own material.
			foreach (Node child in node.FindChildren("*", "MeshInstance3D", true, false))
			{
				((MeshInstance3D)child).MaterialOverlay = disguise;
			}
			node.AddChild(new OmniLight3D { LightColor = col, LightEnergy = 0.8f, OmniRange = 3f });
			return;
		}
		if (kind == ShadeKind.Leech)
		{
			// Leech, Seraph and Gazer hide the base shade's parts and add their own shape; hidden
			// parts stay in the tree.
			foreach (Node child in node.GetChildren())
			{
				if (child is Node3D n)
				{
					n.Visible = false;
				}
			}
			StandardMaterial3D eye = new() { AlbedoColor = new Color(0.16f, .05f, 0.24f, 1f), Roughness = 0.15f, Metallic = 0.3f,
				ClearcoatEnabled = true, Clearcoat = 1f, RimEnabled = true, Rim = 0.6f, RimTint = 0.8f };
			StandardMaterial3D iris = new() { AlbedoColor = new Color(1f, .3f, 0.55f, 1f), EmissionEnabled = true, Emission = new Color(1f, .25f, 0.5f, 1f), EmissionEnergyMultiplier = 1.2f };
			StandardMaterial3D lash = new() { AlbedoColor = new Color(0.95f, 0.93f, 0.85f, 1f), Roughness = .3f };
			// Five segments step back 0.3 along z while shrinking in radius from 0.26 to 0.12 in
			// steps of 0.035.
			for (int segment = 0; segment < 5; segment++)
			{
				float r = 0.26f - segment * .035f;
				node.AddChild(new MeshInstance3D { Name = $"Segment{segment}",
					Mesh = new SphereMesh { Radius = r, Height = r * 2f, RadialSegments = 12, Rings = 6 },
					MaterialOverride = eye, Position = new Vector3(0f, 0f, segment * 0.3f),
					Scale = new Vector3(1f, 0.8f, 1.3f) });
			}
			Node3D mouth = new() { Name = "Mouth", Position = new Vector3(0f, 0f, -0.24f) };
			mouth.AddChild(new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.12f, OuterRadius = 0.2f, Rings = 16, RingSegments = 8 },
				MaterialOverride = iris, Rotation = new Vector3(Mathf.Pi * .5f, 0f, 0f) });
			// Eight cones sit at 45° steps on a 0.13 ring. Turning each by its angle plus π/2
			// about Z points the cylinder's narrow top toward the mouth's centre.
			for (int tooth = 0; tooth < 8; tooth++)
			{
				float angle = tooth * Mathf.Tau / 8f;
				mouth.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.025f, Height = 0.09f, RadialSegments = 4 }, MaterialOverride = lash,
					Position = new Vector3(Mathf.Cos(angle) * 0.13f, Mathf.Sin(angle) * 0.13f, 0f), Rotation = new Vector3(0f, 0f, angle + Mathf.Pi * .5f) });
			}
			node.AddChild(mouth);
			node.AddChild(new OmniLight3D { LightColor = new Color(1f, .3f, 0.6f, 1f), LightEnergy = 0.6f, OmniRange = 2.5f });
			return;
		}
		if (kind == ShadeKind.Seraph)
		{
			foreach (Node child in node.GetChildren())
			{
				if (child is Node3D n)
				{
					n.Visible = false;
				}
			}
			// The wing rest rotations are stored as "rest" meta so that BeatWings can swing each
			// wing around them. Without the model file, only the light is added, and the base
			// parts stay hidden.
			if (ResourceLoader.Exists("res://Models/saga/seraph.glb"))
			{
				Node3D seraph = GD.Load<PackedScene>("res://Models/saga/seraph.glb").Instantiate<Node3D>();
				seraph.Name = "Seraph";
				seraph.Scale = Vector3.One * 1.0f;
				seraph.RotationDegrees = new Vector3(0f, 180f, 0f);
				node.AddChild(seraph);
				foreach (Node wing in seraph.FindChildren("Wing*", "Node3D", true, false))
				{
					((Node3D)wing).SetMeta("rest", ((Node3D)wing).Rotation);
				}
			}
			node.AddChild(new OmniLight3D { LightColor = new Color(1f, .85f, 0.5f, 1f), LightEnergy = .9f, OmniRange = 3f });
			return;
		}
		if (kind == ShadeKind.Gazer)
		{
			foreach (Node child in node.GetChildren())
			{
				if (child is Node3D n)
				{
					n.Visible = false;
				}
			}
			if (ResourceLoader.Exists("res://Models/saga/gazer.glb"))
			{
				Node3D gazer = GD.Load<PackedScene>("res://Models/saga/gazer.glb").Instantiate<Node3D>();
				gazer.Name = "Gazer";
				gazer.Scale = Vector3.One * 1.3f;
				gazer.RotationDegrees = new Vector3(0f, 180f, 0f);
				node.AddChild(gazer);
			}
			node.AddChild(new OmniLight3D { LightColor = new Color(.4f, 1f, 0.6f, 1f), LightEnergy = 1.2f, OmniRange = 4f });
			return;
		}
		// Every remaining kind takes a tinted, see-through overlay. Wraiths get a stronger magenta
		// tint and glow; any other kind gets a pale blue one.
		Color tint = kind == ShadeKind.Wraith ? new Color(1f, .15f, .45f, 1f) : new Color(.75f, .95f, 1f, 1f);
		StandardMaterial3D mat = new()
		{
			AlbedoColor = new Color(tint, kind == ShadeKind.Wraith ? .7f : .45f),
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			EmissionEnabled = true,
			Emission = tint,
			EmissionEnergyMultiplier = kind == ShadeKind.Wraith ? 1.6f : 1f,
		};
		foreach (Node child in node.FindChildren("*", "MeshInstance3D", true, false))
		{
			((MeshInstance3D)child).MaterialOverlay = mat;
		}
		if (kind == ShadeKind.Wraith)
		{
			// Wraiths are drawn 1.6 times larger than other shades.
			node.Scale = Vector3.One * 1.6f;
			StandardMaterial3D maw = new() { AlbedoColor = new Color(.08f, .02f, .1f, 1f), Metallic = 0.8f, Roughness = .1f };
			// A rotation about Z of -side × 1.6 gives ±0.32 rad, which leans each barb outward
			// toward its own side.
			foreach (float side in new[] { -0.2f, +0.2f })
			{
				node.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.07f, Height = 0.45f, RadialSegments = 6 },
					MaterialOverride = maw, Position = new Vector3(side, 0.45f, 0f), Rotation = new Vector3(0f, 0f, -side * 1.6f) });
			} // a maw of barbs opening above its head
			node.AddChild(new OmniLight3D { LightColor = tint, LightEnergy = 1.2f, OmniRange = 3f });
		}
		else
		{
			// The copy is taken after the overlay is applied, so it keeps the tinted look. It is
			// parented to the original, so it follows the original's movement and turning at 0.85
			// scale, offset in the original's local space.
			Node3D twin = (Node3D)node.Duplicate();
			twin.Name = "MirrorGhost";
			twin.Position = new Vector3(0.7f, 0.15f, 0.2f);
			twin.Scale = Vector3.One * 0.85f;
			node.AddChild(twin);
		}
	}

	private void AddStreak(Vector3 from, Vector3 to)
	{
		MeshInstance3D bolt = new()
		{
			Mesh = SpindleMesh.BuildRod(),
			MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, .85f, .4f, 1f),
				EmissionEnabled = true, Emission = new Color(1f, 0.8f, .35f, 1f), EmissionEnergyMultiplier = 4f },
		};
		bolt.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		AddChild(bolt);
		// The rod is freed by PaintVolleys once its 0.2 fade runs out.
		_volleys.Add((bolt, from, to, 0.2f));
	}

	private void PaintVolleys()
	{
		// Each simulated volley starts at a fixed height of 2.32 and gets its own fading rod.
		foreach ((float fx, float fz, float tx, float ty, float tz) in _sim.Volleys)
		{
			MeshInstance3D bolt = new()
			{
				Mesh = SpindleMesh.BuildRod(),
				MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, .85f, .4f, 1f),
					EmissionEnabled = true, Emission = new Color(1f, 0.8f, .35f, 1f), EmissionEnergyMultiplier = 4f },
			};
			bolt.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			AddChild(bolt);
			_volleys.Add((bolt, DeckPoint(fx, 2.32f, fz), DeckPoint(tx, ty, tz), 0.15f));
		}
		// The list is cleared so that each volley spawns exactly one rod.
		_sim.Volleys.Clear();
		// The loop walks backwards so that RemoveAt does not skip the next entry. With a fade of
		// 0.15 and a _frame of 0.05, a rod lasts three calls.
		for (int i = _volleys.Count - 1; i >= 0; i--)
		{
			(MeshInstance3D node, Vector3 from, Vector3 to, float fade) = _volleys[i];
			fade -= _frame;
			PlaceRod(node, from, to, fade, 0.05f);
			if (fade <= 0f)
			{
				node.QueueFree();
				_volleys.RemoveAt(i);
			}
			else
			{
				_volleys[i] = (node, from, to, fade);
			}
		}
	}

	private void PaintThreads()
	{
		int used = 0;
		foreach (ShadeSwarm.Shade shade in _sim.Shades.All)
		{
			// A pair is drawn once, from its lower Id. For Ids 4 and 9, shade 4 draws the thread
			// and shade 9 is skipped. A Partner of 0 means the shade has none.
			if (shade.Kind != ShadeKind.Twin || shade.Partner == 0 || shade.Id > shade.Partner)
			{
				continue;
			}
			ShadeSwarm.Shade partner = _sim.Shades.All.FirstOrDefault(s => s.Id == shade.Partner);
			if (partner == null || !_shadeNodes.TryGetValue(shade.Id, out Node3D a) || !_shadeNodes.TryGetValue(partner.Id, out Node3D b))
			{
				continue;
			}
			// Pooled rods are reused in order; one is added only when every existing rod is
			// already in use on this call.
			if (used >= _threads.Count)
			{
				_threads.Add(new MeshInstance3D
				{
					Mesh = SpindleMesh.BuildRod(),
					MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, 0.5f, .75f, 1f),
						EmissionEnabled = true, Emission = new Color(1f, .4f, .7f, 1f), EmissionEnergyMultiplier = 2f },
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				});
				AddChild(_threads[used]);
			}
			_threads[used].Visible = true;
			// The thread uses the nodes' global positions, so it follows their smoothed, bobbing
			// placement rather than the raw simulation coordinates.
			PlaceRod(_threads[used], a.GlobalPosition, b.GlobalPosition, 1f, 0.02f);
			used++;
		}
		// Pool entries not needed on this call are hidden rather than freed.
		for (int i = used; i < _threads.Count; i++)
		{
			_threads[i].Visible = false;
		}
	}

	private void PaintBeams()
	{
		int used = 0;
		foreach (ShadeSwarm.Shade shade in _sim.Shades.All)
		{
			if (shade.Kind != ShadeKind.Gazer || shade.Beam <= 0f)
			{
				continue;
			}
			VoidSurvival.Body body = _sim.FindBody(shade.Target);
			if (body == null)
			{
				continue;
			}
			if (used == _beams.Count)
			{
				_beams.Add(new MeshInstance3D
				{
					Mesh = SpindleMesh.BuildRod(),
					MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(.45f, 1f, 0.6f, 1f),
						EmissionEnabled = true, Emission = new Color(.4f, 1f, 0.55f, 1f), EmissionEnergyMultiplier = 4f },
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				});
				AddChild(_beams[used]);
			}
			Vector3 eye = DeckPoint(shade.X, shade.Y, shade.Z);
			Vector3 foot = DeckPoint(body.X, 1.05f, body.Z);
			// shade.Beam goes where the other rods pass their fade. The beam runs from the Gazer
			// to a point 1.05 high on its target.
			PlaceRod(_beams[used], eye, foot, shade.Beam, 0.06f);
			used++;
		}
		for (int i = used; i < _beams.Count; i++)
		{
			_beams[i].Visible = false;
		}
	}

	private void PlaceShades()
	{
		HashSet<int> seen = [];
		foreach (ShadeSwarm.Shade shade in _sim.Shades.All)
		{
			seen.Add(shade.Id);
			if (!_shadeNodes.TryGetValue(shade.Id, out Node3D node))
			{
				// A new node is put straight at its target so that it does not slide in from the
				// origin.
				node = MakeShade();
				DressShade(node, shade.Kind);
				_shadeNodes[shade.Id] = node;
				node.Position = DeckPoint(shade.X, shade.Y, shade.Z);
			}
			// Offsetting the phase by Id keeps shades from bobbing in step. The swing is ±0.12.
			float bob = Mathf.Sin(_time * 3f + shade.Id) * 0.12f;
			Vector3 target = DeckPoint(shade.X, shade.Y + bob, shade.Z);
			// The blend weight 1 - e^(-10·_frame) grows with _frame. For example, a _frame of
			// 0.016 moves about 15% of the way toward the target.
			node.Position = node.Position.Lerp(target, 1f - Mathf.Exp(-10f * _frame));
			VoidSurvival.Body body = shade.Target == 0 ? null : _sim.FindBody(shade.Target);
			Vector3 focus = body == null ? _spindle.Position : DeckPoint(body.X, 1.35f, body.Z);
			Vector3 toward = focus - node.Position;
			// Turning only when the focus is more than 0.1 away avoids calling LookAt with a
			// target equal to the node's own position.
			if (toward.LengthSquared() > 0.01f)
			{
				node.LookAt(node.Position + toward, Vector3.Up);
			}
			if (shade.Kind == ShadeKind.Seraph)
			{
				BeatWings(node, shade.Id);
			}
			Ward(node, _sim.Shades.Warded(shade));
			Caged(node, shade.Caged > 0f);
		}
		PaintBeams();
		PaintVolleys();
		PaintThreads();
		// ToList takes a copy of the keys first, because the dictionary is changed inside the
		// loop. There is a single flash node, so when several shades die on the same call it ends
		// up at the last one.
		foreach (int id in _shadeNodes.Keys.Where(id => !seen.Contains(id)).ToList()) // slain shades
		{
			_boltFlash.GlobalPosition = _shadeNodes[id].GlobalPosition;
			_boltFlash.Visible = true;
			_sound.Play("shade", 0.8f, 0.1f, 1f, 0.04f);
			// The cache entry is dropped so that _wings does not keep a freed node.
			_wings.Remove(_shadeNodes[id]);
			_shadeNodes[id].QueueFree();
			_shadeNodes.Remove(id);
		}
	}

	// Each wing joint beats around its rest pose on its own phase.
	private void BeatWings(Node3D node, int id)
	{
		// A node's wing joints are looked up only once and then reused.
		if (!_wings.TryGetValue(node, out List<Node3D> wings))
		{
			wings = [.. node.FindChildren("Wing*", "Node3D", true, false).Cast<Node3D>()];
			_wings[node] = wings;
		}
		foreach (Node3D wing in wings)
		{
			if (wing.HasMeta("rest"))
			{
				// Names ending in "-1" swing with side +1, and all others with -1. The digit at
				// index 4 sets the joint's phase: "Wing2-1" gives side 1 and joint 2, so its phase
				// is 1.8 + id.
				string label = wing.Name.ToString();
				float side = label.EndsWith("-1") ? 1f : -1f;
				float joint = label.Length > 4 ? label[4] - '0' : 0;
				// Each wing swings ±0.28 rad about Z around its stored rest rotation.
				wing.Rotation = wing.GetMeta("rest").AsVector3() + new Vector3(0f, 0f, side * 0.28f * Mathf.Sin(_time * 3.2f + joint * 0.9f + id));
			}
		}
	}
}
