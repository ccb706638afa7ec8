using Godot;
using System;
using System.Collections.Generic;

namespace Zenrolix;

/// <summary>
/// Settings that live in our own file: display, sound and controls, read at startup
/// and applied to the engine on request.
/// </summary>
public static class UserOptions
{
	private const string Path = "user://zenrolix.cfg";
	public const string ConfigPath = Path;
	public const double DefaultGlow = 0.4;
	public const double DefaultSensitivity = 1.0;
	public const double DefaultFov = 75;
	public const double DefaultSound = 0.7;
	public const double DefaultEffects = 0.8;
	public const double DefaultAmbience = 0.5;
	public const string EffectsBus = "Effects";
	public const string AmbienceBus = "Ambience";
	public enum VideoChoice { Windowed, Borderless, Fullscreen }

	public static double LatticeGlow { get; private set; } = DefaultGlow;
	public static double LookSensitivity { get; private set; } = DefaultSensitivity;
	public static double Fov { get; private set; } = DefaultFov;
	public static double SoundVolume { get; private set; } = DefaultSound;
	/// <summary>Level of the effects bus.</summary>
	public static double EffectsVolume { get; private set; } = DefaultEffects;
	/// <summary>Level of the ambience bus.</summary>
	public static double AmbienceVolume { get; private set; } = DefaultAmbience;
	/// <summary>Whether frames wait on the monitor's refresh.</summary>
	public static bool VSync { get; private set; } = true;
	/// <summary>0 means no cap.</summary>
	public static int MaxFps { get; private set; }
	/// <summary>Internal 3D render resolution as a fraction of the window
	/// (Godot's <c>Scaling3DScale</c>). 1.0 is native.</summary>
	public static double RenderScale { get; private set; } = 1.0;
	public static readonly int[] FpsCaps = { 0, 30, 60, 90, 120, 144, 165, 240 };
	public static VideoChoice Choice { get; private set; } = VideoChoice.Borderless;
	/// <summary>Window size when windowed, and the size asked for before going fullscreen
	/// (kept within what the display offers). 1080p, the common case.</summary>
	public static int Width { get; private set; } = 1920;
	public static int Height { get; private set; } = 1080;
	/// <summary>Room a window needs outside its client area: title bar, borders, shadow.</summary>
	private static readonly Vector2I FrameRoom = new(16, 48);

	/// <summary>The resolutions offered when choosing a window size, largest first.
	/// The display's own native size is among them when it is large enough.</summary>
	public static IReadOnlyList<Vector2I> Resolutions()
	{
		var list = new List<Vector2I>();
		if (Runtime.IsHeadless())
		{
			list.Add(new Vector2I(Width, Height));
			return list;
		}
		var screen = DisplayServer.WindowGetCurrentScreen();
		var native = DisplayServer.ScreenGetSize(screen);
		// A native size below 960x600 is not offered, and then it also places no upper limit on
		// the other sizes.
		if (native.X >= 960 && native.Y >= 600)
			Offer(native.X, native.Y);
		foreach (var c in Candidates) Offer(c.X, c.Y);
		// The saved size is always offered if it fits, so the current choice stays selectable.
		Offer(Width, Height);
		// Largest pixel area first; equal areas are ordered by the wider one first.
		list.Sort((a, b) => { int r = (b.X * b.Y).CompareTo(a.X * a.Y); return r != 0 ? r : b.X.CompareTo(a.X); });
		return list;

		void Offer(int w, int h)
		{
			if (w < 960 || h < 600)
				return;
			// When the display is large enough, sizes bigger than it in either dimension are
			// dropped.
			if (native.X >= 960 && native.Y >= 600 && (w > native.X || h > native.Y))
				return;
			var size = new Vector2I(w, h);
			if (!list.Contains(size)) list.Add(size);
		}
	}

	/// <summary>Read the saved settings, falling back to the defaults.</summary>
	public static void Load()
	{
		// Defaults are restored first so that a missing or unreadable file leaves a complete
		// default state, even after earlier loads.
		LatticeGlow = DefaultGlow;
		LookSensitivity = DefaultSensitivity;
		Fov = DefaultFov;
		SoundVolume = DefaultSound;
		EffectsVolume = DefaultEffects;
		AmbienceVolume = DefaultAmbience;
		VSync = true;
		TrueColours = false;
		MaxFps = 0;
		RenderScale = 1.0;
		Choice = VideoChoice.Borderless;
		Width = 1920;
		Height = 1080;
		var file = new ConfigFile();
		if (file.Load(Path) != Error.Ok)
			return;
		// Every stored value is clamped to the same range its setter uses, so a hand-edited file
		// can't push values out of bounds.
		LatticeGlow = Math.Clamp(file.GetValue("display", "lattice_glow", DefaultGlow).AsDouble(), 0.15, 1.0);
		LookSensitivity = Math.Clamp(file.GetValue("controls", "look_sensitivity", DefaultSensitivity).AsDouble(), 0.2, 3.0);
		Fov = Math.Clamp(file.GetValue("display", "fov", DefaultFov).AsDouble(), 55, 100);
		SoundVolume = Math.Clamp(file.GetValue("sound", "volume", DefaultSound).AsDouble(), 0, 1);
		EffectsVolume = Math.Clamp(file.GetValue("sound", "effects", DefaultEffects).AsDouble(), 0, 1);
		AmbienceVolume = Math.Clamp(file.GetValue("sound", "ambience", DefaultAmbience).AsDouble(), 0, 1);
		VSync = file.GetValue("display", "vsync", true).AsBool();
		TrueColours = file.GetValue("display", "true_colours", false).AsBool();
		MaxFps = Math.Clamp(file.GetValue("display", "max_fps", 0).AsInt32(), 0, 1000);
		RenderScale = Math.Clamp(file.GetValue("display", "render_scale", 1.0).AsDouble(), 0.5, 1.0);
		// Any unknown window label falls back to borderless.
		Choice = ParseChoice(file.GetValue("display", "window", "borderless").AsString());
		Width = Math.Clamp(file.GetValue("display", "width", 1920).AsInt32(), 960, 7680);
		Height = Math.Clamp(file.GetValue("display", "height", 1080).AsInt32(), 600, 4320);
	}

