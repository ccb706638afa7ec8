/*
 * Builds the player's envelope figure, moves shrines and their pylons onto the isles the sea
 * reports, and runs the five-slot tool bar and the two sheets, crafting and keep. The bar's
 * contents load from and save to a user config file as comma-separated tool ids. PutOnBar and
 * ClearSlot change the bar, save it, then repaint both the bar and any open sheet. Both sheets
 * come from one MountSheet frame. OpenSheet shows one sheet and hides the other, and while one is
 * open StepSheets repaints it on a countdown through the painter delegates kept for each sheet.
 * Select is the one place the active slot changes, and it refuses tools that are not made yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

/// <summary>
/// The survival world in 3D: the isles and their shrines, the tool bar, and
/// the crafting and keep sheets.
/// </summary>
public partial class SurvivalScene : Node3D
{
    /// <summary>The player's letter: a parchment envelope with its flap folded
    /// down, two glyph beads and a cone below them.</summary>
    static Node3D Envelope()
    {
        // Emission gives the parchment a faint glow of its own, so the letter stays readable in a
        // dark scene.
        var parchment = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.98f, 0.94f, 0.86f),
            Roughness = 0.6f,
            EmissionEnabled = true,
            Emission = new Color(1f, 0.92f, 0.8f),
            EmissionEnergyMultiplier = 0.25f,
        };
        var glyph = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.75f, 0.05f, 0.15f),
            Roughness = 0.2f,
            Metallic = 0.1f,
            ClearcoatEnabled = true,
        };
        // Every other piece is a child of this node, so this position and tilt carry the whole
        // envelope as one unit.
        var letter = new Node3D { Name = "Letter", Position = new Vector3(0, 1.15f, 0.55f), Rotation = new Vector3(-0.35f, 0, 0.12f) };
        letter.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.62f, 0.4f, 0.02f) }, MaterialOverride = parchment });
        // The flap is a prism turned by pi so its point hangs downward, and it sits 0.016 forward
        // so it rests just in front of the body, which is 0.02 deep.
        foreach (var marking in new Node3D[]
        {
            new MeshInstance3D { Mesh = new PrismMesh { Size = new Vector3(0.62f, 0.22f, 0.012f) }, MaterialOverride = parchment, Position = new Vector3(0, 0.07f, 0.016f), Rotation = new Vector3(0, 0, Mathf.Pi) },
        })
            letter.AddChild(marking);
        // There are two beads, mirrored at x = -0.03 and x = +0.03 around the letter's centre
        // line.
        foreach (float side in new[] { -0.03f, 0.03f })
        {
            var face = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.04f, Height = 0.08f }, MaterialOverride = glyph, Position = new Vector3(side, -0.02f, 0.03f) };
            letter.AddChild(face);
        }
        // A zero bottom radius turns the cylinder into a cone with its tip pointing down.
        var nose = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.055f, BottomRadius = 0f, Height = 0.08f, RadialSegments = 10 }, MaterialOverride = glyph, Position = new Vector3(0, -0.07f, 0.03f) };
        letter.AddChild(nose);
        return letter;
    }

    /// <summary>Each shrine and its pylons set on the isle that holds it, and
    /// hidden away while no isle does.</summary>
    void PlaceShrines()
    {
        // Shrines are numbered 0 to 3, and each pass handles the pylons and shrine node of one
        // number.
        for (int k = 0; k < 4; k++)
        {
            bool lit = false;
            EtherSea.IsleView isle = default;
            // The first isle whose Shrine matches wins. If no isle matches, lit stays false and
            // the shrine is parked.
            foreach (var view in _isles) if (view.Shrine == k) { isle = view; lit = true; break; }
            // PylonShares holds each pylon's offset as a fraction of the isle radius, with the
            // share's Y used along Z. For example, a share of (0.5, 0) on an isle of radius 10
            // puts the pylon 5 units along X from the isle centre.
            foreach (var (shrine, pylonIndex, node, _, _) in _pylons)
            {
                if (shrine != k) continue;
                node.Visible = lit;
                // A hidden pylon is also moved to Nowhere, so it leaves the scene instead of
                // sitting at its last isle.
                node.Position = lit
                    ? new Vector3(isle.X + PylonShares[pylonIndex].X * isle.Radius, isle.Top - GroundInset, isle.Z + PylonShares[pylonIndex].Y * isle.Radius)
                    : Nowhere;
            }
            foreach (var (shrine, node) in _shrines)
            {
                if (shrine != k) continue;
                node.Visible = lit;
                // The shrine sits on the isle centre's X, pushed along Z by ShrineShare times the
                // radius, and is sunk GroundInset below the isle top like the pylons are.
                node.Position = lit ? new Vector3(isle.X, isle.Top - GroundInset, isle.Z + ShrineShare * isle.Radius) : Nowhere;
            }
        }
    }
    /// <summary>
    /// Ordering by squared distance gives the same order as true distance without a square root.
    /// First throws on an empty list, so callers must check the count first.
    /// </summary>
    static EtherSea.IsleView NearestIsle(IReadOnlyList<EtherSea.IsleView> isles, float x = 0, float z = 0)
    {
        return isles.OrderBy(i => (i.X - x) * (i.X - x) + (i.Z - z) * (i.Z - z)).First();
    }

    float NearestIsleGap()
    {
        // The isle list is refilled from the sea before measuring, so the gap reflects the current
        // frame.
        _sea.FillIsles(_isles);
        // With no isles, the gap is MaxValue so any check for being "close enough" fails.
        if (_isles.Count == 0) return float.MaxValue;
        var home = NearestIsle(_isles, _sea.VesselX, _sea.VesselZ);
        // This is the distance from the vessel to the isle's edge, not its centre. A centre 10
        // away with radius 4 gives 6, and the result goes negative once the vessel is within the
        // radius.
        return new Vector2(home.X - _sea.VesselX, home.Z - _sea.VesselZ).Length() - home.Radius;
    }


    // --- tools on the bar ---
    Tool? HeldTool => _bar[_slot];
    bool Building => HeldTool == Tool.Build;
    bool CraftOpen => _craft.Visible;
    bool KeepOpen => _keep.Visible;
    bool SheetOpen => CraftOpen || KeepOpen;

    /// <summary>
    /// Returns -1 when the tool is not on the bar.
    /// </summary>
    int SlotOf(Tool tool) => Array.IndexOf(_bar, tool);

    /// <summary>Worn tools are never put on the bar.</summary>
    static bool Worn(Tool tool) => tool is Tool.Halo or Tool.HaloTwo or Tool.Wings;

    /// <summary>
    /// The saved string is used only if it splits into exactly five entries. Otherwise the default
    /// bar stands. Each saved entry must parse as a non-negative id found in Equipment, or that
    /// slot becomes empty. SaveBar writes "-1" for an empty slot, and that fails the id &gt;= 0
    /// test and reads back as null.
    /// </summary>
    void LoadBar()
    {
        var save = new ConfigFile();
        string picked = save.Load("user://zenrolix.cfg") == Error.Ok ? save.GetValue("bar", "slots", "").AsString() : "";
        var parts = picked.Split(',', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < 5; i++)
        {
            // The defaults are written first, so a missing file or a save of the wrong length
            // still leaves a full bar.
            _bar[i] = DefaultBar[i];
            if (parts.Length == 5)
                _bar[i] = int.TryParse(parts[i], out int id) && id >= 0 && Array.IndexOf(Equipment, (Tool)id) >= 0
                    ? (Tool)id : null;
        }
        // If a tool appears twice, only its first slot keeps it. A tool saved in slots 1 and 3
        // gets IndexOf 1, so slot 3 is cleared.
        for (int i = 0; i < 5; i++)
            if (_bar[i] is { } tool && Array.IndexOf(_bar, tool) != i) _bar[i] = null;
        // Marking bar tools as seen keeps WatchNewTools from announcing or re-placing them.
        foreach (var tool in _bar) if (tool is { } t) _barSeen.Add(t);
    }

    void SaveBar()
    {
        // Nothing is written to the user file in headless runs.
        if (Runtime.IsHeadless()) return;
        var save = new ConfigFile();
        // The existing file is loaded first so other sections survive the save. The load result is
        // ignored, so a missing file simply starts empty.
        save.Load("user://zenrolix.cfg");
        // Each tool is written as its byte value, and an empty slot as "-1", matching what LoadBar
        // parses.
        save.SetValue("bar", "slots", string.Join(",", _bar.Select(t => t is { } tool ? ((byte)tool).ToString() : "-1")));
        save.Save("user://zenrolix.cfg");
    }

    /// <summary>Onto a slot, from whichever slot it already held. Each tool
    /// appears once: moving it swaps it with what was there.</summary>
    void PutOnBar(Tool tool, int slot)
    {
        if (slot < 0 || slot >= 5) return;
        int held = SlotOf(tool);
        // If the tool was already on the bar, its old slot takes whatever the target slot held,
        // which makes a swap. If the tool was not on the bar, the target's old occupant leaves the
        // bar.
        if (held >= 0) _bar[held] = _bar[slot];
        _bar[slot] = tool;
        _barSeen.Add(tool);
        SaveBar();
        PaintBar();
        PaintSheets();
    }

    /// <summary>Off the bar, back into the keep.</summary>
    void ClearSlot(int slot)
    {
        _bar[slot] = null;
        SaveBar();
        PaintBar();
        PaintSheets();
    }

    /// <summary>Each newly made tool, once: worn ones are announced, the rest
    /// go to the first empty slot or wait in the keep.</summary>
    void WatchNewTools()
    {
        // Only tools the simulation reports as owned and not yet seen are handled, so each one
        // triggers at most once.
        foreach (var tool in Equipment)
            if (_sim.HasTool(tool) && !_barSeen.Contains(tool))
            {
                if (Worn(tool))
                {
                    _barSeen.Add(tool);
                    Note(tool == Tool.Wings ? "starsilk wings open on both your backs. Space in the air" : $"the {ToolName(tool)} settles over both your heads");
                    continue;
                }
                _barSeen.Add(tool);
                // A tool already on the bar, for example from a loaded save, needs no placing.
                if (SlotOf(tool) < 0)
                {
                    // The first empty slot from the left receives the new tool. With none empty,
                    // the player is told to use the keep.
                    int empty = Array.IndexOf(_bar, (Tool?)null);
                    if (empty >= 0) { PutOnBar(tool, empty); Note($"the {ToolName(tool)} is on slot {empty + 1}"); }
                    else Note($"the {ToolName(tool)} waits in your keep (B): put it on the bar");
                }
            }
    }

    /// <summary>Five slots, centred, each with the key it answers to and what
    /// it holds. Left-click selects.</summary>
    void MountBar(VBoxContainer parent)
    {
        // Pass lets mouse events continue past the bar row to the cells and beyond.
        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Pass };
        bar.AddThemeConstantOverride("separation", 6);
        parent.AddChild(bar);
        _slots = new PanelContainer[5];
        _slotNames = new Label[5];
        for (int i = 0; i < 5; i++)
        {
            // The loop index is copied so each click handler selects its own slot and not the
            // final value of i.
            int index = i;
            var (cell, panel, label) = SlotCell(i, 96);
            // Only a left-button press selects. AcceptEvent stops that click from also reaching
            // game input.
            cell.GuiInput += (@event) =>
            {
                if (@event is InputEventMouseButton click && click.Pressed && click.ButtonIndex == MouseButton.Left)
                {
                    Select(index);
                    cell.AcceptEvent();
                }
            };
            bar.AddChild(cell);
            _slots[i] = panel;
            _slotNames[i] = label;
        }
        PaintBar();
    }

    /// <summary>One bar cell: the key it answers to over a label for what it
    /// holds, painted by the bar.</summary>
    static (Control cell, PanelContainer panel, Label label) SlotCell(int index, float width)
    {
        // The cell alone stops the mouse. The panel and stack below it ignore the mouse, so every
        // click lands on the cell that owns the handler.
        var cell = new Control { CustomMinimumSize = new Vector2(width, 56), MouseFilter = Control.MouseFilterEnum.Stop, FocusMode = Control.FocusModeEnum.None, ClipContents = true };
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, ClipContents = true };
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        cell.AddChild(panel);
        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        stack.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        panel.AddChild(stack);
        var key = Text(11, Dim);
        key.Text = SlotKey(index);
        key.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(key);
        var name = Text(13, Ink);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.ClipText = true;
        stack.AddChild(name);
        return (cell, panel, name);
    }

    /// <summary>
    /// The build slot shows the current piece's name instead of the tool's name. Tools that are on
    /// the bar but not yet made read "locked".
    /// </summary>
    string SlotLabel(Tool? tool) => tool switch
    {
        null => "empty",
        Tool.Build => PieceName(_piece),
        Tool t when _sim.HasTool(t) => ToolName(t),
        _ => "locked",
    };

    void PaintBar()
    {
        for (int i = 0; i < 5; i++)
        {
            bool selected = i == _slot;
            // Empty slots also count as not owned, so they are drawn in the dim colour.
            bool owned = _bar[i] is { } tool && _sim.HasTool(tool);
            _slotNames[i].Text = SlotLabel(_bar[i]);
            // The colour choice runs in order: dim if not owned, bright if selected, plain ink
            // otherwise.
            _slotNames[i].AddThemeColorOverride("font_color", !owned ? Dim : selected ? new Color(0.96f, 1f, 0.98f) : Ink);
            _slots[i].AddThemeStyleboxOverride("panel", SlotStyle(selected));
        }
    }

    /// <summary>One bar slot as the keep shows it.</summary>
    void PaintBarSlot(int slot, Label label) => label.Text = SlotLabel(_bar[slot]);

    /// <summary>What each build piece is called: triangle, square, then the
    /// stations in build order.</summary>
    static string PieceName(int piece) => piece switch
    {
        0 => "triangle",
        1 => "square",
        _ => Crafting.Stations[BuildStations[piece - 2]].Name,
    };

    /// <summary>The next piece the build tool shows, skipping stations the
    /// player cannot pay for now.</summary>
    void SwitchPiece()
    {
        // Piece 0 is the triangle, piece 1 the square, and pieces 2 and up are stations. Steps run
        // from 1 to pieces, so the search wraps around and ends back on the current piece. With
        // three stations, pieces is 5, and from piece 4 the first step gives 0, the triangle,
        // which is always accepted.
        int pieces = 2 + BuildStations.Length;
        for (int step = 1; step <= pieces; step++)
        {
            int next = (_piece + step) % pieces;
            // Triangle and square need no payment. A station is chosen only if the simulation says
            // the player can afford its recipe.
            if (next < 2 || _sim.CanAfford(Crafting.Stations[BuildStations[next - 2]])) { _piece = next; break; }
        }
        Note(PieceName(_piece));
        PaintBar();
    }

    /// <summary>The name a tool shows on the bar.</summary>
    static string ToolName(Tool tool) => tool switch
    {
        Tool.Tether => "tether",
        Tool.Tear => "tear",
        Tool.Build => "build",
        Tool.Lance => "lance",
        Tool.Mend => "mend",
        Tool.Portal => "portal gun",
        Tool.Halo => "halo",
        Tool.Wings => "starsilk wings",
        Tool.Blade => "ward blade",
        Tool.Bow => "ether bow",
        Tool.Vow => "the vow",
        Tool.Cage => "tesseract cage",
        _ => tool.ToString().ToLowerInvariant(),
    };

    /// <summary>What holding a tool does.</summary>
    static string ToolDoes(Tool tool) => tool switch
    {
        Tool.Tether => "throw the hook (click) onto motes, loosh and debris afloat, and hold to draw them to you. it drags back across the aether and snags what it passes. a held line lets go when you do",
        Tool.Tear => "hold on a humming piece near you to open a window into it. E dives in",
        Tool.Build => "grow the deck with triangles and squares, and set stations on it. right click: next piece",
        _ => Crafting.Tools.TryGetValue(tool, out var recipe) ? recipe.Does : "",
    };

    static StyleBoxFlat SlotStyle(bool selected)
    {
        // A selected slot gets a lighter fill and a near-white border.
        var style = new StyleBoxFlat
        {
            BgColor = selected ? new Color(0.18f, 0.32f, 0.34f, 0.96f) : new Color(0.03f, 0.04f, 0.06f, 0.88f),
            BorderColor = selected ? new Color(0.9f, 1f, 0.96f) : new Color(0.22f, 0.42f, 0.48f),
        };
        style.SetBorderWidthAll(2);
        style.SetCornerRadiusAll(5);
        style.SetContentMarginAll(3);
        return style;
    }

    void Select(int slot)
    {
        // Out-of-range slots are ignored, so number keys past five do nothing.
        if (slot < 0 || slot >= 5) return;
        // An unmade tool is refused. The selection stays where it was and a hint points to
        // crafting.
        if (_bar[slot] is { } tool && !_sim.HasTool(tool))
        {
            Note($"the {ToolName(tool)} is not made yet. Tab to craft");
            return;
        }
        // An empty slot can still be selected. The note only says how to fill it.
        if (_bar[slot] == null) Note("an empty slot. B opens the keep to fill it");
        _slot = slot;
        PaintBar();
    }

    void SelectHook()
    {
        int slot = SlotOf(Tool.Tether);
        if (slot >= 0) Select(slot);
    }

    void ToggleBuild()
    {
        int slot = SlotOf(Tool.Build);
        if (slot < 0) { Note("the build tool is not on the bar. B opens the keep"); return; }
        // If build is already selected, this goes back to the tether's slot, or to slot 0 when the
        // tether is not on the bar, since Max(0, -1) is 0. Select may refuse, so the piece note
        // checks _slot afterwards.
        Select(_slot == slot ? Math.Max(0, SlotOf(Tool.Tether)) : slot);
        if (_slot == slot) Note(PieceName(_piece));
    }

    // --- the keep ---

    /// <summary>Both sheets share one frame: a dim screen, a centred panel
    /// with a scroll inside it, painted the way everything here is.</summary>
    (Control root, VBoxContainer body, ScrollContainer scroll) MountSheet(CanvasLayer layer, string title)
    {
        // The root stops the mouse, so clicks over an open sheet never reach the game behind it.
        var root = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);
        var dim = new ColorRect { Color = new Color(0.004f, 0.005f, 0.012f, 0.74f), MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(dim);

        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);
        var panel = new PanelContainer();
        var panelStyle = new StyleBoxFlat { BgColor = new Color(0.02f, 0.022f, 0.04f, 0.98f), BorderColor = new Color(0.28f, 0.55f, 0.62f, 0.95f) };
        panelStyle.SetBorderWidthAll(2);
        panelStyle.SetCornerRadiusAll(8);
        // The right margin is smaller than the left because the scroll's inner pad adds 18 more on
        // that side.
        panelStyle.ContentMarginLeft = 28; panelStyle.ContentMarginTop = 18;
        panelStyle.ContentMarginBottom = 18; panelStyle.ContentMarginRight = 10;
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        center.AddChild(panel);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 10);
        panel.AddChild(stack);
        var head = Text(22, new Color(0.8f, 0.92f, 0.94f));
        head.Text = title;
        head.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(head);
        stack.AddChild(new ColorRect { Color = new Color(0.28f, 0.55f, 0.62f, 0.5f), CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore });

        // Horizontal scrolling is off, so the body must wrap its text to the scroll's width.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var bar = scroll.GetVScrollBar();
        bar.CustomMinimumSize = new Vector2(10, 0);
        var rail = Flat(new Color(0.06f, 0.08f, 0.11f));
        rail.SetCornerRadiusAll(5);
        bar.AddThemeStyleboxOverride("scroll", rail);
        bar.AddThemeStyleboxOverride("scroll_focus", rail);
        foreach (var (name, color) in new[] { ("grabber", new Color(0.3f, 0.6f, 0.66f)), ("grabber_highlight", new Color(0.45f, 0.8f, 0.85f)), ("grabber_pressed", new Color(0.6f, 0.95f, 0.95f)) })
        {
            var grip = Flat(color);
            grip.SetCornerRadiusAll(5);
            bar.AddThemeStyleboxOverride(name, grip);
        }
        stack.AddChild(scroll);
        // A sliver of right slack keeps card text clear of the scrollbar's track.
        var pad = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        pad.AddThemeConstantOverride("margin_right", 18);
        scroll.AddChild(pad);
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 8);
        pad.AddChild(body);
        return (root, body, scroll);
    }

    /// <summary>Sized to the window at the moment it opens, so the sheet can
    /// never take more of the screen than the game will show it on.</summary>
    void FitSheet(ScrollContainer scroll)
    {
        var view = GetViewport().GetVisibleRect().Size;
        // Width is capped at 820 and leaves 100 px of window. Height is capped at 620, leaves 220,
        // and never drops below 220. A 1280x720 window gives 820x500, and a 600x400 window gives
        // 500x220.
        float width = Mathf.Min(820, view.X - 100);
        float height = Mathf.Min(620, view.Y - 220);
        scroll.CustomMinimumSize = new Vector2(width, Mathf.Max(220, height));
    }

    void OpenSheet(Control sheet, ScrollContainer scroll)
    {
        // Both flags are set from one comparison, so at most one sheet is ever visible.
        _craft.Visible = sheet == _craft;
        _keep.Visible = sheet == _keep;
        FitSheet(scroll);
        // Each opening starts at the top of the list.
        scroll.ScrollVertical = 0;
        PaintSheets();
        // The mouse is freed for clicking cards, except headless where there is no mouse. The
        // in-game cursor is hidden.
        if (!Runtime.IsHeadless()) Input.MouseMode = Input.MouseModeEnum.Visible;
        _cursor.Visible = false;
    }

    void CloseSheets()
    {
        // Closing when nothing is open returns early, so the game cursor is not reset for no
        // reason.
        if (!SheetOpen) return;
        _craft.Visible = false;
        _keep.Visible = false;
        // Any picked or hovered entry is forgotten, so reopening a sheet starts with nothing held.
        _picked = null;
        _hovered = null;
        PlayCursor();
    }

    /// <summary>Each sheet toggles; opening one hides the other.</summary>
    void ToggleCraft() { if (CraftOpen) CloseSheets(); else OpenSheet(_craft, _craftScroll); }
    void ToggleKeep() { if (KeepOpen) CloseSheets(); else OpenSheet(_keep, _keepScroll); }
    /// <summary>
    /// This is another name for CloseSheets, which closes whichever sheet is open.
    /// </summary>
    void CloseCraft() => CloseSheets();

    void PaintSheets()
    {
        // Only the visible sheet's painters run, so hidden cards are not rebuilt.
        if (CraftOpen) foreach (var paint in _craftPaint) paint();
        if (KeepOpen) foreach (var paint in _keepPaint) paint();
    }

    void StepSheets()
    {
        if (!SheetOpen) return;
        // The countdown drops by _frame on each call, and the sheet repaints when it reaches zero.
        // It then resets to 0.25, so live counts refresh without repainting every frame.
        if ((_sheetRefresh -= _frame) > 0) return;
        _sheetRefresh = 0.25f;
        PaintSheets();
    }

    /// <summary>A section heading that wraps.</summary>
    static Label Heading(string text)
    {
        var label = Text(15, new Color(0.62f, 0.86f, 0.9f));
        label.Text = text;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    /// <summary>A body-sized label that fills its row and wraps: the cards'
    /// text must shrink with the window, never push the panel wider than it.</summary>
    static Label Wrapped(int size, Color color)
    {
        var label = Text(size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return label;
    }

    /// <summary>A card's frame, brighter when lit.</summary>
    static StyleBoxFlat CardStyle(bool lit)
    {
        // A lit card also gets a 2 px border instead of 1 px.
        var style = new StyleBoxFlat { BgColor = lit ? new Color(0.1f, 0.2f, 0.23f) : new Color(0.045f, 0.055f, 0.08f), BorderColor = lit ? new Color(0.75f, 1f, 0.95f) : new Color(0.14f, 0.26f, 0.3f) };
        style.SetBorderWidthAll(lit ? 2 : 1);
        style.SetCornerRadiusAll(6);
        style.SetContentMarginAll(10);
        return style;
    }

    /// <summary>
    /// Passing false leaves the alpha out, giving the six-digit hex used in the BBCode color tags.
    /// </summary>
    static string Hex(Color color) => color.ToHtml(false);

    string CostText(Recipe recipe)
    {
        // A recipe with no cost shows "free" in the dim colour.
        if (recipe.Cost.Length == 0) return $"[color=#{Hex(Dim)}]free[/color]";
        var parts = new List<string>();
        foreach (var (supply, amount) in recipe.Cost)
        {
            int have = _sim.Count(supply);
            // Each ingredient shows held over needed, for example "filament 3/5", in the good colour
            // once held reaches the amount and the warning colour below it.
            parts.Add($"[color=#{Hex(have >= amount ? Good : Warn)}]{Crafting.Name(supply)} {have}/{amount}[/color]");
        }
        // Ingredients are separated by four spaces on one line.
        return string.Join("    ", parts);
    }

}
