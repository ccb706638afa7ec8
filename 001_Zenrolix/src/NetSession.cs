/*
 * Holds the single network seat as a Node with a static Instance, and swaps the engine's
 * MultiplayerPeer between an ENet server, an ENet client and an offline peer. On ready,
 * command-line user arguments can auto-host or auto-join and then load the survival scene. Engine
 * connection callbacks feed Fail, which returns to solo and raises Failed only if a session was
 * live. Connected is raised once a client reaches its host.
 */
using Godot;

namespace Zenrolix;

/// <summary>
/// The one online seat: solo, hosting or joined. A dropped connection falls back to solo.
/// </summary>
public partial class NetSession : Node
{
    /// <summary>
    /// Passed to CreateServer as the client limit, so the host takes one partner.
    /// </summary>
    public const int MaxPartners = 1;
    public enum Mode { Solo, Host, Client }
    public Mode Current { get; private set; } = Mode.Solo;
    public static NetSession Instance { get; private set; } = null;
    public bool Online => Current != Mode.Solo;
    /// <summary>
    /// True in Solo as well as Host; only a client is not the host.
    /// </summary>
    public bool IsHost => Current != Mode.Client;
    public string Status { get; private set; } = "";
    public event System.Action Connected;
    public event System.Action<string> Failed;
    public static bool Smoke { get; private set; }
    /// <summary>
    /// Overridden by --net-seconds=N.
    /// </summary>
    public static float SmokeSeconds { get; private set; } = 8f;

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        Multiplayer.ConnectedToServer += () =>
        { Status = "connected"; GD.Print("NET connected"); Connected?.Invoke(); };
        // A failed connection attempt and a lost host both end in Fail.
        Multiplayer.ConnectionFailed += () => Fail("could not reach the host");
        Multiplayer.ServerDisconnected += () => Fail("the host closed the session");
        // null means the flag was absent; `--net-host` carries no value, so an empty string marks
        // it present.
        string host = null, join = null;
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            // The invariant culture makes "8.5" parse under any locale. An unparsable value leaves
            // the default.
            if (arg == "--net-host") host = "";
            else if (arg.StartsWith("--net-join=")) join = arg["--net-join=".Length..];
            else if (arg.StartsWith("--net-seconds=")
                && float.TryParse(arg["--net-seconds=".Length..],
                    System.Globalization.CultureInfo.InvariantCulture, out float s))
                SmokeSeconds = s;
        }
        if (host == null && join == null)
        {
            // The scene change is deferred to idle time rather than run inside _Ready.
            if (System.Linq.Enumerable.Any(OS.GetCmdlineUserArgs(), arg => arg.StartsWith("--demo=")))
                // A demo run goes straight to the survival scene.
                Callable.From(() => GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn")).CallDeferred();
            return;
        }
        // A headless smoke run carries --net-join but is not a running game:
        // a dropped connection quits rather than soloing.
        Smoke = Runtime.IsHeadless();
        Callable.From(() =>
        {
            // If both flags are given, hosting wins.
            if (host != null)
            {
                if (Host() == Error.Ok) GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
                else Runtime.Quit(GetTree(), 1);
                return;
            }
            // The handler is subscribed before Join so the scene loads once ConnectedToServer
            // fires.
            Connected += () => GetTree().ChangeSceneToFile("res://Scenes/Survival.tscn");
            if (Smoke) Failed += _ => Runtime.Quit(GetTree(), 1);
            // Ok here only means the client started; the outcome arrives later through the
            // connection callbacks.
            if (Join(join) != Error.Ok) Runtime.Quit(GetTree(), 1);
        }).CallDeferred();
    }

    /// <summary>The default: a survivor, alone.</summary>
    public void Solo()
    { Close(); Status = ""; }

    public Error Host(int port = SessionEndpoint.Port)
    {
        // Closing first means a failed CreateServer leaves the seat in Solo on the offline peer.
        Close();
        var peer = new ENetMultiplayerPeer();
        Error err = peer.CreateServer(port, MaxPartners);
        if (err != Error.Ok) { Status = $"could not open port {port} ({err})"; GD.PushWarning("NET " + Status); return err; }
        Multiplayer.MultiplayerPeer = peer;
        Current = Mode.Host;
        Status = $"hosting on {port}";
        GD.Print("NET " + Status);
        return Error.Ok;
    }

    public Error Join(string address)
    {
        Close();
        if (!TryParse(address, out string ip, out int port))
        { Status = "enter an address like 192.168.1.20:27715"; return Error.InvalidParameter; }
        var peer = new ENetMultiplayerPeer();
        Error err = peer.CreateClient(ip, port);
        if (err != Error.Ok) { Status = $"could not start ({err})"; return err; }
        Multiplayer.MultiplayerPeer = peer;
        Current = Mode.Client;
        Status = $"reaching {ip}:{port}";
        GD.Print("NET " + Status);
        return Error.Ok;
    }

    /// <summary>Detach and return to solo. Idempotent.</summary>
    public void Close()
    {
        if (Multiplayer.MultiplayerPeer is ENetMultiplayerPeer enet) enet.Close();
        Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
        Current = Mode.Solo;
    }

    void Fail(string why)
    {
        Status = why;
        GD.Print("NET " + why);
        // Close resets Current to Solo, so Online has to be read before it.
        bool wasOnline = Online;
        Close();
        if (wasOnline) Failed?.Invoke(why);
    }

    public static bool TryParse(string address, out string ip, out int port)
    {
        ip = "";
        port = SessionEndpoint.Port;
        string s = address.Trim();
        if (s.Length == 0) return false;
        // LastIndexOf takes the final colon as the port separator. Without a colon, the port stays
        // at SessionEndpoint.Port.
        int colon = s.LastIndexOf(':');
        if (colon > 0)
        {
            if (!int.TryParse(s[(colon + 1)..], out port)) return false;
            if (port <= 0 || port > 65535) return false;
            s = s[..colon];
        }
        ip = s;
        return ip.Length > 0;
    }
}
