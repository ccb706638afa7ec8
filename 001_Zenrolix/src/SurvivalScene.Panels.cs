/*
 * Builds one room's road scenery and the HUD for the survival scene, and animates loot in that
 * room. BuildRoad parents meshes, a terminal group, a gate, a sign and lamps to the room node it
 * is given. SpinLoot later scans that room (_room) for children whose names start with "Loot".
 * BuildHud creates a CanvasLayer, fills shared label and panel fields, then hands the layer to the
 * Mount methods. Fields such as _vitals stay unset until it runs. The static helpers Panel,
 * Backed, Text and Flat give every panel and label the same dark translucent styling.
 */
namespace Zenrolix;

using Godot;

public partial class SurvivalScene
{
	/// <summary>
	/// Lays the road out along negative Z. The asphalt box, 20 long and centered at z -8, spans z 2
	/// to -18, and the gate plane sits just past its end at -19.5. Every piece is a child of room,
	/// so removing room takes all of it along.
	/// </summary>
	void BuildRoad(Node3D room, System.Random rng)
	{
		// Short local wrapper around Gloss that defaults the metal to 0.25.
		StandardMaterial3D M(Color color, float emission, float metal = 0.25f) => Gloss(color, emission, metal);

		// Two-lane tab highway with patched asphalt, dashes, and shoulder glow.
		room.AddChild(Part(new BoxMesh { Size = new Vector3(6, 0.2f, 20) },
			M(new Color(0.08f, 0.08f, 0.1f, 1), 0.0f, 0.1f), new Vector3(0, -0.1f, -8), "Road"));
		// Eight dashes spaced 2.5 apart: d = 0 gives z 0.5 and d = 7 gives z -17.0. Each dash is
		// 1.2 long, so the last one ends at -17.6, still on the asphalt.
		for (int d = 0; d < 8; d++)
			room.AddChild(Part(new BoxMesh { Size = new Vector3(0.12f, 0.02f, 1.2f) },
				M(new Color(1.0f, 0.85f, 0.3f, 1), 0.8f, 0.2f), new Vector3(0, 0.01f, 0.5f - d * 2.5f)));
		// Edge lines at ±2.95 stay inside the road's half-width of 3. The y of 0.01 lifts them
		// just above the asphalt top, which is at y 0 (center -0.1, height 0.2).
		foreach (float side in new float[] { -2.95f, 2.95f })
			room.AddChild(Part(new BoxMesh { Size = new Vector3(0.08f, 0.02f, 20) },
				M(new Color(0.95f, 0.95f, 1.0f, 1), 0.4f, 0.2f), new Vector3(side, 0.01f, -8)));

		// Children of terminal use local positions, so changing this one Position moves the whole
		// vending assembly.
		Node3D terminal = new() { Position = new Vector3(1.6f, 0, -12) };
		// One material instance is shared by the base and the pilaster, so editing it recolors
		// both.
		StandardMaterial3D pink = M(new Color(1.0f, 0.45f, 0.7f, 1), 0.1f, 0.4f);
		terminal.AddChild(Part(new BoxMesh { Size = new Vector3(1.7f, 0.5f, 4.0f) }, pink,
			new Vector3(0, 0.55f, 0), "VendingBase"));
		terminal.AddChild(Part(new BoxMesh { Size = new Vector3(1.5f, 0.35f, 1.6f) }, pink,
			new Vector3(0, 0.95f, 0.3f), "Pilaster"));
		terminal.AddChild(Part(new BoxMesh { Size = new Vector3(1.4f, 0.3f, 0.06f) },
			M(new Color(0.6f, 0.85f, 1, 1), 0.3f, 0.6f), new Vector3(0, 1.0f, -0.5f), "", null, new Vector3(-0.5f, 0, 0)));
		// Two slots times two shelves give four cylinders at x ±0.8 and z ±1.3. Each slot also
		// gets one bright sphere at x ±0.64 and z -2.02, just past the base's end at z -2.0.
		foreach (float slot in new float[] { -0.8f, 0.8f })
		{
			foreach (float shelf in new float[] { -1.3f, 1.3f })
				terminal.AddChild(Part(new CylinderMesh { TopRadius = 0.32f, BottomRadius = 0.32f, Height = 0.2f },
					M(new Color(0.05f, 0.05f, 0.06f, 1), 0.0f, 0.2f), new Vector3(slot, 0.32f, shelf), "", null, new Vector3(0, 0, Mathf.Pi / 2)));
			terminal.AddChild(Part(new SphereMesh { Radius = 0.12f, Height = 0.24f },
				M(new Color(1.0f, 0.95f, 0.75f, 1), 3.0f, 0.2f), new Vector3(slot * 0.8f, 0.6f, -2.02f)));
		}
		// A SpotLight3D shines along its local -Z, so with no rotation it points further down the
		// road. It sits beside the glowing spheres at z -2.1.
		terminal.AddChild(new SpotLight3D
		{
			Position = new Vector3(0, 0.6f, -2.1f), LightColor = new Color(1.0f, 0.95f, 0.75f, 1),
			LightEnergy = 4, SpotRange = 12, SpotAngle = 25,
		});
		room.AddChild(terminal);

		// The opposite side gets a real gate plane: opaque terminal field, broken buffer rail, and no legal route.
		room.AddChild(Part(new BoxMesh { Size = new Vector3(7, 3.8f, 0.15f) },
			Textured("swirl", new Color(0.5f, 0.3f, 0.8f, 1), 0.18f, 0.6f), new Vector3(0, 3.6f, -19.5f), "GatePlane"));
		// Rails at x ±3 line up with the road edges, and being 1.8 tall and centered at 0.9 they
		// stand on y 0.
		foreach (float rx in new float[] { -3, 3 })
			room.AddChild(Part(new BoxMesh { Size = new Vector3(0.2f, 1.8f, 0.2f) },
				M(new Color(0.85f, 0.85f, 0.9f, 1), 0, 0.6f), new Vector3(rx, 0.9f, -19.5f), "BufferRail"));
		// Backing slab for the sign label. Its center is at x 6.25 and it is 0.2 thick, so the
		// label at 6.13 sits 0.02 clear of its road-facing side.
		room.AddChild(Part(new BoxMesh { Size = new Vector3(0.2f, 3f, 5f) },
			M(new Color(0.15f, 0.12f, 0.2f, 1), 0, 0.2f), new Vector3(6.25f, 4.1f, -10.5f)));
		// Rotating -π/2 about Y turns the label's front from +Z to -X, so it faces back toward the
		// road. Shaded false keeps the text unaffected by scene lights.
		room.AddChild(new Label3D
		{
			Text = "NO DESTINATION", FontSize = 96, PixelSize = 0.007f,
			Modulate = new Color(1, 0.85f, 0.4f, 1), Position = new Vector3(6.13f, 5.2f, -10.5f),
			Rotation = new Vector3(0, -Mathf.Pi / 2, 0), Shaded = false, OutlineSize = 0,
		});
		// The beam spans x 3.6 to 6.0 and z -9 to -12. The two posts below, at x 3.8 and 2.5 tall
		// from y 0, meet its underside near y 2.45.
		room.AddChild(Part(new BoxMesh { Size = new Vector3(2.4f, 0.15f, 3f) },
			M(new Color(0.7f, 0.7f, 0.75f, 1), 0.0f, 0.7f), new Vector3(4.8f, 2.52f, -10.5f), "SignBeam"));
		foreach (float dz in new float[] { -9.2f, -11.8f })
			room.AddChild(Part(new CylinderMesh { TopRadius = 0.07f, BottomRadius = 0.07f, Height = 2.5f },
				M(new Color(0.7f, 0.7f, 0.75f, 1), 0.0f, 0.7f), new Vector3(3.8f, 1.25f, dz)));
		room.AddChild(Part(new BoxMesh { Size = new Vector3(0.2f, 2.4f, 1.6f) }, M(new Color(0.3f, 0.3f, 0.35f, 1), 0, 0.2f), new Vector3(-3.3f, 1.2f, -7f)));

		// One lamp over the gate end, one above the sign beam and one over the near road.
		Lamp(room, new Vector3(0, 5, -16), new Color(0.7f, 0.5f, 1), 3, 16);
		Lamp(room, new Vector3(4.8f, 5, -10.5f), new Color(1, 0.85f, 0.5f), 2.5f, 8);
		Lamp(room, new Vector3(0, 4, -3), new Color(0.5f, 0.6f, 1), 1.5f, 10);
	}

