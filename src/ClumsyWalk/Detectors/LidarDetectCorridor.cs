/*
 * Finds the corridor centre line in the latest frame of a named 2D lidar. GetCorridor turns the
 * robot heading into a 5000-long ray from its last location and moves that ray into the lidar
 * frame. It splits the scan points by which side of the ray they fall on and fits lines to each
 * side with LineDetector.GetLineRANSAC. Left and right lines that are nearly parallel and about
 * corridorWidth apart are paired and their endpoints averaged. The midline is turned to point
 * along the heading and returned in the robot frame; an optional Painter is cleared first and then
 * gets world-frame drawings of each stage.
 */
using ClumsyCore.Configuration;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LidarDetectCorridor
    {
        /// <summary>
        /// Returns null when no wall pair matches; otherwise a segment whose ends are in the robot
        /// frame. corridorWidth is in the same units as the scan points and the 50 tolerance below.
        /// The lidar pose comes from conf.layout and the robot pose from
        /// DetourInterface.lastLocation.
        /// </summary>
        public static LineSegment GetCorridor(string lidarName, float corridorWidth, Painter painter = null)
        {
            if (painter != null)
                painter.Clear();

            var lid = conf.layout.FindByName<Lidar2D>(lidarName);
            var loc = DetourInterface.lastLocation;
            // World pose of the lidar: the robot pose composed with the lidar mount pose. It moves
            // lidar-frame points to world for drawing and, through SolveTransform2D, moves world
            // points into the lidar frame.
            var globalPos = LessMath.Transform2D(Tuple.Create(loc.x, loc.y, loc.th), Tuple.Create(lid.x + 0d, lid.y + 0d, lid.th + 0d));
            // The lidar mount pose alone, relative to the robot; it is used at the end to give the
            // result in the robot frame.
            var lidarSensor = LessMath.Transform2D(Tuple.Create(0d, 0d, 0d), Tuple.Create(lid.x + 0d, lid.y + 0d, lid.th + 0d));

            // corridor assumption
            const double rayLength = 5000;
            // A point 5000 ahead along the robot heading, in world coordinates; with stopNear, the
            // robot position, it forms the heading ray that the scan is split by.
            var corridor = LessMath.Transform2D(Tuple.Create(loc.x, loc.y, loc.th), Tuple.Create(rayLength, 0d, 0d));
            var stopNear = LessMath.Transform2D(Tuple.Create(loc.x, loc.y, loc.th), Tuple.Create(0d, 0d, 0d));
            float fromX = (float)stopNear.Item1;
            float fromY = (float)stopNear.Item2;
            float toX = (float)corridor.Item1;
            float toY = (float)corridor.Item2;

            var frame = (lid.getStatus() as Lidar2DStat).lastFrame;
            var pts = frame.ToList();
            // Both ends of the heading ray move from world into the lidar frame, because the scan
            // points are in that frame.
            var searching = LessMath.SolveTransform2D(globalPos, Tuple.Create(fromX + 0d, fromY + 0d, 0d));
            var corFrom = new Vector2((float)searching.Item1, (float)searching.Item2);
            searching = LessMath.SolveTransform2D(globalPos, Tuple.Create(toX + 0d, toY + 0d, 0d));
            var corTo = new Vector2((float)searching.Item1, (float)searching.Item2);

            List<Vector2> lPtHigher = new List<Vector2>();
            List<Vector2> lPtLower = new List<Vector2>();
            foreach (var lpt in pts)
            {
                // The sign of z in (corTo - p) x (corFrom - p) tells which side of the heading ray
                // p lies on. Example: corFrom (0,0), corTo (5000,0), p (0,100) gives z =
                // 5000*(-100) - (-100)*0 = -500000, so p goes to lPtHigher. Points exactly on the
                // line (z = 0) also go to lPtHigher.
                var vAC = new Vector3(corFrom.X - lpt.x, corFrom.Y - lpt.y, 0);
                var vABxvAC = Vector3.Cross(new Vector3(corTo.X - lpt.x, corTo.Y - lpt.y, 0), vAC);
                if (vABxvAC.Z > 0)
                    lPtLower.Add(new Vector2(lpt.x, lpt.y));
                else
                    lPtHigher.Add(new Vector2(lpt.x, lpt.y));
            }

            // The heading arrow uses world coordinates directly; scan points are moved back to
            // world through globalPos before drawing.
            if (painter != null)
            {
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.Yellow,
                    width = 2f,
                    endArrow = true,
                    xy = new[]
                    {
                        new float2 { x = fromX, y = fromY },
                        new float2 { x = toX, y = toY }
                    }
                });

                lPtHigher.ForEach((p) => {
                    var tmp = LessMath.Transform2D(globalPos, Tuple.Create(p.X + 0d, p.Y + 0d, 0d));
                    painter.Add(new Painter.Dot
                    {
                        color = Color.Chocolate,
                        x = (float)tmp.Item1,
                        y = (float)tmp.Item2
                    });
                });

                lPtLower.ForEach((p) => {
                    var tmp = LessMath.Transform2D(globalPos, Tuple.Create(p.X + 0d, p.Y + 0d, 0d));
                    painter.Add(new Painter.Dot
                    {
                        color = System.Drawing.Color.CornflowerBlue,
                        x = (float)tmp.Item1,
                        y = (float)tmp.Item2
                    });
                });
            }

            // RANSAC per side uses an inlier distance of 20, 1000 tries and 5 samples, and needs
            // more than 30 inliers. A line is kept only if its angle to the heading ray is under
            // 10, so walls crossing the path drop out.
            // Each kept line is then turned to run along the heading ray, so that lines of one wall
            // fitted in opposite directions average end to end.
            List<(Vector2, Vector2)> wLeft = LineDetector.GetLineRANSAC(lPtHigher, 20, 1000, 5, 30);
            wLeft = wLeft.Where(ll => LessMath.AngleBetweenLines(ll.Item1.X, ll.Item1.Y, ll.Item2.X, ll.Item2.Y, corTo.X, corTo.Y, corFrom.X, corFrom.Y) < 10)
                .Select(ll => Vector2.Dot(ll.Item2 - ll.Item1, corTo - corFrom) < 0 ? (ll.Item2, ll.Item1) : ll).ToList();
            List<(Vector2, Vector2)> wRight = LineDetector.GetLineRANSAC(lPtLower, 20, 1000, 5, 30);
            wRight = wRight.Where(ll => LessMath.AngleBetweenLines(ll.Item1.X, ll.Item1.Y, ll.Item2.X, ll.Item2.Y, corTo.X, corTo.Y, corFrom.X, corFrom.Y) < 10)
                .Select(ll => Vector2.Dot(ll.Item2 - ll.Item1, corTo - corFrom) < 0 ? (ll.Item2, ll.Item1) : ll).ToList();

            // A left/right pair becomes a candidate if the two lines are within 5 of parallel and
            // all four endpoint-to-other-line distances lie within 50 of corridorWidth. Testing
            // both ends of both lines rejects pairs that are close at one end but spread apart at
            // the other. Example: corridorWidth 1200 accepts distances from 1150 to 1250.
            List<(int, int, double, double)> corCandidate = new List<(int, int, double, double)>();
            for (int i = 0; i < wLeft.Count; i++)
            {
                for (int j = 0; j < wRight.Count; j++)
                {
                    var wl = wLeft[i];
                    var wr = wRight[j];
                    double vAngle = LessMath.AngleBetweenLines(wl.Item1.X, wl.Item1.Y, wl.Item2.X, wl.Item2.Y,
                        wr.Item1.X, wr.Item1.Y, wr.Item2.X, wr.Item2.Y);
                    if (vAngle > 5)
                        continue;
                    var distSE = LessMath.Point2LineDist(wr.Item1.X, wr.Item1.Y, wl.Item1.X, wl.Item1.Y,wl.Item2.X, wl.Item2.Y);
                    var distTE = LessMath.Point2LineDist(wr.Item2.X, wr.Item2.Y, wl.Item1.X, wl.Item1.Y, wl.Item2.X, wl.Item2.Y);
                    var distSS = LessMath.Point2LineDist(wl.Item1.X, wl.Item1.Y, wr.Item1.X, wr.Item1.Y, wr.Item2.X, wr.Item2.Y);
                    var distST = LessMath.Point2LineDist(wl.Item2.X, wl.Item2.Y, wr.Item1.X, wr.Item1.Y, wr.Item2.X, wr.Item2.Y);
                    if (Math.Abs(distSE - corridorWidth) > 50)
                        continue;
                    if (Math.Abs(distTE - corridorWidth) > 50)
                        continue;
                    if (Math.Abs(distSS - corridorWidth) > 50)
                        continue;
                    if (Math.Abs(distST - corridorWidth) > 50)
                        continue;

                    corCandidate.Add((i, j, vAngle, 0d));
                }
            }

            Console.WriteLine(string.Format("candidates num: {0} {1}", corCandidate.Count, DateTime.Now.Ticks));
            if (corCandidate.Count == 0)
                return null;
            // Endpoints are averaged over all candidates, so a line that appears in several pairs
            // weighs more. RANSAC lines span 5000 and are centred on their inlier mean, so these
            // averages stay near the detected walls.
            Vector2 avgWlSrc = new Vector2(corCandidate.Average(c => wLeft[c.Item1].Item1.X), corCandidate.Average(c => wLeft[c.Item1].Item1.Y));
            Vector2 avgWlDst = new Vector2(corCandidate.Average(c => wLeft[c.Item1].Item2.X), corCandidate.Average(c => wLeft[c.Item1].Item2.Y));
            Vector2 avgWrSrc = new Vector2(corCandidate.Average(c => wRight[c.Item2].Item1.X), corCandidate.Average(c => wRight[c.Item2].Item1.Y));
            Vector2 avgWrDst = new Vector2(corCandidate.Average(c => wRight[c.Item2].Item2.X), corCandidate.Average(c => wRight[c.Item2].Item2.Y));
            // Draws the averaged left wall in pink and the averaged right wall in blue, both moved
            // to world coordinates.
            if (painter != null)
            {
                var tmp = LessMath.Transform2D(globalPos, Tuple.Create(avgWlSrc.X + 0d, avgWlSrc.Y + 0d, 0d));
                var tmp2 = LessMath.Transform2D(globalPos, Tuple.Create(avgWlDst.X + 0d, avgWlDst.Y + 0d, 0d));
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.DeepPink,
                    width = 2f,
                    xy = new[]
                    {
                        new float2 { x = (float)tmp.Item1, y = (float)tmp.Item2 },
                        new float2 { x = (float)tmp2.Item1, y = (float)tmp2.Item2 }
                    }
                });
                var tmp3 = LessMath.Transform2D(globalPos, Tuple.Create(avgWrSrc.X + 0d, avgWrSrc.Y + 0d, 0d));
                var tmp4 = LessMath.Transform2D(globalPos, Tuple.Create(avgWrDst.X + 0d, avgWrDst.Y + 0d, 0d));
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.Blue,
                    width = 1f,
                    xy = new[]
                    {
                        new float2 { x = (float)tmp3.Item1, y = (float)tmp3.Item2 },
                        new float2 { x = (float)tmp4.Item1, y = (float)tmp4.Item2 }
                    }
                });
            }

            // same direction
            Vector2 wlVector = Vector2.Normalize(new Vector2(avgWlDst.X - avgWlSrc.X, avgWlDst.Y - avgWlSrc.Y));
            // A fitted line has no fixed direction. If the right wall points more than 90 degrees
            // away from the left one, its ends are swapped so that each Src pairs with the other
            // Src before the midline is averaged.
            Vector2 wrVector = Vector2.Normalize(new Vector2(avgWrDst.X - avgWrSrc.X, avgWrDst.Y - avgWrSrc.Y));
            if(Math.Acos(Vector2.Dot(wlVector, wrVector))> Math.PI/2)
            {
                var temp = avgWrDst;
                avgWrDst = avgWrSrc;
                avgWrSrc = temp;
            }
            // The midline ends are the averages of the matching wall ends, so they lie halfway
            // between the two walls.
            var avgSrc = (avgWlSrc + avgWrSrc) / 2;
            var avgDst = (avgWlDst + avgWrDst) / 2;
            // same direction as rover
            if (Math.Acos(Vector2.Dot(corTo - corFrom, avgDst - avgSrc) / (corTo - corFrom).Length() / (avgDst - avgSrc).Length()) > Math.PI/2)
            {
                // The midline ran against the heading ray, so its ends are swapped; after this,
                // Dst is the end ahead of the robot.
                var temp = avgDst;
                avgDst = avgSrc;
                avgSrc = temp;
            }
            if (painter != null)
            {
                var tmp = LessMath.Transform2D(globalPos, Tuple.Create(avgSrc.X + 0d, avgSrc.Y + 0d, 0d));
                var tmp2 = LessMath.Transform2D(globalPos, Tuple.Create(avgDst.X + 0d, avgDst.Y + 0d, 0d));
                painter.Add(new Painter.Line
                {
                    color = System.Drawing.Color.Cyan,
                    width = 2f,
                    endArrow = true,
                    xy = new[]
                    {
                        new float2 { x = (float)tmp.Item1, y = (float)tmp.Item2 },
                        new float2 { x = (float)tmp2.Item1, y = (float)tmp2.Item2 }
                    }
                });
            }

            // The result goes through the lidar mount pose only, which gives robot-frame
            // coordinates rather than world ones.
            var lidCorridor = LessMath.Transform2D(lidarSensor, Tuple.Create(avgSrc.X + 0d, avgSrc.Y + 0d, 0d));
            var lidCorridor2 = LessMath.Transform2D(lidarSensor, Tuple.Create(avgDst.X + 0d, avgDst.Y + 0d, 0d));
            return new LineSegment(new System.Numerics.Vector2((float)lidCorridor.Item1, (float)lidCorridor.Item2),
                new System.Numerics.Vector2((float)lidCorridor2.Item1, (float)lidCorridor2.Item2));
        }
    }
}
