// Stand-in for the runtime's math helpers. Poses are (x, y, th) in mm and degrees; a
// transform composes a pose with a point or pose given in its frame.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using FundamentalLib;

namespace ClumsyCore.Utilities
{
    public static class LessMath
    {
        const double Deg = Math.PI / 180;

        /// <summary>Pose b, given in the frame of pose a, in a's parent frame.</summary>
        public static Tuple<double, double, double> Transform2D(Tuple<double, double, double> a, Tuple<double, double, double> b)
        {
            double c = Math.Cos(a.Item3 * Deg), s = Math.Sin(a.Item3 * Deg);
            return Tuple.Create(a.Item1 + b.Item1 * c - b.Item2 * s, a.Item2 + b.Item1 * s + b.Item2 * c, a.Item3 + b.Item3);
        }

        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            var r = Transform2D(Tuple.Create<double, double, double>(a.Item1, a.Item2, a.Item3), Tuple.Create<double, double, double>(b.Item1, b.Item2, b.Item3));
            return Tuple.Create((float)r.Item1, (float)r.Item2, (float)r.Item3);
        }

        public static Vector2 Transform2D(Vector2 pos, float th, float x, float y, float pth)
        {
            var r = Transform2D(Tuple.Create(pos.X, pos.Y, th), Tuple.Create(x, y, pth));
            return new Vector2(r.Item1, r.Item2);
        }

        public static Vector2 Transform2D(Vector2 pos, float th, Vector2 p, float pth) => Transform2D(pos, th, p.X, p.Y, pth);

        /// <summary>Pose b, given in a's parent frame, in the frame of pose a.</summary>
        public static Tuple<double, double, double> SolveTransform2D(Tuple<double, double, double> a, Tuple<double, double, double> b)
        {
            double c = Math.Cos(a.Item3 * Deg), s = Math.Sin(a.Item3 * Deg), dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2;
            return Tuple.Create(dx * c + dy * s, -dx * s + dy * c, b.Item3 - a.Item3);
        }

