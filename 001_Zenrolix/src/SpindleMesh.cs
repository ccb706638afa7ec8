/*
 * Builds every procedural mesh the spindle shows: each builder fills fresh vertex and normal lists
 * through MeshForge's box, octahedron, pyramid, triangle and quad helpers, then turns them into
 * one ArrayMesh with MeshForge.Commit. The tile lattice counts shared corner-id edges across all
 * tiles first, so walls appear only on outer edges. The shard band walks a hexagon of axial
 * lattice points, collects up and down triangles, and pairs each up triangle with a neighbouring
 * down triangle by bipartite matching. Each pair becomes a diamond whose chosen half is stood up
 * as a capped prism.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Zenrolix.Rules.VoidSurvival;

namespace Zenrolix;

/// <summary>The spindle's built shapes, written in code as ArrayMesh triangle
/// lists and committed through MeshForge.</summary>
internal static class SpindleMesh
{
    /// <summary>
    /// Top face height shared by decks, walls, the isle, hex-corner lookups and shard prisms;
    /// lattice parts rise above it by their lift.
    /// </summary>
    public const float DeckTop = 0.42f;
    /// <summary>
    /// Shard prisms span from here up to DeckTop (0.14 tall), while lattice slabs hang a full Slab
    /// below their top.
    /// </summary>
    private const float DeckBottom = 0.28f;
    public const float JointY = 0.58f;
    /// <summary>
    /// Thickness of each lattice slab and wall: with no lift a deck runs from 0.42 down to 0.14.
    /// </summary>
    private const float Slab = 0.28f;

    // The body: a deck slab for every tile of one shape within the wear range,
    // and a wall along each of its edges that no other tile shares.
    public static ArrayMesh BuildLattice(IReadOnlyList<TileShape> tiles, bool squares, float lift = 0f,
        float wearMin = 0f, float wearMax = 1.01f)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        // Maps each undirected edge, keyed as (smaller id, larger id), to the number of tiles that
        // use it; a count of 1 marks an outer edge.
        var edgeCount = new Dictionary<(int, int), int>();
        // Edges are counted over every tile, before the shape and wear filter, so an edge shared
        // with a tile of the other shape or another wear band still counts as inner and gets no
        // wall.
        foreach (var tile in tiles)
        {
            int sides = tile.Square ? 4 : 3;
            for (int i = 0; i < sides; i++)
            {
                int a = CornerId(tile, i);
                int b = CornerId(tile, (i + 1) % sides);
                // A negative corner id takes part in no sharing, so that edge is never counted.
                if (a < 0 || b < 0) continue;
                var key = a < b ? (a, b) : (b, a);
                edgeCount[key] = edgeCount.GetValueOrDefault(key) + 1;
            }
        }
        foreach (var tile in tiles)
        {
            // Wear is kept in the half-open range [wearMin, wearMax); the default upper bound of
            // 1.01 still admits a wear of exactly 1.
            if (tile.Square != squares || tile.Wear < wearMin || tile.Wear >= wearMax) continue;
            int sides = tile.Square ? 4 : 3;
            float ix = 0, iz = 0;
            AddDeck(verts, normals, tile, lift);
            // The corner average is the tile's centre, which each wall uses to tell which side
            // faces outward.
            for (int i = 0; i < sides; i++) { Corner(tile, i, out float x, out float z); ix += x; iz += z; }
            ix /= sides; iz /= sides;
            for (int i = 0; i < sides; i++)
            {
                int a = CornerId(tile, i);
                int b = CornerId(tile, (i + 1) % sides);
                // An edge with a negative corner id skips the lookup and always gets a wall, since
                // it was never counted.
                if (a >= 0 && b >= 0)
                {
                    var key = a < b ? (a, b) : (b, a);
                    // Edge counts above 1 mean a neighbour tile covers this side, so no wall is
                    // built there.
                    if (edgeCount[key] != 1) continue;
                }
                Corner(tile, i, out float ax, out float az);
                Corner(tile, (i + 1) % sides, out float bx, out float bz);
                AddWall(verts, normals, ax, az, bx, bz, ix, iz, lift);
            }
        }
        // When the filter admits no tile, an empty mesh is returned without calling Commit.
        if (verts.Count == 0) return new ArrayMesh();
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildShark()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0f, 0.15f), new Vector3(0.62f, 0.48f, 2.1f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.05f, -1.15f), new Vector3(0.42f, 0.32f, 0.7f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.42f, 0.1f), new Vector3(0.08f, 0.42f, 0.46f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.12f, 1.35f), new Vector3(0.1f, 0.62f, 0.42f));
        // This box and the next mirror each other across x = 0 at ±0.42.
        MeshForge.AddBox(verts, normals, new Vector3(0.42f, -0.08f, 0.05f), new Vector3(0.5f, 0.06f, 0.28f));
        MeshForge.AddBox(verts, normals, new Vector3(-0.42f, -0.08f, 0.05f), new Vector3(0.5f, 0.06f, 0.28f));
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildFlyer()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0f, 0f), new Vector3(0.32f, 0.26f, 1.05f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.05f, -0.62f), new Vector3(0.24f, 0.2f, 0.36f));
        // Wide in x and thin in y, this box spans across the body on both sides of the centre
        // line.
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.04f, 0.05f), new Vector3(2.6f, 0.06f, 0.48f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.22f, 0.35f), new Vector3(0.08f, 0.28f, 0.22f));
        return MeshForge.Commit(verts, normals);
    }

    // Isle: an octagon of unit radius at deck height over a narrower,
    // lower underside, joined by slanted side walls.
    public static ArrayMesh BuildIsle()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        const int sides = 8;
        var top = new Vector3[sides];
        var bottom = new Vector3[sides];
        // The top corners lie on the unit circle; the bottom ring is scaled to 0.78 and sits at
        // -0.55, so the sides lean inward going down.
        for (int i = 0; i < sides; i++)
        {
            float a = i * Mathf.Pi * 2f / sides;
            top[i] = new Vector3(Mathf.Cos(a), DeckTop, Mathf.Sin(a));
            bottom[i] = new Vector3(Mathf.Cos(a) * 0.78f, -0.55f, Mathf.Sin(a) * 0.78f);
        }
        var hub = new Vector3(0f, DeckTop, 0f);
        var hubBottom = new Vector3(0f, -0.55f, 0f);
        for (int i = 0; i < sides; i++)
        {
            // The modulo wraps the last segment back to corner 0 and closes the ring.
            int j = (i + 1) % sides;
            MeshForge.AddTriOutward(verts, normals, hub, top[i], top[j], Vector3.Up);
            // Corner order j, i is reversed from the top fan, to go with the Down hint for the
            // underside.
            MeshForge.AddTriOutward(verts, normals, hubBottom, bottom[j], bottom[i], Vector3.Down);
            // The side normal points at the segment's mid-angle; for i = 0 that is 22.5°, halfway
            // between corners 0 and 1.
            float a = (i + 0.5f) * Mathf.Pi * 2f / sides;
            var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            MeshForge.AddQuad(verts, normals, top[i], bottom[i], bottom[j], top[j], outward);
        }
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildMote()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddOctahedron(verts, normals, Vector3.Zero, 0.28f);
        return MeshForge.Commit(verts, normals);
    }

    // One bar, unit-size and at the origin.
    public static ArrayMesh BuildRod()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddBox(verts, normals, Vector3.Zero, Vector3.One);
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildDiamond()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddOctahedron(verts, normals, Vector3.Zero, 1f);
        return MeshForge.Commit(verts, normals);
    }

    // The window's frame: four bars around the opening, and the glass that
    // fills it, built as separate meshes.

    public static ArrayMesh BuildWindowFrame()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        // The frame is symmetric about the origin: bars sit at y = ±1.105 and x = ±0.805.
        MeshForge.AddBox(verts, normals, new Vector3(0f, 1.105f, 0f), new Vector3(1.7f, 0.09f, 0.1f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, -1.105f, 0f), new Vector3(1.7f, 0.09f, 0.1f));
        MeshForge.AddBox(verts, normals, new Vector3(-0.805f, 0f, 0f), new Vector3(0.09f, 2.12f, 0.1f));
        MeshForge.AddBox(verts, normals, new Vector3(0.805f, 0f, 0f), new Vector3(0.09f, 2.12f, 0.1f));
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildWindowGlass()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddBox(verts, normals, Vector3.Zero, new Vector3(1.5f, 2.08f, 0.03f));
        // The two small pieces sit at z = -0.04, behind the main pane at z = 0.
        MeshForge.AddBox(verts, normals, new Vector3(0f, -0.18f, -0.04f), new Vector3(0.26f, 0.7f, 0.04f));
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0.36f, -0.04f), new Vector3(0.18f, 0.18f, 0.04f));
        return MeshForge.Commit(verts, normals);
    }

    // A thin upright slit just behind the glass.
    public static ArrayMesh BuildWindowSlit()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        MeshForge.AddBox(verts, normals, new Vector3(0f, 0f, -0.07f), new Vector3(0.05f, 1.55f, 0.04f));
        return MeshForge.Commit(verts, normals);
    }

    /// <summary>
    /// Index 3, or any higher index, reads corner D; triangles only ask for 0 to 2.
    /// </summary>
    private static int CornerId(TileShape tile, int index) => index switch
    {
        0 => tile.A,
        1 => tile.B,
        2 => tile.C,
        _ => tile.D,
    };

    /// <summary>
    /// Same index rule as CornerId, but it returns the corner's x and z position in place of its
    /// id.
    /// </summary>
    private static void Corner(TileShape tile, int index, out float x, out float z)
    {
        switch (index)
        {
            case 0: x = tile.Ax; z = tile.Az; break;
            case 1: x = tile.Bx; z = tile.Bz; break;
            case 2: x = tile.Cx; z = tile.Cz; break;
            default: x = tile.Dx; z = tile.Dz; break;
        }
    }

    // A slab Slab thick, hanging below the lifted deck top.
    private static void AddDeck(List<Vector3> verts, List<Vector3> normals, TileShape tile, float lift)
    {
        // Both faces follow the lift, so a lifted tile moves as a whole block.
        float top = DeckTop + lift, bottom = top - Slab;
        var a0 = new Vector3(tile.Ax, top, tile.Az);
        var b0 = new Vector3(tile.Bx, top, tile.Bz);
        var c0 = new Vector3(tile.Cx, top, tile.Cz);
        if (!tile.Square)
        {
            MeshForge.AddTriOutward(verts, normals, a0, b0, c0, Vector3.Up);
            // The underside lists corners a, c, b, the reverse of the top, to go with the Down
            // hint.
            MeshForge.AddTriOutward(verts, normals, new Vector3(a0.X, bottom, a0.Z), new Vector3(c0.X, bottom, c0.Z),
                new Vector3(b0.X, bottom, b0.Z), Vector3.Down);
        }
        else
        {
            var d0 = new Vector3(tile.Dx, top, tile.Dz);
            MeshForge.AddQuad(verts, normals, a0, b0, c0, d0, Vector3.Up);
            // The square underside likewise runs a, d, c, b, reversing the top quad's order.
            MeshForge.AddQuad(verts, normals, new Vector3(a0.X, bottom, a0.Z), new Vector3(d0.X, bottom, d0.Z),
                new Vector3(c0.X, bottom, c0.Z), new Vector3(b0.X, bottom, b0.Z), Vector3.Down);
        }
    }

    private static void AddWall(List<Vector3> verts, List<Vector3> normals, float ax, float az, float bx, float bz, float ix, float iz, float lift)
    {
        float top = DeckTop + lift, bottom = top - Slab;
        var p = new Vector3(ax, top, az);
        var q = new Vector3(bx, top, bz);
        // The vector from the edge midpoint toward the tile centre is flattened to y = 0, so the
        // negated value is a horizontal normal pointing out of the tile across this edge.
        var inner = new Vector3(ix, top, iz) - (p + q) * 0.5f;
        inner.Y = 0;
        MeshForge.AddQuad(verts, normals, p, q, new Vector3(q.X, bottom, q.Z), new Vector3(p.X, bottom, p.Z), -inner);
    }

    // The shard band: the up and down triangles of a hexagonal grid, each up
    // triangle paired with a down triangle it shares an edge with into a
    // diamond, and one prism stood up from every diamond.
    public static ArrayMesh BuildShards(int rings, float edge, bool pointUp)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var ups = new List<(int I, int J)>();
        var downs = new List<(int I, int J)>();
        // Loop variable i becomes the second axial coordinate and j the first: each stored pair is
        // (j, i).
        for (int i = -rings; i <= rings; i++)
            for (int j = -rings; j <= rings; j++)
            {
                // An up triangle at (I, J) has lattice points (I, J), (I+1, J) and (I, J+1); all
                // three must lie on the hexagon.
                if (OnDeck(j, i, rings) && OnDeck(j + 1, i, rings) && OnDeck(j, i + 1, rings))
                    ups.Add((j, i));
                // A down triangle at (I, J) has points (I+1, J), (I+1, J+1) and (I, J+1). With
                // rings = 1 the 7 lattice points give 3 ups and 3 downs.
                if (OnDeck(j + 1, i, rings) && OnDeck(j + 1, i + 1, rings) && OnDeck(j, i + 1, rings))
                    downs.Add((j, i));
            }
        // partner[k] is an index into downs; a down left unmatched gets no piece.
        var partner = MatchDiamonds(ups, downs);
        for (int k = 0; k < ups.Count; k++)
        {
            var (a, b, c, d) = Diamond(ups[k], downs[partner[k]], edge);
            // pointUp builds the matched up triangle (shared edge plus the up's own corner);
            // otherwise it builds the down triangle (shared edge plus the down's far corner).
            // Because keep is 1, each piece gets only top and bottom faces and no side walls.
            if (pointUp) AddPrism(verts, normals, a, b, c, 1f);
            else AddPrism(verts, normals, a, b, d, 1f);
        }
        return MeshForge.Commit(verts, normals);
    }

    // A hexagonal rim band at the given radius.
    public static ArrayMesh BuildHexRim(float radius)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        for (int i = 0; i < 6; i++)
        {
            // Corner i + 1 for i = 5 is side 6, whose angle of 2π lands on corner 0 and closes the
            // band; the y passed here is replaced by the band's own heights.
            var a = Corner(i, radius, DeckTop);
            var b = Corner(i + 1, radius, DeckTop);
            // Adding the two corners points from the origin toward the edge midpoint, which makes
            // a horizontal outward normal.
            var outward = new Vector3(a.X + b.X, 0f, a.Z + b.Z);
            // The band runs from y = 0.44 to 0.51, just above DeckTop.
            MeshForge.AddQuad(verts, normals,
                new Vector3(a.X, 0.44f, a.Z), new Vector3(b.X, 0.44f, b.Z), new Vector3(b.X, 0.51f, b.Z), new Vector3(a.X, 0.51f, a.Z), outward);
        }
        return MeshForge.Commit(verts, normals);
    }

    // The same band set a little lower.
    public static ArrayMesh BuildHexGhost(float radius)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        for (int i = 0; i < 6; i++)
        {
            var a = Corner(i, radius, DeckTop);
            var b = Corner(i + 1, radius, DeckTop);
            var outward = new Vector3(a.X + b.X, 0f, a.Z + b.Z);
            // Same band shape as the rim, from 0.41 to 0.48.
            MeshForge.AddQuad(verts, normals,
                new Vector3(a.X, 0.41f, a.Z), new Vector3(b.X, 0.41f, b.Z), new Vector3(b.X, 0.48f, b.Z), new Vector3(a.X, 0.48f, a.Z), outward);
        }
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildCore()
    {
        var verts = new List<Vector3>(); var normals = new List<Vector3>();
        // The octahedron's centre is raised above the origin, so the mesh sits off its own pivot.
        MeshForge.AddOctahedron(verts, normals, new Vector3(0f, 1.4699999f, 0f), 0.28f);
        return MeshForge.Commit(verts, normals);
    }

    public static ArrayMesh BuildFilament()
    {
        var verts = new List<Vector3>(); var normals = new List<Vector3>();
        MeshForge.AddOctahedron(verts, normals, Vector3.Zero, 0.22f);
        return MeshForge.Commit(verts, normals);
    }

    // A pyramid at the origin with the given base width and height.
    public static ArrayMesh BuildTooth(float width, float height)
    {
        var verts = new List<Vector3>(); var normals = new List<Vector3>();
        MeshForge.AddPyramid(verts, normals, Vector3.Zero, width, height);
        return MeshForge.Commit(verts, normals);
    }

    /// <summary>
    /// Axial hexagon test. With rings = 2, (2, -2) passes but (2, 1) fails because |2 + 1| = 3.
    /// </summary>
    private static bool OnDeck(int i, int j, int rings) =>
        Math.Abs(i) <= rings && Math.Abs(j) <= rings && Math.Abs(i + j) <= rings;
    /// <summary>
    /// Axial to world: 0.8660254 is √3/2, so (1, 0) maps to (edge, 0, 0) and (0, 1) to (edge/2, 0,
    /// 0.866·edge), both one edge from the origin.
    /// </summary>
    private static Vector3 At(int i, int j, float edge) => new(edge * (i + j * 0.5f), 0f, edge * j * 0.8660254f);

    private static Vector3 Corner(int side, float radius, float y)
    {
        // Side k sits at k·60°, starting on the +x axis.
        float angle = side * Mathf.Pi * 2f / 6f;
        return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
    }

    // Pairs every up triangle with a down triangle sharing one of its edges,
    // by augmenting paths; returns the partner index for each up triangle.
    private static int[] MatchDiamonds(List<(int I, int J)> ups, List<(int I, int J)> downs)
    {
        // adj[i] lists every down sharing an edge with up i; building it compares every up with
        // every down.
        var adj = new List<int>[ups.Count];
        for (int i = 0; i < ups.Count; i++)
        {
            adj[i] = [];
            for (int j = 0; j < downs.Count; j++)
                if (SharesEdge(ups[i], downs[j])) adj[i].Add(j);
        }
        // link[d] holds the up currently matched to down d, or -1 when d is free.
        var link = new int[downs.Count];
        for (int i = 0; i < link.Length; i++) link[i] = -1;
        var result = new int[ups.Count];
        for (int i = 0; i < ups.Count; i++)
        {
            // seen is cleared for each new up, so every augmenting search may visit each down
            // once.
            var seen = new bool[downs.Count];
            // If any up cannot be matched, even after reshuffling earlier pairs, the build stops
            // with an exception and returns no partial mesh.
            if (!Assign(i, seen, link, adj)) throw new InvalidOperationException("shard triangles did not pair into diamonds");
        }
        // Turns the down-to-up links into the up-to-down answer.
        for (int j = 0; j < link.Length; j++) if (link[j] >= 0) result[link[j]] = j;
        return result;
    }

    private static bool Assign(int up, bool[] seen, int[] link, List<int>[] adj)
    {
        foreach (int down in adj[up])
        {
            if (seen[down]) continue;
            seen[down] = true;
            // A down is taken if it is free, or if its current up can be moved to another unseen
            // down; this reshuffle lets earlier pairs change.
            if (link[down] < 0 || Assign(link[down], seen, link, adj))
            {
                link[down] = up;
                return true;
            }
        }
        return false;
    }

    private static bool SharesEdge((int I, int J) up, (int I, int J) down)
    {
        // Same corner layouts as the up and down tests in BuildShards.
        var upCells = new[] { up, (up.I + 1, up.J), (up.I, up.J + 1) };
        var downCells = new[] { (down.I + 1, down.J), (down.I + 1, down.J + 1), (down.I, down.J + 1) };
        int shared = 0;
        foreach (var a in upCells)
        foreach (var b in downCells)
            if (a == b) shared++;
        // Two distinct triangles on the lattice cannot share all three points, so two shared
        // points mean one shared edge.
        return shared >= 2;
    }

    private static (Vector3, Vector3, Vector3, Vector3) Diamond((int I, int J) up, (int I, int J) down, float edge)
    {
        var upCells = new[] { up, (up.I + 1, up.J), (up.I, up.J + 1) };
        (int I, int J) own = default, still = default;
        var sharedCells = new List<(int I, int J)>();
        foreach (var cell in upCells)
        {
            bool shares = false;
            foreach (var other in new[] { (down.I + 1, down.J), (down.I + 1, down.J + 1), (down.I, down.J + 1) })
                if (cell == other) shares = true;
            // sharedCells collects the two corners on the shared edge, and own is the up triangle's
            // remaining corner.
            if (shares) sharedCells.Add(cell); else own = cell;
        }
        foreach (var cell in new[] { (down.I + 1, down.J), (down.I + 1, down.J + 1), (down.I, down.J + 1) })
        {
            bool taken = false;
            foreach (var f in sharedCells) if (f == cell) taken = true;
            if (!taken) still = cell;
        }
        // a0 and a1 are the shared edge, b0 the up's far corner, and c0 the down's far corner,
        // matching the four values returned.
        var a0 = At(sharedCells[0].I, sharedCells[0].J, edge);
        var a1 = At(sharedCells[1].I, sharedCells[1].J, edge);
        var b0 = At(own.I, own.J, edge);
        var c0 = At(still.I, still.J, edge);
        var mid = (a0 + a1 + b0 + c0) * 0.25f;
        // Pulling each corner 4% toward the diamond's centre leaves a small gap between
        // neighbouring pieces.
        Vector3 Shrink(Vector3 p) => mid + (p - mid) * 0.96f;
        return (Shrink(a0), Shrink(a1), Shrink(b0), Shrink(c0));
    }

    // One triangle stood up as a prism from DeckBottom to DeckTop. keep below
    // one shrinks it about its own centroid first and adds its three side walls.
    private static void AddPrism(List<Vector3> verts, List<Vector3> normals, Vector3 a, Vector3 b, Vector3 c, float keep)
    {
        Vector3 Lift(Vector3 p, float y) => new(p.X, y, p.Z);
        var mid = (a + b + c) / 3f;
        // Each side wall faces away from the centroid. The centroid is taken before shrinking, and
        // shrinking about it leaves it in place.
        void Side(Vector3 p, Vector3 q)
        {
            var mid2 = (p + q) * 0.5f;
            var outward = new Vector3(mid2.X - mid.X, 0f, mid2.Z - mid.Z);
            MeshForge.AddQuad(verts, normals, Lift(p, DeckBottom), Lift(q, DeckBottom), Lift(q, DeckTop), Lift(p, DeckTop), outward);
        }
        // With keep = 1 these lines leave the corners where they were.
        a = mid + (a - mid) * keep;
        b = mid + (b - mid) * keep;
        c = mid + (c - mid) * keep;
        MeshForge.AddTriOutward(verts, normals, Lift(a, DeckTop), Lift(b, DeckTop), Lift(c, DeckTop), Vector3.Up);
        // The bottom cap reverses the corner order to go with the Down hint.
        MeshForge.AddTriOutward(verts, normals, Lift(a, DeckBottom), Lift(c, DeckBottom), Lift(b, DeckBottom), Vector3.Down);
        // The 0.999 threshold adds side walls only to shrunken triangles; a full-size one gets
        // just its two caps.
        if (keep < 0.999f)
        {
            Side(a, b); Side(b, c); Side(c, a);
        }
    }
}
