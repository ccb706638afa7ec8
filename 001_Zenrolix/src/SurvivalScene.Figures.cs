using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    // Tiled floor preset: the texture is projected triplanar, point-filtered.
    static void DreamFloor(StandardMaterial3D material, string texture, float scale)
    {
        string path = "res://Textures/" + texture + ".png";
        // A missing texture leaves the material untouched.
        if (!ResourceLoader.Exists(path)) return;
        var tex = GD.Load<Texture2D>(path);
        material.AlbedoTexture = tex;
        // The same texture drives emission, so the floor glows with its own pattern.
        material.EmissionTexture = tex;
        material.Uv1Triplanar = true;
        // One scale on all three axes keeps the tiles square on every face of the triplanar
        // projection.
        material.Uv1Scale = new Vector3(scale, scale, scale);
        material.TextureFilter = BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps;
        material.Roughness = 0.3f;
    }

    // Chrome skin built from the baked skin, glow and matcap textures of a figure.
    static ShaderMaterial SkinMaterial(string who, Color rim)
    {
        var shader = GD.Load<Shader>("res://Shaders/dream_chrome.gdshader");
        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter("skin",
            GD.Load<Texture2D>("res://Models/skins/skin_" + who + ".png"));
        material.SetShaderParameter("glow",
            GD.Load<Texture2D>("res://Models/skins/glow_" + who + ".png"));
        material.SetShaderParameter("matcap",
            GD.Load<Texture2D>("res://Models/skins/matcap_chrome.png"));
        material.SetShaderParameter("rim_color", rim);
        return material;
    }

    // Mounts a rigged figure under the holder and skins it with the given material.
    // Returns the body mesh and its skeleton; both are null when the scene is missing.
    static void MountFigure(Node3D holder, string path, Material material,
        out MeshInstance3D body, out Skeleton3D rig)
    {
        var scene = GD.Load<PackedScene>(path);
        if (scene == null)
        {
            GD.PushError("figure missing " + path);
            body = null; rig = null;
            return;
        }
        var figure = scene.Instantiate<Node3D>();
        figure.Name = "Rig";
        // The figures face away from the glb export. Turn the whole figure
        // so the skin and the rig agree on the front.
        figure.Rotation = new Vector3(0, Mathf.Pi, 0);
        holder.AddChild(figure);
        body = FindBody(figure);
        rig = FindSkeleton(figure);
        // Without a skinned mesh the material is not applied, and the figure keeps its imported
        // look.
        if (body == null || body.Mesh == null || body.Skin == null)
        {
            GD.PushError("figure skin missing " + path);
        }
        else
        {
            body.MaterialOverride = material;
        }
        // A skeleton with fewer than 30 bones is reported as missing, but the figure stays
        // mounted.
        if (rig == null || rig.GetBoneCount() < 30)
        {
            GD.PushError("figure rig missing " + path);
        }
    }

    // Mixamo nests the skinned mesh under the skeleton; prefer a mesh that carries
    // a skin, then fall back to the first mesh at all.
    static MeshInstance3D FindBody(Node node)
    {
        MeshInstance3D skinned = null, any = null;
        void Walk(Node current)
        {
            if (current is MeshInstance3D instance && instance.Mesh != null)
            {
                // Walk is depth first, so both picks are the first match in tree order.
                any ??= instance;
                if (instance.Skin != null) skinned ??= instance;
            }
            foreach (Node child in current.GetChildren()) Walk(child);
        }
        Walk(node);
        return skinned ?? any;
    }

    static Skeleton3D FindSkeleton(Node node)
    {
        if (node is Skeleton3D skeleton) return skeleton;
        foreach (Node child in node.GetChildren())
        {
            Skeleton3D found = FindSkeleton(child);
            if (found != null) return found;
        }
        return null;
    }

    // The zenrolix model: the glb carries the mesh and swim/lunge/recoil/gnaw/surface clips.
    Node3D MountZenrolix()
    {
        var scene = GD.Load<PackedScene>("res://Models/zenrolix.glb");
        if (scene == null)
        {
            GD.PushError("zenrolix model missing");
            // An empty holder still gives the caller a node named Zenrolix to place.
            var blank = new Node3D { Name = "Zenrolix" };
            AddChild(blank);
            return blank;
        }
        var holder = scene.Instantiate<Node3D>();
        holder.Name = "Zenrolix";
        AddChild(holder);
        // The search is recursive, and owned is false so nodes of the instanced glb are matched
        // even though this scene does not own them.
        _sharkMoves = holder.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        if (_sharkMoves == null || !_sharkMoves.HasAnimation("swim") || !_sharkMoves.HasAnimation("lunge"))
        {
            GD.PushError("zenrolix animations missing");
            // A null player turns AnimateZenrolix into a no-op for the rest of the scene.
            _sharkMoves = null;
            return holder;
        }
        // Swim and surface cycle, the rest play once.
        foreach (string c in new[] { "swim", "surface" })
        {
            if (_sharkMoves.HasAnimation(c))
                _sharkMoves.GetAnimation(c).LoopMode = Animation.LoopModeEnum.Linear;
        }
        foreach (string c in new[] { "lunge", "recoil", "gnaw" })
        {
            if (_sharkMoves.HasAnimation(c))
                _sharkMoves.GetAnimation(c).LoopMode = Animation.LoopModeEnum.None;
        }
        _sharkMoves.Play("swim");
        return holder;
    }

    // The zenrolix's clip follows her mood: a lunge on the attack, a gnaw, snap
    // and breach while she holds on, a recoil near the end of the retreat.
    void AnimateZenrolix(Zenrolix.Rules.Zenrolix beast)
    {
        if (_sharkMoves == null) return;
        // Only play what the glb carries; a missing clip falls back to a stand-in.
        string Clip(string name, string fallback) =>
            _sharkMoves.HasAnimation(name) ? name : fallback;
        string wanted = "swim";
        switch (beast.Current)
        {
            case Zenrolix.Rules.Zenrolix.Mood.Hunting:
                wanted = "lunge";
                break;
            case Zenrolix.Rules.Zenrolix.Mood.Gnawing:
                // The bands are checked in order on the time left until the next gnaw: under 1.45
                // gnaw, 1.45 to 2.25 lunge, 2.25 to 3.0 surface, 3.0 and over swim. For example,
                // 2.0 gives lunge.
                if (beast.NextGnaw < 1.45f)
                    wanted = Clip("gnaw", "lunge"); // she brings the jaws up
                else if (beast.NextGnaw < 2.25f)
                    wanted = "lunge"; // the snap: crossing the gap
                else if (beast.NextGnaw < 3.0f)
                    wanted = Clip("surface", "swim"); // a full breach
                break;
            case Zenrolix.Rules.Zenrolix.Mood.Recoiling:
                // Until the clock passes 39.1 the recoil keeps swimming, and that swim is sped up
                // below.
                if (beast.Clock > 39.1f)
                    wanted = Clip("recoil", "swim");
                break;
        }
        // A playing gnaw or recoil runs out instead of snapping back to swim.
        string playing = _sharkMoves.IsPlaying() ? (string)_sharkMoves.CurrentAnimation : "";
        // A finished one-shot reports no playing clip, so swim only resumes once the gnaw or
        // recoil has run out on its own.
        bool holdOverride = (playing == "gnaw" || playing == "recoil") && wanted == "swim";
        if (playing != wanted && !holdOverride)
            _sharkMoves.Play(wanted, wanted == "swim" || wanted == "surface" ? 0.3 : 0.12);
        // Swimming away during the recoil plays faster.
        _sharkMoves.SpeedScale =
            beast.Current == Zenrolix.Rules.Zenrolix.Mood.Recoiling
            && _sharkMoves.CurrentAnimation == "swim" ? 1.8f : 1f;
    }

    // Takes the named mesh from the motes model; falls back to a built spindle
    // when the model or the mesh is missing.
    static Mesh MoteMesh(string name)
    {
        if (ResourceLoader.Exists("res://Models/motes.glb"))
        {
            var motes = GD.Load<PackedScene>("res://Models/motes.glb").Instantiate<Node3D>();
            Mesh mesh = (motes.FindChild(name) as MeshInstance3D)?.Mesh;
            // Only the temporary instance is freed; the mesh resource stays alive through the
            // local reference.
            motes.Free();
            if (mesh != null) return mesh;
        }
        // Also reached when the model exists but holds no mesh of that name.
        return SpindleMesh.BuildMote();
    }
}