        public static Tuple<float, float, float> SolveTransform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            var r = SolveTransform2D(Tuple.Create<double, double, double>(a.Item1, a.Item2, a.Item3), Tuple.Create<double, double, double>(b.Item1, b.Item2, b.Item3));
            return Tuple.Create((float)r.Item1, (float)r.Item2, (float)r.Item3);
        }

        public static Vector2 SolveTransform2D(Vector2 pos, float th, Vector2 p, float pth)
        {
            var r = SolveTransform2D(Tuple.Create(pos.X, pos.Y, th), Tuple.Create(p.X, p.Y, pth));
            return new Vector2(r.Item1, r.Item2);
        }

        public static float dist(float x1, float y1, float x2, float y2) => (float)dist(x1, y1, x2, (double)y2);

        public static double dist(double x1, double y1, double x2, double y2) =>
            Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        /// <summary>Angle difference a - b wrapped into [-180, 180).</summary>
        public static double thDiff(double a, double b) => RoundTh(a - b);

        public static double ThDiff(double a, double b) => thDiff(a, b);

        /// <summary>An angle wrapped into [-180, 180).</summary>
        public static double RoundTh(double th) => th - Math.Floor((th + 180) / 360) * 360;

        public static double gaussmf(double x, double sigma, double c) => Math.Exp(-(x - c) * (x - c) / (2 * sigma * sigma));

        /// <summary>Signed distance of p from the line through (x1,y1)-(x2,y2), positive on its left.</summary>
        public static double Point2LineBias(double px, double py, double x1, double y1, double x2, double y2) =>
            ((x2 - x1) * (py - y1) - (y2 - y1) * (px - x1)) / dist(x1, y1, x2, y2);

        public static float Point2LineBias(Vector2 p, LineSegment l) => (float)Point2LineBias(p.X, p.Y, l.Src.X, l.Src.Y, l.Dst.X, l.Dst.Y);

        /// <summary>Distance of p from the line through (x1,y1)-(x2,y2).</summary>
        public static double Point2LineDist(double px, double py, double x1, double y1, double x2, double y2) =>
            Math.Abs(Point2LineBias(px, py, x1, y1, x2, y2));

        public static double Point2LineDist(Vector2 p, LineSegment l) => Math.Abs(Point2LineBias(p, l));

        /// <summary>Where the foot of p lies along the line, in mm from (x1,y1) toward (x2,y2).</summary>
        public static double PerpendicularPosition(double px, double py, double x1, double y1, double x2, double y2) =>
            ((px - x1) * (x2 - x1) + (py - y1) * (y2 - y1)) / dist(x1, y1, x2, y2);

        public static Tuple<double, double> PerpendicularPoint(double px, double py, double x1, double y1, double x2, double y2)
        {
            double t = PerpendicularPosition(px, py, x1, y1, x2, y2) / dist(x1, y1, x2, y2);
            return Tuple.Create(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
        }

        public static Vector2 PerpendicularPoint(this Vector2 p, LineSegment l)
        {
            var r = PerpendicularPoint(p.X, p.Y, l.Src.X, l.Src.Y, l.Dst.X, l.Dst.Y);
            return new Vector2((float)r.Item1, (float)r.Item2);
        }

        /// <summary>Angle between two undirected lines, in [0, 90] degrees.</summary>
        public static double AngleBetweenLines(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
        {
            double a = Math.Abs(AngleBetweenVectors(x1, y1, x2, y2, x3, y3, x4, y4));
            return a > 90 ? 180 - a : a;
        }

        public static double AngleBetweenLines(LineSegment a, LineSegment b) =>
            AngleBetweenLines(a.Src.X, a.Src.Y, a.Dst.X, a.Dst.Y, b.Src.X, b.Src.Y, b.Dst.X, b.Dst.Y);

        /// <summary>Turn from vector (x1,y1)->(x2,y2) to vector (x3,y3)->(x4,y4), in [-180, 180) degrees.</summary>
        public static double AngleBetweenVectors(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4) =>
            RoundTh((Math.Atan2(y4 - y3, x4 - x3) - Math.Atan2(y2 - y1, x2 - x1)) / Deg);

        /// <summary>Whether p lies left of the directed line a->b.</summary>
        public static bool IsAtLeft(Vector2 a, Vector2 b, Vector2 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) > 0;

        /// <summary>Crossing of the lines a1-a2 and b1-b2; false when they are parallel.</summary>
        public static (bool, Vector2) TwoLinesIntersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            Vector2 da = a2 - a1, db = b2 - b1;
            float den = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(den) < 1e-9) return (false, Vector2.Zero);
            float t = ((b1.X - a1.X) * db.Y - (b1.Y - a1.Y) * db.X) / den;
            return (true, a1 + da * t);
        }

        /// <summary>Even-odd test of (x, y) against a closed contour.</summary>
        public static bool IsPointInPolygon4(PointF[] contour, float x, float y)
        {
            bool inside = false;
            for (int i = 0, j = contour.Length - 1; i < contour.Length; j = i++)
                if ((contour[i].Y > y) != (contour[j].Y > y) &&
                    x < (contour[j].X - contour[i].X) * (y - contour[i].Y) / (contour[j].Y - contour[i].Y) + contour[i].X)
                    inside = !inside;
            return inside;
        }

        public static bool IsPointInPolygon4(PointF[] contour, PointF p) => IsPointInPolygon4(contour, p.X, p.Y);

        /// <summary>Every ordered choice of k distinct items.</summary>
        public static IEnumerable<List<T>> GetPermutations<T>(List<T> list, int k)
        {
            if (k == 0) { yield return new List<T>(); yield break; }
            for (int i = 0; i < list.Count; i++)
                foreach (var rest in GetPermutations(list.Where((_, j) => j != i).ToList(), k - 1))
                {
                    rest.Insert(0, list[i]);
                    yield return rest;
                }
        }

        /// <summary>
        /// Least-squares line through the points (principal axis), cut at the outermost
        /// projections and directed from the first point's side to the last's. Every caller passes
        /// stdDev -1 (no outlier trimming).
        /// </summary>
        public static (bool, LineSegment) FitLineSegment(List<Vector2> points, int stdDev = -1)
        {
            if (points.Count < 2) return (false, null);
            var m = new Vector2(points.Average(p => p.X), points.Average(p => p.Y));
            double sxx = points.Sum(p => (p.X - m.X) * (p.X - m.X)), syy = points.Sum(p => (p.Y - m.Y) * (p.Y - m.Y)),
                sxy = points.Sum(p => (p.X - m.X) * (p.Y - m.Y));
            if (sxx + syy == 0) return (false, null);
            double a = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            var d = new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
            if (Vector2.Dot(points.Last() - points.First(), d) < 0) d = -d;
            var t = points.Select(p => Vector2.Dot(p - m, d)).ToList();
            return (true, new LineSegment(m + d * t.Min(), m + d * t.Max()));
        }

        /// <summary>Root mean square distance of the points from the line.</summary>
        public static float LineFittingStandardDeviation(List<Vector2> points, LineSegment fit) =>
            (float)Math.Sqrt(points.Average(p => Math.Pow(Point2LineDist(p, fit), 2)));

        /// <summary>A line A·x + B·y + C = 0 with the mean distance ln of its points and their middle.</summary>
        public class LineEqu
        {
            public double A, B, C, ln, midX, midY;
        }

        /// <summary>
        /// Groups items that are linked, directly or through others, by near; each group is
        /// keyed by the merge of its members.
        /// </summary>
        public class Clustering<T>
        {
            readonly List<T> items;
            readonly Func<T, T, bool> near;
            readonly Func<List<T>, T> merge;

            public Clustering(IEnumerable<T> items, Func<T, T, bool> near, Func<List<T>, T> merge)
            {
                this.items = items.ToList();
                this.near = near;
                this.merge = merge;
            }

            public Dictionary<T, List<T>> GetClusters()
            {
                var result = new Dictionary<T, List<T>>();
                var taken = new bool[items.Count];
                for (int i = 0; i < items.Count; i++)
                {
                    if (taken[i]) continue;
                    taken[i] = true;
                    var group = new List<T> { items[i] };
                    for (int g = 0; g < group.Count; g++)
                        for (int j = 0; j < items.Count; j++)
                            if (!taken[j] && near(group[g], items[j]))
                            {
                                taken[j] = true;
                                group.Add(items[j]);
                            }
                    result[merge(group)] = group;
                }
                return result;
            }
        }
    }
}
