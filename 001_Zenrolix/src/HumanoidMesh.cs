/*
 * Builds two standing figures as ArrayMeshes, each made of boxes and one sphere for the head. Each
 * build method fills a pair of lists through MeshForge calls and passes both to MeshForge.Commit
 * once at the end, so every part has to be added before that call. Left and right parts mirror
 * each other by the sign of x. The face, boots and bust sit at positive z, and the hair sits at
 * negative z.
 */
using Godot;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Zenrolix;

/// <summary>
/// Two voxel people: boots, legs, a waist that tapers into the torso, shoulders, a
/// neck, the skull, a forehead, a nose in profile, and the arms bent at the
/// elbow. The woman is made a head shorter, narrower in the quarter-turned view, and
/// has a bust and hair.
/// </summary>
internal static class HumanoidMesh
{
    public static ArrayMesh BuildMan()
    {
        var v = new List<Vector3>();
        var w = new List<Vector3>();
        MeshForge.AddBox(v, w, new Vector3(0.0f, 0.92f, 0f), new Vector3(0.32f, 0.20f, 0.20f), 0f); // waist
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.10f, 0f), new Vector3(0.30f, 0.18f, 0.18f), 0f); // hips
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.32f, 0f), new Vector3(0.50f, 0.32f, 0.24f), 0f); // torso
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.56f, 0f), new Vector3(0.12f, 0.12f, 0.12f), 0f); // neck
        // This box is offset 0.05 forward of the head's centre line, so it juts from the front of
        // the sphere as forehead and nose.
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.64f, 0.05f), new Vector3(0.16f, 0.08f, 0.12f), 0f); // forehead and nose
        MeshForge.AddSphere(v, w, new Vector3(0.0f, 1.76f, 0f), 0.125f, 6, 8);
        MeshForge.AddBox(v, w, new Vector3(-0.32f, 1.46f, 0f), new Vector3(0.16f, 0.10f, 0.18f), 0f); // shoulders
        MeshForge.AddBox(v, w, new Vector3(0.32f, 1.46f, 0f), new Vector3(0.16f, 0.10f, 0.18f), 0f);
        // These are the upper arms, then the forearms. The forearm pair sits 0.02 further out in x
        // (0.38 against 0.36) and 0.30 lower. It is also a little thinner and shorter: 0.10 by
        // 0.28, against 0.12 by 0.30.
        Limb(v, w, -0.36f, 1.22f, 0.12f, 0.30f); // arms
        Limb(v, w, 0.36f, 1.22f, 0.12f, 0.30f);
        Limb(v, w, -0.38f, 0.92f, 0.10f, 0.28f);
        Limb(v, w, 0.38f, 0.92f, 0.10f, 0.28f);
        MeshForge.AddBox(v, w, new Vector3(-0.39f, 0.74f, 0.02f), new Vector3(0.08f, 0.10f, 0.08f), 0f); // wrists
        MeshForge.AddBox(v, w, new Vector3(0.39f, 0.74f, 0.02f), new Vector3(0.08f, 0.10f, 0.08f), 0f);
        // The thighs, then the shins, share x ±0.09; the shin is thinner, at 0.11 against 0.14.
        Limb(v, w, -0.09f, 0.66f, 0.14f, 0.36f); // legs
        Limb(v, w, 0.09f, 0.66f, 0.14f, 0.36f);
        Limb(v, w, -0.09f, 0.32f, 0.11f, 0.32f);
        Limb(v, w, 0.09f, 0.32f, 0.11f, 0.32f);
        MeshForge.AddBox(v, w, new Vector3(-0.09f, 0.06f, 0.06f), new Vector3(0.10f, 0.06f, 0.20f), 0f); // boots
        MeshForge.AddBox(v, w, new Vector3(0.09f, 0.06f, 0.06f), new Vector3(0.10f, 0.06f, 0.20f), 0f);
        return MeshForge.Commit(v, w);
    }

    /// <summary>
    /// Compared with the man, the woman's head sphere is 0.20 lower (1.56 against 1.76) and
    /// slightly smaller. Her torso is 0.32 wide in x against 0.50, and her arms hang at x ±0.24
    /// instead of ±0.36.
    /// </summary>
    public static ArrayMesh BuildWoman()
    {
        var v = new List<Vector3>();
        var w = new List<Vector3>();
        // Here the lower box is the wider one, 0.44 against 0.24 above it. This is the reverse of
        // the man's 0.32 and 0.30.
        MeshForge.AddBox(v, w, new Vector3(0.0f, 0.86f, 0f), new Vector3(0.44f, 0.20f, 0.26f), 0f); // waist, hips
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.02f, 0f), new Vector3(0.24f, 0.16f, 0.16f), 0f);
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.20f, 0f), new Vector3(0.32f, 0.26f, 0.18f), 0f); // torso, narrower from this view
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.22f, 0.09f), new Vector3(0.28f, 0.14f, 0.14f), 0f); // bust
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.40f, 0f), new Vector3(0.09f, 0.10f, 0.09f), 0f); // neck
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.48f, 0.04f), new Vector3(0.10f, 0.06f, 0.08f), 0f);
        MeshForge.AddSphere(v, w, new Vector3(0.0f, 1.56f, 0f), 0.115f, 6, 8);
        // Both hair boxes sit behind the head at negative z. The second is 0.46 tall and centred
        // at 1.16, so it hangs well below the head.
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.52f, -0.11f), new Vector3(0.22f, 0.30f, 0.16f), 0f); // hair
        MeshForge.AddBox(v, w, new Vector3(0.0f, 1.16f, -0.13f), new Vector3(0.16f, 0.46f, 0.12f), 0f); // hair down the shoulders
        Limb(v, w, -0.24f, 1.10f, 0.08f, 0.26f); // arms
        Limb(v, w, 0.24f, 1.10f, 0.08f, 0.26f);
        Limb(v, w, -0.25f, 0.84f, 0.07f, 0.24f);
        Limb(v, w, 0.25f, 0.84f, 0.07f, 0.24f);
        MeshForge.AddBox(v, w, new Vector3(-0.25f, 0.68f, 0.02f), new Vector3(0.06f, 0.08f, 0.06f), 0f); // wrists
        MeshForge.AddBox(v, w, new Vector3(0.25f, 0.68f, 0.02f), new Vector3(0.06f, 0.08f, 0.06f), 0f);
        Limb(v, w, -0.12f, 0.60f, 0.15f, 0.32f); // legs
        Limb(v, w, 0.12f, 0.60f, 0.15f, 0.32f);
        Limb(v, w, -0.12f, 0.30f, 0.09f, 0.28f);
        Limb(v, w, 0.12f, 0.30f, 0.09f, 0.28f);
        MeshForge.AddBox(v, w, new Vector3(-0.12f, 0.05f, 0.05f), new Vector3(0.08f, 0.05f, 0.16f), 0f); // boots
        MeshForge.AddBox(v, w, new Vector3(0.12f, 0.05f, 0.05f), new Vector3(0.08f, 0.05f, 0.16f), 0f);
        return MeshForge.Commit(v, w);
    }

    /// <summary>
    /// A limb has the same thickness in x and z and its length in y, and it is always placed at z
    /// zero. Forward offsets, such as the wrists' 0.02, therefore go through AddBox directly.
    /// </summary>
    private static void Limb(List<Vector3> verts, List<Vector3> normals, float x, float y, float thickness, float length)
        => MeshForge.AddBox(verts, normals, new Vector3(x, y, 0f), new Vector3(thickness, length, thickness), 0f);
}
