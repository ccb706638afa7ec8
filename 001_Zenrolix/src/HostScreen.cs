/*
 * Builds the hosting menu: it styles the scene's panel and labels, shows the address from
 * SessionEndpoint, and inserts a start button and a result label right below that address.
 * Starting hosts a session on SessionEndpoint.Port and moves to the survival scene, continuing the
 * saved run when one exists; a failure leaves the player here with the session's status shown.
 * Back returns to the main menu, and in a headless run the screen sets the menu tour's next step
 * and presses Back by itself.
 */
using Godot;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Zenrolix;

public partial class HostScreen : Control
{
    public override void _Ready()
    {
        MenuChrome.ApplyPanel(GetNode<PanelContainer>("Center/Column"));
        var title = GetNode<Label>("Center/Column/Inner/Title");
        title.Text = "NØKK";
        MenuChrome.ApplyShort(title);
        MenuChrome.ApplyBody(GetNode<Label>("Center/Column/Inner/Heading"));
        MenuChrome.ApplyMuted(GetNode<Label>("Center/Column/Inner/Caption"));
        var address = GetNode<Label>("Center/Column/Inner/Address");
        MenuChrome.ApplyBody(address);
        address.Text = SessionEndpoint.Address();
        GD.Print("NØKK");
        GD.Print("HOST " + address.Text);
        var column = GetNode<VBoxContainer>("Center/Column/Inner");
        var start = new Button
        {
            Name = "Start",
            Text = "Open the vessel",
            CustomMinimumSize = new Vector2(360, 52)
        };
        MenuChrome.ApplyButton(start);
        column.AddChild(start);
        // The button goes just after the address, and the result label goes just after the button.
        // The order is then address, start, result, whatever the scene already holds below.
        column.MoveChild(start, address.GetIndex() + 1);
        var result = new Label
        {
            Name = "Result",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        MenuChrome.ApplyMuted(result);
        column.AddChild(result);
        column.MoveChild(result, start.GetIndex() + 1);
        start.Pressed += () =>
        {
            if (NetSession.Instance.Host(SessionEndpoint.Port) == Error.Ok)
            {
                // Carry on from the save, if there is one.
                SurvivalScene.ContinueRun = SurvivalScene.HasSave();
                GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
            }
            else result.Text = NetSession.Instance.Status;
        };
        var back = GetNode<Button>("Center/Column/Inner/Back");
        MenuChrome.ApplyButton(back);
        back.Pressed += () => GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
        if (!Runtime.IsHeadless()) return;
        MenuTour.Next = MenuTour.Step.Join;
        // Deferred, so the press and its scene change run only after _Ready has returned.
        Callable.From(() => back.EmitSignal(BaseButton.SignalName.Pressed)).CallDeferred();
    }

    public override void _Process(double delta)
    {
        Runtime.WatchHeadless(GetTree(), delta);
    }
}