	void SpinLoot()
	{
		// No room means nothing to animate.
		if (_room == null) return;
		foreach (Node child in _room.GetChildren())
		{
			// Only direct children of the room are checked, and only those whose name starts with
			// "Loot".
			if (child is not Node3D node || !node.Name.ToString().StartsWith("Loot")) continue;
			// FindChild with recursive false looks only at the loot node's direct children. With
			// owned false, nodes created in code without an owner can still match.
			if (node.FindChild("Spin", false, false) is Node3D spin)
			{
				// Rotation accumulates on every call; _frame times 1.4 is the angle added, in
				// radians.
				spin.RotateY(_frame * 1.4f);
				// Bob height is sin(2·_time + z) · 0.12. Loot at different Z depths therefore bobs
				// out of phase. Assigning Position outright keeps the spinner at local x and z 0.
				spin.Position = new Vector3(0, Mathf.Sin(_time * 2 + node.Position.Z) * 0.12f, 0);
			}
		}
	}

	void BuildHud()
	{
		// Layer 2 draws above canvas layers with a lower index.
		var layer = new CanvasLayer { Name = "Hud", Layer = 2 };
		AddChild(layer);
		// Flash and fade are added first, so the HUD elements added later draw over them. Both
		// ignore the mouse, so they never swallow clicks.
		_flash = new ColorRect { Name = "Flash", Color = new Color(0.86f, 0.82f, 0.95f, 1), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
		_flash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); layer.AddChild(_flash);
		_fade = new ColorRect { Name = "Fade", MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
		_fade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); layer.AddChild(_fade);

		var vitals = Panel(layer, Control.LayoutPreset.TopLeft, new Vector2(30, 20));
		var col = new VBoxContainer(); col.AddThemeConstantOverride("separation", 4); vitals.AddChild(col);
		_vitals = Text(19, Ink); col.AddChild(_vitals);
		_healthBar = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(260, 8) };
		_healthBar.AddThemeStyleboxOverride("background", Flat(new Color(0.08f, 0.1f, 0.14f, 0.9f)));
		_healthBar.AddThemeStyleboxOverride("fill", Flat(new Color(0.42f, 0.95f, 0.86f, 1)));
		col.AddChild(_healthBar);
		_bag = Text(15, Ink); col.AddChild(_bag);
		_goal = Text(16, new Color(1, 0.92f, 0.55f, 1));
		// Autowrap with a 420 px minimum width makes long goal text wrap within that width.
		_goal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_goal.CustomMinimumSize = new Vector2(420, 0);
		col.AddChild(_goal);
		_story = Text(15, new Color(0.95f, 0.72f, 0.84f, 1));
		_story.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_story.CustomMinimumSize = new Vector2(420, 0);
		col.AddChild(_story);

