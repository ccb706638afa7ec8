/*
 * Lets the player type a session address, passes it to the shared NetSession to join, and reports
 * the session's status or failure. On a successful connection it loads the survival scene, and the
 * back button closes the session and returns to the main menu. The last accepted address and a
 * one-shot problem message are static, so they carry over between visits to this screen. When
 * Runtime reports headless mode, a deferred call fills in an address, presses Join, sets
 * MenuTour.Next and presses Back.
 */
using Godot;

namespace Zenrolix
{
    public partial class JoinScreen : Control
    {
        /// <summary>
        /// Filled in just before each Join attempt, whether or not it succeeds, and used to prefill
        /// the field on later visits.
        /// </summary>
        public static string AcceptedAddress { get; private set; } = "";

        public static string LastProblem { get; set; } = "";

        private Label _result;

        public override void _Ready()
        {
            var panel = GetNode<PanelContainer>("Center/Column");
            MenuChrome.ApplyPanel(panel);

            var title = GetNode<Label>("Center/Column/Inner/Title");
            title.Text = "NØKK";
            MenuChrome.ApplyShort(title);

            var heading = GetNode<Label>("Center/Column/Inner/Heading");
            MenuChrome.ApplyBody(heading);
            MenuChrome.ApplyMuted(GetNode<Label>("Center/Column/Inner/Caption"));

            var edit = GetNode<LineEdit>("Center/Column/Inner/AddressEdit");
            MenuChrome.ApplyLine(edit);
            if (AcceptedAddress.Length > 0)
                edit.Text = AcceptedAddress;

            _result = GetNode<Label>("Center/Column/Inner/Result");
            MenuChrome.ApplyBody(_result);
            // Shows a message left by other code once, then clears it so it does not reappear on
            // the next visit.
            _result.Text = LastProblem;
            LastProblem = "";

            var accept = GetNode<Button>("Center/Column/Inner/Accept");
            accept.Text = "Join";
            var back = GetNode<Button>("Center/Column/Inner/Back");
            MenuChrome.ApplyButton(accept);
            MenuChrome.ApplyButton(back);

            accept.Pressed += () => AcceptAddress(edit);
            edit.TextSubmitted += (_) => AcceptAddress(edit);
            back.Pressed += () =>
            {
                NetSession.Instance.Close();
                GetTree().ChangeSceneToFile("res://Scenes/MainMenu.tscn");
            };
            // NetSession outlives this screen, so both handlers are removed again in _ExitTree.
            NetSession.Instance.Connected += OnConnected;
            NetSession.Instance.Failed += OnFailed;
            GD.Print("NØKK");
            if (!Runtime.IsHeadless())
                return;
            // Deferred so that the handlers above are attached before the scripted presses run.
            Callable.From(() =>
            {
                edit.Text = "10.7.7.7:27715";
                accept.EmitSignal(BaseButton.SignalName.Pressed);
                MenuTour.Next = MenuTour.Step.SettingsChange;
                back.EmitSignal(BaseButton.SignalName.Pressed);
            }).CallDeferred();
        }

        public override void _ExitTree()
        {
            NetSession.Instance.Connected -= OnConnected;
            NetSession.Instance.Failed -= OnFailed;
        }

        public override void _Process(double delta)
        {
            Runtime.WatchHeadless(GetTree(), delta);
        }

        private void OnConnected()
        {
            GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
        }

        private void OnFailed(string why)
        {
            _result.Text = why;
        }

        private void AcceptAddress(LineEdit edit)
        {
            string address = edit.Text.Trim();
            // A blank or whitespace-only entry shows a prompt and never reaches NetSession.
            if (address.Length == 0)
            {
                _result.Text = "Enter a session address.";
                GD.Print("JOIN empty");
                return;
            }
            AcceptedAddress = address;
            Error result = NetSession.Instance.Join(address);
            // The session's own status text is shown whatever Join returned, while the printed log
            // line tells Ok apart from any other result.
            _result.Text = NetSession.Instance.Status;
            GD.Print(result == Error.Ok ? "JOIN accepted " + address : "JOIN refused " + address);
        }
    }
}
