/*
 * Finds the front edge of a shelf near an expected world position from one lidar frame and returns
 * it in world coordinates. FrontTry moves the expected point and a second point into the lidar
 * frame, keeps scan points inside a box along the axis between them, runs LineDetector on them,
 * and keeps long segments nearly perpendicular to that axis, returning the one closest to the
 * expected point. Scan points, detected segments and the chosen edge are drawn in world
 * coordinates on a named painter. Null is returned when too few points or no suitable segment
 * remain.
 */
using ClumsyCore.DTools;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using ClumsyCore.Configuration;
using ClumsyCore.Interfaces;
using static ClumsyCore.Interfaces.DetourInterface;
using Lidar2DStat = ClumsyCore.Sensors.Lidar.Lidar2DStat;
using Lidar2D = ClumsyCore.Sensors.Lidar.Lidar2D;
using LidarPoint2D = ClumsyCore.Sensors.Lidar.LidarPoint2D;


namespace ClumsyDance.ClumsyDance.Detectors
{
    /// <summary>
    /// lidar 점들 중 탐색 영역의 점들로부터 선분을 검출하고, 
    /// 적재대의 전면을 나타내는 선분을 전역 좌표로 반환한다.
    /// </summary>
    public class LidarDetectShelf
    {
        /// <summary>
        /// Values copied into LineDetector's settings on each call; LineMinLength is the shortest
        /// segment kept.
        /// </summary>
        public static int numSeed = 10;
        public static double LineMinLength = 1000;
        public static double Dist2Line = 100;
        public static double DistBetween = 100;
        public static double angleThreshold = 10;
        public static int angleInvalidCnt = 4;      
        /// <summary>
        /// dirX, dirY is transformed like a point, so the search axis runs from the approximate
        /// point toward that world point; searchDepth bounds the distance along the axis on either
        /// side of the approximate point, and searchWidth bounds the distance across it.
        /// </summary>
        public static LineSegment FrontTry(string lidarName,double approxX, double approxY, double dirX, double dirY,double searchDepth=300,double searchWidth=1000)        
        {
            var painter = ClumsyCore.UI.GetPainter("LidarDetectShelf-FrontTry");
            painter.Clear();

            var lidar = conf.layout.FindByName<Lidar2D>(lidarName);
            var robotLoc = DetourInterface.lastLocation;

            // World pose of the lidar: the last robot location composed with the lidar's mounting
            // pose.
            var lidarGlobalPos = LessMath.Transform2D(Tuple.Create<double, double, double>(robotLoc.x, robotLoc.y, robotLoc.th), Tuple.Create<double, double, double>(lidar.x + 0, lidar.y + 0, lidar.th + 0));
            // Both world points are expressed in the lidar frame, where the scan points are.
            var approxLocal = LessMath.SolveTransform2D(lidarGlobalPos, Tuple.Create<double, double, double>(approxX, approxY, 0));
            var dirLocal = LessMath.SolveTransform2D(lidarGlobalPos, Tuple.Create<double, double, double>(dirX, dirY, 0));
            Vector2 localFrom = new Vector2((float)approxLocal.Item1, (float)approxLocal.Item2);
            Vector2 localTo = new Vector2((float)dirLocal.Item1, (float)dirLocal.Item2);

            //only select search area
            var lidarReadin = (lidar.getStatus() as Lidar2DStat);
            if (lidarReadin == null) throw new Exception("lidar " + lidarName + " is null");

            var points = lidarReadin.lastFrame.ToList();

            List<Vector2> interest = points.Where(p =>
            {
                var sel = true;
                // The foot of the perpendicular on the axis gives the width test (offset from the
                // foot) and the depth test (foot's distance from localFrom).
                var pxy = LessMath.PerpendicularPoint(p.x, p.y, localFrom.X,localFrom.Y,localTo.X,localTo.Y);
                var px = pxy.Item1;
                var py = pxy.Item2;
                if (LessMath.dist(px, py, p.x, p.y) > searchWidth) sel = false;
                if (LessMath.dist(px, py, localFrom.X, localFrom.Y) > searchDepth) sel = false;
                return sel;                
            })
            .Select(p => new Vector2(p.x, p.y)).Where(p => p.Length() > 1000.0).ToList();

            foreach (var g in points)
            {
                // Drawing only; the colour marks points near the axis direction and within 1500 of
                // localFrom.
                Color clr = Math.Abs(LessMath.AngleBetweenVectors(localTo.X, localTo.Y, g.x, g.y, localTo.X, localTo.Y, localFrom.X, localFrom.Y)) < 20.0 && LessMath.dist(g.x,g.y, localFrom.X, localFrom.Y) < 1500 ? Color.DeepSkyBlue : Color.DarkGray;
                var p = LessMath.Transform2D(lidarGlobalPos, Tuple.Create<double, double, double>(g.x + 0, g.y + 0, 0.0));
                painter.Add(new Painter.Dot() { color = clr, size = 1, x = (float)p.Item1, y = (float)p.Item2 });
            }
            // At least 30 points are needed for line detection.
            if (interest.Count < 30) return null;
            var ends = interest.Select(p => new LidarPoint2D() { d = (float)LessMath.dist(p.X, p.Y, 0, 0), x = p.X, y = p.Y, th = (float)(Math.Atan2(p.Y, p.X) / Math.PI * 180.0) }).ToList();

            // These settings are static on LineDetector, so they are reassigned before every
            // detection.
            LineDetector.DistanceBetween = DistBetween;
            LineDetector.Distance2Line = Dist2Line;
            LineDetector.AngleThreshold = angleThreshold;
            LineDetector.AngleInvalidCnt = angleInvalidCnt;

            var result = LineDetector.DetectAllLineSegments(ends.Select(pt => new Vector2(pt.x, pt.y)).ToList(), numSeed);
            if (result.Count == 0) return null;

            result.ForEach(l =>
            {

                var p1 = LessMath.Transform2D(lidarGlobalPos, Tuple.Create<double, double, double>(l.Src.X + 0, l.Src.Y + 0, 0.0));
                var p2 = LessMath.Transform2D(lidarGlobalPos, Tuple.Create<double, double, double>(l.Dst.X + 0, l.Dst.Y + 0, 0.0));
                painter.Add(new Painter.Line() { color = Color.DeepPink, xy = new[] { new float2() { x = (float)p1.Item1, y = (float)p1.Item2 }, new float2() { x = (float)p2.Item1, y = (float)p2.Item2 } } });

            });

            result = result.Where(ll =>
            {
                // Kept segments are longer than LineMinLength and meet the search axis at more
                // than 70, so they run across the approach.
                return LessMath.dist(ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y) > LineMinLength && LessMath.AngleBetweenLines(ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y, localFrom.X, localFrom.Y, localTo.X, localTo.Y) > 70;
            }).ToList();
            if (result.Count == 0) return null;

            // Nearest first, by the distance from localFrom to each segment's line.
            result.Sort((p, q) => LessMath.Point2LineDist(localFrom.X, localFrom.Y, p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y).CompareTo(LessMath.Point2LineDist(localFrom.X, localFrom.Y, q.Src.X, q.Src.Y, q.Dst.X, q.Dst.Y)));
            var best = result.First();
            var to = best.Dst;
            var from = best.Src;

            // Endpoints are passed by reference so SetLeftRight may swap them relative to the
            // sensor origin.
            DetectorHelper.SetLeftRight(Vector2.Zero, ref to, ref from);

            var toWorld = LessMath.Transform2D(lidarGlobalPos, Tuple.Create<double, double, double>(to.X + 0, to.Y + 0, 0.0));
            var fromWorld = LessMath.Transform2D(lidarGlobalPos, Tuple.Create<double, double, double>(from.X + 0, from.Y + 0, 0.0));
            painter.Add(new Painter.Line() { color = Color.GreenYellow, xy = new[] { new float2() { x = (float)toWorld.Item1, y = (float)toWorld.Item2 }, new float2() { x = (float)fromWorld.Item1, y = (float)fromWorld.Item2 } }, width = 2 });
            painter.Clear(1000);
            // The returned segment starts at the world position of to and ends at that of from.
            return new LineSegment(new Vector2((float)toWorld.Item1, (float)toWorld.Item2), new Vector2((float)fromWorld.Item1, (float)fromWorld.Item2));
        }

    }
}
