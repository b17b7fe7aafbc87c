/*
 * Finds a tray's front edge near a global guess by working in the lidar's own frame.
 * DetectWithGuess places the lidar in the world from the robot pose and its configured mount,
 * moves the guess into that frame, and calls Detect with a start point and a direction. Detect
 * writes the blob settings into LidarDetectTray's static fields before running FrontTry. It then
 * turns the returned position and width into a segment, which DetectWithGuess maps back to world
 * coordinates with the same lidar pose.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Legacy;
using CalvanexProtect;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class Lidar2dDetect3LegTray : IObjectDetector
    {

        /// <summary>
        /// On every Detect call, these two fields and blobSize are copied into LidarDetectTray's
        /// static settings.
        /// </summary>
        public int blobPtCount = 3;
        public int pivotMinPointsN = 7;

        /// <summary>
        /// Given to each new LidarDetectTray as tray_sz.
        /// </summary>
        public double traySize = 1000;
        public double blobSize = 200;

        public LineSegment DetectWithGuess(string sensorName, LineSegment guess,
            CoordinateSystem guessCoordinateSystem = CoordinateSystem.Global,
            CoordinateSystem outCoordinateSystem = CoordinateSystem.Global,
            List<DetectFilter> filters = null)
        {
            // Only global guesses are accepted; any other frame throws.
            if (guessCoordinateSystem != CoordinateSystem.Global) throw new Exception("** wrong input coordinate system!");

            var location = DetourInterface.lastLocation;
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>(sensorName);
            // The lidar's world pose is the robot pose composed with the lidar's mounting offset
            // from the layout.
            var lidarPosition =
                LessMath.Transform2D(
                    Tuple.Create(location.x, location.y, location.th),
                    Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
            // The guess endpoints are expressed in the lidar frame, which is the frame Detect and
            // FrontTry work in.
            var guessSrcLocLidar = LessMath.SolveTransform2D(lidarPosition,Tuple.Create(guess.Src.X + 0.0, guess.Src.Y + 0.0, 0.0));
            var guessDstLocLidar = LessMath.SolveTransform2D(lidarPosition, Tuple.Create(guess.Dst.X + 0.0, guess.Dst.Y + 0.0, 0.0));
            
            // Detect receives the guess start point and the vector from start to end, not the end
            // point itself.
            var line = Detect(guessSrcLocLidar.Item1, guessSrcLocLidar.Item2, guessDstLocLidar.Item1 - guessSrcLocLidar.Item1, guessDstLocLidar.Item2 - guessSrcLocLidar.Item2,
                sensorName, filters: filters);
            if (line == null) return null;
            
            // The lidar-frame result is mapped back to world coordinates with the same lidar pose
            // used for the guess.
            var src = LessMath.Transform2D(lidarPosition, Tuple.Create(line.Src.X + 0.0, line.Src.Y + 0.0, 0.0));
            var dst = LessMath.Transform2D(lidarPosition, Tuple.Create(line.Dst.X + 0.0, line.Dst.Y + 0.0, 0.0));
            return new LineSegment(new Vector2((float) src.Item1, (float) src.Item2),
                new Vector2((float) dst.Item1, (float) dst.Item2));
        }

        internal LineSegment Detect(double fromX, double fromY, double dirX, double dirY, string sensorName = "",
            LidarPoint2D[] ls = null, Tuple<double, double, double> givenPos = null, List<DetectFilter> filters = null)
        {
            // These settings are static, so they outlast this call and apply to every
            // LidarDetectTray. They must be written before FrontTry runs.
            LidarDetectTray.BlobPtCount = blobPtCount;
            LidarDetectTray.PivotMinPointsN = pivotMinPointsN;
            LidarDetectTray.blobSz = (float) blobSize;
            var pos = new LidarDetectTray(){lidarName = sensorName, tray_sz = (float)traySize}.FrontTry(fromX, fromY, dirX, dirY, ls, givenPos, filters);
            if (pos == null) return null;
            // ang is the src-to-dst heading in degrees minus 90. For example, src (0,0) and dst
            // (1000,0) give a heading of 0 and an ang of -90.
            var halfWidth = pos.width / 2.0;
            var ang = Math.Atan2(pos.dstY - pos.srcY, pos.dstX - pos.srcX)
                      / Math.PI * 180 - 90;
            // The segment is centred on pos.dst and spans pos.width, using offsets of minus and
            // plus halfWidth along the x axis of a frame at pos.dst turned by ang, so it lies
            // across the src-to-dst heading.
            var leftPoint = LessMath.Transform2D(Tuple.Create(pos.dstX, pos.dstY, ang),
                Tuple.Create(-halfWidth, 0.0, 0.0));
            var rightPoint = LessMath.Transform2D(Tuple.Create(pos.dstX, pos.dstY, ang),
                Tuple.Create(halfWidth, 0.0, 0.0));
            return new LineSegment(new Vector2((float)leftPoint.Item1, (float)leftPoint.Item2),
                new Vector2((float) rightPoint.Item1, (float) rightPoint.Item2));
        }
    }
}
