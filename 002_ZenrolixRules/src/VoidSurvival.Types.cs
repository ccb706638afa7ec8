/*
 * Holds the value types behind the hull and the survivor record. Vert is a lattice point whose
 * four integers World turns into plane coordinates, and it is compared by value so it can key the
 * vertex index. Tile names its corners by index into the vertex list, and Body carries one
 * survivor's position, health and raising state.
 */
using System;

namespace Zenrolix.Rules;

public sealed partial class VoidSurvival
{
    /// <summary>
    /// Equality and the hash use all four coordinates, which _index relies on to intern each point
    /// once. Plus and minus act on each coordinate, giving the edge vectors the rotations turn.
    /// </summary>
    private readonly struct Vert : IEquatable<Vert>
    {
        public Vert(int m, int n, int p, int q)
        {
            M = m;
            N = n;
            P = p;
            Q = q;
        }

        public int M { get; }
        public int N { get; }
        public int P { get; }
        public int Q { get; }

        public bool Equals(Vert other) => M == other.M && N == other.N && P == other.P && Q == other.Q;

        public override bool Equals(object? obj) => obj is Vert other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(M, N, P, Q);

        public static Vert operator +(Vert a, Vert b) => new Vert(a.M + b.M, a.N + b.N, a.P + b.P, a.Q + b.Q);

        public static Vert operator -(Vert a, Vert b) => new Vert(a.M - b.M, a.N - b.N, a.P - b.P, a.Q - b.Q);
    }

    /// <summary>
    /// Triangles leave D at -1 and Count at 3, so loops bounded by Count never reach D for them.
    /// </summary>
    private readonly struct Tile
    {
        public Tile(bool square, int a, int b, int c, int d)
        {
            Square = square;
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public bool Square { get; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public int Count => Square ? 4 : 3;

        public int At(int index) => index switch
        {
            0 => A,
            1 => B,
            2 => C,
            _ => D,
        };
    }

    public sealed class Body
    {
        /// <summary>
        /// Per-step bookkeeping read by AdvanceBody. None of it is saved.
        /// </summary>
        internal bool Moved;
        internal float MoveDebt;
        internal float HungerClock;

        internal Body(int id, float x, float z)
        {
            Id = id;
            X = x;
            Z = z;
            Health = MaxHealth;
        }

        public int Id { get; }
        public float X { get; internal set; }
        public float Z { get; internal set; }
        public int Health { get; internal set; }
        public bool Landed { get; set; }
        public bool Adrift { get; set; }
        public float Exposure { get; internal set; }
        public bool Diving { get; internal set; }
        public float Faded { get; internal set; }
        /// <summary>
        /// Gone is derived from health, so setting Health above zero is what revives a body.
        /// </summary>
        public bool Gone => Health <= 0;

        /// <summary>
        /// Who is raising this body, if anyone: 0 is nobody, -1 is the beast's own
        /// working, and any other value is the Id of the survivor doing it.
        /// </summary>
        public int RaisedBy { get; internal set; }

        /// <summary>How long the current raising has been going on.</summary>
        public float Raising { get; internal set; }

        /// <summary>Whether the full three-second raising has actually been seen.</summary>
        public bool WasRaised { get; internal set; }
    }
}