		// With the top-right preset, Panel turns the -30 into a right edge 30 px inside the screen
		// and grows the box leftward.
		var threat = Panel(layer, Control.LayoutPreset.TopRight, new Vector2(-30, 20));
		_threat = Text(15, Ink); _threat.HorizontalAlignment = HorizontalAlignment.Right; threat.AddChild(_threat);

		// Anchored at center-bottom with offsets -520 to 520, the stack is 1040 px wide. It grows
		// upward, and End alignment packs its children against the bottom, 14 px above the screen
		// edge.
		var bottom = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; bottom.Alignment = BoxContainer.AlignmentMode.End;
		bottom.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
		bottom.GrowHorizontal = Control.GrowDirection.Both; bottom.GrowVertical = Control.GrowDirection.Begin;
		bottom.OffsetLeft = -520; bottom.OffsetRight = 520; bottom.OffsetBottom = -14;
		bottom.AddThemeConstantOverride("separation", 6);
		layer.AddChild(bottom);
		_whisperLabel = Text(19, new Color(1f, 0.75f, 0.88f, 1)); _whisperLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_whisperPanel = Backed(_whisperLabel); bottom.AddChild(_whisperPanel);
		_noteLabel = Text(20, new Color(1, 0.92f, 0.98f, 1)); _noteLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_notePanel = Backed(_noteLabel); bottom.AddChild(_notePanel);
		_hint = Text(15, new Color(0.78f, 0.86f, 0.9f, 1)); _hint.HorizontalAlignment = HorizontalAlignment.Center;
		_hintPanel = Backed(_hint); bottom.AddChild(_hintPanel);
		// The mount bar is added after the three backed labels, so it is the lowest entry in the
		// stack.
		MountBar(bottom);

