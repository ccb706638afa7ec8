/*
 * Builds the scene's visuals for threats and hub stations. BuildThreats adds an empty pool node
 * for threat meshes, looks up an optional shade model, and adds a hidden bolt rod and flash sphere
 * that share one glowing material. MakeStation returns a Node3D for a Station kind: an imported
 * glb chosen by the kind's lowercase name, with lights or a glass material added for some kinds,
 * or else a set of primitive parts built with the Part and Gloss helpers. Both paths give some
 * children fixed names such as Spin, Pulse and Weight.
 */
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

/// Survival mode: walk to stations and act at them.
public partial class SurvivalScene : Node3D
{
    void BuildThreats()
    {
        // Threat meshes as children of a pool.
        _shadeRoot = new Node3D { Name = "Shades" };
        // The pool goes into the tree first, with no children yet. _shadeModel stays null when the
        // glb is absent, so any code that instantiates it has to handle null.
        AddChild(_shadeRoot);
        _shadeModel = ResourceLoader.Exists("res://Models/shade.glb")
            ? GD.Load<PackedScene>("res://Models/shade.glb") : null;

        // Bolt and flash share this one material, so a change to it shows on both. Because it is
        // unshaded, its colour ignores scene lighting, and the emission multiplier of 4 makes it
        // bright.
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.55f, 1f),
            EmissionEnabled = true,
            Emission = new Color(1f, 0.45f, 0.95f),
            EmissionEnergyMultiplier = 4f,
        };

        // The bolt starts hidden, so nothing shows until other code sets Visible.
        _bolt = new MeshInstance3D
        {
            Name = "Bolt",
            Mesh = SpindleMesh.BuildRod(),
            MaterialOverride = material,
            Visible = false,
            // No shadow.
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_bolt);

        // Height 0.7 is twice the 0.35 radius, so the flash is a round sphere and not an
        // ellipsoid. It uses only 8 segments and 4 rings. Unlike the bolt, it leaves CastShadow at
        // its default.
        _boltFlash = new MeshInstance3D
        {
            Name = "BoltFlash",
            Mesh = new SphereMesh { Radius = 0.35f, Height = 0.7f, RadialSegments = 8, Rings = 4 },
            MaterialOverride = material,
            Visible = false,
        };
        AddChild(_boltFlash);
    }

    /// Hub stations: the imported model for a Station if there is one, else a procedural stand-in.
    Node3D MakeStation(Station kind)
    {
        // Prefer the imported model.
        var model = $"res://Models/stations/{kind.ToString().ToLowerInvariant()}.glb";
        if (ResourceLoader.Exists(model))
        {
            // The generic Instantiate cast needs the glb's root node to be a Node3D.
            var asset = GD.Load<PackedScene>(model).Instantiate<Node3D>();
            // Only Lantern, Hearth, Sentinel and Sail get extras on the imported model; every other
            // imported station is returned as loaded. The light values for Lantern and Sentinel
            // match the procedural fallback so both paths look alike.
            if (kind == Station.Lantern)
                asset.AddChild(new OmniLight3D { Position = new Vector3(0, 2.0f, 0),
                    LightColor = new Color(1f, 0.85f, 0.55f), LightEnergy = 2.2f, OmniRange = 6f });
            else if (kind == Station.Hearth)
                asset.AddChild(new OmniLight3D { Position = new Vector3(0, 1.1f, 0),
                    LightColor = new Color(1f, 0.45f, 0.7f), LightEnergy = 2.5f, OmniRange = 6f });
            else if (kind == Station.Sentinel)
                asset.AddChild(new OmniLight3D { Position = new Vector3(0, 3.6f, 0),
                    LightColor = new Color(1f, 0.95f, 0.75f), LightEnergy = 4f, OmniRange = 14f });
            else if (kind == Station.Sail)
            {
                // The sail cloth is a glass, not a panel: translucent, emissive, two-sided.
                if (asset.FindChild("sailCloth*", true, false) is MeshInstance3D cloth)
                {
                    // The cloth must be a MeshInstance3D whose name matches sailCloth*, searched
                    // recursively. With owned set to false, the search also matches nodes that
                    // have no owner. Alpha 0.9 leaves the cloth slightly see-through, and
                    // disabling culling shows both faces.
                    var glass = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.62f, 0.42f, 0.95f, 0.9f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        Roughness = 0.25f,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                        EmissionEnabled = true,
                        Emission = new Color(0.55f, 0.35f, 1f),
                        EmissionEnergyMultiplier = 0.5f,
                    };
                    cloth.MaterialOverride = glass;
                }
            }
            // An imported model returns here, so none of the procedural parts are added to it.
            return asset;
        }

        // Procedural fallback when there's no model.
        var station = new Node3D { Name = kind.ToString() };
        // The base disc is centred at y 0.09 and is 0.18 tall, so it spans y 0 to 0.18. Most parts
        // below start at its top, 0.18.
        var dark = Gloss(new Color(0.16f, 0.12f, 0.3f), 0f, 0.2f);
        station.AddChild(Part(new CylinderMesh { TopRadius = 0.55f, BottomRadius = 0.7f, Height = 0.18f, RadialSegments = 16 },
            dark, new Vector3(0, 0.09f, 0)));

        // Kinds with no case here, Hearth and Sail among them, get only the base disc when their
        // model is missing.
        switch (kind)
        {
            // Each pylon is 1.3 tall and centred at 0.83, so it spans 0.18 to 1.48 and stands on
            // the disc.
            case Station.Beacon:
                // Two pylons and a revolving ring.
                var fire = Gloss(new Color(1f, 0.75f, 0.2f), 0f, 0.6f);
                foreach (var sx in new[] { -0.45f, 0.45f })
                    station.AddChild(Part(new CylinderMesh
                        { TopRadius = 0.05f, BottomRadius = 0.05f, Height = 1.3f },
                        fire, new Vector3(sx, 0.83f, 0)));
                // The torus is rotated a quarter turn about X, which stands the ring upright
                // around the Pulse sphere. Both sit at the Spin node's origin.
                var fireSpin = new Node3D { Name = "Spin", Position = new Vector3(0, 0.95f, 0) };
                fireSpin.AddChild(Part(new TorusMesh
                    { InnerRadius = 0.28f, OuterRadius = 0.38f, Rings = 18, RingSegments = 8 },
                    Gloss(new Color(0.3f, 0.95f, 0.85f), 1.4f, 0.2f),
                    Vector3.Zero, rotation: new Vector3(Mathf.Pi / 2, 0, 0)));
                fireSpin.AddChild(Part(new SphereMesh { Radius = 0.12f, Height = 0.24f },
                    Gloss(new Color(0.6f, 1f, 0.95f), 2f, 0.2f), Vector3.Zero, name: "Pulse"));
                station.AddChild(fireSpin);
                break;

            // The faint sphere at alpha 0.28 encloses a small emissive Pulse sphere with the same
            // centre, y 0.8. The flat torus girdles it there. The outer sphere's bottom is at 0.8
            // − 0.55 = 0.25.
            case Station.Condenser:
                var ember = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.8f, 0.9f, 1f, 0.28f),
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    Roughness = 0.05f,
                    Metallic = 0.3f,
                };
                station.AddChild(Part(new SphereMesh
                    { Radius = 0.55f, Height = 1.1f, RadialSegments = 18, Rings = 10 },
                    ember, new Vector3(0, 0.8f, 0)));
                station.AddChild(Part(new SphereMesh { Radius = 0.22f, Height = 0.44f },
                    Gloss(new Color(1f, 0.35f, 0.7f), 2.2f, 0.2f), new Vector3(0, 0.8f, 0),
                    name: "Pulse"));
                station.AddChild(Part(new TorusMesh
                    { InnerRadius = 0.5f, OuterRadius = 0.6f },
                    Gloss(new Color(1f, 0.75f, 0.2f), 0f, 0.6f), new Vector3(0, 0.8f, 0)));
                break;

            case Station.Lantern:
                // One arm from the ground, holding a turning diamond under its light.
                var shaft = Gloss(new Color(0.2f, 0.2f, 0.25f), 0f, 0.7f);
                // The arm is 1.6 tall and centred at 0.98, so it spans 0.18 to 1.78, just below
                // the diamond at 1.95. The light uses the same values as the imported Lantern
                // path.
                station.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.06f, BottomRadius = 0.1f, Height = 1.6f },
                    shaft, new Vector3(0, 0.98f, 0)));
                var pendulum = new Node3D { Name = "Spin", Position = new Vector3(0, 1.95f, 0) };
                pendulum.AddChild(Part(SpindleMesh.BuildDiamond(),
                    Gloss(new Color(1f, 0.85f, 0.45f, 1f), 2.5f, 0.2f),
                    Vector3.Zero, scale: Vector3.One * 0.55f));
                station.AddChild(pendulum);
                station.AddChild(new OmniLight3D { Position = new Vector3(0, 1.95f, 0),
                    LightColor = new Color(1f, 0.85f, 0.55f), LightEnergy = 2.2f, OmniRange = 6f });
                break;

            case Station.Loom:
                // Open pillar: two struts and a diamond.
                var strut = Gloss(new Color(0.75f, 0.8f, 0.95f), 0f, 0.9f);
                // Each strut is 1.5 tall and centred at 0.95, spanning 0.2 to 1.7. The crossbar at
                // y 0.25 joins them near their feet.
                foreach (var sx in new[] { -0.18f, 0.18f })
                    station.AddChild(Part(new BoxMesh { Size = new Vector3(0.1f, 1.5f, 0.14f) },
                        strut, new Vector3(sx, 0.95f, 0)));
                station.AddChild(Part(new BoxMesh { Size = new Vector3(0.46f, 0.12f, 0.14f) },
                    strut, new Vector3(0, 0.25f, 0)));
                var spindle = new Node3D { Name = "Spin", Position = new Vector3(0, 1.95f, 0) };
                spindle.AddChild(Part(SpindleMesh.BuildDiamond(),
                    Gloss(new Color(0.85f, 0.45f, 1f), 1.8f, 0.2f),
                    Vector3.Zero, scale: new Vector3(0.35f, 0.7f, 0.35f)));
                station.AddChild(spindle);
                break;

            case Station.Resonator:
                // A ring of spikes round a dark drop, with a tilted ring turning above it.
                var still = Gloss(new Color(0.45f, 0.4f, 0.6f, 1f), 0f, 0.2f);
                // TopRadius 0 turns each cylinder into a cone. The four angles are 0, 90, 180 and
                // 270 degrees on a 0.5 circle. For example, i = 1 gives cos(π/2)·0.5 = 0 and
                // sin(π/2)·0.5 = 0.5, so that spike sits at (0, 0.73, 0.5).
                for (var i = 0; i < 4; i++)
                {
                    var angle = i * Mathf.Tau / 4;
                    station.AddChild(Part(new CylinderMesh
                        { TopRadius = 0f, BottomRadius = 0.16f, Height = 1.1f, RadialSegments = 6 },
                        still, new Vector3(Mathf.Cos(angle) * 0.5f, 0.73f, Mathf.Sin(angle) * 0.5f)));
                }
                station.AddChild(Part(new SphereMesh { Radius = 0.26f, Height = 0.52f },
                    Gloss(new Color(0.02f, 0f, 0.04f, 1f), 0f, 0.9f), new Vector3(0, 1.1f, 0),
                    name: "Pulse"));
                // The ring is tilted 0.6 rad about X and 0.3 rad about Z, so it sits at an angle
                // around the dark Pulse drop at the same height.
                var mirrorSpin = new Node3D { Name = "Spin", Position = new Vector3(0, 1.1f, 0) };
                mirrorSpin.AddChild(Part(new TorusMesh
                    { InnerRadius = 0.36f, OuterRadius = 0.42f },
                    Gloss(new Color(0.6f, 0.3f, 1f), 2f, 0.2f),
                    Vector3.Zero, rotation: new Vector3(0.6f, 0, 0.3f)));
                station.AddChild(mirrorSpin);
                break;

            case Station.Sentinel:
                // A tall post with a turning cluster of four thorns at its top, lit from there.
                var wood = Gloss(new Color(0.95f, 0.95f, 1f, 1f), 0.3f, 0.5f);
                // The post is 3.2 tall and centred at 1.78, so it spans 0.18 to 3.38. That is just
                // below the thorn cluster and light at 3.6.
                station.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.04f, BottomRadius = 0.3f, Height = 3.2f, RadialSegments = 8 },
                    wood, new Vector3(0, 1.78f, 0)));
                var thorns = new Node3D { Name = "Spin", Position = new Vector3(0, 3.6f, 0) };
                // Every thorn is centred on the Spin origin and rotated i·π/2 about Z, which gives
                // 0°, 90°, 180° and 270°. The four cones lie in the XY plane as a cross.
                for (var i = 0; i < 4; i++)
                    thorns.AddChild(Part(new CylinderMesh
                        { TopRadius = 0f, BottomRadius = 0.12f, Height = 0.9f, RadialSegments = 4 },
                        Gloss(new Color(1f, 0.95f, 0.6f, 1f), 3f, 0.2f),
                        Vector3.Zero, rotation: new Vector3(0, 0, i * Mathf.Pi / 2)));
                station.AddChild(thorns);
                station.AddChild(new OmniLight3D { Position = new Vector3(0, 3.6f, 0),
                    LightColor = new Color(1f, 0.95f, 0.75f), LightEnergy = 4f, OmniRange = 14f });
                break;

            case Station.Mooring:
                // A drum with its cap, a glowing chain, and a weight hanging beside it.
                var drum = Gloss(new Color(1f, 0.75f, 0.25f, 1f), 0.2f, 0.7f);
                // The drum spans y 0.35 to 1.05. The cap, 0.08 tall and centred at 1.08, spans
                // 1.04 to 1.12, so it overlaps the drum's top slightly.
                station.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.32f, BottomRadius = 0.32f, Height = 0.7f, RadialSegments = 16 },
                    drum, new Vector3(0, 0.7f, 0)));
                station.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.42f, BottomRadius = 0.42f, Height = 0.08f, RadialSegments = 16 },
                    drum, new Vector3(0, 1.08f, 0)));
                // The chain stands apart from the drum at z 0.9 and spans y 0.2 to 1.2.
                station.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.035f, BottomRadius = 0.035f, Height = 1f, RadialSegments = 6 },
                    Gloss(new Color(0.6f, 0.9f, 1f, 1f), 2.2f, 0.2f),
                    new Vector3(0, 0.7f, 0.9f), name: "Chain"));
                // The Weight node's origin is its top, at y 1.1. All of its children hang below it
                // through negative offsets: the 0.9 rod runs from 0 to −0.9, the crossbar turned
                // onto X sits at −0.15, and the upright ring sits at −0.75. Rotating this node
                // therefore swings the weight about its top.
                var stirrup = new Node3D { Name = "Weight", Position = new Vector3(0, 1.1f, 0.9f) };
                var stole = Gloss(new Color(0.62f, 0.38f, 1f, 1f), 1.6f, 0.3f);
                stirrup.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.05f, BottomRadius = 0.05f, Height = 0.9f, RadialSegments = 6 },
                    stole, new Vector3(0, -0.45f, 0)));
                stirrup.AddChild(Part(new CylinderMesh
                    { TopRadius = 0.04f, BottomRadius = 0.04f, Height = 0.5f, RadialSegments = 6 },
                    stole, new Vector3(0, -0.15f, 0), rotation: new Vector3(0, 0, Mathf.Pi / 2)));
                stirrup.AddChild(Part(new TorusMesh
                    { InnerRadius = 0.3f, OuterRadius = 0.36f, Rings = 18, RingSegments = 6 },
                    stole, new Vector3(0, -0.75f, 0), rotation: new Vector3(Mathf.Pi / 2, 0, 0)));
                station.AddChild(stirrup);
                break;
        }
        // The returned node is named after the kind, for example Beacon.
        return station;
    }
}
