/*
 * Static styling helpers for menu controls. Each Apply method puts font, colour, outline and
 * style-box theme overrides on the control it is given. The button, choice, option and line styles
 * share one palette, and Box builds their rounded bordered boxes. MountName fills a three-label
 * title row and gives the middle label gold. MountLogo can then swap that row for a 3D model
 * rendered in its own SubViewport and hide the row. It gives the model shader materials from
 * LogoChrome, two marbled noise skins and one gradient skin, and three endless tweens that sway,
 * tip and pulse it.
 */
using Godot;

namespace Zenrolix;

// Shared menu look: panel, title, subtitle, buttons, selectors and inputs.
public static class MenuChrome
{
    public static readonly Color Title = new(0.78f, 0.93f, 0.95f, 1f);
    public static readonly Color Ink = new(0.90f, 0.94f, 0.96f, 1f);
    public static readonly Color Muted = new(0.58f, 0.64f, 0.72f, 1f);
    /// <summary>
    /// Used as the hover border and as the pressed font colour on buttons, selectors and inputs.
    /// </summary>
    public static readonly Color Edge = new(0.35f, 0.72f, 0.78f, 1f);

    public static void ApplyPanel(PanelContainer panel)
    {
        var box = new StyleBoxFlat();
        // Alpha 0.90 lets a little of what lies behind the panel show through.
        box.BgColor = new Color(0.02f, 0.018f, 0.035f, 0.90f);
        box.BorderColor = new Color(0.28f, 0.55f, 0.62f, 0.95f);
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(8);
        box.SetContentMarginAll(28);
        panel.AddThemeStyleboxOverride("panel", box);
    }

    public const string LogoPath = "res://Models/logo.glb";

    // The lettered title: three title labels, the middle one in gold.
    public static void MountName(HBoxContainer row)
    {
        row.Alignment = BoxContainer.AlignmentMode.Center;
        // Zero separation makes the three labels read as one word.
        row.AddThemeConstantOverride("separation", 0);
        var loch = row.GetNode<Label>("Loch");
        var bond = row.GetNode<Label>("Bond");
        var ness = row.GetNode<Label>("Ness");
        loch.Text = "N";
        bond.Text = "Ø";
        ness.Text = "KK";
        ApplyTitle(loch);
        ApplyTitle(bond);
        ApplyTitle(ness);
        // Must come after ApplyTitle, which sets font_color to Title and would otherwise replace
        // the gold.
        bond.AddThemeColorOverride("font_color", new Color(1.0f, 0.82f, 0.50f, 1f));
    }

