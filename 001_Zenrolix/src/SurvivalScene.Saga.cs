/*
 * Runs the saga layer of the survival scene each frame. StepSaga advances play: the debris count,
 * memories taken at solved shrines, relics, bond healing and the parting, then it sends every
 * queued saga event to all bodies. PaintSaga drives the visuals: the chapter card, pylons,
 * shrines, storm fog, waypoint, halos, wings and the far sky. A swing is resolved in two calls:
 * SagaAlong finds the nearest struck boss part, lock crystal or pylon, and StrikeSaga applies that
 * hit using the same codes. MountSagaHud creates the labels and bars that the paint methods later
 * write to. A parting reaches the other player through the TornAway RPC, which can be held in
 * _tornPending and later pinned in place by HoldTorn.
 */
namespace Zenrolix;
using Godot;
using Rules;
using System.Linq;

public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Points a label at the current objective. It sits over the target as a diamond while the
    /// target is on screen, and is pushed to the screen margin with an arrow when the target is off
    /// screen or behind the camera. The label is hidden when ObjectiveTarget finds nothing.
    /// </summary>
    private void PaintWaypoint()
    {
        if (!ObjectiveTarget(out var at, out var line)) { _waypoint.Visible = false; return; }

        var viewport = GetViewport().GetVisibleRect().Size;
        var dist = _camera.GlobalPosition.DistanceTo(at);
        var behind = _camera.IsPositionBehind(at);
        var screen = _camera.UnprojectPosition(at);
        // behind the camera, project mirrored across the middle so the arrow still points the way
        if (behind) screen = viewport - screen;
        var mid = viewport * 0.5f;
        var margin = new Vector2(70f, 60f);
        // Anything within 70 px of a side edge or 60 px of the top or bottom edge counts as off
        // screen, so the marker never hugs the border.
        var offscreen = behind || screen.X < margin.X || screen.Y < margin.Y || screen.X > viewport.X - margin.X || screen.Y > viewport.Y - margin.Y;
        var arrow = "◆";
        if (offscreen)
        {
            var dir = (screen - mid).Normalized();
            // A projection that lands on the exact middle gives a zero direction, and Normalized
            // cannot fix that, so down is used to still give the arrow a place.
            if (dir.LengthSquared() < 0.01f) dir = Vector2.Down;
            // walk from the middle until the edge
            var tx = dir.X != 0 ? (mid.X - margin.X) / Mathf.Abs(dir.X) : float.MaxValue;
            var ty = dir.Y != 0 ? (mid.Y - margin.Y) / Mathf.Abs(dir.Y) : float.MaxValue;
            // tx and ty are the distances along dir to the vertical and horizontal margin lines,
            // and the smaller one is hit first. For example, with a 1280x720 view, mid (640,360)
            // and dir (0.6,0.8): tx is 570/0.6 = 950 and ty is 300/0.8 = 375, so the point becomes
            // (865,660).
            screen = mid + dir * Mathf.Min(tx, ty);
            // The glyph follows the dominant axis, and screen Y grows downward, so a positive Y
            // gives ▼.
            arrow = Mathf.Abs(dir.X) > Mathf.Abs(dir.Y) ? (dir.X > 0 ? "▶" : "◀") : (dir.Y > 0 ? "▼" : "▲");
            // keep it off the bond heart at the bottom
            screen.Y = Mathf.Clamp(screen.Y, 330f, viewport.Y - 220f);
        }
        _waypoint.Visible = true;
        // The distance is in world units, rounded to whole metres.
        _waypoint.Text = $"{arrow}\n{line}  {Mathf.RoundToInt(dist)} m";
        // Centres the label on the point and lifts it 14 px.
        _waypoint.Position = screen - new Vector2(_waypoint.Size.X * 0.5f, 14f);
    }

    /// <summary>
    /// Builds the saga HUD on the given layer: the waypoint label, a boss panel holding a name,
    /// health bar and hint, and the chapter card. Each of these starts hidden.
    /// </summary>
    private void MountSagaHud(CanvasLayer layer)
    {
        _waypoint = Text(16, new Color(1f, 0.85f, 0.45f));
        _waypoint.HorizontalAlignment = HorizontalAlignment.Center;
        _waypoint.AddThemeConstantOverride("outline_size", 6);
        _waypoint.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.02f, 0.08f, 0.9f));
        _waypoint.Visible = false;
        layer.AddChild(_waypoint);

        // Ignore lets clicks pass through the panel to whatever lies beneath it.
        _bossBar = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        var frame = Flat(new Color(0.02f, 0.01f, 0.04f, 0.8f)); frame.SetCornerRadiusAll(6); frame.SetContentMarginAll(10);
        _bossBar.AddThemeStyleboxOverride("panel", frame);
        _bossBar.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _bossBar.GrowHorizontal = Control.GrowDirection.Both;
        // Anchored at top centre, the panel is 300 px wide and sits 18 px down; it grows downward
        // as its content grows.
        _bossBar.OffsetLeft = -150; _bossBar.OffsetRight = 150; _bossBar.OffsetTop = 18;
        _bossBar.GrowVertical = Control.GrowDirection.End;
        layer.AddChild(_bossBar);
        var content = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _bossBar.AddChild(content);
        _bossName = Text(20, new Color(1f, 0.8f, 0.95f));
        _bossName.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(_bossName);
        _bossHealth = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(280f, 12f) };
        _bossHealth.AddThemeStyleboxOverride("background", Flat(new Color(0.1f, 0.06f, 0.14f)));
        _bossHealth.AddThemeStyleboxOverride("fill", Flat(new Color(0.85f, 0.4f, 1f)));
        content.AddChild(_bossHealth);
        _bossHint = Text(14, Ink);
        _bossHint.HorizontalAlignment = HorizontalAlignment.Center;
        // The hint wraps inside its 280 px minimum width rather than widening the panel.
        _bossHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _bossHint.CustomMinimumSize = new Vector2(280f, 0f);
        content.AddChild(_bossHint);

        // a chapter card for the middle of the screen when a chapter opens
        _chapterCard = Text(34, new Color(1f, 0.9f, 0.96f));
        _chapterCard.HorizontalAlignment = HorizontalAlignment.Center;
        _chapterCard.VerticalAlignment = VerticalAlignment.Center;
        _chapterCard.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _chapterCard.AddThemeConstantOverride("outline_size", 8);
        _chapterCard.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0f, 0.08f, 0.9f));
        _chapterCard.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        _chapterCard.GrowHorizontal = Control.GrowDirection.Both;
        _chapterCard.GrowVertical = Control.GrowDirection.Both;
        // The card is 1040 px wide and spans from 200 px to 40 px above the screen centre, so it
        // sits in the upper middle.
        _chapterCard.OffsetLeft = -520; _chapterCard.OffsetRight = 520; _chapterCard.OffsetTop = -200; _chapterCard.OffsetBottom = -40;
        _chapterCard.Visible = false;
        layer.AddChild(_chapterCard);
    }

    private void StepSaga(float dt)
    {
        // Debris.Drawn is read as a running count. Only increases are added to the saga total, and
        // _drawnSeen follows it down as well. For example, seen 5 and drawn 8 adds 3, while a
        // later drawn of 2 adds nothing and resets seen to 2.
        var drawn = _sim.Debris.Drawn;
        if (drawn > _drawnSeen) _saga.DebrisDrawn += drawn - _drawnSeen;
        _drawnSeen = drawn;
        // memory pieces, taken by walking into a solved shrine
        foreach (var body in _sim.Bodies)
        {
            if (body.Gone || body.Diving) continue;
            // The same 1.35 m lowering is used in WatchRelics and StepParting, so every proximity
            // check measures from one point.
            var hand = HandOf(body) - Vector3.Up * 1.35f;
            foreach (var (id, node) in _shrines)
            {
                if (!_saga.Solved(id) || _saga.Taken(id)) continue;
                var d = node.GlobalPosition - hand;
                // This is a cylinder test: within 1.8 m horizontally and 3 m vertically of the
                // shrine node.
                if (new Vector2(d.X, d.Z).Length() > 1.8f || Mathf.Abs(d.Y) > 3f) continue;
                if (_saga.TakeMemory(_sim, id, out var line)) TellAll(line);
            }
        }
        WatchRelics();
        StepBond(dt);
        StepParting();
        // The saga steps after the checks above, so anything they queued this frame is drained in
        // the loop below on the same frame.
        _saga.Step(_sim, dt);
        // note everything, and let others hear it
        while (_saga.TryEvent(out var line))
        {
            TellAll(line);
        }
    }

    private void TellAll(string text)
    {
        // Sends one Tell per body.
        foreach (var b in _sim.Bodies) Tell(b, text);
    }

    /// <summary>Walk a swing from the hand along its direction, and return how
    /// far it reaches, which part, and which pylon, if any.</summary>

    private float SagaAlong(Vector3 hand, Vector3 dir, float range, out int part, out int pylon, out Vector3 at)
    {
        // A part of -2 means no boss part and a pylon of -1 means no pylon. When nothing is
        // struck, at stays at the end of the reach and the method returns float.MaxValue.
        part = -2; pylon = -1; at = hand + dir * range;
        var best = float.MaxValue;

        var boss = _saga.Boss;
        if (boss is not null)
        {
            // The boss is tested in deck space, so both the point and the direction are converted.
            // The returned distance is then applied along the world-space dir.
            var localFrom = ToDeckSpace(hand);
            var localDir = ToDeckDir(dir);
            if (boss.TryHit(localFrom.X, localFrom.Y, localFrom.Z, localDir.X, localDir.Y, localDir.Z, range, out var bestLocal, out var hitPart))
            {
                best = bestLocal;
                part = hitPart;
                at = hand + dir * bestLocal;
            }
        }
        // Crystals are only hittable while a lock waits, and their reach is a fixed 160 m
        // regardless of range.
        if (_saga.LockWaiting)
            for (var i = 0; i < 5; i++)
            {
                var c = LockCrystalPoint(i);
                var along = (c - hand).Dot(dir);
                // along >= best skips anything not nearer than the current hit, so ties go to the
                // earlier candidate.
                if (along < 0.5f || along > 160f || along >= best) continue;
                // Squared length minus along squared is the squared sideways distance from the
                // ray, assuming dir has unit length. The limit of 2.56 allows 1.6 m.
                if ((c - hand).LengthSquared() - along * along > 2.56f) continue;
                best = along;
                // Adding 100 encodes the crystal index so StrikeSaga can tell it apart from a
                // pylon list index.
                pylon = 100 + i;
                part = -2;
                at = hand + dir * along;
            }
        for (var i = 0; i < _pylons.Count; i++)
        {
            // The aim point is 2.2 m above the pylon node.
            var pylonTop = _pylons[i].Item3.GlobalPosition + Vector3.Up * 2.2f;
            var along = (pylonTop - hand).Dot(dir);
            if (along < 0.5f || along > range || along >= best) continue;
            if ((pylonTop - hand).LengthSquared() - along * along > 0.5625f) continue; // within three quarters of a metre
            best = along;
            pylon = i;
            part = -2;
            at = hand + dir * along;
        }
        return best;
    }

    /// <summary>Apply a saga hit to whatever was struck. Returns words, or null.</summary>
    private string StrikeSaga(int part, int pylon, int damage)
    {
        // Decodes SagaAlong's result. A pylon of 100 or more is a lock crystal, 0 or more is a
        // pylon index, and a part of -1 or more is a boss part.
        if (pylon >= 100)
        {
            // The word is returned whether or not the flip completed the lock. OpenIsland runs
            // only when FlipLock reports true.
            if (_saga.FlipLock(pylon - 100, out var word)) OpenIsland();
            return word;
        }
        if (pylon >= 0)
        {
            var ash = _pylons[pylon].Item1;
            var ring = _pylons[pylon].Item2;
            return _saga.LightPylon(ash, ring);
        }
        if (_saga.Boss is { } b && part >= -1) return b.Wound(part, damage);
        // When nothing was struck, the method falls through to an empty string.
        return "";
    }

    /// <summary>A body reached its island. Land there, hear how they came here, wake
    /// the island's shrine or open this one's lock.</summary>
    private void ReachIsland(int ash, string discovery, int shrine, int id)
    {
        _passage.Hear(discovery);
        // Every arrival is counted, even when a waiting lock makes the method return early below.
        _saga.Berths++;
        if (shrine >= 0)
        {
            _sim.CatchAsh(ash);
            TellAll("an island, and a shrine on it behind three pylons: strike them in the order of their rings, then walk into the shrine");
        }
        else
        {
            if (_saga.LockWaiting) return; // one lock at a time
            // The lock is centred on the isle when it is found, otherwise on the vessel's
            // position.
            if (_sea.TryFindIsle(id, out var here)) _saga.BeginLock(ash, here.X, here.Z);
            else _saga.BeginLock(ash, _sea.VesselX, _sea.VesselZ);
            // the lock floats over whichever island it stands on
            FollowLock();
            TellAll("an island, and a lock of five crystals over it. a bolt flips a crystal and its two neighbours: light all five");
        }
    }

    /// <summary>The lock always hangs over the island it was built on, and the drop
    /// beneath it must meet it or standing there reads as falling.</summary>
    private void FollowLock()
    {
        // Snaps the lock to the island centre nearest by squared distance and takes that island's
        // top height. With no isles, the lock position and _lockTop stay as they were.
        var best = float.MaxValue;
        var (x, z) = (_saga.LockX, _saga.LockZ);
        foreach (var i in _isles)
        {
            var d = (i.X - x) * (i.X - x) + (i.Z - z) * (i.Z - z);
            if (d >= best) continue;
            best = d;
            _saga.LockX = i.X;
            _saga.LockZ = i.Z;
            _lockTop = i.Top;
        }
    }

    private Vector3 LockCrystalPoint(int i)
    {
        // slow, because five turning at once twisting a bolt's direction reads as broken
        var a = i * Mathf.Tau / 5f + _time * 0.15f;
        // The crystals are spaced 72° apart at LockRing, and the whole ring turns 0.15 rad per
        // unit of _time. They float 9 m above the top with a 0.4 m bob, each phase-shifted by its
        // index.
        return new Vector3(_saga.LockX + Mathf.Cos(a) * LockRing, _lockTop + 9f + Mathf.Sin(_time + i) * 0.4f, _saga.LockZ + Mathf.Sin(a) * LockRing);
    }

    private void OpenIsland()
    {
        var ash = _saga.LockAsh;
        // The reward is the ash the lock held plus one echo, and one echo of the way out only
        // while fewer than three are held.
        _sim.CatchAsh(ash);
        _sim.Grant(Supply.Echo, 1);
        var way = _sim.WayEchoes < 3;
        if (way) _sim.Grant(Supply.WayEcho, 1);
        // the island wakes its own guardians
        var wraiths = 2 + _saga.Index / 2;
        _sim.Shades.Summon(_sim, wraiths, ShadeKind.Wraith);
        TellAll($"an island remembers them: {ash} ash, 1 echo{(way ? ", 1 echo of the way out" : "")}. {wraiths} wraiths wake to guard it");
    }

    private void PaintSaga()
    {
        // cards, one per chapter
        if (_saga.Index != _chapterSeen)
        {
            // A null Current is read as the saga being over, which shows the closing card.
            _chapterCard.Text = _saga.Current is { } c ? $"{c.Title}\n{c.Opening}" : "free\nthey leave the void together";
            _chapterCardTime = 6f;
            _sound.Play("build", 0.9f, 0.5f, 1f, 0.04f);
            _chapterSeen = _saga.Index;
        }
        _chapterCardTime = Mathf.Max(0f, _chapterCardTime - _frame);
        _chapterCard.Visible = _chapterCardTime > 0f;
        // Alpha is the lesser of t/1.2 and (6-t)/0.8, clamped, so the card fades in over its first
        // 0.8 s and out over its last 1.2 s. At t = 5.6 the alpha is 0.5.
        _chapterCard.Modulate = new Color(1f, 1f, 1f, Mathf.Clamp(_chapterCardTime / 1.2f, 0f, 1f) * Mathf.Clamp((6f - _chapterCardTime) / 0.8f, 0f, 1f));

        // boss bar
        PaintBoss();
        PaintKeyhole();

        // pylons: lit ones shine, unlit ones pulse faintly so the player sees what is left
        for (var i = 0; i < _pylons.Count; i++)
        {
            var (ash, ring, _, mat, lamp) = _pylons[i];
            var lit = _saga.Lit(ash, ring);
            // Unlit pylons pulse between 0.05 and 0.25, offset by index so they do not pulse
            // together.
            mat.EmissionEnergyMultiplier = lit ? 3f : 0.15f + 0.1f * Mathf.Sin(_time * 2f + i);
            mat.AlbedoColor = lit ? new Color(0.6f, 1f, 1f) : new Color(0.4f, 0.45f, 0.6f);
            lamp.LightEnergy = lit ? 2.5f : 0f;
        }
        // shrines: dark until solved, then a pillar of light
        foreach (var (id, node) in _shrines)
        {
            // A shrine is open once it is solved and stays open until its memory is taken. After
            // that its spinner is hidden.
            var open = _saga.Solved(id) && !_saga.Taken(id);
            if (node.GetNodeOrNull<OmniLight3D>("Glow") is { } glow) glow.LightEnergy = open ? 3f + Mathf.Sin(_time * 3f) : 0f;
            if (node.FindChild("Spin", true, false) is Node3D spin)
            {
                spin.Visible = !_saga.Taken(id);
                spin.RotateZ(_frame * (open ? 2f : 0.3f));
            }
        }

        PaintLock();
        PaintLonging();
        PaintSky();
        NoteMet();
        StepWhispers();
        PaintVesselHeart();
        PaintMap();
        PaintDash();
        StepEmbrace();
        // The cage cooldown ticks down here, clamped at zero.
        _cageCooldown = Mathf.Max(0f, _cageCooldown - _frame);
        PaintStorm();
        PaintWaypoint();
        PaintBackView();
        // the tool that lets them see each other earns a glow to see
        var haloOn = _sim.HasTool(Tool.Halo);
        // The crown enlarges the halos by 35%, so they can be seen from further away.
        var haloScale = _sim.HasTool(Tool.HaloTwo) ? 1.35f : 1f;
        _haloMan.Scale = Vector3.One * haloScale;
        _haloWoman.Scale = Vector3.One * haloScale;
        _haloMan.Visible = haloOn && _man.Visible;
        // The woman's halo needs a second body as well as a visible model.
        _haloWoman.Visible = haloOn && _woman.Visible && _sim.Bodies.Count > 1;
        _haloMan.GlobalPosition = _man.GlobalPosition + Vector3.Up * 2.05f;
        _haloWoman.GlobalPosition = _woman.GlobalPosition + Vector3.Up * 1.95f;

        // wings belong to whoever owns them, and sit on the back
        var winged = _sim.HasTool(Tool.Wings);
        _wingFlap = Mathf.Max(0f, _wingFlap - _frame);
        foreach (var (wings, body, shown) in new[] { (_wingsMan, _man, _man.Visible), (_wingsWoman, _woman, _woman.Visible) })
        {
            wings.Visible = winged && shown;
            if (!wings.Visible) continue;
            // The wings sit 1.4 m up and 0.18 m along the body's own z axis, so they turn with it.
            wings.GlobalTransform = body.GlobalTransform.TranslatedLocal(new Vector3(0f, 1.4f, 0.18f));
            // a slow drift, and a fast beat while flapping
            var beat = 0.25f * Mathf.Sin(_time * 2.2f) + _wingFlap * 1.5f * Mathf.Sin(_time * 18f);
            if (wings.GetNodeOrNull<Node3D>("Left") is { } l) l.Rotation = new Vector3(0f, beat, 0f);
            // The right wing takes the negated angle so the pair moves as a mirror image.
            if (wings.GetNodeOrNull<Node3D>("Right") is { } r) r.Rotation = new Vector3(0f, -beat, 0f);
        }
    }

    private void PaintStorm()
    {
        // Without a WorldEnvironment node, the storm has no visual effect.
        if (GetNodeOrNull<WorldEnvironment>("WorldEnvironment")?.Environment is not { } env) return;
        var raging = _saga.Storming && !_diving ? 1f : 0f;
        // Haze eases toward 1 while storming and not diving, at 0.4 per unit of _frame, so a full
        // swing takes 2.5 units.
        _haze = Mathf.MoveToward(_haze, raging, _frame * 0.4f);
        // Fog is switched off entirely once haze is below 0.01, and density and sky effect scale
        // linearly with haze.
        env.FogEnabled = _haze > 0.01f;
        env.FogLightColor = new Color(0.28f, 0.12f, 0.4f);
        env.FogDensity = 0.0035f * _haze;
        env.FogSkyAffect = 0.18f * _haze;
    }

    private bool TryIsle(int id, out EtherSea.IsleView found)
    {
        // A linear search by id that returns the first match.
        foreach (var i in _isles)
        {
            if (i.Id != id) continue;
            found = i;
            return true;
        }
        found = default;
        return false;
    }

    private bool PartedSpot(out Vector3 at)
    {
        at = Vector3.Zero;
        if (!_saga.Parted || !TryIsle(_saga.PartedIsle, out var here)) return false;
        // The parted spot is the isle centre plus the stored offset, at the isle's top height.
        at = new Vector3(here.X + _saga.PartedDx, IsleTop(here), here.Z + _saga.PartedDz);
        return true;
    }

    private void StepParting()
    {
        // tear them apart once the parting is due and nobody is diving
        var anyDiving = _sim.Bodies.Any(b => b.Diving);
        if (_saga.PartingDue(_sim) && _isles.Count > 0 && !anyDiving)
        {
            // Picks the island whose distance from the vessel is closest to PartingFar.
            var far = _isles.OrderBy(i => Mathf.Abs(new Vector2(i.X - _sea.VesselX, i.Z - _sea.VesselZ).Length() - PartingFar)).First();
            _sea.Keep(far.Id);
            // The spot is set 40% of the radius toward negative x from the centre.
            var dx = -far.Radius * 0.4f;
            _saga.Part(far.Id, dx, 0f);
            // the other one has to know, or one of you walks an empty world
            if (_sim.Bodies.Count > 1 && PartedSpot(out var at))
                foreach (var peer in _readyPeers) RpcId(peer, MethodName.TornAway, at);
        }
        if (!_saga.Parted || !PartedSpot(out var spot)) return;
        var hand = HandOf(_sim.Lead) - Vector3.Up * 1.35f;
        // Alone, the second point is the spot itself, so the lead reaching the spot is enough to
        // reunite.
        var hand2 = _sim.Bodies.Count > 1 ? HandOf(_sim.Bodies[1]) - Vector3.Up * 1.35f : spot;
        // Reuniting needs the two points within 3 m and the lead within 2.5 m of the spot's
        // height.
        if (hand.DistanceTo(hand2) < 3f && Mathf.Abs(hand.Y - spot.Y) < 2.5f) _saga.Reunite();
    }

    /// <summary>
    /// Authority mode means remote calls are accepted only from the multiplayer authority. The call
    /// is reliable, so it is not dropped.
    /// </summary>
    [Godot.RpcAttribute(
                    Godot.MultiplayerApi.RpcMode.Authority,
                    TransferMode = Godot.MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TornAway(Vector3 at)
    {
        // while diving or carrying debris, hold the tear until later
        if (_diving || _sim.Debris.HostOf(_myId) is not null) { _tornPending = at; return; }
        // Places the local player on the far island as a swimmer at the given point and clears
        // drift.
        _offDeck = true; _onDock = true; _onIsle = true; _swimWorld = at; _adrift = 0;
        _motor.Stop();
        // _tornHold gives HoldTorn up to 3 seconds to find ground under the point.
        _tornHold = 3f; _tornAt = at; _flashTime = 0.4f;
        Note("the void tears you away. you are on a far island. wait for him to find you");
    }

    private void TearAwayPending()
    {
        // Retries a deferred tear once diving ends. TornAway can defer again if debris is still
        // carried.
        if (_tornPending is not { } at || _diving) return;
        _tornPending = null;
        TornAway(at);
    }

    /// <summary>
    /// While the hold lasts, this pins the position and stops the motor each step. It lands as soon
    /// as the sea reports ground under the point, and returns true only while the hold continues.
    /// </summary>
    private bool HoldTorn(float dt)
    {
        if (_tornHold <= 0f) return false;
        _tornHold -= dt;
        _swimWorld = _tornAt;
        _motor.Stop();
        if (_sea.Ground(_tornAt.X, _tornAt.Z, out var h, out var isle)) { _swimWorld.Y = h; _tornHold = 0f; _onDock = true; _onIsle = true; _isleUnder = isle; _motor.Land(); }
        return _tornHold > 0f;
    }

    private bool Together(VoidSurvival.Body body)
    {
        // No one counts as together while parted, diving or gone.
        if (body.Diving || body.Gone || _saga.Parted) return false;
        var mine = HandOf(body);
        Vector3 theirs;
        if (_sim.Bodies.Count > 1)
        {
            var other = _sim.Bodies.FirstOrDefault(b => b.Id != body.Id);
            if (other is null || other.Diving || other.Gone) return false;
            theirs = HandOf(other);
        }
        else
        {
            // alone, the body stands beside the mate who is not stepping
            theirs = _woman.GlobalPosition + Vector3.Up * 1.35f;
        }
        // Both sides measure from the hand point, except when alone, where the woman node raised
        // 1.35 m stands in for the other hand.
        return mine.DistanceTo(theirs) <= BondReach;
    }

    /// <summary>
    /// Damage is scaled by BondDamage and rounded only when the body is together.
    /// </summary>
    private int Bonded(VoidSurvival.Body body, int damage) =>
        Together(body) ? Mathf.RoundToInt(damage * BondDamage) : damage;

    private void StepBond(float dt)
    {
        _bondClock += dt;
        // The clock resets to zero rather than subtracting BondEvery, so any overshoot is
        // discarded.
        if (_bondClock < BondEvery) return;
        _bondClock = 0f;
        foreach (var body in _sim.Bodies)
            if (Together(body))
                _sim.Mend(body, 1);
    }

    /// <summary>Any body that walks onto an island's relic takes it, and its
    /// words go to everyone.</summary>
    private void WatchRelics()
    {
        foreach (var body in _sim.Bodies)
        {
            if (body.Gone || body.Diving) continue;
            var hand = HandOf(body) - Vector3.Up * 1.35f;
            foreach (var isle in _isles)
            {
                // Relics exist only on islands without a shrine, and each is taken once.
                if (isle.Shrine >= 0 || _saga.RelicTaken(isle.Id)) continue;
                var spot = RelicPoint(isle, IsleTop(isle));
                // Pickup needs the point within 2 m horizontally and 3 m vertically.
                if (new Vector2(spot.X - hand.X, spot.Z - hand.Z).Length() > 2f) continue;
                if (Mathf.Abs(spot.Y - hand.Y) > 3f) continue;
                if (_saga.TakeRelic(_sim, isle.Id, out var line)) TellAll(line);
            }
        }
    }

    private void PaintSky()
    {
        // The sky is built lazily on the first call and kept afterwards.
        if (_sky is null)
        {
            _sky = new Node3D { Name = "FarSky" };
            AddChild(_sky);
            // four figures set far out, each turning at its own pace
            foreach (var (which, bearing, height, scale, tilt) in new[]
            {
                ("sky_tesseract",     0.4f, 0.22f, 140f,  new Vector3(0.05f, 0.08f, 0.030f)),
                ("sky_gyroscope",     2.3f, 0.12f, 170f,  new Vector3(0.02f, 0.06f, 0.040f)),
                ("sky_icosahedron",   4.1f, 0.2f,  120f,  new Vector3(0.04f, 0.03f, 0.070f)),
                ("sky_tesseract",     5.4f, 0.05f, 90f,   new Vector3(-0.06f, 0.04f, 0.05f)),
            })
            {
                var path = $"res://Models/sky/{which}.glb";
                // A missing model file skips that figure rather than failing.
                if (!ResourceLoader.Exists(path)) continue;
                var figure = GD.Load<PackedScene>(path).Instantiate<Node3D>();
                // Bearing is in radians around a ring 900 out, and height scales with the figure's
                // own size.
                figure.Position = new Vector3(Mathf.Cos(bearing) * 900f, height * scale, Mathf.Sin(bearing) * 900f);
                figure.Scale = Vector3.One * scale;
                // far away floats wear no shadow either, or every one of them draws a second time from the sun
                foreach (var child in figure.FindChildren("*", "MeshInstance3D", true, false))
                    ((MeshInstance3D)child).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                _sky.AddChild(figure);
                _skyFigures.Add((figure, tilt));
            }
            // and two that are not solids at all but the workings of the void itself
            foreach (var (bearing, height, scale, near, far, speed) in new[]
            {
                (1.3f, 0.25f, 220f, new Color(1f, 0.45f, 0.8f), new Color(0.35f, 0.9f, 1f), 0.22f),
                (3.3f, 0.15f, 160f, new Color(1f, 0.85f, 0.4f), new Color(0.7f, 0.4f, 1f), -0.16f),
            })
            {
                // The Near and Far colours and the Speed are handed to the Hypercube node.
                var ball = new Hypercube { Near = near, Far = far, Speed = speed };
                ball.Position = new Vector3(Mathf.Cos(bearing) * 900f, height * scale, Mathf.Sin(bearing) * 900f);
                ball.Scale = Vector3.One * scale;
                _sky.AddChild(ball);
            }
        }
        // level with the ground, so it reads as far off
        _sky.Visible = !_diving;
        // The sky follows the camera horizontally at height zero, so the figures keep their
        // bearing and distance as the player moves.
        _sky.GlobalPosition = new Vector3(_camera.GlobalPosition.X, 0f, _camera.GlobalPosition.Z);
        foreach (var (model, tilt) in _skyFigures)
        {
            // Each tilt vector is a rotation rate per axis, so the angle grows with _time.
            model.Rotation = tilt * _time;
        }
    }
}
