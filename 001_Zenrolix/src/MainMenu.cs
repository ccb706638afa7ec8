/*
 * Builds the main menu when the scene becomes ready. It loads user options, styles the panel,
 * title, subtitle and five buttons through MenuChrome, and wires each button to a scene change or
 * to quitting. If a survival save exists and the game is not headless, it inserts a Continue
 * button above Play, and Play becomes "New run". The first menu in a process prints its texts and
 * the assembly name, and checks that name. Headless runs without NetSession.Smoke then press the
 * button that MenuTour.Next names.
 */
using Godot;

namespace Zenrolix;

public partial class MainMenu : Control
{
    /// <summary>
    /// Static, so it stays set when the menu scene is loaded again: only the first _Ready in a
    /// process prints and checks the assembly.
    /// </summary>
    private static bool _announced;

    /// <summary>
    /// Narrower than the 360 that MenuChrome.ApplyButton sets; the loop below applies it only after
    /// ApplyButton, so the order matters.
    /// </summary>
    private const float MenuButtonWidth = 340f;

    public override void _Ready()
    {
        UserOptions.Load();
        MenuChrome.ApplyPanel(GetNode<PanelContainer>("Center/Column"));
        // The lettered name is mounted first as a fallback; MountLogo hides this row only when the
        // 3D logo loads.
        MenuChrome.MountName(GetNode<HBoxContainer>("Center/Column/Inner/Title"));
        MenuChrome.MountLogo(GetNode<HBoxContainer>("Center/Column/Inner/Title"));
        MenuChrome.ApplyMuted(GetNode<Label>("Center/Column/Inner/Subtitle"));

        var play = GetNode<Button>("Center/Column/Inner/Play");
        var host = GetNode<Button>("Center/Column/Inner/Host");
        var join = GetNode<Button>("Center/Column/Inner/Join");
        var settings = GetNode<Button>("Center/Column/Inner/Settings");
        var quit = GetNode<Button>("Center/Column/Inner/Quit");
        MenuChrome.ApplyButton(play);
        MenuChrome.ApplyButton(host);
        MenuChrome.ApplyButton(join);
        MenuChrome.ApplyButton(settings);
        MenuChrome.ApplyButton(quit);
        var menuButtons = new Button[] { play, host, join, settings, quit };
        foreach (var b in menuButtons)
        {
            b.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            // Keeps the height ApplyButton gave (52) and replaces only the width.
            b.CustomMinimumSize = new Vector2(MenuButtonWidth, b.CustomMinimumSize.Y);
        }

        play.Pressed += () =>
        {
            NetSession.Instance.Solo();
            SurvivalScene.ContinueRun = false;
            GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
        };

        if (SurvivalScene.HasSave() && !Runtime.IsHeadless())
        {
            var cont = new Button();
            cont.Name = "Continue";
            cont.Text = "Continue";
            MenuChrome.ApplyButton(cont);
            // Copies Play's already narrowed 340x52, overriding the 360 width ApplyButton just
            // set.
            cont.CustomMinimumSize = play.CustomMinimumSize;
            cont.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            play.GetParent().AddChild(cont);
            // Taking Play's index puts Continue directly above Play and shifts Play down one.
            play.GetParent().MoveChild(cont, play.GetIndex());
            play.Text = "New run";
            cont.Pressed += () =>
            {
                NetSession.Instance.Solo();
                SurvivalScene.ContinueRun = true;
                GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
            };
        }

        host.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/Host.tscn");
        join.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/Join.tscn");
        settings.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/Settings.tscn");
        quit.Pressed += () => Runtime.Quit(GetTree(), 0);
        if (!_announced)
        {
            _announced = true;
            var owner = typeof(MainMenu).Assembly.GetName().Name ?? "";
            GD.Print("NØKK");
            // Read after the Continue branch, so this prints "New run" when a save was found.
            GD.Print(play.Text);
            GD.Print(host.Text);
            GD.Print(join.Text);
            GD.Print(settings.Text);
            GD.Print("ASSEMBLY " + owner);
            // A name mismatch only logs an error in a windowed run; headless runs exit with code
            // 1.
            if (owner != "zenrolix")
            {
                GD.PushError("assembly " + owner + " is not zenrolix");
                if (Runtime.IsHeadless())
                    Runtime.Quit(GetTree(), 1);
            }
        }

        if (!Runtime.IsHeadless() || NetSession.Smoke)
            return;
        // Deferred so the press, and the scene change it starts, runs after _Ready has returned.
        Callable.From(() => ContinueTour(play, host, join, settings)).CallDeferred();
    }

    public override void _Process(double delta) => Runtime.WatchHeadless(GetTree(), delta);

    private void ContinueTour(Button play, Button host, Button join, Button settings)
    {
        // Step.Done has no case, so nothing is pressed. SettingsChange and SettingsReopen both
        // press Settings and differ only in the tag they print.
        switch (MenuTour.Next)
        {
            case MenuTour.Step.Host:
                GD.Print("TOUR host");
                host.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case MenuTour.Step.Join:
                GD.Print("TOUR join");
                join.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case MenuTour.Step.SettingsChange:
                GD.Print("TOUR settings-change");
                settings.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case MenuTour.Step.SettingsReopen:
                GD.Print("TOUR settings-reopen");
                settings.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case MenuTour.Step.Play:
                GD.Print("TOUR play");
                play.EmitSignal(BaseButton.SignalName.Pressed);
                break;
        }
    }
}
