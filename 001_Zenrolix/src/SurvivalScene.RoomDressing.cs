using System;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix
{
	public partial class SurvivalScene : Node3D
	{
		// --- Room-specific set decoration ------------------------
		//
		// The corridor walls are scenery, not gameplay: a building is
		// what justifies them, and a verb is what justifies the room.
		// A room that lost its wires would still be a place.

		void BuildBridge(Node3D room, Random rng)
		{
			// A bridge, not a catwalk: a clouded dark below, rails to
			// the height of a chest.
			room.AddChild(Part(new BoxMesh { Size = new Vector3(3f, 0.25f, 27f) },
				Textured("clouds", new Color(0.6f, 0.6f, 0.65f), 0.12f), new Vector3(0, -0.125f, -11.5f)));
			room.AddChild(Part(new BoxMesh { Size = new Vector3(3f, 0.04f, 4f) },
				Textured("carpet", new Color(0.8f, 0.3f, 0.6f), 0.5f), new Vector3(0, 0.02f, -1f)));
			var rail = Gloss(new Color(1f, 0.45f, 0.62f), 0.3f, 0.2f);
			// Rails go at ±1.5, the edges of the 3 m wide deck.
			foreach (float x in new[] { -1.5f, 1.5f })
			{
				room.AddChild(Part(new BoxMesh { Size = new Vector3(0.08f, 0.08f, 25f) }, rail, new Vector3(x, 1.05f, -11.5f)));
				// The seven posts stand at z = 0.5, -3.5, … -23.5, four metres apart. That keeps
				// them inside the 25 m top rail, which spans z 1 to -24.
				for (int k = 0; k < 7; k++)
					room.AddChild(Part(new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.02f, Height = 1.05f }, rail, new Vector3(x, 0.52f, 0.5f - k * 4f)));
			}
			// The lakebed at the end: clouded, in a colour picked at
			// random for each visit.
			var pool = new Node3D { Position = new Vector3(0, 3.2f, -30) };
			// One colour is drawn per build, so the lake keeps a single colour for the whole
			// visit.
			var clouded = new[] { new Color(0.15f, 0.7f, 0.45f), new Color(0.65f, 0.25f, 0.85f), new Color(0.95f, 0.45f, 0.15f) };
			pool.AddChild(Part(new SphereMesh { Radius = 5f, Height = 10f, RadialSegments = 24, Rings = 14 },
				Textured("swirl", clouded[rng.Next(clouded.Length)], 0.3f, 0.25f), Vector3.Zero, "", new Vector3(1f, 1.1f, 0.6f)));
			foreach (float x in new[] { -1.7f, 1.7f })
			{
				pool.AddChild(Part(new SphereMesh { Radius = 0.9f, Height = 1.8f },
					Gloss(new Color(0.95f, 0.95f, 0.9f), 0f, 0.2f), new Vector3(x, 1.4f, 2.6f)));
				pool.AddChild(Part(new SphereMesh { Radius = 0.42f, Height = 0.84f },
					Gloss(new Color(0.15f, 0.9f, 0.4f), 1.2f, 0.2f), new Vector3(x, 1.4f, 3.35f)));
			}
			pool.AddChild(Part(new BoxMesh { Size = new Vector3(2.4f, 1.6f, 1.0f) },
				new StandardMaterial3D { AlbedoColor = Colors.Black, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
				new Vector3(0, -2.4f, 2.7f)));
			// The pool is attached after its children are built, so they all move with its (0,
			// 3.2, -30) offset.
			room.AddChild(pool);
			Lamp(room, new Vector3(0, 4, -6), new Color(0.9f, 0.85f, 1f), 3f, 16f);
			Lamp(room, new Vector3(0, 6, -20), new Color(1f, 0.8f, 0.95f), 6f, 24f);
		}

		void BuildCarpet(Node3D room, Random rng)
		{
			// A staircase to a talisman, not a ballroom: the dancer
			// climbs, and the approach is the distance-measurer — the
			// swimming-pool blue of the vanishing pill, hung above head
			// height for the camera on the approach.
			room.AddChild(Part(new BoxMesh { Size = new Vector3(16, 0.2f, 15) },
				Textured("carpet", new Color(0.75f, 0.18f, 0.25f), 0.5f), new Vector3(0, -0.1f, -5)));
			// Every part added to this node is placed relative to z = -8.
			var approach = new Node3D { Position = new Vector3(0, 0, -8.0f) };
			var blueLed = Gloss(new Color(0.25f, 0.75f, 0.85f), 0, 0.2f);
			approach.AddChild(Part(new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.25f, Height = 4 }, blueLed, new Vector3(0, 2, 0)));
			// The four spikes sit at x = -0.75, -0.25, 0.25, 0.75. The roll (i - 1.5)·0.35 fans
			// them symmetrically about the centre.
			for (int i = 0; i < 4; i++)
				approach.AddChild(Part(new CylinderMesh { TopRadius = 0, BottomRadius = 0.18f, Height = 2.4f, RadialSegments = 4 },
					blueLed, new Vector3((i - 1.5f) * 0.5f, 1.2f, 0.2f), "", new Vector3(0, 0, (i - 1.5f) * 0.35f)));
			// A low bus-stop ring, chest height: walk up to it, climb
			// through it, and the LED capsule appears above — a wink at
			// the cosmetics the talisman will eventually unlock.
			var white = Gloss(new Color(0.96f, 0.96f, 0.98f), 0f, 0.2f);
			for (int k = 0; k < 7; k++)
			{
				// Seven boards are spaced evenly on a 1.1 m circle centred at height 0.95. Rolling
				// each by a - π/2 sets it tangent to the circle, so together they read as a ring.
				float a = k * Mathf.Tau / 7f;
				approach.AddChild(Part(new BoxMesh { Size = new Vector3(0.7f, 1.9f, 0.05f) }, white,
					new Vector3(Mathf.Cos(a) * 1.1f, 0.95f + Mathf.Sin(a) * 1.1f, 0f), "", new Vector3(0, 0, a - Mathf.Pi / 2f)));
			}
			approach.AddChild(Part(new CylinderMesh { TopRadius = 0.85f, BottomRadius = 0.85f, Height = 0.3f },
				Textured("swirl", new Color(0.2f, 0.55f, 0.95f), 0.3f, 0.4f), new Vector3(0, 0.95f, 0.12f), "", new Vector3(Mathf.Pi / 2f, 0, 0)));
			foreach (float x in new[] { -0.3f, 0.3f })
				approach.AddChild(Part(new SphereMesh { Radius = 0.14f, Height = 0.28f },
					Gloss(new Color(1f, 0.55f, 0.1f, 1f), 1f, 0.2f), new Vector3(x, 4.75f, 0.3f)));
			room.AddChild(approach);
			// The talisman down to knee height: still the one readable thing, and it costs
			// the camera a third of the room.
			var gems = new[] { new Color(0.2f, 0.4f, 1f), new Color(1, 0.85f, 0.1f), new Color(0.2f, 0.85f, 0.3f), new Color(1, 0.3f, 0.3f), new Color(0.85f, 0.3f, 1f) };
			for (int i = 0; i < 6; i++)
			{
				// Each gem lands in x [-6, 6), z (-11, 0] and y from 3.5 up to 3 above it.
				var at = new Vector3((float)rng.NextDouble() * 12f - 6f, 3.5f + (float)rng.NextDouble() * 3, -(float)rng.NextDouble() * 11);
				// The shape cycles sphere, cone, torus by i % 3. The colour cycles by i % 5, so
				// the sixth gem repeats the first colour.
				Mesh mesh = i % 3 == 0 ? new SphereMesh { Radius = 0.45f, Height = 0.9f }
					: i % 3 == 1 ? new CylinderMesh { TopRadius = 0, BottomRadius = 0.4f, Height = 0.9f }
					: new TorusMesh { InnerRadius = 0.25f, OuterRadius = 0.45f };
				// The tilt is random, up to 3 radians on x and y, with no roll.
				room.AddChild(Part(mesh, Gloss(gems[i % gems.Length], 0.5f, 0.2f), at, "", new Vector3((float)rng.NextDouble() * 3, (float)rng.NextDouble() * 3, 0)));
			}
			Lamp(room, new Vector3(0, 5, -4), new Color(1f, 0.9f, 0.85f), 7f, 16f);
			Lamp(room, new Vector3(0, 6, -9), new Color(0.85f, 0.9f, 1f), 3f, 14f);
		}

		void BuildMotel(Node3D room, Random rng)
		{
			room.AddChild(Part(new BoxMesh { Size = new Vector3(5.4f, 0.2f, 18.5f) }, Textured("checker", new Color(0.9f, 0.45f, 0.65f), 0.5f), new Vector3(0, -.1f, -7.2f)));
			var wall = Gloss(new Color(0.2f, 0.12f, 0.28f), 0f, 0.2f);
			foreach (float x in new[] { -4.65f, 2.75f })
				room.AddChild(Part(new BoxMesh { Size = new Vector3(0.2f, 4.8f, 18.5f) }, wall, new Vector3(x, 2.4f, -7.2f)));
			// This back wall is 7.6 wide and centred at -0.95, so it spans x -4.75 to 2.85 and
			// closes off the outer faces of both side walls.
			room.AddChild(Part(new BoxMesh { Size = new Vector3(7.6f, 4.8f, 0.2f) }, wall, new Vector3(-0.95f, 2.4f, -16.5f)));
			var colors = new[] { new Color(0.85f, 0.2f, 0.3f), new Color(0.2f, 0.55f, 0.85f), new Color(0.95f, 0.8f, 0.25f) };
			for (int j = 0; j < 5; j++)
			{
				// For j = 0..4 this gives z = -1.5, -4.5, -7.5, -10.5, -13.5, three metres apart
				// down the corridor.
				float z = -1.5f - j * 3f;
				// Doors whose z lies within 1.2 of -10 are skipped. The label still
				// uses j, so the room numbers keep a gap where a door was dropped.
				if (Mathf.Abs(z + 10f) < 1.2f) continue;
				// Panels at x 2.62 sit flush inside the right wall, whose inner face is at 2.65.
				var panel = Part(new BoxMesh { Size = new Vector3(0.08f, 2.1f, 1.0f) }, Gloss(colors[rng.Next(colors.Length)], 0.1f, 0.2f), new Vector3(2.62f, 1.05f, z));
				room.AddChild(panel);
				// The label sits at x 2.56, just in front of the panel face at 2.58. The -π/2 yaw
				// turns the text to face into the corridor, toward -x.
				room.AddChild(new Label3D { Text = (101 + j).ToString(), FontSize = 64, PixelSize = 0.004f, Modulate = new Color(1, 0.85f, 0.4f), Position = new Vector3(2.56f, 1.7f, z), Rotation = new Vector3(0, -Mathf.Pi / 2f, 0) });
			}
			// A balcony ledge on three posts, with a neon-pink band
			// along its edge.
			room.AddChild(Part(new BoxMesh { Size = new Vector3(1.5f, 0.2f, 7f) }, Gloss(new Color(0.75f, 0.75f, 0.8f), 0, 0.6f), new Vector3(-3.65f, 2.5f, -10.5f)));
			// The posts at z -7.5, -10.5 and -13.5 fall within the ledge's span of -7 to -14.
			for (int q = 0; q < 3; q++)
				room.AddChild(Part(new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.06f, Height = 2.5f }, Gloss(new Color(0.75f, 0.75f, 0.8f), 0, 0.6f), new Vector3(-2.95f, 1.25f, -7.5f - q * 3f)));
			// The neon band runs the full 7 m of the ledge, along its inner edge at x -2.92.
			room.AddChild(Part(new BoxMesh { Size = new Vector3(0.06f, 0.06f, 7f) }, Gloss(new Color(1f, 0.4f, 0.7f), 1.2f, 0.2f), new Vector3(-2.92f, 3.4f, -10.5f)));
			room.AddChild(new Label3D { Text = "MOTEL", FontSize = 160, PixelSize = 0.01f, Modulate = new Color(1f, 0.35f, 0.75f), OutlineSize = 0, Position = new Vector3(-0.95f, 3.6f, -16.35f), Shaded = false });
			room.AddChild(new Label3D { Text = "VACANCY", FontSize = 80, PixelSize = 0.008f, Modulate = new Color(0.4f, 0.85f, 1f), OutlineSize = 0, Position = new Vector3(-0.95f, 2.6f, -16.35f), Shaded = false });
			Lamp(room, new Vector3(-0.95f, 3.2f, -15), new Color(1f, 0.4f, 0.75f), 4f, 14f);
			Lamp(room, new Vector3(0, 3.5f, -5), new Color(0.5f, 0.8f, 1f), 2.5f, 12);
			Lamp(room, new Vector3(-3.6f, 4.2f, -10.5f), new Color(1f, 0.6f, 0.85f), 2f, 8);
		}
	}
}