	public static void SetLatticeGlow(double value)
	{
		LatticeGlow = Math.Clamp(value, 0.15, 1.0);
		Remember();
	}
	public static void SetLookSensitivity(double value) { LookSensitivity = Math.Clamp(value, 0.2, 3.0); Remember(); }
	public static void SetSoundVolume(double value) { SoundVolume = Math.Clamp(value, 0, 1); ApplyAudio(); Remember(); }
	public static void SetEffectsVolume(double value) { EffectsVolume = Math.Clamp(value, 0, 1); ApplyAudio(); Remember(); }
	public static void SetAmbienceVolume(double value) { AmbienceVolume = Math.Clamp(value, 0, 1); ApplyAudio(); Remember(); }
	/// <summary>
	/// Set the Master, Effects and Ambience buses; a missing bus is created and sends to Master.
	/// </summary>
	public static void ApplyAudio()
	{
		SetBus("Master", SoundVolume);
		SetBus(EffectsBus, EffectsVolume);
		SetBus(AmbienceBus, AmbienceVolume);
	}

	private static void SetBus(string name, double level)
	{
		var i = AudioServer.GetBusIndex(name);
		if (i < 0)
		{
			// The new bus is the last one, so its index is BusCount - 1.
			AudioServer.AddBus();
			i = AudioServer.BusCount - 1;
			AudioServer.SetBusName(i, name);
			AudioServer.SetBusSend(i, "Master");
		}
		// Squaring the slider gives a gentler curve at low settings: 0.5 becomes amplitude 0.25,
		// about -12 dB.
		float amplitude = (float)(level * level);
		// Levels at or below 0.0001 (a slider under 0.01) are muted, and the floor keeps
		// LinearToDb away from zero, where the result would be negative infinity.
		AudioServer.SetBusMute(i, amplitude <= 0.0001f);
		AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(0.0001f, amplitude)));
	}
	public static void SetFov(double value) { Fov = Math.Clamp(value, 55, 100); Remember(); }

	/// <summary>Whether the true-colours material conversion is on.</summary>
	public static bool TrueColours { get; private set; }

	/// <summary>Turn true colours on without saving the choice.</summary>
	public static void TryTrueColours() => TrueColours = true;

	public static void SetTrueColours(bool on)
	{
		TrueColours = on;
		Remember();
	}

	public static void SetVSync(bool on) { VSync = on; Remember(); ApplyFrames(); }
	public static void SetMaxFps(int fps) { MaxFps = Math.Clamp(fps, 0, 1000); Remember(); ApplyFrames(); }
	public static void SetRenderScale(double scale) { RenderScale = Math.Clamp(scale, 0.5, 1.0); Remember(); ApplyFrames(); }

	/// <summary>Apply the frame cap, the render scale and vsync.</summary>
	public static void ApplyFrames()
	{
		Engine.MaxFps = MaxFps;
		if (Engine.GetMainLoop() is SceneTree tree)
			tree.Root.Scaling3DScale = (float)RenderScale;
		if (Runtime.IsHeadless()) return;
		DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
	}

	/// <summary>Apply and remember a presentation</summary>
	public static void SetVideo(VideoChoice choice)
	{
		Choice = choice;
		Remember();
		ApplyVideo();
	}

	/// <summary>Apply and remember a specific window size.</summary>
	public static void SetResolution(int width, int height)
	{
		Width = Math.Clamp(width, 960, 7680);
		Height = Math.Clamp(height, 600, 4320);
		Remember();
		ApplyVideo();
	}

	/// <summary>Switch to borderless from windowed, otherwise to windowed, keeping the chosen size.</summary>
	public static void TogglePresentation()
	{
		Choice = Choice == VideoChoice.Windowed ? VideoChoice.Borderless : VideoChoice.Windowed;
		Remember();
		ApplyVideo();
	}

	/// <summary>
	/// Make the window match our saved presentation. Windowed is sized to the usable
	/// desktop and centred on it; fullscreen is exclusive, borderless is not.
	/// </summary>
	public static void ApplyVideo()
	{
		if (Runtime.IsHeadless())
			return;
		var screen = DisplayServer.WindowGetCurrentScreen();
		var native = DisplayServer.ScreenGetSize(screen);
		if (native.X < 320 || native.Y < 240)
			return;   // no usable display reported; keep what the window launched with

		switch (Choice)
		{
			case VideoChoice.Windowed:
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.ResizeDisabled, false);
				// Sized within the usable area, which leaves out the taskbar, rather than the full
				// screen.
				var area = DisplayServer.ScreenGetUsableRect(screen);
				// The usable area minus room for the frame, but never below 960x600, even on a
				// small desktop.
				var room = new Vector2I(Math.Max(960, area.Size.X - FrameRoom.X),
										Math.Max(600, area.Size.Y - FrameRoom.Y));
				var size = Fit(Width, Height, room);
				DisplayServer.WindowSetSize(size);
				// Decoration size is measured after resizing, because the client size has just
				// changed.
				var deco = DisplayServer.WindowGetSizeWithDecorations() - DisplayServer.WindowGetSize();
				if (deco.X < 0 || deco.Y < 0 || deco.X > 200 || deco.Y > 200)
					deco = Vector2I.Zero;   // implausible decoration data: ignore it rather than miscentre
				// Centres the outer window in the usable area, e.g. an area of 1920x1040 at (0,0),
				// a size of 1280x720 and decorations of 16x39 give (312,140).
				var position = area.Position + (area.Size - (size + deco)) / 2;
				// A window larger than the area is pinned to its top-left corner instead of going
				// off-screen.
				position = new Vector2I(Math.Max(area.Position.X, position.X), Math.Max(area.Position.Y, position.Y));
				// The position is for the client area, so it is shifted in by the side border and
				// down by the title bar, taken as the vertical decoration minus one side border.
				DisplayServer.WindowSetPosition(position + new Vector2I(deco.X / 2, deco.Y - deco.X / 2));
				break;
			case VideoChoice.Fullscreen:
				// Unbordered and sized windowed first, then switched.
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
				DisplayServer.WindowSetSize(Fit(Width, Height, native));
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
				break;
			default:   // Borderless: Godot's non-exclusive fullscreen
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.ResizeDisabled, false);
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
				break;
		}
		// The taskbar and switcher entries come from the window's own handle, not
		// from anything the scene sets.
		WindowIcon.Apply();
	}

	/// <summary>A size that fits inside the limit, kept within the supported range.</summary>
	private static Vector2I Fit(int width, int height, Vector2I limit)
	{
		// The upper bound is raised to the minimum when the limit is smaller, so Math.Clamp never
		// gets max below min; the minimum wins.
		var w = Math.Clamp(width, 960, Math.Max(960, limit.X));
		var h = Math.Clamp(height, 600, Math.Max(600, limit.Y));
		return new Vector2I(w, h);
	}

	private static VideoChoice ParseChoice(string text) => text switch
	{
		"windowed" => VideoChoice.Windowed,
		"fullscreen" => VideoChoice.Fullscreen,
		_ => VideoChoice.Borderless,
	};

	private static void Remember()
	{
		var file = new ConfigFile();
		// Loading first keeps any keys this class doesn't write; a failed load just starts from an
		// empty file.
		file.Load(Path);
		file.SetValue("display", "lattice_glow", LatticeGlow);
		file.SetValue("display", "fov", Fov);
		file.SetValue("sound", "volume", SoundVolume);
		file.SetValue("sound", "effects", EffectsVolume);
		file.SetValue("sound", "ambience", AmbienceVolume);
		file.SetValue("controls", "look_sensitivity", LookSensitivity);
		file.SetValue("display", "window", PresentationLabel);
		file.SetValue("display", "vsync", VSync);
		file.SetValue("display", "true_colours", TrueColours);
		file.SetValue("display", "max_fps", MaxFps);
		file.SetValue("display", "render_scale", RenderScale);
		file.SetValue("display", "width", Width);
		file.SetValue("display", "height", Height);
		var err = file.Save(Path);
		if (err != Error.Ok)
			GD.PushError($"could not save settings ({err})");
	}

	/// <summary>
	/// These labels must match ParseChoice's strings, or a saved choice would come back as
	/// borderless.
	/// </summary>
	public static string PresentationLabel => Choice switch
	{
		VideoChoice.Windowed => "windowed",
		VideoChoice.Fullscreen => "fullscreen",
		_ => "borderless",
	};

	/// <summary>
	/// Common window sizes; 1366x768 is the real 16:9 one at that width.
	/// </summary>
	private static readonly Vector2I[] Candidates =
	{
		new(3840, 2160), new(3440, 1440), new(2560, 1440), new(2560, 1080),
		new(1920, 1200), new(1920, 1080), new(1680, 1050), new(1600, 900),
		new(1536, 864),  new(1440, 900),  new(1366, 768),  new(1280, 800), new(1280, 720),
	};
}
