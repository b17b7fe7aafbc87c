/*
 * Finds straight segments in the latest frame of a named 2D lidar. DetectAll copies the frame's
 * points and writes this class's static tuning values into LineDetector's static settings. It then
 * drops the points a filter rejects, runs the segment search with NumSeed and, if the world frame
 * is requested, maps each endpoint through the vehicle's last location composed with the lidar's
 * mounting pose. DetectWithGuess always throws NotSupportedException.
 */
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Utilities;
using FundamentalLib;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class Lidar2dDetectLine : IObjectDetector
    {
        //If lidar is not flat enough, please use something like scanline instead
        public static int NumSeed = 7;
        public static float seedLength = 300;
        /// <summary>
        /// Static, so it is shared by all instances and copied into LineDetector on each DetectAll
        /// call.
        /// </summary>
        public static double DistBetween = 50;
        public static double angleThreshold = 10; //10 degree
        public static int angleInvalidCnt = 4;
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.WORLD,
            CoordinateSystem outCoordinateSystem = CoordinateSystem.WORLD,
            List<DetectFilter> filters = null)
        {
            throw new NotSupportedException();
        }

        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem= CoordinateSystem.WORLD,
            List<DetectFilter> filters = null)
        {
            var l = Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>(sensorName);
            List<ClumsyCore.Sensors.Lidar.LidarPoint2D>
                        newFrame = (l.getStatus() as ClumsyCore.Sensors.Lidar.Lidar2DStat).lastFrame.ToList();
            // LineDetector's settings are static, so these assignments are rewritten on every call
            // and also apply to any other LineDetector user until changed again.
            LineDetector.DistanceBetween = DistBetween;
            LineDetector.AngleThreshold = angleThreshold;
            LineDetector.AngleInvalidCnt = angleInvalidCnt;
            var lp = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            // Gives the lidar's world pose, through which each endpoint is mapped with heading
            // 0.
            var lidarPos = LessMath.Transform2D(Tuple.Create(lp.x, lp.y, lp.th), Tuple.Create(l.x + 0d, l.y + 0d, l.th + 0d));
            // A point is kept only if every filter accepts it, and a null testFunction rejects it.
            // As with the segments, a WORLD filter sees the point in the world frame and any other
            // filter in the lidar's own frame.
            if (filters != null)
                newFrame = newFrame.Where(p =>
                {
                    var w = LessMath.Transform2D(lidarPos, Tuple.Create(p.x + 0d, p.y + 0d, 0d));
                    var world = new System.Numerics.Vector2((float)w.Item1, (float)w.Item2);
                    return filters.All(f => f.testFunction?.Invoke(f.coordinateSystem == CoordinateSystem.WORLD ? world : new System.Numerics.Vector2(p.x, p.y)) ?? false);
                }).ToList();
            var lineSegment = LineDetector.DetectAllLineSegments(
                newFrame.Select(p => new System.Numerics.Vector2(p.x, p.y)).ToList(),
            NumSeed);

            // For any other requested frame, the segments stay in the lidar's own frame, as taken
            // from the raw scan.
            if (outCoordinateSystem == CoordinateSystem.WORLD)
            {
                lineSegment = lineSegment.Select(ll =>
                {
                    var wsrc = LessMath.Transform2D(lidarPos, Tuple.Create(ll.Src.X + 0d, ll.Src.Y + 0d, 0d));
                    var wdst = LessMath.Transform2D(lidarPos, Tuple.Create(ll.Dst.X + 0d, ll.Dst.Y + 0d, 0d));
                    return new LineSegment(wsrc.Item1, wsrc.Item2, wdst.Item1, wdst.Item2);
                }).ToList();
            }
            return lineSegment;
        }
    }
}
