/*
 * Draws a slowly turning four-dimensional cube as 32 thin coloured rods in a single MultiMesh. The
 * 16 corners and the edge pairs are built once and shared by all instances; _Ready creates the rod
 * mesh and an unshaded material, and each frame _Process advances a clock and calls Fold. Fold
 * rotates every corner in 4D by angles taken from that clock, projects it to 3D by dividing by its
 * distance from a viewpoint on the W axis, and places and colours one rod per edge.
 */
using Godot;

namespace Zenrolix
{
    public partial class Hypercube : MultiMeshInstance3D
    {
        public Color Near { get; set; } = new Color(1.00f, 0.45f, 0.80f, 1.0f);
        public Color Far  { get; set; } = new Color(0.35f, 0.90f, 1.00f, 1.0f);
        /// <summary>
        /// Multiplies real seconds in _Process, and so sets the rate of all three rotation angles.
        /// </summary>
        public float Speed { get; set; } = 0.25f;
        /// <summary>
        /// Only read in _Ready when the cylinder mesh is built, so changing it later does not
        /// resize the rods.
        /// </summary>
        public float RodRadius { get; set; } = 0.035f;
        /// <summary>
        /// W position of the projection viewpoint; corners stay within length 2 under rotation, so
        /// any value above 2 keeps the divisor in Fold positive.
        /// </summary>
        public float Eye4 { get; set; } = 4.5f;

        private static readonly Vector4[] Corners = BuildCorners();
        private static readonly (int, int)[] Edges = BuildEdges();

        private float _clock;

        public override void _Ready()
        {
            CastShadow = ShadowCastingSetting.Off;
            // Properties are set in the order written, so the transform format and colour flag are
            // in place before InstanceCount allocates one slot per edge.
            Multimesh = new MultiMesh {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = new CylinderMesh {
                    TopRadius = RodRadius, BottomRadius = RodRadius,
                    Height = 1, RadialSegments = 6, Rings = 1
                },
                InstanceCount = Edges.Length
            };
            // Runs once here so the rods are placed before the first frame is drawn.
            Fold();
            var material = new StandardMaterial3D();
            material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            // Lets the per-instance colours set in Fold show as the rod colour.
            material.VertexColorUseAsAlbedo = true;
            MaterialOverride = material;
        }

        public override void _Process(double delta)
        {
            _clock += (float)delta * Speed;
            Fold();
        }

        // Rotate four dimensions about three planes, then let the far eye
        // squash the fourth coordinate into a third. That is the Schlegel shadow.
        private void Fold()
        {
            var folded = new Vector3[Corners.Length];
            var hidden = new float[Corners.Length];
            // The three planes turn at rates 1, 0.7 and 0.31 so the motion does not repeat
            // quickly.
            float a = _clock, b = _clock * 0.7f, c = _clock * 0.31f;
            for (int i = 0; i < Corners.Length; i++)
            {
                var p = Corners[i];
                float x = p.X, y = p.Y;
                p.X = x * Mathf.Cos(a) - p.W * Mathf.Sin(a);
                p.W = x * Mathf.Sin(a) + p.W * Mathf.Cos(a);
                // Each rotation reads the values written by the one before it, so y and z are
                // reloaded from p here and the order of the three planes matters.
                y = p.Y; float z = p.Z;
                p.Y = y * Mathf.Cos(b) - z * Mathf.Sin(b);
                p.Z = y * Mathf.Sin(b) + z * Mathf.Cos(b);
                z = p.Z; float w = p.W;
                p.Z = z * Mathf.Cos(c) - w * Mathf.Sin(c);
                p.W = z * Mathf.Sin(c) + w * Mathf.Cos(c);

                float lift = 1.0f / (Eye4 - p.W);
                // Example: a corner at W = 2 with Eye4 = 4.5 is scaled by 2.2 / 2.5 = 0.88.
                folded[i] = new Vector3(p.X, p.Y, p.Z) * lift * 2.2f;
                hidden[i] = p.W;
            }

            for (int e = 0; e < Edges.Length; e++)
            {
                var (first, second) = Edges[e];
                // Farther in the fourth dimension pushes an edge toward the Far
                // colour; nearness pulls it toward the Near colour.
                float sink = (hidden[first] + hidden[second]) * 0.5f;
                // Example: sink = 0 gives t = 0.5, halfway between the two colours; sink of 1 or
                // more gives Near.
                var color = Far.Lerp(Near, Mathf.Clamp(sink * 0.5f + 0.5f, 0.0f, 1.0f));
                Vector3 from = folded[first], to = folded[second], span = to - from;
                // The floor keeps the division on the next line from producing NaN when two
                // projected corners coincide.
                float length = Mathf.Max(0.0001f, span.Length());
                Vector3 along = span / length;
                // A cylinder stands on +Y. Build a frame around its actual span.
                Vector3 reference = Mathf.Abs(along.Dot(Vector3.Forward)) > 0.95f
                    ? Vector3.Right : Vector3.Forward;
                Vector3 across = along.Cross(reference);
                Vector3 x = across.Normalized(), z = x.Cross(along).Normalized();
                // The unit-height cylinder is centred on its origin, so scaling its Y axis by the
                // span length and placing it at the midpoint makes it run from one corner to the
                // other.
                Multimesh.SetInstanceTransform(e, new Transform3D(new Basis(x, along * length, z), (from + to) * 0.5f));
                Multimesh.SetInstanceColor(e, color);
            }
        }

        private static Vector4[] BuildCorners()
        {
            var corners = new Vector4[16];
            // Bit k of the index picks -1 or +1 for coordinate k; index 5 becomes (1, -1, 1, -1).
            for (int i = 0; i < 16; i++)
                corners[i] = new Vector4((i & 1) == 0 ? -1f : 1f,
                                         (i & 2) == 0 ? -1f : 1f,
                                         (i & 4) == 0 ? -1f : 1f,
                                         (i & 8) == 0 ? -1f : 1f);
            return corners;
        }

        // Two corners share an edge when they differ in exactly one coordinate.
        private static (int, int)[] BuildEdges()
        {
            var edges = new System.Collections.Generic.List<(int, int)>();
            for (int i = 0; i < 16; i++)
                for (int j = i + 1; j < 16; j++)
                    if (((i ^ j) & (i ^ j) - 1) == 0)
                        edges.Add((i, j));
            return edges.ToArray();
        }
    }
}
