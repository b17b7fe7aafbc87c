/*
 * Finds right-angle corners in the latest scan of a named lidar and turns the chosen one into an
 * approach segment. DetectCorner slides over the angle-filtered points, grows two arms outward
 * from each candidate point, fits each arm with CalcLine and keeps straight, nearly perpendicular
 * pairs as corners with their arm directions. It then keeps corners with an arm near the approxTh
 * direction, takes the one nearest the sensor origin, and builds the segment on the arm less
 * aligned with the given direction.
 */
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Lidar2DStat = ClumsyCore.Sensors.Lidar.Lidar2DStat;
using Lidar2D = ClumsyCore.Sensors.Lidar.Lidar2D;
using LidarPoint2D = ClumsyCore.Sensors.Lidar.LidarPoint2D;
using static ClumsyCore.Utilities.LessMath;
using ClumsyCore.Configuration;

namespace ClumsyDance.ClumsyDance.Detectors
{
    class LidarDetectCorner
    {
        /// <summary>
        /// Number of points taken on each side of a candidate point; this many points at each end
        /// of the scan are never candidates.
        /// </summary>
        public int scope = 200;
        public double thresDist = 1000;
        /// <summary>
        /// Largest mean perpendicular residual allowed for either fitted arm.
        /// </summary>
        public double thres = 150;
        /// <summary>
        /// Largest absolute cosine between the arm normals; 0.06 accepts about 86.6 to 93.4 degrees
        /// between the arms.
        /// </summary>
        public double pThres = 0.06;

        /// <summary>
        /// Bounds on a point's th, both exclusive.
        /// </summary>
        public int stTh = 0;
        public int endTh = 180;

        /// <summary>
        /// Angle in degrees of the direction that at least one arm must lie within 60 degrees of;
        /// 90 gives (0, 1).
        /// </summary>
        public float approxTh = 90;
        public double tray_st = -1000;

        /// <summary>
        /// Consecutive rejected points after which an arm stops growing.
        /// </summary>
        public int seqMax = 20;
        
        public string lidarName = "stackerlidar";
        public float tray_sz = 1000;
        
        /// <summary>
        /// Intersection point, unit arm directions pointing from the corner toward each arm's
        /// points, and the worse of the two fit residuals.
        /// </summary>
        class pCorner
        {
            public double dx1, dx2, dy1, dy2;
            public double x, y;
            public double ln;
        }