		// The key text is built from the bindings as they stand when the HUD is built.
		_keyList = Text(14, Dim); _keyList.Text = KeyList();
		_keyList.Visible = false; _keyList.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterLeft); _keyList.OffsetLeft = 22;
		layer.AddChild(_keyList);

		// These are aliases, not new labels. Writing to _keys changes the hint label, and writing
		// to _status changes the vitals label.
		_keys = _hint; _status = _vitals;
		_cursor = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		_cursor.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(_cursor);
		var dot = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(16, 16) };
		_cursor.AddChild(dot);
		var cream = new Color(0.92f, 0.96f, 1f, 1f);
		// A 16×2 bar at y 7 and a 2×16 bar at x 7 cross at (8, 8), the middle of the 16 px box
		// that the CenterContainer centers on screen.
		dot.AddChild(new ColorRect { Color = cream, MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(0, 7), Size = new Vector2(16, 2) });
		dot.AddChild(new ColorRect { Color = cream, MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(7, 0), Size = new Vector2(2, 16) });
		LoadBar();
		MountSagaHud(layer);
		MountMap(layer);
		MountCraft(layer);
		MountKeep(layer);
		// MountPause runs after the other Mount calls, so the pause overlay is the layer's last
		// child among them and draws over the rest of the HUD.
		MountPause(layer);
		PaintBar();
	}

	static PanelContainer Backed(Label label)
	{
		// An outline of 5 replaces the 4 that Text already set.
		label.AddThemeConstantOverride("outline_size", 5);
		label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0.02f, 0.9f));
		// ShrinkCenter makes the panel hug its label and center it inside the bottom stack.
		var box = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
		var style = Flat(new Color(0.01f, 0.012f, 0.025f, 0.78f));
		style.SetCornerRadiusAll(6); style.ContentMarginLeft = 14; style.ContentMarginRight = 14; style.ContentMarginTop = 4; style.ContentMarginBottom = 4;
		box.AddThemeStyleboxOverride("panel", style); box.AddChild(label);
		return box;

	}

	static string KeyList()
	{
		// K maps an action name to the displayed key name. The four movement keys are joined with
		// no separator.
		string K(string action) => ControlMap.KeyName(action);
		return $"{K("move_forward")}{K("move_left")}{K("move_back")}{K("move_right")} move    {K("sprint")} sprint    {K("crouch")} duck    {K("jump")} jump / swim up    {K("sink")} dive    {K("sail")} sail's sheet\n"
			+ "1-5 tools    left click use    right click: let go / build piece\n"
			+ $"{K("tether")} tether (hold)    {K("tear")} tear (hold)    {K("gather")} filament, or dive through an open tear\n"
			+ $"{K("dismantle")} take apart    {K("rig")} anchor (furl at the mast)    {K("build")} build    {K("craft")} craft    {K("repair")} repair    {K("condense")} condense    {K("leave")} leave\n"
			+ $"{K("keys")} keys    {K("screen")} screen    {K("shot")} shot    Esc pause (settings in there)";
	}

	// Shared hood for every HUD panel: one grounded translucent shadow tone, 6 px corners, the
	// project's content inset. Keeps the whole screen wearing the same material.
	static PanelContainer Panel(CanvasLayer layer, Control.LayoutPreset corner, Vector2 offset)
	{
		var box = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		var style = Flat(new Color(0.01f, 0.012f, 0.025f, 0.62f));
		style.SetContentMarginAll(10); style.SetCornerRadiusAll(6);
		box.AddThemeStyleboxOverride("panel", style);
		// Growing a top-right box leftward keeps wider content on screen.
		box.SetAnchorsPreset(corner); if (corner == Control.LayoutPreset.TopRight) box.GrowHorizontal = Control.GrowDirection.Begin;
		box.Position = offset; box.OffsetLeft = offset.X; box.OffsetTop = offset.Y;
		if (corner == Control.LayoutPreset.TopRight) box.OffsetRight = offset.X;
		layer.AddChild(box);
		return box;
	}

	/// <summary>
	/// Each call returns a fresh style box, so Backed can change corners and margins without
	/// touching other panels.
	/// </summary>
	static StyleBoxFlat Flat(Color color) => new() { BgColor = color };

	static Label Text(int size, Color color)
	{
		var label = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", color);
		label.AddThemeConstantOverride("outline_size", 4);
		label.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.01f, 0.03f, 0.85f));
		return label;
	}

	// Pause is a menu, not a warning: dimmed scene behind a centered dark card, settings nested inside.
	void MountPause(CanvasLayer layer)
	{
		// A full-screen control with MouseFilter Stop blocks clicks from reaching the HUD
		// underneath while the pause menu is shown.
		_pause = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
		_pause.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		layer.AddChild(_pause);
		var shade = new ColorRect { Color = new Color(0.01f, 0.012f, 0.02f, 0.55f), MouseFilter = Control.MouseFilterEnum.Ignore };
		shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_pause.AddChild(shade);
		var layout = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		layout.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_pause.AddChild(layout);

		var card = new PanelContainer();
		MenuChrome.ApplyPanel(card);
		layout.AddChild(card);
		var col = new VBoxContainer(); card.AddChild(col);

		_pauseMain = new VBoxContainer(); _pauseMain.AddThemeConstantOverride("separation", 10); col.AddChild(_pauseMain);
		var title = new Label { Text = "pause", HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 22);
		title.AddThemeColorOverride("font_color", new Color(0.8f, 0.92f, 0.94f, 1f));
		_pauseMain.AddChild(title);
		_pauseMain.AddChild(PauseChoice("Resume", () => ClosePause()));
		// The main list and the settings list share one column, and these buttons show only one of
		// them at a time. _pauseSettings is assigned on the next line, before the button can ever
		// be pressed.
		_pauseMain.AddChild(PauseChoice("Settings", () => { _pauseMain.Visible = false; _pauseSettings.Visible = true; }));
		_pauseSettings = new VBoxContainer { Visible = false }; _pauseSettings.AddThemeConstantOverride("separation", 10); col.AddChild(_pauseSettings);
		var stitle = new Label { Text = "settings", HorizontalAlignment = HorizontalAlignment.Center };
		stitle.AddThemeFontSizeOverride("font_size", 22);
		stitle.AddThemeColorOverride("font_color", new Color(0.8f, 0.92f, 0.94f, 1f));
		_pauseSettings.AddChild(stitle);
		_settingsPanel = new SettingsPanel(); _pauseSettings.AddChild(_settingsPanel);
		_pauseSettings.AddChild(PauseChoice("Back", () => ShowPauseList()));
		// The run is saved before the network is closed and the scene is swapped. The mouse is
		// made visible first so the menu can be used.
		_pauseMain.AddChild(PauseChoice("Save and quit to menu", () =>
		{
			SaveRun();
			Input.MouseMode = Input.MouseModeEnum.Visible;
			_net.Close();
			GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
		}));
		_pauseMain.AddChild(PauseChoice("Quit to desktop", () => Runtime.Quit(GetTree(), 0)));
	}
}