    // Mounts the 3D logo in place of the lettered title, chrome materials and a slow
    // sway. Returns false when headless or when the model cannot be loaded.
    public static bool MountLogo(HBoxContainer row)
    {
        // Both early returns happen before anything is added, so the lettered row stays visible.
        if (Runtime.IsHeadless() || !ResourceLoader.Exists(LogoPath))
            return false;
        var scene = GD.Load<PackedScene>(LogoPath);
        // Gives null if loading fails or the scene root is not a Node3D; that case also returns
        // false and leaves the row as it was.
        var model = scene?.Instantiate() as Node3D;
        if (model == null)
            return false;
        // OwnWorld3D keeps the logo in a separate 3D world, TransparentBg lets the panel show
        // around it, and Always redraws every frame so the tweens stay visible.
        var viewport = new SubViewport { Name = "LogoView", TransparentBg = true, OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa4X, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        // Stretch sizes the viewport to this 640x190 container, and Ignore lets mouse input pass
        // through to the menu.
        var container = new SubViewportContainer { Name = "Logo", Stretch = true, CustomMinimumSize = new Vector2(640f, 190f), MouseFilter = Control.MouseFilterEnum.Ignore };
        container.AddChild(viewport);
        var sway = new Node3D { Name = "Sway" };
        sway.AddChild(model);
        viewport.AddChild(sway);
        // With KeepAspect set to Width, the 30° field of view applies horizontally, so the logo's
        // width stays framed as the height changes. The camera sits 10.5 units up +Z and looks
        // back toward the origin.
        viewport.AddChild(new Camera3D
        {
            Name = "Camera",
            KeepAspect = Camera3D.KeepAspectEnum.Width,
            Fov = 30f,
            Position = new Vector3(0f, 0f, 10.5f),
            Current = true,
        });
        var rimPink = new Color(1.0f, 0.38f, 0.78f, 1f);
        var rimCyan = new Color(0.45f, 0.90f, 1.0f, 1f);
        // The two seeds give the outer meshes different marble patterns.
        var chromeA = LogoChrome(Marble(new Color(0f, 0.32f, 0.36f), new Color(0.40f, 1f, 0.90f), 11), rimPink);
        var chromeB = LogoChrome(Marble(new Color(0.22f, 0.05f, 0.45f), new Color(0.85f, 0.60f, 1f), 29), rimCyan);
        var bondSkin = new Gradient { Offsets = new[] { 0f, 0.5f, 1f }, Colors = new[] { new Color(0.55f, 0.95f, 1f), new Color(1f, 0.80f, 0.35f), new Color(1f, 0.50f, 0.85f) } };
        // A 4x128 strip filled from top to bottom, so the middle mesh shades cyan to gold to pink
        // down its height.
        var bondTex = new GradientTexture2D { Gradient = bondSkin, Width = 4, Height = 128, FillFrom = new Vector2(0f, 0f), FillTo = new Vector2(0f, 1f) };
        var bond = LogoChrome(bondTex, new Color(1f, 0.92f, 0.70f));
        // Overrides the 1.2 depth that LogoChrome sets.
        bond.SetShaderParameter("depth", 0.8f);
        // A gradient with a single stop fills the 4x4 texture with one flat grey.
        var quiet = new Gradient { Offsets = new float[] { 0f }, Colors = new[] { new Color(0.38f, 0.38f, 0.38f) } };
        bond.SetShaderParameter("glow", new GradientTexture2D { Gradient = quiet, Width = 4, Height = 4 });
        bond.SetShaderParameter("eye_color", new Color(1f, 0.85f, 0.55f));
        // Searches recursively without requiring an owner. A mesh with none of these names, or
        // that is not a MeshInstance3D, keeps its own material.
        foreach (var (name, mat) in new[] { ("Loch", chromeA), ("Bond", bond), ("Ness", chromeB) })
        {
            if (model.FindChild(name, true, false) is MeshInstance3D mesh)
                mesh.MaterialOverride = mat;
        }
        var parent = row.GetParent();
        parent.AddChild(container);
        // The container is added last, then moved to the row's index so it sits just before the
        // row it replaces.
        parent.MoveChild(container, row.GetIndex());
        row.Visible = false;
        // Tweens made from sway end with that node. SetLoops with no count repeats forever, and
        // Sine InOut eases the turn at each end.
        var tw = sway.CreateTween().SetLoops().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // Yaw swings between -0.16 and 0.16 rad, about ±9°, over 3.2 s each way, a 6.4 s cycle.
        // From applies only to the first leg.
        tw.TweenProperty(sway, "rotation:y", 0.16f, 3.2f).From(-0.16f);
        tw.TweenProperty(sway, "rotation:y", -0.16f, 3.2f);
        var tip = sway.CreateTween().SetLoops().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // Pitch moves from -0.05 to 0.07 rad and back, a 4.6 s cycle, out of step with the yaw, so
        // the motion does not repeat in a short loop.
        tip.TweenProperty(sway, "rotation:x", 0.07f, 2.3f).From(-0.05f);
        tip.TweenProperty(sway, "rotation:x", -0.05f, 2.3f);
        var breathe = sway.CreateTween().SetLoops().SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // t goes 0 to 1 and back in 3.2 s, driving Breathe on the middle mesh's material only.
        breathe.TweenMethod(Callable.From<float>((t) => Breathe(bond, t)), 0f, 1f, 1.6f);
        breathe.TweenMethod(Callable.From<float>((t) => Breathe(bond, t)), 1f, 0f, 1.6f);
        return true;
    }

    // Pulse curve: chrome up, rim up, specular up, eyes flaring.
    private static void Breathe(ShaderMaterial bond, float t)
    {
        // Linear in t. At t=0 the values are chrome 1.3, rim 0.6, shine 0.5 and eyes 0.9; at t=1
        // they are 1.85, 1.7, 0.9 and 2.2. Once the tween runs, this replaces LogoChrome's
        // rim_strength of 0.9.
        bond.SetShaderParameter("chrome", 1.3f + 0.55f * t);
        bond.SetShaderParameter("rim_strength", 0.6f + 1.1f * t);
        bond.SetShaderParameter("shine", 0.5f + 0.4f * t);
        bond.SetShaderParameter("eye_strength", 0.9f + 1.3f * t);
    }

    private static ShaderMaterial LogoChrome(Texture2D skin, Color rim)
    {
        // Each call makes a new material, so the parameters Breathe changes on the middle mesh do
        // not touch the outer two.
        var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/dream_chrome.gdshader") };
        mat.SetShaderParameter("skin", skin);
        mat.SetShaderParameter("matcap", GD.Load<Texture2D>("res://Models/skins/matcap_chrome.png"));
        mat.SetShaderParameter("rim_color", rim);
        mat.SetShaderParameter("depth", 1.2f);
        mat.SetShaderParameter("rim_strength", 0.9f);
        return mat;
    }

    // Domain-warped fractal noise through a four-stop ramp: dark chrome bands cut by a
    // vein, like coloured polished stone.
    private static NoiseTexture2D Marble(Color deep, Color light, int seed)
    {
        var noise = new FastNoiseLite
        {
            Seed = seed,
            NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
            Frequency = 0.012f,
            FractalOctaves = 3,
            DomainWarpEnabled = true,
            DomainWarpAmplitude = 60f,
            DomainWarpFrequency = 0.008f,
        };
        // Deep sits at both ends, and bright stops sit only at 0.45 and 0.55. Only a narrow middle
        // band of noise values lights up, which gives the thin vein; the 0.55 stop is the light
        // colour blended 35% toward white.
        var ramp = new Gradient
        {
            Offsets = new[] { 0f, 0.45f, 0.55f, 1f },
            Colors = new[] { deep, light, light.Lerp(Colors.White, 0.35f), deep },
        };
        // A wide 512x96 strip.
        return new NoiseTexture2D { Width = 512, Height = 96, Noise = noise, ColorRamp = ramp, GenerateMipmaps = true };
    }

    // The title in one outlined type size against the dark panel.
    public static void ApplyTitle(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // 54 px with an 8 px dark outline; ApplyShort below is the same look at 28 px with a 4 px
        // outline.
        label.AddThemeFontSizeOverride("font_size", 54);
        label.AddThemeColorOverride("font_color", Title);
        label.AddThemeConstantOverride("outline_size", 8);
        label.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.02f, 0.03f, 1f));
    }

    public static void ApplyShort(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AddThemeFontSizeOverride("font_size", 28);
        label.AddThemeColorOverride("font_color", Title);
        label.AddThemeConstantOverride("outline_size", 4);
        label.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.02f, 0.03f, 1f));
    }

    public static void ApplyMuted(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // Wraps at word boundaries, so longer subtitles break into lines instead of widening the
        // panel.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.AddThemeFontSizeOverride("font_size", 16);
        label.AddThemeColorOverride("font_color", Muted);
    }

    public static void ApplyBody(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.AddThemeFontSizeOverride("font_size", 22);
        label.AddThemeColorOverride("font_color", Ink);
    }

    // Menu buttons: dark chrome, cyan borders, brighter hover/press.
    public static void ApplyButton(Button button)
    {
        // A fixed minimum of 360x52. Callers may narrow it afterwards, as the main menu does.
        button.CustomMinimumSize = new Vector2(360f, 52f);
        button.AddThemeFontSizeOverride("font_size", 22);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", new Color(0.90f, 1f, 0.98f));
        button.AddThemeColorOverride("font_pressed_color", Edge);
        button.AddThemeStyleboxOverride("normal", Box(new Color(0.04f, 0.05f, 0.07f, 0.94f), new Color(0.22f, 0.42f, 0.48f)));
        button.AddThemeStyleboxOverride("hover", Box(new Color(0.08f, 0.12f, 0.14f, 0.96f), Edge));
        button.AddThemeStyleboxOverride("pressed", Box(new Color(0.12f, 0.20f, 0.22f, 0.98f), new Color(0.70f, 0.95f, 0.92f)));
        button.AddThemeStyleboxOverride("focus", Box(new Color(0.06f, 0.10f, 0.12f, 0.96f), new Color(0.45f, 0.75f, 0.70f)));
    }

    // Choice buttons that share a row, expanding to fill it.
    public static void ApplyChoice(Button button)
    {
        // Zero minimum width plus ExpandFill lets buttons in one row split its width between them.
        button.CustomMinimumSize = new Vector2(0f, 48f);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.AddThemeFontSizeOverride("font_size", 18);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", new Color(0.90f, 1f, 0.98f));
        button.AddThemeColorOverride("font_pressed_color", Edge);
        button.AddThemeStyleboxOverride("normal", Box(new Color(0.04f, 0.05f, 0.07f, 0.94f), new Color(0.22f, 0.42f, 0.48f)));
        button.AddThemeStyleboxOverride("hover", Box(new Color(0.08f, 0.12f, 0.14f, 0.96f), Edge));
        button.AddThemeStyleboxOverride("pressed", Box(new Color(0.12f, 0.20f, 0.22f, 0.98f), new Color(0.70f, 0.95f, 0.92f)));
        button.AddThemeStyleboxOverride("focus", Box(new Color(0.06f, 0.10f, 0.12f, 0.96f), new Color(0.45f, 0.75f, 0.70f)));
    }

    // Chrome selector matching the menu buttons, with its popup restyled too.
    public static void ApplyOption(OptionButton option)
    {
        option.CustomMinimumSize = new Vector2(0f, 48f);
        option.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        option.Alignment = HorizontalAlignment.Center;
        option.AddThemeFontSizeOverride("font_size", 20);
        option.AddThemeColorOverride("font_color", Ink);
        option.AddThemeColorOverride("font_hover_color", new Color(0.90f, 1f, 0.98f));
        option.AddThemeColorOverride("font_pressed_color", Edge);
        option.AddThemeStyleboxOverride("normal", Box(new Color(0.04f, 0.05f, 0.07f, 0.94f), new Color(0.22f, 0.42f, 0.48f)));
        option.AddThemeStyleboxOverride("hover", Box(new Color(0.08f, 0.12f, 0.14f, 0.96f), Edge));
        option.AddThemeStyleboxOverride("pressed", Box(new Color(0.12f, 0.20f, 0.22f, 0.98f), new Color(0.70f, 0.95f, 0.92f)));
        option.AddThemeStyleboxOverride("focus", Box(new Color(0.06f, 0.10f, 0.12f, 0.96f), new Color(0.45f, 0.75f, 0.70f)));
        // Only the popup's font size and colours are set; its background keeps the theme default.
        PopupMenu popup = option.GetPopup();
        popup.AddThemeFontSizeOverride("font_size", 18);
        popup.AddThemeColorOverride("font_color", Ink);
        popup.AddThemeColorOverride("font_hover_color", new Color(0.90f, 1f, 0.98f));
    }

    // Chrome input: dark glass, same cyan rim as the buttons.
    public static void ApplyLine(LineEdit edit)
    {
        edit.CustomMinimumSize = new Vector2(360f, 48f);
        edit.AddThemeFontSizeOverride("font_size", 20);
        edit.AddThemeColorOverride("font_color", Ink);
        edit.AddThemeColorOverride("font_placeholder_color", Muted);
        // Only the normal and focus states are styled.
        edit.AddThemeStyleboxOverride("normal", Box(new Color(0.015f, 0.02f, 0.03f, 0.95f), new Color(0.22f, 0.42f, 0.48f)));
        edit.AddThemeStyleboxOverride("focus", Box(new Color(0.03f, 0.06f, 0.07f, 0.98f), Edge));
    }

    private static StyleBoxFlat Box(Color bg, Color border)
    {
        // A new box on each call, so changing one control's box does not affect another's.
        var box = new StyleBoxFlat();
        box.BgColor = bg;
        box.BorderColor = border;
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(6);
        box.SetContentMarginAll(8);
        return box;
    }
}
