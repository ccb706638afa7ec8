using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Zenrolix;

/// The default key layout, and the player's rebinding of it. A choice the player makes
/// is saved in the user's config file and applied over the shipped layout.
public static class ControlMap
{
    /// <summary>
    /// The order here is the order the key list shows; each action name must match one bound in
    /// EnsureActions.
    /// </summary>
    public static readonly (string Action, string Label)[] Rebindable =
    [
        ("move_forward", "move forward"), ("move_back", "move back"), ("move_left", "move left"),
        ("move_right", "move right"), ("jump", "jump / swim up"), ("sprint", "sprint / dive"),
        ("crouch", "duck"), ("tether", "tether (hold)"), ("tear", "tear (hold)"),
        ("gather", "pick up / dive"), ("build", "build tool"), ("repair", "repair"),
        ("condense", "condense"), ("sail", "take the sail's sheet (at the mast)"),
        ("craft", "craft list"), ("keep", "keep (what you carry)"), ("map", "map of the aether"),
        ("drink", "drink a tonic"), ("dash", "dash"), ("dismantle", "take apart what you built"),
        ("rig", "drop / weigh the anchor (furl the sail at the mast)"), ("leave", "leave the void"),
        ("keys", "key list"), ("screen", "window / borderless"),
        ("shot", "screenshot")
    ];

    /// <summary>
    /// An action that takes the key of another whenever that one is rebound: rise goes with jump,
    /// sink with sprint.
    /// </summary>
    private static readonly Dictionary<string, string> Follows = new()
    {
        ["rise"] = "jump",
        ["sink"] = "sprint"
    };

    // The layout as the game ships it, for RESET.
    private static readonly Dictionary<string, Key> Defaults = [];

    /// <summary>
    /// Bind only adds a key, so a player's extra keys survive. Release takes the old arrow keys off
    /// movement before the saved choices are applied over the layout.
    /// </summary>
    public static void EnsureActions()
    {
        Bind("move_left", Key.A);
        Bind("move_right", Key.D);
        Bind("move_forward", Key.W);
        Bind("move_back", Key.S);
        Release("move_left", Key.Left);
        Release("move_right", Key.Right);
        Release("move_forward", Key.Up);
        Release("move_back", Key.Down);
        // The arrow keys are no longer the movement, and the old vessel actions are gone.
        foreach (var gone in new[] { "vessel_left", "vessel_right", "vessel_forward", "vessel_back", "flight", "undock" })
            if (InputMap.HasAction(gone)) InputMap.EraseAction(gone);
        // B belongs to the keep; the build tool moves to N.
        Bind("sail", Key.F);
        Bind("gather", Key.E);
        // B is taken off build first, or build would keep B next to N and clash with keep.
        Release("build", Key.B);
        Bind("build", Key.N);
        Bind("keep", Key.B);
        Bind("map", Key.M);
        Bind("drink", Key.H);
        Bind("dash", Key.Alt);
        Bind("dismantle", Key.Z);
        Bind("rig", Key.U);
        Bind("hook", Key.G);
        Bind("repair", Key.R);
        if (InputMap.HasAction("eat")) InputMap.EraseAction("eat");
        Bind("tether", Key.Q);
        Bind("condense", Key.C);
        Bind("chart", Key.V);
        // X is the way out of the void.
        Bind("leave", Key.X);
        // Rise and sink share Space and Shift with jump and sprint, the keys they follow.
        Bind("rise", Key.Space);
        Bind("sink", Key.Shift);
        Bind("jump", Key.Space);
        Bind("sprint", Key.Shift);
        Bind("crouch", Key.Ctrl);
        Bind("craft", Key.Tab);
        Bind("tear", Key.T);
        Bind("keys", Key.F1);
        Bind("shot", Key.F12);
        Bind("screen", Key.F11);
        Bind("menu", Key.Escape);
        // A choice the player made wins over the shipped layout.
        ApplySaved();
        // Build and keep cannot share a key: build goes back to N, or to B when keep holds N.
        if (KeyName("build") == KeyName("keep"))
            SetKey("build", KeyName("keep") == "N" ? Key.B : Key.N);
    }

