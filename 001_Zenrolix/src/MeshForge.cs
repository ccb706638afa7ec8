/*
 * Builds flat-shaded meshes by appending triangles to two parallel lists, one position and one
 * normal per vertex, so both lists grow by three entries per triangle and stay index-aligned.
 * Every shape routes through AddTriOutward, which picks the winding from an outward hint, and then
 * through AddTri, which drops degenerate triangles. Commit runs last and turns the filled lists
 * into an ArrayMesh.
 */
using Godot;
using System.Collections.Generic;

namespace Zenrolix;

/// <summary>Primitive mesh builders with outward-wound triangles.</summary>
static class MeshForge
{
    /// <summary>
    /// Flat shading: every vertex of the triangle gets the same face normal, taken from the
    /// right-hand cross product of the edges a→b and a→c. The vertices go down as a, c, b, clockwise
    /// seen from that normal's side, which the engine takes for the front face.
    /// </summary>
    public static void AddTri(List<Vector3> verts, List<Vector3> normals,
        Vector3 a, Vector3 b, Vector3 c)
    {
        // A triangle whose cross product is near zero adds nothing to either list, so the lists
        // stay aligned.
        Vector3 n = (b - a).Cross(c - a);
        if (n.LengthSquared() < 1e-10f) return; // degenerate
        n = n.Normalized();
        verts.Add(a); verts.Add(c); verts.Add(b);
        normals.Add(n); normals.Add(n); normals.Add(n);
    }

    /// <summary>Add a triangle, flipping the winding so its face points along the hint.</summary>
    public static void AddTriOutward(List<Vector3> verts, List<Vector3> normals,
        Vector3 a, Vector3 b, Vector3 c, Vector3 outwardHint)
    {
        Vector3 n = (b - a).Cross(c - a);
        // Swapping b and c flips the cross product AddTri will compute, so the stored normal ends
        // up on the hint's side.
        if (n.Dot(outwardHint) < 0f) AddTri(verts, normals, a, c, b);
        else AddTri(verts, normals, a, b, c);
    }

    /// <summary>
    /// Splits the quad along the a–c diagonal, so a, b, c, d must run in order around the edge; one
    /// hint orients both halves.
    /// </summary>
    public static void AddQuad(List<Vector3> verts, List<Vector3> normals,
        Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 hint)
    {
        AddTriOutward(verts, normals, a, b, c, hint);
        AddTriOutward(verts, normals, a, c, d, hint);
    }

    /// <summary>Box centered on `center`, rotated about Y by `yaw`.</summary>
    public static void AddBox(List<Vector3> verts, List<Vector3> normals,
        Vector3 center, Vector3 size, float yaw = 0f)
    {
        // Example: size (2, 4, 6) gives h (1, 2, 3), so the +forward face sits 3 out from the
        // center, with corners ±1 sideways and ±2 up.
        Vector3 h = size * 0.5f;
        Vector3 rightDir = RotateYaw(new Vector3(h.X, 0, 0), yaw);
        Vector3 upDir = new(0, h.Y, 0);
        Vector3 forwardDir = RotateYaw(new Vector3(0, 0, h.Z), yaw);
        // `outward` moves from the center to the face's center, and `u` and `v` are half-extents
        // in the face plane, so o±u±v are its four corners.
        void Face(Vector3 outward, Vector3 u, Vector3 v)
        {
            Vector3 o = center + outward;
            AddQuad(verts, normals,
                o - u - v, o + u - v, o + u + v, o - u + v, outward);
        }
        // Six faces of two triangles each give 36 vertices. If a size component is zero, the faces
        // lying in that plane are degenerate and are dropped.
        Face(forwardDir, rightDir, upDir);
        Face(-forwardDir, rightDir, upDir);
        Face(rightDir, forwardDir, upDir);
        Face(-rightDir, forwardDir, upDir);
        Face(upDir, rightDir, forwardDir);
        Face(-upDir, rightDir, forwardDir);
    }

