// Stand-in for the runtime's geometry library: a line segment in mm, kept in 3D so that a
// detector can carry a height in Z; the 2D ends are its X and Y.
using System;
using System.Numerics;

namespace FundamentalLib
{
    public class LineSegment
    {
        public Vector3 Src3D, Dst3D;

        public Vector2 Src
        {
            get => new Vector2(Src3D.X, Src3D.Y);
            set => Src3D = new Vector3(value, Src3D.Z);
        }

        public Vector2 Dst
        {
            get => new Vector2(Dst3D.X, Dst3D.Y);
            set => Dst3D = new Vector3(value, Dst3D.Z);
        }

        public LineSegment() { }

        public LineSegment(Vector3 src, Vector3 dst)
        {
            Src3D = src;
            Dst3D = dst;
        }

        public LineSegment(Vector2 src, Vector2 dst) : this(new Vector3(src, 0), new Vector3(dst, 0)) { }

        public LineSegment(double x1, double y1, double x2, double y2) : this(new Vector2((float)x1, (float)y1), new Vector2((float)x2, (float)y2)) { }

        public float Length() => Vector2.Distance(Src, Dst);

        /// <summary>Heading from Src to Dst in degrees, in (-180, 180].</summary>
        public float Angle() => (float)(Math.Atan2(Dst.Y - Src.Y, Dst.X - Src.X) / Math.PI * 180);
    }
}