        public LineSegment DetectCorner(double dirX,double dirY)
        {
            var lidar= conf.layout.FindByName<Lidar2D>(lidarName);
            if (lidar == null) throw new Exception($"No lidar {lidarName}");
            var stat = (Lidar2DStat)lidar.getStatus();
            var points = stat.lastFrame.Where(p => p.th > stTh && p.th < endTh).ToArray();
            var corners = new List<pCorner>();
            for(int i=scope; i<points.Length-scope;i++)
            {
                var p = points[i];
                // seg1 is reversed so that both arms are walked outward from point i; points with
                // range 100 or less are dropped.
                var seg1 = points.Skip(i - scope).Take(scope).Where(q=>q.d>100).Reverse().ToArray();
                var seg2 = points.Skip(i).Take(scope).Where(q=>q.d>100).ToArray();

                int bad = 0;
                // At least 20 points per arm also keeps index 10 valid below.
                if (seg1.Length < 20 || seg2.Length < 20)
                    continue;

                List<LidarPoint2D> tls1 = new List<LidarPoint2D>();
                tls1.AddRange(seg1.Take(10));
                // The first ten points are taken as they are; later points join only if their
                // range is within 300 of the last accepted one and they lie within thresDist of p.
                var lastDist = seg1[10].d;
                for (int j = 10; j < seg1.Count(); j++)
                {
                    if (Math.Abs(seg1[j].d - lastDist) > 300||Dist(p.x,p.y,seg1[j].x,seg1[j].y)>thresDist)
                    {
                        bad++;
                        // More than seqMax consecutive rejects end the arm; an accepted point
                        // resets the count.
                        if (bad > seqMax)
                        {                            
                            break;
                        }

                    }
                    else
                    {
                        bad = 0;
                        lastDist = seg1[j].d;
                        tls1.Add(seg1[j]);
                    }
                }
                List<LidarPoint2D> tls2 = new List<LidarPoint2D>();
                tls2.AddRange(seg2.Take(10));
                lastDist = seg2[10].d;
                for (int j = 10; j < seg2.Count(); j++)
                {
                    if (Math.Abs(seg2[j].d - lastDist) > 300 || Dist(p.x, p.y, seg2[j].x, seg2[j].y) > thresDist)
                    {
                        bad++;
                        if (bad > seqMax)
                        {
                            break;
                        }
                    }
                    else
                    {
                        bad = 0;
                        lastDist= seg2[j].d;
                        tls2.Add(seg2[j]);
                    }
                }
                if (tls1.Count < 15 || tls2.Count < 15) continue;
                var line1 = CalcLine(tls1);//A,B,C
                var line2 = CalcLine(tls2);//A,B,C

                if (line1.ln > thres || line2.ln >= thres)
                    continue;
                // CalcLine returns unit normals, so this dot product is the cosine between the
                // lines.
                if (Math.Abs(line2.A * line1.A + line2.B * line1.B) >= pThres)
                    continue;
                // Cramer's rule on A·x + B·y + C = 0 for both lines; near-perpendicular lines keep
                // the determinant away from zero.
                double x = (line2.C * line1.B - line1.C * line2.B) / (line1.A * line2.B - line2.A * line1.B);
                double y = (line1.A * line2.C - line2.A * line1.C) / (line1.B * line2.A - line1.A * line2.B);

                // (-B, A) runs along the line; its sign is set so it points from the corner toward
                // the arm's centroid, testing the larger component to avoid dividing by a
                // near-zero one.
                bool dir2 = Math.Abs(line2.B) > Math.Abs(line2.A) ? (line2.midX - x) / -line2.B > 0 : (line2.midY - y) / line2.A > 0;
                double dx2 = dir2 ? -line2.B : line2.B;
                double dy2 = dir2 ? line2.A : -line2.A;

                bool dir1 = Math.Abs(line1.B) > Math.Abs(line1.A) ? (line1.midX - x) / -line1.B > 0 : (line1.midY - y) / line1.A > 0;
                double dx1 = dir1 ? -line1.B : line1.B;
                double dy1 = dir1 ? line1.A : -line1.A;
                // Arms are stored crossed: dx1/dy1 come from line2 and dx2/dy2 from line1.
                corners.Add(new pCorner() { dx1=dx2,dx2=dx1,dy1=dy2,dy2=dy1,  x=x,y=y ,ln= Math.Max(line2.ln,line1.ln)});
            }

            if (corners.Count() == 0)
            {
                Console.WriteLine("nop");
                return null;
            }

            double best = double.MaxValue;
            int bestId = -1;

            var bAng = Math.Cos(approxTh / 180 * Math.PI);
            var bAng2 = Math.Sin(approxTh / 180 * Math.PI);
            for (int i = 0; i < corners.Count(); i++)
            {
                var corner = corners[i];
                
                var leng = Math.Sqrt(corner.x * corner.x + corner.y * corner.y);
                // Skipped unless an arm has a dot product of at least 0.5 with the approxTh
                // direction; if every corner is skipped, there is no corner to give.
                if (Math.Max(corner.dx1 * bAng + corner.dy1 * bAng2,corner.dx2*bAng+corner.dy2*bAng2) < 0.5)
                    continue;
                if (leng < best)
                {
                    best = leng;
                    bestId = i;
                }
            }
            Console.WriteLine($"{bestId}");
            if (bestId < 0) return null;

            var sel = corners[bestId];
            // When arm 1 is more parallel to (dirX, dirY), the segment is built on arm 2.
            bool which1 = Math.Abs(sel.dx1 * dirX + sel.dy1 * dirY) > Math.Abs(sel.dx2 * dirX + sel.dy2 * dirY);

            float tx1,ty1,tx2,ty2;
            if (which1)
            {
                // Ends at the arm's midpoint and starts tray_st along the normal (dy, -dx); corner
                // (0, 2000), arm (1, 0), tray_sz 1000, tray_st -1000 give start (500, 3000) and
                // end (500, 2000).
                tx1 = (float)(sel.x + sel.dx2 * 0.5 * tray_sz + sel.dy2 * tray_st);
                ty1 = (float)(sel.y + sel.dy2 * 0.5 * tray_sz - sel.dx2 * tray_st);

                tx2 =(float)(sel.x + sel.dx2 * 0.5 * tray_sz );
                ty2 = (float)(sel.y + sel.dy2 * 0.5 * tray_sz );
            }
            else
            {
                tx1 = (float)(sel.x + sel.dx1 * 0.5 * tray_sz + sel.dy1 * tray_st);
                ty1 = (float)(sel.y + sel.dy1 * 0.5 * tray_sz - sel.dx1 * tray_st);
                tx2 = (float)(sel.x + sel.dx1 * 0.5 * tray_sz );
                ty2 = (float)(sel.y + sel.dy1 * 0.5 * tray_sz );
            }
            return new LineSegment(new Vector2(tx1, ty1), new Vector2(tx2, ty2));
        }

        private double Dist(double x1,double y1,double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }
        /// <summary>
        /// Total least squares fit: the line passes through the centroid along the principal
        /// eigenvector of the point covariance.
        /// </summary>
        private LessMath.LineEqu CalcLine(IEnumerable<LidarPoint2D> tls)
        {
            var points = tls as LidarPoint2D[] ?? tls.ToArray();

            float avgX = points.Average(f => f.x);
            float avgY = points.Average(f => f.y);
            float avgXX = points.Average(f => f.x * f.x);
            float avgXY = points.Average(f => f.x * f.y);
            float avgYY = points.Average(f => f.y * f.y);
            float sXX = avgXX - avgX * avgX;
            float sXY = avgXY - avgX * avgY;
            float sYY = avgYY - avgY * avgY;

            // lambda1 is twice the larger eigenvalue of [[sXX, sXY], [sXY, sYY]].
            var b1 = Math.Sqrt((sXX - sYY) * (sXX - sYY) + 4 * sXY * sXY);
            var lambda1 = sXX + sYY + b1;
            var lambda2 = sXX + sYY - b1;
            double lx, ly;
            // Either row of (S - λI)v = 0 yields the eigenvector; the row with the larger diagonal
            // term is used so the vector does not shrink toward zero.
            if (Math.Abs(sXX - lambda1 / 2) > Math.Abs(sYY - lambda1 / 2))
            {
                ly = lambda1 / 2 - sXX;
                lx = sXY;
            }
            else
            {
                lx = lambda1 / 2 - sYY;
                ly = sXY;
            }
            var l2 = Math.Sqrt(lx * lx + ly * ly);
            lx /= l2;
            ly /= l2;
            // The normal (A, B) is the unit direction rotated by -90 degrees, C puts the centroid
            // on the line, and ln is the mean absolute point-to-line distance.
            var A = ly;
            var B = -lx;
            var C = lx * avgY - ly * avgX;
            var dual = Math.Sqrt(A * A + B * B);
            return new LessMath.LineEqu() { A = A, B = B, C = C, ln = points.Average(p => Math.Abs(p.x * A + p.y * B + C) / dual), midX=avgX,midY=avgY };
        }
    }
}
