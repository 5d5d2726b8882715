/*
 * Immutable 2D vector with arithmetic operators and two intersection tests built on the 2D cross
 * product. Each test returns a tuple of nulls when there is no hit.
 */
using System;

namespace OSM2Airport
{
    public record Vector2(double X, double Y)
    {
        /// <summary>
        /// Casts a ray from a at angle theta against segment cd. Here s is the distance along the
        /// unit direction and t is the fraction along cd. Near-parallel lines, hits behind a, or
        /// hits past either end of cd return nulls.
        /// </summary>
        public static (Vector2?,double?,Vector2?) RaySegmentIntersection(Vector2 a, double theta, Vector2 c, Vector2 d)
        {
            var b = new Vector2(Math.Cos(theta), Math.Sin(theta));
            var e = d - c;
            var cross = Cross(b, e);
            if (Math.Abs(cross) < 0.0001)
            {
                return (null,null,null);
            }
            var s = Cross(c - a, e) / cross;
            var t = Cross(c - a, b) / cross;
            if (s <0|| t < 0 || t > 1)
            {
                return (null, null, null);
            }
            var contact = a + s * b;
            return (contact,s,b);
        }
        /// <summary>
        /// Solves a + t·ab = c + u·cd, requiring both t and u to lie in 0..1. Segments (0,0)-(2,0)
        /// and (1,-1)-(1,1) give t = u = 0.5, contact (1,0), and distances of 1 from a and 1 from
        /// c.
        /// </summary>
        public static (Vector2?, double?, double?) SegmentIntersection(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            if (a == null || b == null || c == null || d == null) return (null, null, null);
            var ab = b - a;
            var cd = d - c;
            var cross = Cross(ab,cd);
            if (Math.Abs(cross) < 0.0001)
            {
                return (null, null, null);
            }
            var t = Cross(c - a, cd) / cross;
            var u = Cross(c - a, ab) / cross;
            if (u < 0 || u > 1 || t < 0 || t > 1)
            {
                return (null, null, null);
            }
            var contact = a + t * ab;
            return (contact, t*ab.Length(), u*cd.Length());
        }
        public static double Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }
        public double Length() { return Math.Sqrt(X * X + Y * Y); }
        public Vector2 FlipY() { return new Vector2(X, -Y); }
        public static double Dot(Vector2 a, Vector2 b) { return a.X * b.X + a.Y * b.Y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator *(Vector2 a, double d) {  return new Vector2(a.X * d, a.Y * d); }
        public static Vector2 operator *(double d, Vector2 a) { return new Vector2(a.X * d, a.Y * d); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        override public string ToString() { return "(" + X + ", " + Y + ")"; }
    }

}