    /// The key an action is bound to, as its name; "none" if it is bound to nothing,
    /// "?" if the engine has no such action.
    public static string KeyName(string action)
    {
        // A key event's physical code comes first; its logical keycode is only used when no
        // physical code is set.
        if (!InputMap.HasAction(action)) return "?";
        foreach (var bound in InputMap.ActionGetEvents(action))
            if (bound is InputEventKey k)
                return OS.GetKeycodeString(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode);
        return "none";
    }

    /// Rebinds one action to one key, and the actions that follow it, and saves the choice.
    public static void Rebind(string action, Key key)
    {
        // Only the action itself is written to the file. The actions that follow it are not saved;
        // ApplySaved sets them again from their leader.
        SetKey(action, key);
        foreach (var (followed, leader) in Follows)
            if (leader == action) SetKey(followed, key);
        var save = new ConfigFile();
        // Loading first keeps the other sections of the file. If the load fails, the file is saved
        // again with only this key.
        save.Load("user://zenrolix.cfg");
        save.SetValue("keys", action, (long)key);
        save.Save("user://zenrolix.cfg");
    }

    /// Back to the shipped layout, and the choices go.
    public static void ResetKeys()
    {
        var save = new ConfigFile();
        save.Load("user://zenrolix.cfg");
        // Only the keys section goes; the rest of the file is saved back as it was.
        if (save.HasSection("keys")) save.EraseSection("keys");
        save.Save("user://zenrolix.cfg");
        // Defaults holds the first key each action was given, because Bind uses TryAdd.
        foreach (var (action, key) in Defaults)
            SetKey(action, key);
    }

    /// The saved bindings, if the file and its keys section are there. An action the game
    /// no longer has is skipped, and so is a saved key of none.
    private static void ApplySaved()
    {
        var save = new ConfigFile();
        if (save.Load("user://zenrolix.cfg") != Error.Ok || !save.HasSection("keys")) return;
        foreach (var action in save.GetSectionKeys("keys"))
        {
            if (!InputMap.HasAction(action)) continue;
            // A value that is missing reads as 0, which is Key.None, and is skipped below.
            var code = (Key)save.GetValue("keys", action, 0L).AsInt64();
            if (code == Key.None) continue;
            SetKey(action, code);
            foreach (var (followed, leader) in Follows)
                if (leader == action) SetKey(followed, code);
        }
    }

    /// Puts one action on one key, and off every other key it was on. Events that are
    /// not keys -- joy buttons, mouse -- are left alone.
    private static void SetKey(string action, Key key)
    {
        if (!InputMap.HasAction(action)) InputMap.AddAction(action);
        // The list is duplicated because events are erased while it is walked.
        foreach (var bound in InputMap.ActionGetEvents(action).Duplicate())
            if (bound is InputEventKey) InputMap.ActionEraseEvent(action, bound);
        // Binding is by physical key, so the layout keeps its place on keyboards that are not
        // QWERTY.
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }

    /// One key off an action, and nothing else. Unlike SetKey it does not bind anything
    /// if the action is not there -- a key it never had is not a key it should lose.
    private static void Release(string action, Key key)
    {
        if (!InputMap.HasAction(action)) return;
        foreach (var bound in InputMap.ActionGetEvents(action).Duplicate())
            if (bound is InputEventKey k && k.PhysicalKeycode == key)
                InputMap.ActionEraseEvent(action, k);
    }

    private static void Bind(string action, Key key)
    {
        // TryAdd keeps the first key given; a later Bind of the same action does not change what
        // RESET goes back to.
        Defaults.TryAdd(action, key);
        if (!InputMap.HasAction(action)) InputMap.AddAction(action);
        // Nothing is added if this exact key is already bound, so running EnsureActions again adds
        // no copies.
        foreach (var bound in InputMap.ActionGetEvents(action))
            if (bound is InputEventKey k && k.PhysicalKeycode == key) return;
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }
}
