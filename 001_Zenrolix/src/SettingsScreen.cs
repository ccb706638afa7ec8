/*
 * Builds the full-screen settings page reached from the main menu. It styles the scene's panel,
 * title, heading and back button, adds a new SettingsPanel, and wires back to load the main menu
 * scene. In headless runs, MenuTour.Next drives a two-visit check: the first visit changes the
 * glow value and records it, and the second compares the value seen on reopening.
 */
using Godot;

namespace Zenrolix
{
    // SettingsScreen — the settings page: the same panel the
    // escape-menu uses, but as a full screen reached from the main menu. No
    // world behind it.
    public partial class SettingsScreen : Control
    {
        public override void _Ready()
        {
            UserOptions.Load();
            MenuChrome.ApplyPanel(GetNode<PanelContainer>("Center/Column"));
            var title = GetNode<Label>("Center/Column/Inner/Title");
            title.Text = "NØKK";
            MenuChrome.ApplyShort(title);
            MenuChrome.ApplyBody(GetNode<Label>("Center/Column/Inner/Heading"));

            var inner = GetNode<VBoxContainer>("Center/Column/Inner");
            var panel = new SettingsPanel { Name = "Panel" };
            inner.AddChild(panel);
            var back = GetNode<Button>("Center/Column/Inner/Back");
            // Moving the panel to back's current index puts it just above back, so back stays
            // last; if back sits at index 2, the panel takes 2 and back shifts to 3.
            inner.MoveChild(panel, back.GetIndex());
            MenuChrome.ApplyButton(back);
            back.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");

            GD.Print("NØKK");

            // Headless tour: one real adjustment, then reopen the
            // page and prove the option was kept.
            if (!Runtime.IsHeadless())
            {
                return;
            }
            var glow = panel.Glow;
            if (MenuTour.Next == MenuTour.Step.SettingsChange)
            {
                double before = glow.Value;
                // Picks a value on the other side of 0.6 so the change is always visible: 0.4
                // becomes 0.85 and 0.7 becomes 0.3.
                double force = before < 0.6 ? 0.85 : 0.3;   // flip it through the hook
                glow.Value = force;
                // Records glow.Value after the assignment, not force, so any clamping or stepping
                // by the control is included in the expected value.
                MenuTour.ExpectedGlow = glow.Value;
                GD.Print($"SETTINGS lattice_glow={before:0.00} -> {glow.Value:0.00}");
                GD.Print("SETTINGS option changed");
                MenuTour.Next = MenuTour.Step.SettingsReopen;
            }
            else if (MenuTour.Next == MenuTour.Step.SettingsReopen)
            {
                GD.Print($"SETTINGS reopen lattice_glow={glow.Value:0.00}");
                // Compares with a small tolerance instead of exact equality on doubles.
                if (System.Math.Abs(glow.Value - MenuTour.ExpectedGlow) > 0.001)
                {
                    GD.PushError($"lattice glow was not kept ({glow.Value:0.00} vs {MenuTour.ExpectedGlow:0.00})");
                }
                else
                {
                    GD.Print("SETTINGS option kept after reopen");
                }
                MenuTour.Next = MenuTour.Step.Play;
            }
            // Deferred so the scene change runs after _Ready returns. Every headless visit presses
            // back, even when the step matches neither case.
            Callable.From(() => back.EmitSignal(BaseButton.SignalName.Pressed)).CallDeferred();
        }

        public override void _Process(double delta) => Runtime.WatchHeadless(GetTree(), delta);
    }
}