    /// <summary>UV sphere, outward winding.</summary>
    public static void AddSphere(List<Vector3> verts, List<Vector3> normals,
        Vector3 center, float radius, int stacks, int slices)
    {
        Vector3 Point(int stack, int slice)
        {
            // phi runs from 0 at +Y to π at −Y. At slice == slices, theta reaches Tau, which
            // closes the seam.
            float phi = Mathf.Pi * stack / stacks;
            float theta = Mathf.Tau * slice / slices;
            return center + new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta),
                Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * radius;
        }
        for (int st = 0; st < stacks; st++)
            for (int sl = 0; sl < slices; sl++)
            {
                // In the first stack a and b meet at the pole, and in the last stack c and d do.
                // AddTri then drops that zero-area triangle.
                Vector3 a = Point(st, sl), b = Point(st, sl + 1);
                Vector3 c = Point(st + 1, sl), d = Point(st + 1, sl + 1);
                // The hint is the cell's first-triangle centroid minus the center, a radial
                // direction that stays usable even where a pole collapses two points.
                Vector3 hint = (a + b + c) / 3f - center;
                AddTriOutward(verts, normals, a, b, c, hint);
                AddTriOutward(verts, normals, b, d, c, hint);
            }
    }

    public static void AddOctahedron(List<Vector3> verts, List<Vector3> normals,
        Vector3 center, float radius)
    {
        // n and s lie on the Y axis, while north and south lie on the Z axis.
        Vector3 e = center + new Vector3(radius, 0, 0), w = center + new Vector3(-radius, 0, 0);
        Vector3 n = center + new Vector3(0, radius, 0), s = center + new Vector3(0, -radius, 0);
        Vector3 north = center + new Vector3(0, 0, radius), south = center + new Vector3(0, 0, -radius);
        // The hint adds the three vertex offsets from the center, which is three times the face
        // centroid's offset, so it points out through the face.
        void Face(Vector3 p, Vector3 q, Vector3 r)
        { AddTriOutward(verts, normals, p, q, r, p - center + (q - center) + (r - center)); }
        Face(n, e, north); Face(n, north, w); Face(n, w, south); Face(n, south, e);
        Face(s, north, e); Face(s, w, north); Face(s, south, w); Face(s, e, south);
    }

    /// <summary>Four-sided pyramid on a square base whose center is at `baseCenter`.</summary>
    public static void AddPyramid(List<Vector3> verts, List<Vector3> normals,
        Vector3 baseCenter, float width, float height)
    {
        float h = width * 0.5f;
        Vector3 a = baseCenter + new Vector3(-h, 0, -h);
        Vector3 b = baseCenter + new Vector3(h, 0, -h);
        Vector3 c = baseCenter + new Vector3(h, 0, h);
        Vector3 d = baseCenter + new Vector3(-h, 0, h);
        Vector3 apex = baseCenter + new Vector3(0, height, 0);
        // The base is hinted Down so it faces away from the apex.
        AddQuad(verts, normals, a, b, c, d, Vector3.Down);
        // Each side's hint points out horizontally through its base edge, tilted slightly upward.
        AddTriOutward(verts, normals, a, b, apex, new Vector3(0, 0.2f, -1));
        AddTriOutward(verts, normals, b, c, apex, new Vector3(1, 0.2f, 0));
        AddTriOutward(verts, normals, c, d, apex, new Vector3(0, 0.2f, 1));
        AddTriOutward(verts, normals, d, a, apex, new Vector3(-1, 0.2f, 0));
    }

    /// <summary>Open cylinder from a to b, without end caps.</summary>
    public static void AddRod(List<Vector3> verts, List<Vector3> normals,
        Vector3 a, Vector3 b, float radius, int sides = 6)
    {
        Vector3 axis = b - a;
        float length = axis.Length();
        if (length < 1e-4f) return;
        axis /= length;
        // Near-vertical axes (|dot| > 0.92, within about 23°) switch the helper to Right so the
        // cross product below does not shrink toward zero.
        Vector3 up = Mathf.Abs(axis.Dot(Vector3.Up)) > 0.92f ? Vector3.Right : Vector3.Up;
        Vector3 side = axis.Cross(up).Normalized();
        // side and binormal are unit vectors perpendicular to the axis and to each other, spanning
        // each end circle.
        Vector3 binormal = side.Cross(axis).Normalized();
        Vector3 Ring(int index, Vector3 origin)
        {
            // Index `sides` gives angle Tau, which wraps back to index 0 and closes the tube.
            float angle = index * Mathf.Tau / sides;
            return origin + (side * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * radius;
        }
        for (int i = 0; i < sides; i++)
        {
            Vector3 a0 = Ring(i, a), a1 = Ring(i + 1, a), b0 = Ring(i, b), b1 = Ring(i + 1, b);
            // The hint is the centroid minus the rod's midpoint, mostly radial. The default 6
            // sides give 12 triangles.
            Vector3 hint = (a0 + a1 + b0) / 3f - (a + b) * 0.5f;
            AddTriOutward(verts, normals, a0, b0, a1, hint);
            AddTriOutward(verts, normals, a1, b0, b1, hint);
        }
    }

    public static ArrayMesh Commit(List<Vector3> verts, List<Vector3> normals)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 0; i < verts.Count; i++)
        {
            // SurfaceTool attaches the current normal to the next vertex, so the normal must be
            // set before its vertex is added. This loop also requires normals to be at least as
            // long as verts.
            tool.SetNormal(normals[i]);
            tool.AddVertex(verts[i]);
        }
        return tool.Commit();
    }

    static Vector3 RotateYaw(Vector3 point, float yaw)
    {
        // Tiny yaws skip the trig. Example: yaw π/2 turns (1, 0, 0) into (0, 0, 1).
        if (Mathf.Abs(yaw) < 1e-4f) return point;
        float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
        return new Vector3(point.X * c - point.Z * s, point.Y, point.X * s + point.Z * c);
    }
}
