/*
 * Locates shelf fronts in the camera's last capture. It keeps points with X above 100, takes the
 * ten smallest-X points in each one-degree bearing bin, and clusters them by Z. Each cluster
 * holding over 80% of the largest cluster's count becomes an anchor. Its points near straight
 * ahead are grown along their pixel columns by depth. The grown Z span and a depth band around the
 * cluster's mean depth select a stripe of points, whose extremes are transformed by posT, drawn as
 * a pink outline, and returned as one edge per shelf.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using FundamentalLib;
using CalvanexProtect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public partial class Cam3dDetectShelf : IObjectDetector
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        LineSegment AccDetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.OffsetOf, CoordinateSystem outCoordinateSystem = CoordinateSystem.OffsetOf, List<DetectFilter> filters = null)
        {
            var shelves = AccDetectAll(sensorName, outCoordinateSystem, filters);
            if (shelves == null || shelves.Count == 0) return null;
            // AccDetectAll gives world edges. As in the other detectors, Global means the world
            // frame and any other system is relative to the robot's last location.
            var location = DetourInterface.lastLocation;
            var robotPos = new Vector2((float)location.x, (float)location.y);
            Vector2 toWorld(Vector2 p) => guessCoordinateSystem == CoordinateSystem.Global ? p : LessMath.Transform2D(robotPos, (float)location.th, p, 0);
            var guessMid = (toWorld(guess.Src) + toWorld(guess.Dst)) / 2;
            var nearest = shelves.OrderBy(ls => Vector2.Distance((ls.Src + ls.Dst) / 2, guessMid)).First();
            if (outCoordinateSystem != CoordinateSystem.Global)
            {
                nearest.Src = LessMath.SolveTransform2D(robotPos, (float)location.th, nearest.Src, 0);
                nearest.Dst = LessMath.SolveTransform2D(robotPos, (float)location.th, nearest.Dst, 0);
            }
            return nearest;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        List<LineSegment> AccDetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.OffsetOf, List<DetectFilter> filters = null)
        {
            var painter = UI.GetPainter("Cam3dDetectTray-DetectWithGuess-painter");
            // Cleared first so the debug view shows only this call's cloud and outlines.
            painter.Clear();

            var cam = Configuration.conf.layout.FindByName<Camera3D>(sensorName);
            if (cam == null) throw new Exception("No camera " + sensorName);

            var stat = cam.getStatus() as Camera3D.Camera3DStat;

            var captureFrame = stat.lastCapture;
            if (captureFrame == null)
            {
                DLog.Log("null cam lastCapture");
                // With no frame the result is null rather than an empty list.
                return null;
            }
            var colors = captureFrame.colors;
            var xyzs = captureFrame.XYZs;
            var depths = captureFrame.depths;

            var location = DetourInterface.lastLocation;
            // Combines the robot's last location with the camera's mounting x, y, th into one
            // pose, used for every point drawn or returned below.
            var posT = LessMath.Transform2D(Tuple.Create((float)location.x, (float)location.y, (float)location.th), Tuple.Create(cam.x, cam.y, cam.th));

            // Draws every 29th point by default as a half-transparent dot in its capture colour,
            // once flat and once in 3D with the camera Z as height.
            void drawPointCloud(int step = 29)
            {
                for (var i = 0; i < xyzs.Length; i += step)
                {
                    var worldXY = LessMath.Transform2D(posT, Tuple.Create(xyzs[i].X, xyzs[i].Y, 0f));
                    painter.DrawDot(Color.FromArgb(127, colors[i].Item1, colors[i].Item2, colors[i].Item3), worldXY.Item1, worldXY.Item2, 1);
                    painter.DrawDot3D(Color.FromArgb(127, colors[i].Item1, colors[i].Item2, colors[i].Item3), new Vector3(worldXY.Item1, worldXY.Item2, xyzs[i].Z), 1);
                }
            }
            drawPointCloud();

            // high x -> far away
            var ahead = xyzs.Select((pp, id) => (pp, id)).Where(pp => pp.pp.X > 100);
            // Each point's bearing is atan2(Y, X) in degrees, which with X above 100 lies strictly
            // between -90 and 90. id keeps its index into xyzs, depths and colors.
            var bearings = ahead.Select(pp => (pp.pp, Math.Atan2(pp.pp.Y, pp.pp.X) / Math.PI * 180, pp.id));
            var bearingList = bearings.ToList();

            var nearest = new List<(Vector3, int)>();
            // Bins run from -90 to 89. A bearing of 12.4 falls in bin 12 because the test is ii <=
            // angle < ii + 1. A bin with fewer than ten points keeps all of them.
            for (var i = -90; i < 90; i++)
            {
                var ii = i;
                var inBin = bearingList.Where(pp => ii <= pp.Item2 && pp.Item2 < ii + 1).Select(pp => (pp.pp, pp.id));
                var binNearest = inBin.OrderBy(pp => pp.pp.X).Take(10);
                nearest.AddRange(binNearest);
            }
            // Points pair when their Z differs by under 150. The last argument averages a list
            // into one point tagged with index 0.
            var zCluster = new LessMath.Clustering<(Vector3, int)>(nearest, (vec1, vec2) =>
            {
                var dz = Math.Abs(vec1.Item1.Z - vec2.Item1.Z);
                return dz < 150;
            }, list => (new Vector3(list.Average(pp => pp.Item1.X), list.Average(pp => pp.Item1.Y), list.Average(pp => pp.Item1.Z)), 0));
            var clusters = zCluster.GetClusters();
            Console.WriteLine($"clustering:\n{string.Join("\n", clusters.Select(kvp => $"{kvp.Key}: {kvp.Value.Count}"))}");

            // For example, if the largest cluster has 200 points, only clusters with more than 160
            // are kept. With no clusters, none is kept and no shelf is returned.
            var maxCount = clusters.Count == 0 ? 0 : clusters.Max(kvp => kvp.Value.Count);
            var anchorClusters = clusters.Where(kvp => kvp.Value.Count > maxCount * 0.8).ToList();

            var detectedShelfs = new List<LineSegment>();
            foreach (var anchorPair in anchorClusters)
            {
                // Only members within 5 degrees of straight ahead seed the growth. A cluster with
                // none, such as a shelf off to the side, gives no shelf.
                var anchorAngle = anchorPair.Value.Where(vv => Math.Abs(Math.Atan2(vv.Item1.Y, vv.Item1.X) / Math.PI * 180) < 5).ToList();
                var anchorIds = anchorAngle.Select(vv=>vv.Item2).ToList();
                var anchorPts = anchorAngle.Select(pp => pp.Item1).ToList();
                if (anchorPts.Count == 0) continue;

                // update cluster
                foreach (var anchorId in anchorIds)
                {
                    var anchorD = depths[anchorId];
                    // Indices are row-major. With width 640, index 1925 is column 5 of row 3.
                    var ii = anchorId % stat.width;
                    var jj = anchorId / stat.width;
                    // down
                    for (var j = jj + 1; j < stat.height; j++)
                    {
                        // The scan covers the whole column and does not stop at the first miss.
                        // Every pixel within 100 of the anchor's depth is added, even when it is
                        // separated from the anchor.
                        var spotId = j * stat.width + ii;
                        var spotD = depths[spotId];
                        if (Math.Abs(anchorD - spotD) < 100)
                        {
                            anchorPts.Add(xyzs[spotId]);
                        }
                    }
                    // up
                    for (var j = jj - 1; j >= 0; j--)
                    {
                        var spotId = j * stat.width + ii;
                        var spotD = depths[spotId];
                        if (Math.Abs(anchorD - spotD) < 100)
                        {
                            anchorPts.Add(xyzs[spotId]);
                        }
                    }
                }

                // avgD uses the cluster's original members, while minZ and maxZ come from the
                // grown anchor points.
                var avgD = anchorPair.Value.Average(pp => depths[pp.Item2]);
                var minZ = anchorPts.Min(vv => vv.Z);
                var maxZ = anchorPts.Max(vv => vv.Z);

                // Scans the entire frame for points inside the grown Z span and within 50 of avgD.
                var stripeLike = xyzs.Where((pp, i) => pp.Z >= minZ && pp.Z <= maxZ && Math.Abs(depths[i] - avgD) < 50).ToList();
                if (stripeLike.Count == 0) continue;

                // The Y order gives the lateral ends, and each end also supplies the X used for
                // its corners.
                var byY = stripeLike.OrderBy(pp=>pp.Y).ToList();
                var lowY = byY.First().Y;
                var highY = byY.Last().Y;

                var byZ = stripeLike.OrderBy(pp => pp.Z).ToList();
                var topZ = byZ.Last().Z;
                var bottomZ = byZ.First().Z;

                // Each corner is named by its Z, the stripe's largest (top) or smallest (bottom),
                // and by its lateral end, low or high Y. Each corner passes through posT.
                var topLowY = Transform2D(posT, new Vector3(byY.First().X, lowY, topZ));
                var topHighY = Transform2D(posT, new Vector3(byY.Last().X, highY, topZ));
                var bottomHighY = Transform2D(posT, new Vector3(byY.Last().X, highY, bottomZ));

                var bottomLowY = Transform2D(posT, new Vector3(byY.First().X, lowY, bottomZ));

                // Draws the closed outline topLowY, topHighY, bottomHighY, bottomLowY.
                painter.DrawLine3D(Color.DeepPink, topLowY, topHighY, 1.0f);
                painter.DrawLine3D(Color.DeepPink, topHighY, bottomHighY, 1.0f);
                painter.DrawLine3D(Color.DeepPink, bottomHighY, bottomLowY, 1.0f);
                painter.DrawLine3D(Color.DeepPink, bottomLowY, topLowY, 1.0f);
                // Only the edge at the stripe's greatest Z is returned, already transformed by
                // posT.
                detectedShelfs.Add(new LineSegment(topLowY, topHighY));
            }
            return detectedShelfs;
        }
    }
}
