using System;
using System.Collections.Generic;
using Godot;

namespace Zenrolix;

/// <summary>
/// The tabbed settings body: audio, video, and every key bind. It talks to
/// <see cref="UserOptions"/> directly and holds nothing of its own, so it works the same
/// behind the pause menu and on the title screen. Built from code like the rest of the
/// interface, so there is no scene file to diverge.
/// </summary>
public partial class SettingsPanel : VBoxContainer
{
    // A shared group keeps exactly one tab lit. A shared group keeps exactly one
    // window mode lit too.
    private readonly ButtonGroup _tabs = new() { AllowUnpress = false };
    private readonly ButtonGroup _modes = new() { AllowUnpress = false };
    private readonly List<Control> _pages = new();
    private readonly Dictionary<string, Button> _keyButtons = new();

    // The key waiting to be rebound. Rebinding is a capture flow: "Jump: press a key".
    private string? _listening;
    private Button? _listenButton;

    /// <summary>The green glow slider, so the accessibility menu can share the same control.</summary>
    public HSlider Glow { get; private set; } = null!;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 12);

        var tabBar = new HBoxContainer();
        tabBar.AddThemeConstantOverride("separation", 8);
        AddChild(tabBar);

        // The pages live in their own scroller, so a long page (a resolution list) never
        // pushes the panel below the wrap button off the bottom of the screen.
        // The page is never taller than what is left of the screen under the tabs, the
        // caption above the wrap button, and the wrap button itself. Pages taller than
        // that scroll inside.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(600, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        AddChild(scroll);

        // Breathing room on the right, so the draggable scrollbar never sits on top of a
        // slider or a bind button.
        var pad = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pad.AddThemeConstantOverride("margin_right", 20);
        scroll.AddChild(pad);

        var stack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pad.AddChild(stack);

        AddPage(tabBar, stack, "Audio", BuildAudio());
        AddPage(tabBar, stack, "Video", BuildVideo());
        AddPage(tabBar, stack, "Controls", BuildControls());
        Show(0);

        // Fit the scroller to the screen each time the panel resizes, and once more
        // after the first layout pass, when the sizes have actually settled.
        Resized += () => FitHeight(scroll);
        // Deferred to after the first layout pass; at _Ready the viewport and child sizes have not
        // settled yet.
        Callable.From(() => FitHeight(scroll)).CallDeferred();
    }

    /// <summary>Limit the scroller to what is left on screen under the tabs, the caption, and the wrap button.</summary>
    private void FitHeight(ScrollContainer scroll)
    {
        // Resized can fire while the panel is out of the tree, where there is no viewport to
        // measure.
        if (!IsInsideTree()) return;
        var view = GetViewport().GetVisibleRect().Size;
        // ~140 for the tab row and caption, ~190 for the wrap button and the pause
        // menu's margins. Floor small so a short window shrinks the page, not the panel
        const float reservedHorizontal = 140f;
        const float reservedVertical = 140f + 190f;
        // Height is clamped to 220..520. For a 1080-high screen: 1080 - 330 = 750, clamped to 520.
        // For 480 high: 150, raised to 220. Width is capped at 600 but has no floor, so under 140
        // wide it goes negative.
        scroll.CustomMinimumSize = new Vector2(
            Mathf.Min(600f, view.X - reservedHorizontal),
            Mathf.Clamp(view.Y - reservedVertical, 220f, 520f));
    }

    private void AddPage(HBoxContainer bar, VBoxContainer stack, string name, Control page)
    {
        var index = _pages.Count;
        var tab = new Button
        {
            Text = name,
            ToggleMode = true,
            ButtonGroup = _tabs,
            FocusMode = FocusModeEnum.None,
        };
        MenuChrome.ApplyChoice(tab);
        // Captures the page's position at the time it is added; pages and tab buttons are added in
        // the same order, so index i names both.
        tab.Pressed += () => Show(index);
        bar.AddChild(tab);

        _pages.Add(page);
        stack.AddChild(page);
    }

    /// <summary>Jump to one of the tabs from outside, like the pause menu's accessibility wrap button.</summary>
    public void ShowTab(int index) => Show(index);

    private void Show(int index)
    {
        for (var i = 0; i < _pages.Count; i++) _pages[i].Visible = i == index;
        var buttons = _tabs.GetButtons();
        // SetPressedNoSignal keeps the tab buttons in step without firing Pressed, which would
        // call Show again.
        for (var i = 0; i < buttons.Count; i++) buttons[i].SetPressedNoSignal(i == index);
        // Any tab switch cancels a pending rebind, so a hidden page is never left waiting for a
        // key.
        StopListening();
    }

    private static VBoxContainer Page()
    {
        var page = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", 8);
        return page;
    }

    private static Label Caption(string text)
    {
        var label = new Label { Text = text };
        MenuChrome.ApplyMuted(label);
        return label;
    }

    private static HSlider Slider(
        VBoxContainer page, double min, double max, double step, double start,
        Func<double, string> describe, Action<double> apply)
    {
        var label = new Label { Text = describe(start) };
        MenuChrome.ApplyBody(label);
        label.AddThemeFontSizeOverride("font_size", 19);
        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            CustomMinimumSize = new Vector2(360, 26),
            FocusMode = FocusModeEnum.None,
        };
        // Sets the start value without firing ValueChanged, so building the page never writes the
        // option back.
        slider.SetValueNoSignal(start);
        slider.ValueChanged += amount =>
        {
            apply(amount);
            label.Text = describe(amount);
        };
        page.AddChild(label);
        page.AddChild(slider);
        return slider;
    }

    private static Button Toggle(string text, bool on, Action<bool> apply)
    {
        var button = new Button { ToggleMode = true, FocusMode = FocusModeEnum.None };
        MenuChrome.ApplyChoice(button);
        button.SetPressedNoSignal(on);
        // The label text is set by hand here because SetPressedNoSignal above does not raise
        // Toggled.
        button.Text = text + ": " + (on ? "on" : "off");
        button.Toggled += pressed =>
        {
            button.Text = text + ": " + (pressed ? "on" : "off");
            apply(pressed);
        };
        return button;
    }

    private Control BuildAudio()
    {
        var page = Page();

        Slider(page, 0.0, 1.0, 0.05, UserOptions.SoundVolume,
            v => $"Master  {v * 100:0}%", UserOptions.SetSoundVolume);
        Slider(page, 0.0, 1.0, 0.05, UserOptions.EffectsVolume,
            v => $"Effects  {v * 100:0}%", UserOptions.SetEffectsVolume);
        Slider(page, 0.0, 1.0, 0.05, UserOptions.AmbienceVolume,
            v => $"Ambience (the void's hum)  {v * 100:0}%", UserOptions.SetAmbienceVolume);
        page.AddChild(Caption("The sounds are placeholders until the real sound design arrives."));

        return page;
    }

    private Control BuildVideo()
    {
        var page = Page();

        // How the window may be shown, and which size it takes.
        var choices = new (string text, UserOptions.VideoChoice choice)[]
        {
            ("Windowed", UserOptions.VideoChoice.Windowed),
            ("Borderless", UserOptions.VideoChoice.Borderless),
            ("Fullscreen", UserOptions.VideoChoice.Fullscreen),
        };
        var modes = new HBoxContainer();
        modes.AddThemeConstantOverride("separation", 8);
        foreach (var (text, choice) in choices)
        {
            var button = new Button { Text = text, ToggleMode = true, ButtonGroup = _modes, FocusMode = FocusModeEnum.None };
            MenuChrome.ApplyChoice(button);
            button.SetPressedNoSignal(UserOptions.Choice == choice);
            // Pressed fires on the button that gained the press; the check skips applying unless
            // it is the lit one.
            button.Pressed += () => { if (button.ButtonPressed) UserOptions.SetVideo(choice); };
            modes.AddChild(button);
        }
        page.AddChild(modes);

        var resolutions = new OptionButton { FocusMode = FocusModeEnum.None };
        MenuChrome.ApplyOption(resolutions);
        var sizes = UserOptions.Resolutions();
        // Picks the listed size with the smallest summed width and height gap to the current size,
        // e.g. 1920x1080 against a current 1900x1080 gives gap 20. A tie keeps the earlier entry.
        var nearest = 0;
        var nearestGap = int.MaxValue;
        for (var i = 0; i < sizes.Count; i++)
        {
            resolutions.AddItem($"{sizes[i].X} x {sizes[i].Y}");
            var gap = Math.Abs(sizes[i].X - UserOptions.Width) + Math.Abs(sizes[i].Y - UserOptions.Height);
            if (gap < nearestGap) { nearestGap = gap; nearest = i; }
        }
        // With an empty list nothing is selected, and the handler below ignores any index outside
        // the list.
        if (sizes.Count > 0) resolutions.Select(nearest);
        resolutions.ItemSelected += index =>
        {
            if (index >= 0 && index < sizes.Count) UserOptions.SetResolution(sizes[(int)index].X, sizes[(int)index].Y);
        };
        var resolutionLabel = new Label { Text = "Resolution (windowed and fullscreen)" };
        MenuChrome.ApplyBody(resolutionLabel);
        resolutionLabel.AddThemeFontSizeOverride("font_size", 19);
        page.AddChild(resolutionLabel);
        page.AddChild(resolutions);

        var sync = new HBoxContainer();
        sync.AddThemeConstantOverride("separation", 8);
        sync.AddChild(Toggle("V-sync", UserOptions.VSync, UserOptions.SetVSync));
        sync.AddChild(Toggle("true colours (new run)", UserOptions.TrueColours, UserOptions.SetTrueColours));

        // A frame cap, separately from v-sync.
        var fpsButton = new OptionButton { FocusMode = FocusModeEnum.None };
        MenuChrome.ApplyOption(fpsButton);
        foreach (var cap in UserOptions.FpsCaps)
        {
            // A cap of 0 is shown as no cap.
            fpsButton.AddItem(cap == 0 ? "no frame cap" : $"cap {cap} fps");
        }
        // A saved cap that is not in the list gives IndexOf -1, which falls back to the first
        // entry.
        fpsButton.Select(Math.Max(0, Array.IndexOf(UserOptions.FpsCaps, UserOptions.MaxFps)));
        fpsButton.ItemSelected += index => UserOptions.SetMaxFps(UserOptions.FpsCaps[(int)index]);
        sync.AddChild(fpsButton);
        page.AddChild(sync);

        // How much of the window the world is drawn at; lower runs faster
        Slider(page, 0.5, 1.0, 0.05, UserOptions.RenderScale,
            v => $"Render scale  {v * 100:0}%  (lower runs faster)", UserOptions.SetRenderScale);
        Slider(page, 55, 100, 1, UserOptions.Fov,
            v => $"Field of view  {v:0}", UserOptions.SetFov);

        // Exposed so other menus can drive the same glow control rather than hold a second copy.
        Glow = Slider(page, 0.15, 1.0, 0.01, UserOptions.LatticeGlow,
            v => $"Vessel glow  {v:0.00}", UserOptions.SetLatticeGlow);
        page.AddChild(Caption("F11 or Alt+Enter swaps windowed and borderless at any time."));

        return page;
    }

    private Control BuildControls()
    {
        var page = Page();

        Slider(page, 0.2, 3.0, 0.05, UserOptions.LookSensitivity,
            v => $"Look sensitivity  {v:0.00}", UserOptions.SetLookSensitivity);
        page.AddChild(Caption(
            "Click a key, then press the new one. Esc cancels. Mouse: left click uses the held tool, " +
            "right click lets go or cycles build pieces, 1-5 pick tools."));

        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 6);
        foreach (var (action, label) in ControlMap.Rebindable)
        {
            var title = new Label
            {
                Text = label,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
            };
            title.AddThemeFontSizeOverride("font_size", 18);
            title.AddThemeColorOverride("font_color", MenuChrome.Ink);
            grid.AddChild(title);

            var key = new Button
            {
                Text = ControlMap.KeyName(action),
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(170, 38),
            };
            MenuChrome.ApplyChoice(key);
            // Set the alignment and keep the width after styling the button
            key.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            key.CustomMinimumSize = new Vector2(170, 38);
            // Copies the loop variable so each button's handler keeps its own action.
            var picked = action;
            key.Pressed += () => Listen(picked, key);
            grid.AddChild(key);

            // Keyed by action, so a repeated action in Rebindable would leave only the last button
            // refreshed.
            _keyButtons[action] = key;
        }
        page.AddChild(grid);

        var reset = new Button { Text = "Reset keys to default", FocusMode = FocusModeEnum.None };
        MenuChrome.ApplyChoice(reset);
        reset.Pressed += () =>
        {
            // Cancels any capture first, so a pending rebind cannot land on top of the defaults.
            StopListening();
            ControlMap.ResetKeys();
            RefreshKeys();
        };
        page.AddChild(reset);

        return page;
    }

    private void Listen(string action, Button button)
    {
        // Only one key can be captured at a time; starting a new capture restores the previous
        // button's label.
        StopListening();
        _listening = action;
        _listenButton = button;
        button.Text = "press a key...";
    }

    private void StopListening()
    {
        // Both fields are set and cleared together; the check guards against restoring a label
        // when no capture is running.
        if (_listening is not null && _listenButton is not null)
        {
            _listenButton.Text = ControlMap.KeyName(_listening);
        }
        _listening = null;
        _listenButton = null;
    }

    private void RefreshKeys()
    {
        foreach (var (action, button) in _keyButtons)
        {
            button.Text = ControlMap.KeyName(action);
        }
    }

    // ---- key capture ------------------------------------------------------

    public bool Listening => _listening is not null;

    public override void _Input(InputEvent @event)
    {
        // Only a fresh key press ends a capture: releases, held-key repeats and mouse or pad
        // events pass through untouched while listening.
        if (_listening is null || @event is not InputEventKey { Pressed: true, Echo: false } key)
        {
            return;
        }
        // Claims the key before anything else sees it, so the key that finishes a rebind never
        // also fires its old action or reaches the pause menu in the same frame.
        GetViewport().SetInputAsHandled();
        // Prefers the physical key so a bind follows the key's place on the board, not the letter
        // the layout prints on it; Keycode is used only when no physical code came with the event.
        var pressed = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        // Esc backs out without binding, since Esc opens the menu and must never be a key
        if (pressed == Key.Escape)
        {
            StopListening();
            return;
        }
        // Clears the capture state before rebinding, so the button text is not reset to the old
        // key name; RefreshKeys then redraws every bind, including any other action the rebind may
        // have changed.
        var action = _listening;
        _listening = null;
        _listenButton = null;
        ControlMap.Rebind(action, pressed);
        RefreshKeys();
    }
}
