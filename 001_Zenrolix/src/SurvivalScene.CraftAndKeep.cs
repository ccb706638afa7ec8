using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// Build the craft sheet's content.
    void MountCraft(CanvasLayer layer)
    {
        (_craft, _craftRows, _craftScroll) = MountSheet(layer, "craft    what each thing costs, and why to make it    (Tab closes)");

        _craftRows.AddChild(Heading("stations. choose one, then look at a grown section (not the starting hex) and left click with the build tool"));
        foreach (var kind in BuildStations)
            _craftRows.AddChild(StationCard(kind));
        _craftRows.AddChild(Heading("tools and equipment. made standing at the station named on each; the workbench makes most"));
        foreach (var tool in Crafting.Tools.Keys)
            _craftRows.AddChild(ToolCard(tool));
    }

    /// Every crafting action's recipe with what it costs. One layout for
    /// stations and tools, because the rule is the same: the craft sheet
    /// teaches what the world already does, and never hides why anything is
    /// locked. `action` is the button; the caller decides whether it works.
    (Control card, Label name, Label state, RichTextLabel cost, Label block, Button button) Card(Recipe recipe, string action)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", CardStyle(false));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        card.AddChild(row);
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", 3);
        row.AddChild(text);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 12);
        text.AddChild(head);
        var name = Text(18, Ink);
        name.Text = recipe.Name;
        head.AddChild(name);
        var state = Text(13, Dim);
        state.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(state);

        var does = Wrapped(14, Ink);
        does.Text = recipe.Does;
        text.AddChild(does);
        var why = Wrapped(13, Gold);
        why.Text = "why: " + recipe.Why;
        text.AddChild(why);
        var cost = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            MouseFilter = Control.MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        cost.AddThemeFontSizeOverride("normal_font_size", 14);
        text.AddChild(cost);
        var block = Wrapped(13, Warn);
        text.AddChild(block);

        var button = new Button { Text = action, FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        MenuChrome.ApplyButton(button);
        button.CustomMinimumSize = new Vector2(120f, 38f);
        button.AddThemeFontSizeOverride("font_size", 17);
        row.AddChild(button);
        return (card, name, state, cost, block, button);
    }

    Control StationCard(Station kind)
    {
        var recipe = Crafting.Stations[kind];
        var (card, name, state, cost, block, button) = Card(recipe, "choose");
        button.Pressed += () =>
        {
            // The build tool is somewhere on the bar, wherever the two of you
            // have put things: use that slot, and only put it on the current
            // one when it is not on the bar.
            int slot = SlotOf(Tool.Build);
            // A negative slot means the build tool is not on the bar; it then takes over the
            // currently selected slot rather than moving anything else.
            if (slot < 0)
            {
                PutOnBar(Tool.Build, _slot);
                slot = _slot;
            }
            // Selecting the slot even when the tool was already on the bar, so choosing a station
            // always switches to the build tool.
            _slot = slot;
            // The piece index is 2 plus the station's position in BuildStations, so that
            // array's order must match the order the piece values are read back in.
            _piece = 2 + Array.IndexOf(BuildStations, kind);
            PaintBar();
            CloseSheets();
            Note(recipe.Name + ": look at a grown section and left click");
        };

        // Paint closures are stored rather than run here, so every card re-reads the simulation
        // each time the sheet is painted.
        _craftPaint.Add(() =>
        {
            int made = _sim.StationCount(kind);
            // The beacon is limited to one: once any is built its card reads "built" and the button
            // stays disabled, while other stations keep counting up.
            bool limited = kind == Station.Beacon && made > 0;
            bool canAfford = _sim.CanAfford(recipe);
            state.Text = limited ? "built" : made > 0 ? $"{made} built" : canAfford ? "ready to build" : "";
            state.AddThemeColorOverride("font_color", canAfford && !limited ? Good : Dim);
            name.AddThemeColorOverride("font_color", canAfford && !limited ? Ink : Dim);
            cost.Text = CostText(recipe);
            block.Visible = false;
            button.Disabled = !canAfford || limited;
        });
        return card;
    }

    Control ToolCard(Tool tool)
    {
        var recipe = Crafting.Tools[tool];
        var (card, name, state, cost, block, button) = Card(recipe, "make");
        button.Pressed += () => Act(Verb.Learn, (byte)tool);

        _craftPaint.Add(() =>
        {
            bool made = _sim.HasTool(tool);
            // The block reason is only asked for while the tool is unmade; an empty string means
            // nothing stands in the way, so its length is the readiness test.
            string reason = made ? "" : _sim.ToolBlock(tool, Me);          // "" when ready
            bool ready = !made && reason.Length == 0;
            // Slot numbers are shown from 1 while SlotOf returns a zero-based index, so slot 0
            // reads "slot 1".
            state.Text = made ? SlotOf(tool) >= 0 ? $"made    on slot {SlotOf(tool) + 1}" : "made    in your keep"
                              : ready ? "ready to make" : "";
            state.AddThemeColorOverride("font_color", ready ? Good : Dim);
            name.AddThemeColorOverride("font_color", made || ready ? Ink : Dim);
            // A recipe whose Needs is zero names no station, so no "made at" note is added; any
            // other value must be a key of Crafting.Stations or the lookup throws.
            string at = (byte)recipe.Needs != 0 ? $"    [color=#{Hex(Dim)}]made at the {Crafting.Stations[recipe.Needs].Name}[/color]" : "";
            cost.Text = made ? "[color=#" + Hex(Dim) + "]made[/color]" : CostText(recipe) + at;
            block.Text = reason;
            // Reasons starting with "need " are left hidden, so only other reasons get the warning
            // line under the cost.
            block.Visible = reason.Length > 0 && !reason.StartsWith("need ");
            button.Text = made ? "made" : "make";
            button.Disabled = !ready;
        });
        return card;
    }

    /// Build the keep's content.
    void MountKeep(CanvasLayer layer)
    {
        (_keep, _keepRows, _keepScroll) = MountSheet(layer, "keep    what the two of you carry    (B closes)");

        _keepRows.AddChild(Heading("quick bar. click a tool below to pick it up, then click a slot (or press 1-5). right click a slot to empty it"));
        // Centred under the heading, so the bar reads as one row.
        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        bar.AddThemeConstantOverride("separation", 6);
        _keepRows.AddChild(bar);
        for (int i = 0; i < 5; i++)
        {
            // Copied into a local so each closure keeps its own slot number rather than the loop
            // variable's last value.
            int slot = i;
            var (container, panel, label) = SlotCell(slot, 120f);
            container.GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && KeepOpen)
                {
                    // A picked tool takes priority over a hovered one, so clicking a slot places
                    // what was picked even while hovering a different card.
                    var offered = _picked ?? _hovered;
                    // Worn tools are never put on the bar, and unmade ones are ignored; the pick
                    // is cleared either way so a failed click does not leave it held.
                    if (offered is { } tool && _sim.HasTool(tool) && !Worn(tool))
                        PutOnBar(tool, slot);
                    _picked = null;
                    PaintBar();
                    PaintSheets();
                    container.AcceptEvent();
                }
                else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } && KeepOpen)
                {
                    // Right click empties the slot rather than removing it, so the bar always
                    // keeps five entries.
                    ClearSlot(slot);
                    container.AcceptEvent();
                }
            };
            bar.AddChild(container);
            _keepPaint.Add(() => PaintBarSlot(slot, label));
        }

        _keepRows.AddChild(Heading("the story so far"));
        for (int i = 0; i < Saga.Chapters.Length; i++)
            _keepRows.AddChild(ChapterCard(i));
        var memories = Wrapped(14, new Color(0.95f, 0.72f, 0.84f));
        _keepRows.AddChild(memories);
        _keepPaint.Add(() => ShowMemories(memories));
        var letters = Wrapped(14, new Color(0.85f, 0.9f, 1f));
        _keepRows.AddChild(letters);
        _keepPaint.Add(() => ShowLetters(letters));

        var wishes = Wrapped(14, new Color(1f, 0.82f, 0.9f));
        _keepRows.AddChild(wishes);
        _keepPaint.Add(() => wishes.Text = _saga.WishesGranted == 0
            ? "nothing yet. a memory it keeps, and a room it keeps glowing."
            : "• " + string.Join("\n• ", Saga.Wishes.Where((w, i) => _saga.Granted(i)).Select(w => $"{w.Who}: {w.Text}")));

        _keepRows.AddChild(Heading("what hunts you, and how to beat it"));
        foreach (var (key, name, what, beat, leaves) in Bestiary)
            _keepRows.AddChild(BeastCard(key, name, what, beat, leaves));

        _keepRows.AddChild(Heading("equipment and weapons"));
        foreach (var t in Equipment)
            _keepRows.AddChild(EquipmentCard(t));

        _keepRows.AddChild(Heading("materials, shared by both of you"));
        foreach (var k in Materials)
            _keepRows.AddChild(MaterialCard(k));
    }

    /// One chapter: its name, then its goals, then where the two of you are
    /// with them. Past ones close to a line of how it went; a story you can
    /// read back is the point of keeping one.
    Control ChapterCard(int index)
    {
        var chapter = Saga.Chapters[index];
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", CardStyle(false));
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 2);
        card.AddChild(body);
        var title = Text(17, Ink);
        body.AddChild(title);
        var steps = Wrapped(13, Dim);
        body.AddChild(steps);

        _keepPaint.Add(() =>
        {
            // A chapter is done once the saga index has moved beyond it; done chapters show only
            // their closing line and return early.
            bool done = _saga.Index > index;
            bool current = _saga.Index == index;
            // Chapters past the current index stay hidden, so the story never shows what is still
            // ahead.
            card.Visible = index <= _saga.Index;
            title.Text = done ? chapter.Title + "    done" : chapter.Title;
            title.AddThemeColorOverride("font_color", current ? Gold : done ? Good : Dim);
            card.AddThemeStyleboxOverride("panel", CardStyle(current));
            if (done)
            {
                steps.Text = chapter.Closing;
                return;
            }
            var lines = new List<string> { chapter.Opening };
            foreach (var goal in chapter.Steps)
            {
                var (soFar, needed) = _saga.Progress(_sim, goal);
                // The count is shown only for goals needing more than one, so a single goal reads
                // as a plain tick or dot.
                string count = needed > 1 ? $" ({soFar}/{needed})" : "";
                lines.Add((soFar >= needed ? "✓" : "·") + " " + goal.Text + count);
            }
            steps.Text = string.Join("\n", lines);
        });
        return card;
    }

    /// Remember every shade and boss the two of you have come across, so the
    /// bestiary opens their cards.
    void NoteMet()
    {
        // Every shade kind without its own entry falls into "shade", so all of them share one
        // card.
        foreach (var shade in _sim.Shades.All)
            _met.Add(shade.Kind switch
            {
                ShadeKind.Wraith => "wraith",
                ShadeKind.Mirror => "mirror",
                ShadeKind.Gazer => "gazer",
                ShadeKind.Seraph => "seraph",
                ShadeKind.Leech => "leech",
                ShadeKind.Twin => "jilted",
                _ => "shade",
            });
        var boss = _saga.Boss;
        // Only a boss that is present now is noted here; the counters below keep bosses already
        // brought down remembered after they are gone.
        if (boss != null)
            _met.Add(boss.Kind switch
            {
                BossKind.Warden => "warden",
                BossKind.Choir => "choir",
                BossKind.Eclipse => "eclipse",
                BossKind.Moth => "moth",
                BossKind.Keyhole => "watcher",
                _ => "divide",
            });
        // A keyhole boss brought down is recorded under "watcher", the same key the keyhole boss
        // uses, so both open the same bestiary card.
        if (_saga.KeyholeDown > 0) _met.Add("watcher");
        if (_saga.ChoirDown > 0) _met.Add("choir");
        if (_saga.WardenDown > 0) _met.Add("warden");
        if (_saga.DivideDown > 0) _met.Add("divide");
        if (_saga.EclipseDown > 0) _met.Add("eclipse");
        if (_saga.MothDown > 0) _met.Add("moth");
    }

    /// One bestiary card: what it is, how to beat it, what it pays out. Hidden
    /// until you have met one, so the book is not a spoiler.
    Control BeastCard(string key, string name, string what, string beat, string leaves)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", CardStyle(false));
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 2);
        card.AddChild(body);
        var title = Text(17, Ink);
        body.AddChild(title);
        var text = Wrapped(13, Dim);
        body.AddChild(text);
        _keepPaint.Add(() =>
        {
            // Keys are plain strings matched against those added in NoteMet, so a bestiary key
            // spelled differently never opens its card.
            bool met = _met.Contains(key);
            title.Text = met ? name : "not met yet";
            title.AddThemeColorOverride("font_color", met ? Ink : Dim);
            text.Text = met ? $"{what}\nbeat it: {beat}\nleaves: {leaves}" : "";
            text.Visible = met;
        });
        return card;
    }

    /// One piece of equipment: what it is for and where it sits. Click it to
    /// pick it up, then click a slot; hovering offers it to the number keys.
    Control EquipmentCard(Tool tool)
    {
        // The card stops the mouse while its children ignore it, so hover and clicks land on the
        // card wherever inside it the pointer is.
        var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", CardStyle(false));
        var body = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 3);
        card.AddChild(body);
        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 12);
        body.AddChild(head);
        var name = Text(18, Ink);
        name.Text = ToolName(tool);
        head.AddChild(name);
        var state = Text(13, Dim);
        state.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(state);
        var does = Wrapped(14, Dim);
        does.MouseFilter = Control.MouseFilterEnum.Ignore;
        does.Text = ToolDoes(tool);
        body.AddChild(does);

        card.MouseEntered += () => _hovered = tool;
        card.MouseExited += () =>
        {
            // Only clears the hover if it is still this tool, so leaving one card after entering
            // another does not wipe the newer hover.
            if (_hovered == tool)
                _hovered = null;
        };
        card.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                return;
            if (Worn(tool))
                Note("the " + ToolName(tool) + " is worn, not held");
            else if (_sim.HasTool(tool))
                _picked = _picked == tool ? null : tool;
            else
                Note("the " + ToolName(tool) + " is not made yet. Tab to craft");
            PaintSheets();
            card.AcceptEvent();
        };

        _keepPaint.Add(() =>
        {
            bool made = _sim.HasTool(tool);
            int slot = SlotOf(tool);
            // The level suffix only shows at upgraded levels: lance from 2, blade, bow and vow at
            // exactly 2, and the halo once the crown exists.
            string level = tool == Tool.Lance && _sim.LanceLevel >= 2 ? (_sim.LanceLevel == 3 ? "    lance III" : "    lance II")
                : tool == Tool.Blade && _sim.BladeLevel == 2 ? "    prism edge"
                : tool == Tool.Bow && _sim.BowLevel == 2 ? "    prism bow"
                : tool == Tool.Vow && _sim.VowLevel == 2 ? "    the eternal vow"
                : tool == Tool.Halo && _sim.HasTool(Tool.HaloTwo) ? "    the crown"
                : "";
            bool picked = _picked == tool;
            state.Text = !made ? "not made yet. Tab to craft"
                : Worn(tool) ? "worn by both of you"
                : picked ? "picked up: click a slot or press 1-5"
                : slot >= 0 ? $"on slot {slot + 1}{level}" : "not on the bar" + level;
            state.AddThemeColorOverride("font_color", picked ? Gold : made ? Good : Dim);
            name.AddThemeColorOverride("font_color", made ? Ink : Dim);
            card.AddThemeStyleboxOverride("panel", CardStyle(picked));
        });
        return card;
    }

    /// Where each material comes from, and what it is for.
    static (string from, string use) MaterialUse(Supply kind) => kind switch
    {
        Supply.Loosh => ("pink diamonds; the condenser; inside debris", "food (it heals you), lance charge, dive tolls, leaving"),
        Supply.Ether => ("teal motes; the loom's upkeep", "stations, mending, the loom, tools"),
        Supply.Ash => ("lilac motes; islands; broken debris", "stations, the condenser's loosh"),
        Supply.Filament => ("the glow on the deck; the loom; broken debris", "new deck sections"),
        Supply.Glass => ("broken debris; inside debris", "stations, tools, plating sections"),
        Supply.Echo => ("inside debris only", "the resonator, rift anchor, portal gun, lance II, the beacon"),
        Supply.WayEcho => ("inside debris, rarely", "three call the beacon: the way out"),
        Supply.Core => ("the warden, brought down", "the halo and lance III"),
        Supply.Prism => ("gazers, put out (from chapter IV)", "the prism edge (ward blade II), the prism bow (bow II)"),
        Supply.Silk => ("the ash moth, brought down; seraphs, put out", "the ether sail"),
        _ => ("sluggle, brought down", "lance II and the beacon"),
    };

    /// One material: how many, where it comes from and what it is for.
    /// Dimmed while you carry none.
    Control MaterialCard(Supply kind)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", CardStyle(false));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        card.AddChild(row);
        // The count is its own column, so every name lines up beside it: the
        // keep is meant to be glanced, not read.
        var count = Text(22, Ink);
        count.CustomMinimumSize = new Vector2(64f, 0f);
        count.HorizontalAlignment = HorizontalAlignment.Right;
        count.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(count);
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", 2);
        row.AddChild(text);
        var name = Text(17, Ink);
        name.Text = Crafting.Name(kind);
        text.AddChild(name);
        var (from, use) = MaterialUse(kind);
        var line = Wrapped(13, Dim);
        line.Text = $"from {from}\nfor {use}";
        text.AddChild(line);
        _keepPaint.Add(() =>
        {
            int n = _sim.Count(kind);
            // Echoes of the way out are shown against three, the number that calls the beacon; for example two
            // read "2/3".
            count.Text = kind == Supply.WayEcho ? $"{n}/3" : n.ToString();
            count.AddThemeColorOverride("font_color", n > 0 ? Ink : Dim);
        });
        return card;
    }

    /// With the keep open, a slot key puts the picked (or hovered) tool on
    /// that slot.
    bool KeepKey(int slot)
    {
        // Returns true whenever the keep is open, so the slot key is used up even when nothing
        // could be placed.
        if (KeepOpen)
        {
            var offered = _picked ?? _hovered;
            if (offered is { } tool && _sim.HasTool(tool) && !Worn(tool))
            {
                PutOnBar(tool, slot);
                _picked = null;
            }
            return true;
        }
        return false;
    }

    Vector3 KeyholeAt()
    {
        _saga.KeyholePoint(_sim, out float x, out float y, out float z);
        return DeckPoint(x, y, z);
    }

    /// The keyhole: its holes painted black, its gold and white rays lit by
    /// the keyhole light shader.
    Node3D MakeKeyhole()
    {
        // Falls back to an empty node when the keyhole scene cannot be loaded, so the set piece is
        // simply absent instead of null.
        var scene = LoadSaga("keyhole") ?? new Node3D();
        // Culling is off so the black holes read from both sides.
        var black = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0f, 0f, 0f, 1f), CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        var shader = GD.Load<Shader>("res://Shaders/keyhole_light.gdshader");
        // Meshes are told apart by name prefix: "Hole" meshes are painted unshaded black, the two
        // ray prefixes get the light shader, and any other mesh keeps its own material.
        foreach (MeshInstance3D each in scene.FindChildren("*", "MeshInstance3D", true, false))
        {
            string name = each.Name.ToString();
            if (name.StartsWith("Hole"))
            {
                each.MaterialOverride = black;
            }
            else if (name.StartsWith("RayGold") || name.StartsWith("RayWhite"))
            {
                bool gold = name.StartsWith("RayGold");
                // Each ray gets its own material, since gold and white rays are set with different
                // colour and energy.
                var material = new ShaderMaterial { Shader = shader };
                material.SetShaderParameter("gold", gold ? new Color(1f, 0.66f, 0.16f) : new Color(1f, 0.95f, 0.85f));
                material.SetShaderParameter("energy", gold ? 1.6f : 2.2f);
                material.SetShaderParameter("tail", 0.35f);
                each.MaterialOverride = material;
                // Rays cast no shadow, so the light rays do not darken the scene around them.
                each.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
        // Scaled after the materials are set; the factor applies to the whole keyhole scene.
        scene.Scale = Vector3.One * KeyholeScale;
        return scene;
    }
}
