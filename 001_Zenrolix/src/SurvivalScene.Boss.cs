/*
 * Builds and updates the 3D visuals of the survival scene's boss encounter from the saga's state:
 * a marker pillar, five lock crystals, the boss rig with its parts, its orbs, the slam warning and
 * the boss bar. Most nodes are created lazily the first time they are needed and kept in fields.
 * On every later call they are only repositioned, scaled, tinted and lit from the saga's values,
 * using DeckPoint for placement and _time and _frame for motion. MakeBoss builds a rig whenever
 * the boss kind changes, and PaintBoss frees it when the kind changes or the boss disappears. Orb
 * nodes are kept in a dictionary by orb id and freed once their id stops appearing.
 */
using System.Linq;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// The longing is a pillar of light standing over the parted spot, so that
    /// is what is left to find. Only the first player sees it.
    /// </summary>
    void PaintLonging()
    {
        // The pillar is built on the first call only; every later call just decides whether it
        // shows and where it stands.
        if (_longing == null)
        {
            _longing = new MeshInstance3D
            {
                Name = "Longing",
                Mesh = new CylinderMesh
                {
                    TopRadius = .25f, BottomRadius = .6f, Height = 60f, RadialSegments = 12,
                },
            };
            // The pillar is unshaded and translucent at alpha .35, and culling is off so its far
            // inner faces also draw.
            var m = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, .45f, .75f, .35f),
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            _longing.MaterialOverride = m;
            _longing.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // It starts hidden so it never shows for a frame before the visibility test below
            // runs.
            _longing.Visible = false;
            _sagaRoot.AddChild(_longing);
        }
        // The pillar shows only when PartedSpot reports a spot and _myId is 1; with no spot it
        // stays hidden and the out value is not used.
        _longing.Visible = PartedSpot(out var spot) && _myId == 1;
        // A CylinderMesh is centred on its origin, so lifting the 60-unit pillar by 31 puts its
        // base 1 unit above the spot (31 - 30 = 1).
        if (_longing.Visible) _longing.GlobalPosition = spot + Vector3.Up * 31f;
    }

    /// <summary>
    /// The lock is five little lamp-crystals above the deck, one per stage of
    /// it. A lit crystal spins faster, glows and casts its light.
    /// </summary>
    void PaintLock()
    {
        // The five crystals are built once, when the list is still empty.
        if (_lockCrystals.Count == 0)
        {
            for (int c = 0; c < 5; c++)
            {
                // Each crystal gets its own material so that lighting one crystal does not change
                // the others.
                var mat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(.3f, .3f, .45f, 1f), Metallic = .4f, Roughness = .05f,
                    EmissionEnabled = true, Emission = new Color(1f, .85f, .4f, 1f), EmissionEnergyMultiplier = 0f,
                };
                var m = new MeshInstance3D
                {
                    Name = $"LockCrystal{c}", Mesh = SpindleMesh.BuildDiamond(),
                    MaterialOverride = mat, Scale = new Vector3(1.4f, 2.2f, 1.4f), Visible = false,
                };
                // The light starts at zero energy; only a lit crystal switches it on below.
                var light = new OmniLight3D
                {
                    LightColor = new Color(1f, .85f, .45f, 1f), LightEnergy = 0f, OmniRange = 9f,
                };
                m.AddChild(light);
                _sagaRoot.AddChild(m);
                // Index c here is the stage index later passed to LockLit and LockCrystalPoint.
                _lockCrystals.Add((m, mat));
            }
        }
        // Only the host runs FollowLock, and it runs before the crystals are placed for this call.
        if (_saga.LockWaiting && _net.IsHost) FollowLock();
        for (int i = 0; i < _lockCrystals.Count; i++)
        {
            var (m, mat) = _lockCrystals[i];
            // While the lock is not waiting, every crystal is hidden and the rest of the loop is
            // skipped.
            m.Visible = _saga.LockWaiting;
            if (!m.Visible) continue;
            bool lit = _saga.LockLit(i);
            m.GlobalPosition = LockCrystalPoint(i);
            // The turn is added on each call: _frame times 2 when lit and .4 when unlit, so a lit
            // crystal spins five times as fast.
            m.RotateY(_frame * (lit ? 2f : .4f));
            mat.EmissionEnergyMultiplier = lit ? 4f : .1f;
            mat.AlbedoColor = lit ? new Color(1f, .9f, .55f, 1f) : new Color(.3f, .3f, .45f, 1f);
            // The light is the first child of the crystal, because it is the only child added when
            // the crystal is built.
            if (m.GetChildCount() > 0 && m.GetChild(0) is OmniLight3D ol) ol.LightEnergy = lit ? 3f : 0f;
        }
    }

    /// <summary>
    /// The boss, its parts, its orbs and its bar, following the saga's boss.
    /// </summary>
    void PaintBoss()
    {
        var b = _saga.Boss;
        // A changed boss kind or no boss at all drops the whole rig and its slam warning, and
        // _bossShown is reset to zero so the next boss always builds fresh.
        if (b == null || b.Kind != _bossShown)
        {
            // QueueFree only defers the deletion, so the field is cleared at once to keep the rest
            // of this call from touching the old rig.
            _bossNode?.QueueFree();
            _bossNode = null;
            // Only the list is cleared here; the part nodes themselves are freed by the
            // TreeExiting handler that MakeBoss attaches to the rig.
            _bossParts.Clear();
            _bossShown = 0;
            if (_slamRing != null) _slamRing.Visible = false;
            // Clearing _slamWas keeps a new boss from flashing for a slam its predecessor left
            // unfinished.
            _slamWas = false;
            if (b != null) MakeBoss(b);
        }
        _bossBar.Visible = b != null;
        // This holds the ids of orbs drawn during this call. With no boss it stays empty, so the
        // cleanup at the end frees every orb node.
        var seen = new System.Collections.Generic.HashSet<int>();

        if (b != null && _bossNode != null)
        {
            _bossNode.GlobalPosition = DeckPoint(b.X, b.Y, b.Z);
            // By default the rig faces the camera; these three kinds face the spindle at the
            // boss's own height instead.
            var at = _camera.GlobalPosition;
            if (b.Kind is BossKind.Warden or BossKind.Moth or BossKind.Keyhole)
                at = _spindle.GlobalPosition + Vector3.Up * b.Y;
            // LookAt is skipped when the target is within about .7 units (the square root of .5),
            // so the rig is never aimed at a point on top of itself.
            if ((at - _bossNode.GlobalPosition).LengthSquared() > .5f)
                _bossNode.LookAt(at);
            if (b.Kind == BossKind.Warden)
            {
                // Two nested tori turning against each other.
                if (_bossNode.FindChild("Outer", true, false) is Node3D outer)
                {
                    outer.Rotation = new Vector3(_time * .4f, _time * .55f, _time * .3f);
                    // Both rings breathe at the same rate but in opposite senses: when the outer
                    // ring shrinks to .85, the inner ring swells to 1.35.
                    outer.Scale = Vector3.One * (1f - .15f * Mathf.Sin(_time * 1.3f));
                }
                if (_bossNode.FindChild("Inner", true, false) is Node3D inner)
                {
                    inner.Rotation = new Vector3(-_time * .7f, -_time * .45f, _time * .6f);
                    inner.Scale = Vector3.One * (1f + .35f * Mathf.Sin(_time * 1.3f));
                }
            }
            // The loop stops at whichever is shorter, the built part nodes or the boss's Parts
            // array.
            for (int p = 0; p < _bossParts.Count && p < b.Parts.Length; p++)
            {
                float x = 0f, y = 0f, z = 0f;
                b.PartPoint(p, out x, out y, out z);
                var node = _bossParts[p];
                node.GlobalPosition = DeckPoint(x, y, z);
                // A part counts as alive while its value in Parts is above zero.
                bool alive = b.Parts[p] > 0;
                if (b.Kind == BossKind.Warden)
                {
                    node.Visible = alive;
                    node.RotateY(_frame * 2f); // the shields spin
                }
                else if (b.Kind == BossKind.Moth)
                {
                    node.Visible = alive;
                    node.Scale = Vector3.One * 1.3f;
                    // An eye-spot faces you.
                    node.LookAt(_camera.GlobalPosition);
                    // The wing shows while its spot lives.
                    if (_bossNode.FindChild(p == 0 ? "WingL" : "WingR", true, false) is Node3D wing)
                        wing.Visible = alive;
                }
                else if (b.Kind == BossKind.Eclipse)
                {
                    // Eclipse parts never hide; they shrink from 1.3 to .75 while eclipsed.
                    node.Scale = Vector3.One * (b.Eclipsed ? .75f : 1.3f);
                    node.LookAt(_camera.GlobalPosition);
                }
                else if (b.Kind == BossKind.Choir)
                {
                    // The singing mask swells and pulses; the others stay as they are.
                    bool sing = p == b.Singing;
                    node.Visible = alive; // a struck mask hides
                    // The singing mask pulses between 1.4 and 1.6 in scale; every other mask holds
                    // at 1.15.
                    node.Scale = Vector3.One * (sing ? 1.5f + .1f * Mathf.Sin(_time * 10f) : 1.15f);
                    node.LookAt(_camera.GlobalPosition);
                    // The "tint" meta is the mask material that MakeBoss attaches to each choir
                    // part.
                    if (node.GetMeta("tint").As<StandardMaterial3D>() is StandardMaterial3D t)
                        t.EmissionEnergyMultiplier = sing ? 2.5f : 0f;
                }
                else
                {
                    // A live part pulses between 1 and 1.12. Raising the absolute sine to the
                    // sixth power keeps it near zero most of the time, so each pulse is a short
                    // beat, and adding p puts each part out of step. A dead part stays at .55,
                    // which becomes .77 after the 1.4 factor.
                    float pulse = alive ? 1f + .12f * Mathf.Pow(Mathf.Abs(Mathf.Sin(_time * 3.2f + p)), 6f) : .55f;
                    node.Scale = Vector3.One * pulse * 1.4f;
                    node.LookAt(_camera.GlobalPosition);
                }
            }
            // The moth's wings beat about their rest pose.
            if (b.Kind == BossKind.Moth)
                foreach (var (name, sign) in new (string, float)[] { ("WingL", -1f), ("WingR", 1f) })
                    if (_bossNode.FindChild(name, true, false) is Node3D wing)
                    {
                        // The pose the wing has on its first frame is stored once. The swing is
                        // then added to that stored pose each time, instead of building up from
                        // frame to frame.
                        if (!wing.HasMeta("rest")) wing.SetMeta("rest", wing.Rotation);
                        // The left and right wings swing ±.65 radians about Z with opposite signs,
                        // so they beat as a mirrored pair.
                        wing.Rotation = wing.GetMeta("rest").AsVector3()
                            + new Vector3(0f, 0f, sign * .65f * Mathf.Sin(_time * 2.4f));
                    }
            if (b.Kind == BossKind.Keyhole)
            {
                // The fractal turns and swells with the phase.
                if (_bossNode.FindChild("Spin", true, false) is Node3D rig)
                {
                    // The turn per call is _frame times .4 before the boss has risen and 1.8
                    // after, scaled by 1 + Rise; for example, a risen boss with Rise .5 turns by
                    // 2.7 × _frame.
                    rig.RotateObjectLocal(Vector3.Forward,
                        _frame * (b.Risen ? 1.8f : .4f) * (1f + b.Rise));
                    rig.Scale = Vector3.One * (1f + .35f * b.Rise
                        + (b.Eclipsed ? .08f * Mathf.Sin(_time * 12f) : 0f));
                }
                if (_bossNode.GetNodeOrNull<OmniLight3D>("BossLight") is OmniLight3D kl)
                    kl.LightEnergy = 3f + 9f * b.Rise;
                if (_longing != null)
                {
                    // During the keyhole fight the pillar is placed at a fixed deck point and
                    // shown here without the _myId test that PaintLonging applies.
                    _longing.GlobalPosition = DeckPoint(0f, 350f, 450f);
                    _longing.Visible = true;
                }
            }
            if (b.Kind == BossKind.Eclipse)
            {
                // The gem between them burns while eclipsed.
                if (_bossNode.FindChild("Spin", true, false) is Node3D s)
                {
                    s.RotateObjectLocal(Vector3.Forward, _frame * (b.Eclipsed ? 2.5f : .4f));
                    s.Scale = Vector3.One * (b.Eclipsed ? 1.35f + .08f * Mathf.Sin(_time * 12f) : 1f);
                }
                if (_bossNode.GetNodeOrNull<OmniLight3D>("BossLight") is OmniLight3D bl)
                    bl.LightEnergy = b.Eclipsed ? 9f : 2.5f;
            }
            // One node per orb; nodes of orbs that are gone are freed below.
            foreach (var orb in b.Orbs)
            {
                // The id is recorded before the lookup, so both existing nodes and newly made ones
                // survive the cleanup.
                seen.Add(orb.Id);
                // A node is made the first time an id appears. All orb nodes share the single
                // _orbMat material.
                if (!_orbNodes.TryGetValue(orb.Id, out var node))
                {
                    node = new MeshInstance3D
                    {
                        Mesh = new SphereMesh { Radius = .45f, Height = .9f, RadialSegments = 10, Rings = 6 },
                        MaterialOverride = _orbMat,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    };
                    _sagaRoot.AddChild(node);
                    _orbNodes[orb.Id] = node;
                }
                node.GlobalPosition = DeckPoint(orb.X, orb.Y, orb.Z);
                // Orbs pulse by ±20%; adding the id to the phase keeps them from pulsing in step.
                node.Scale = Vector3.One * (1f + .2f * Mathf.Sin(_time * 14f + orb.Id));
            }
            PaintSlam(b);
            _bossName.Text = b.Name;
            _bossHealth.MaxValue = b.MaxHealth;
            _bossHealth.Value = b.Health;
            _bossHint.Text = BossHint(b);
        }
        // The stale keys are copied with ToList first, because removing entries from a dictionary
        // while enumerating it throws.
        foreach (int id in _orbNodes.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            _orbNodes[id].QueueFree();
            _orbNodes.Remove(id);
        }
    }

    /// <summary>
    /// The slam's warning, on the deck as it is about to fall: a red ring at the
    /// point with a faint wall of the same red, and a flash when it lands.
    /// </summary>
    void PaintSlam(Boss boss)
    {
        // The slam ring is built once and reused for every slam and every boss.
        if (_slamRing == null)
        {
            _slamRing = new MeshInstance3D
            {
                Name = "SlamRing",
                Mesh = new TorusMesh { InnerRadius = 2.22f, OuterRadius = 2.4f, Rings = 48, RingSegments = 6 },
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new Color(1f, .25f, .45f, .8f),
                    EmissionEnabled = true, Emission = new Color(1f, .2f, .4f), EmissionEnergyMultiplier = 2.5f,
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            // The ring is a child of this scene node, not of _sagaRoot like the other nodes in
            // this file.
            AddChild(_slamRing);
            // The wall is an open cylinder with the same radius as the ring's outer edge. Raised
            // by .7 with a height of 1.4, it rises from the ring's plane to 1.4 units up.
            _slamRing.AddChild(new MeshInstance3D
            {
                Name = "Wall", Mesh = new CylinderMesh
                {
                    TopRadius = 2.4f, BottomRadius = 2.4f, Height = 1.4f,
                    CapTop = false, CapBottom = false, RadialSegments = 40,
                },
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    AlbedoColor = new Color(1f, .25f, .45f, .07f),
                },
                Position = new Vector3(0f, .7f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
        _slamRing.Visible = boss.Slamming;
        if (boss.Slamming)
        {
            // With SlamLeft at 1.6, grow is 0 and the ring spans 1.3 times its size; as SlamLeft
            // falls to 0, grow reaches 1 and the ring tightens to its own size.
            float grow = 1f - boss.SlamLeft / 1.6f;
            _slamRing.GlobalPosition = DeckPoint(boss.SlamX, .48f, boss.SlamZ);
            // The Y scale stays 1, so the wall's height never changes.
            _slamRing.Scale = new Vector3(1f + .3f * (1f - grow), 1f, 1f + .3f * (1f - grow));
        }
        else if (_slamWas)
        {
            // The fall just landed: a flash where it came down.
            FlashAt(DeckPoint(boss.SlamX, .92f, boss.SlamZ));
        }
        // The state is kept so the next call can spot the moment Slamming turns from true to
        // false, which triggers the single landing flash.
        _slamWas = boss.Slamming;
    }

    /// <summary>The line under the boss bar: what to do next against this boss.</summary>
    static string BossHint(Boss boss)
    {
        // A pending slam overrides every other hint, for every kind of boss.
        if (boss.Slamming)
            return "the ring on the deck is about to fall: get out of it (dash: Alt)";
        // The keyhole is handled before the general Risen test because it has its own rising text
        // and eye states.
        if (boss.Kind == BossKind.Keyhole)
        {
            if (!boss.Risen)
                return "the keyhole opens on an eye. it rises over the deck...    get the bow ready";
            return boss.Eye switch
            {
                EyeState.Charge => "the eye opens wide: STRIKE THE PUPIL! its ring of light on the deck follows one of you",
                EyeState.Shine => "its light pours down: get out of the gold (or into a station's shadow), and strike the pupil",
                EyeState.Blink => "staggered: the eye is shut. it opens again at once",
                _ => "the pupil is a pinpoint: bolts glance off. wait for the eye to open wide",
            };
        }
        if (!boss.Risen)
            return "it rises...    get the lance ready (and dodge the violet orbs)";
        if (boss.Kind == BossKind.Moth)
        {
            // A single part at zero or below is enough for the torn-wing hint.
            return !boss.Parts.All(p => p > 0)
                ? "a wing is torn: it sinks. strike its body"
                : "shoot the glowing eye-spots on its wings. its body is shielded while both wings hold";
        }
        if (boss.Kind == BossKind.Eclipse)
            return boss.Eclipsed
                ? "ECLIPSE: strike the dark heart now!"
                : $"strike the sun or the moon to push it along, until they meet ({Mathf.RadToDeg(boss.Apart):0} degrees apart)";
        if (boss.Kind == BossKind.Choir)
        {
            int left = boss.Parts.Count(p => p > 0);
            return $"strike only the mask that sings (the bright one). {left} masks left";
        }
        if (boss.Kind == BossKind.Warden)
        {
            int shields = boss.Parts.Count(p => p > 0);
            return shields > 0 ? $"break the shield crystals circling it ({shields} left), then strike the eye" : "the shields are down: strike the eye";
        }
        // Any kind not matched above ends up here. The countdown is 10 minus HeartClock, clamped
        // at zero; for example, HeartClock 3.5 shows "6.5 s".
        return boss.HeartClock > 0f
            ? $"one heart is still: strike the other! {Mathf.Max(0f, 10f - boss.HeartClock):0.0} s"
            : "strike its hearts, pink and blue. both must be still within ten seconds";
    }

    void MakeBoss(Boss boss)
    {
        // _bossShown is set first, so PaintBoss's kind check matches on later calls and the rig is
        // not rebuilt.
        _bossShown = boss.Kind;
        // The keyhole rig is built in code, while the others are loaded by name. When LoadSaga
        // returns null an empty Node3D is used, so the later FindChild lookups simply find
        // nothing.
        var rig = boss.Kind == BossKind.Keyhole
            ? MakeKeyhole()
            : LoadSaga(boss.Kind switch
            {
                BossKind.Warden => "warden",
                BossKind.Choir => "choir",
                BossKind.Eclipse => "eclipse",
                BossKind.Moth => "moth",
                _ => "divide",
            }) ?? new Node3D();
        _bossNode = rig;
        _bossNode.Name = boss.Kind.ToString();
        // The warden and the other loaded rigs scale by 1.3 and 1.6, while the keyhole uses a
        // fixed 2.2.
        rig.Scale = Vector3.One * (boss.Kind == BossKind.Warden ? 1.3f
            : boss.Kind == BossKind.Keyhole ? 2.2f : 1.6f);
        // Each kind's light colour matches the glow colour its Tint method uses.
        var glow = new OmniLight3D
        {
            Name = "BossLight",
            LightColor = boss.Kind switch { BossKind.Warden => new Color(.6f, .9f, 1f), BossKind.Choir => new Color(1f, .85f, .5f), BossKind.Eclipse => new Color(1f, .85f, .6f), BossKind.Moth => new Color(.85f, .4f, 1f), BossKind.Keyhole => new Color(1f, .8f, .45f), _ => new Color(1f, .5f, .8f) },
            LightEnergy = 4f, OmniRange = 18f,
            Position = boss.Kind == BossKind.Keyhole ? new Vector3(0f, 0f, 1.2f) : Vector3.Zero,
        };
        rig.AddChild(glow);
        if (boss.Kind == BossKind.Keyhole)
        {
            // A fresh keyhole starts from these lid and dilation values.
            _lidOpen = 0f;
            _dilate = 1f;
        }
        _sagaRoot.AddChild(_bossNode);
        // Tinting runs after the rig joins the tree. Every kind not listed falls through to
        // TintWarden.
        if (boss.Kind == BossKind.Divide) TintDivide(_bossNode);
        else if (boss.Kind == BossKind.Eclipse) TintEclipse(_bossNode);
        else if (boss.Kind == BossKind.Keyhole) TintKeyhole(_bossNode);
        else if (boss.Kind == BossKind.Moth) TintMoth(_bossNode);
        else if (boss.Kind == BossKind.Choir) TintChoir(_bossNode);
        else TintWarden(_bossNode);
        _sound.Play("warning", 1f, .4f, 1f, .04f);
        // One part node is made for each entry of Parts, and index i lines up with Parts and
        // PartPoint in PaintBoss.
        for (int i = 0; i < boss.Parts.Length; i++)
        {
            var part = LoadSaga(boss.Kind switch
            {
                BossKind.Warden => "warden_shield",
                BossKind.Choir => "choir_mask",
                BossKind.Eclipse => i == 0 ? "eclipse_sun" : "eclipse_moon",
                BossKind.Moth => "moth_spot",
                BossKind.Keyhole => "keyhole_ring",
                _ => i == 0 ? "heart" : "heart_cyan",
            }) ?? new Node3D();
            if (boss.Kind == BossKind.Choir)
            {
                // Three masks: the bright one sings.
                Color[] colors = [new Color(1f, .85f, .45f), new Color(.8f, .85f, 1f), new Color(.7f, .45f, 1f)];
                var mask = new StandardMaterial3D
                {
                    AlbedoColor = colors[i % 3], Roughness = .12f, Metallic = .5f,
                    EmissionEnabled = true, Emission = colors[i % 3], EmissionEnergyMultiplier = 0f,
                };
                part.SetMeta("tint", mask); // the singer glows through this
                // Only meshes whose names match Face* get the mask material; the rest of each mask
                // keeps its loaded look.
                foreach (var node in part.FindChildren("Face*", "MeshInstance3D", true, false))
                    ((MeshInstance3D)node).MaterialOverride = mask;
            }
            if (boss.Kind == BossKind.Eclipse)
            {
                // Amber sun, indigo moon.
                Color c = i == 0 ? new Color(1f, .55f, .25f) : new Color(.45f, .45f, 1f);
                var bright = new StandardMaterial3D
                {
                    AlbedoColor = c, Roughness = .15f,
                    EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = .9f,
                };
                // Unlike TintGlow, this replaces the material on every mesh of the part, including
                // any it already had.
                foreach (var node in part.FindChildren("*", "MeshInstance3D", true, false))
                    ((MeshInstance3D)node).MaterialOverride = bright;
            }
            var c2 = boss.Kind switch
            {
                BossKind.Warden => new Color(.6f, .95f, 1f),
                BossKind.Eclipse or BossKind.Keyhole => i == 0 ? new Color(1f, .7f, .3f) : new Color(.7f, .55f, 1f),
                BossKind.Moth => new Color(1f, .75f, .45f), // the spot lamps, warm white
                _ => i == 0 ? new Color(1f, .4f, .7f) : new Color(.4f, .9f, 1f),
            };
            // Each part gets its own small light, which lights only what is within 4 units.
            part.AddChild(new OmniLight3D { LightColor = c2, LightEnergy = 1.5f, OmniRange = 4f });
            // Parts are added to _sagaRoot rather than under the rig, so the rig's scale and
            // turning never reach them; PaintBoss places each one itself.
            _sagaRoot.AddChild(part);
            _bossParts.Add(part);
        }
        // A copy is captured because _bossParts is cleared in PaintBoss before the queued rig
        // actually leaves the tree; without the copy the handler would find an empty list.
        var parts = _bossParts.ToList();
        _bossNode.TreeExiting += () => { foreach (var p in parts) p.QueueFree(); };
    }

    // The other bosses' meshes glow in the colour of their light; a mesh that already has its
    // own material (the keyhole's holes and rays) keeps it.
    static void TintEclipse(Node3D eclipse) => TintGlow(eclipse, new Color(1f, .85f, .6f));
    /// <summary>
    /// All four of these wrappers share TintGlow and differ only in the colour they pass.
    /// </summary>
    static void TintKeyhole(Node3D keyhole) => TintGlow(keyhole, new Color(1f, .8f, .45f));
    static void TintMoth(Node3D moth) => TintGlow(moth, new Color(.85f, .4f, 1f));
    static void TintChoir(Node3D choir) => TintGlow(choir, new Color(1f, .85f, .5f));

    static void TintGlow(Node3D rig, Color c)
    {
        // One material is shared by every mesh that still lacks its own.
        var glow = new StandardMaterial3D { AlbedoColor = c, Roughness = .15f, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = .9f };
        foreach (MeshInstance3D mesh in rig.FindChildren("*", "MeshInstance3D", true, false))
            mesh.MaterialOverride ??= glow;
    }

    /// <summary>
    /// The warden's rings and iris in their own glow; the rings themselves are
    /// hidden and a turning tesseract stands in for them.
    /// </summary>
    static void TintWarden(Node3D warden)
    {
        // Each call to this local helper makes a new material, so the three glows below are
        // separate objects.
        StandardMaterial3D Glow(Color c, float energy) => new StandardMaterial3D
        {
            AlbedoColor = c, Metallic = .6f, Roughness = .08f,
            EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = energy,
        };
        var outerGlow = Glow(new Color(.45f, .9f, 1f), 1.6f);
        var innerGlow = Glow(new Color(1f, .45f, .75f), 1.8f);
        var irisGlow = Glow(new Color(1f, .2f, .65f), 2.5f);
        foreach (MeshInstance3D mesh in warden.FindChildren("*", "MeshInstance3D", true, false))
        {
            string name = mesh.Name.ToString();
            // The names are matched by prefix, so any mesh whose name begins with Outer, Inner or
            // EyeIris gets that glow.
            if (name.StartsWith("Outer")) mesh.MaterialOverride = outerGlow;
            else if (name.StartsWith("Inner")) mesh.MaterialOverride = innerGlow;
            else if (name.StartsWith("EyeIris")) mesh.MaterialOverride = irisGlow;
        }
        // The rings are hidden after tinting, but PaintBoss still finds them by name and turns
        // them.
        foreach (string ring in new[] { "Outer", "Inner" })
            if (warden.FindChild(ring, true, false) is Node3D hidden)
                hidden.Visible = false;
        // The tesseract is a child of the rig, so it also takes the rig's 1.3 scale on top of its
        // own 2.5.
        warden.AddChild(new Hypercube
        {
            Name = "Tesseract",
            Near = new Color(1f, .45f, .75f), Far = new Color(.45f, .9f, 1f),
            Speed = .35f, Scale = Vector3.One * 2.5f,
        });
    }
}
