/*
 * Finds cart front edges among pairs of lidar blobs. Both methods build a LidarBlobPairDetector
 * and a LidarBlobDetector from the public tuning fields, so those fields must be set before a
 * call. DetectWithGuess moves a global guess into the robot frame using the last known pose. It
 * then scores every pair against the guess and returns the single best segment, with its ends put
 * in a fixed order and, by default, mapped back to world coordinates. DetectAll maps every pair to
 * world coordinates without choosing between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using CalvanexProtect;

namespace ClumsyDance.ClumsyDance.Detectors
{
    public class Lidar2dDetect2LegTray : IObjectDetector
    {
        /// <summary>
        /// Marked obsolete, yet both methods still pass it to the pair detector as width.
        /// </summary>
        [Obsolete]
        public double LegWidth;
        public double SearchAngle = 20f;

        /// <summary>
        /// Empty by default. Both methods pass it unchanged to the pair detector, along with
        /// LegWidthErr, PillarFindingScope and SgnDir.
        /// </summary>
        public float[] PotentialLegWidths = new float[0];
        public float LegWidthErr = 100f;
        public int PillarFindingScope = 20;
        public int SgnDir = 1;
        /// <summary>
        /// Both methods pass these to the LidarBlobDetector as blobDist, blobSz, BlobPtCount and
        /// padding.
        /// </summary>
        public float BlobDist = 100;
        public float BlobSize = 200;
        public int BlobPtCount = 5;
        public int Padding = 5;
        /// <summary>
        /// Null by default. Only DetectWithGuess hands it to ObtainPairs as centerChange; DetectAll
        /// does not.
        /// </summary>
        public Tuple<float, float, float> CenterChange = null;

        [LicenseDetail(trialMinutes = 60)]
        public LineSegment DetectWithGuess(string sensorNames, LineSegment guess,
            CoordinateSystem guessCoordinateSystem = CoordinateSystem.Global, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            var pairs = new LidarBlobPairDetector()
            {
                LidarNames = sensorNames,
                LidarName = sensorNames,
                width = (float) LegWidth,
                PotentialLegWidths = PotentialLegWidths,
                width_error = LegWidthErr,
                PillarFindingScope = PillarFindingScope,
                sgnDir = SgnDir,
            }.ObtainPairs(new LidarBlobDetector()
            {
                blobDist = BlobDist,
                blobSz = BlobSize,
                BlobPtCount = BlobPtCount,
                padding = Padding,
            }, filters: filters, centerChange: CenterChange);

            // The guess conversion and the output conversion below both use this one pose.
            var lastLocation = DetourInterface.lastLocation;
            var robotPos = new Vector2((float) lastLocation.x, (float) lastLocation.y);

            // convert guess coordinate
            if (guessCoordinateSystem == CoordinateSystem.Global)
            {
                // SolveTransform2D takes a global guess into the robot frame. Robot and
                // ClosestLidar guesses are left as they are.
                guess.Src = LessMath.SolveTransform2D(robotPos, (float) lastLocation.th, guess.Src, 0);
                guess.Dst = LessMath.SolveTransform2D(robotPos, (float) lastLocation.th, guess.Dst, 0);
            }
            else if (guessCoordinateSystem == CoordinateSystem.Robot)
            {
                // nothing to do here
            }
            else if (guessCoordinateSystem == CoordinateSystem.ClosestLidar)
            {
            }

            // Debug drawing of the guess only; it does not change the result.
            var p = UI.GetPainter("Lidar2dDetect2LegTray-DetectWithGuess");
            p.Clear();
            p.DrawLine(Color.Orange, guess, false, true, 1);

            var lines = pairs.Select(bp =>
            {
                var line = new LineSegment(bp.x1, bp.y1, bp.x2, bp.y2);
                // dist is how far guess.Src lies from the pair's line. angle is the deviation from
                // perpendicular: a pair at 85 degrees to the guess scores 5, so a front edge lying
                // across the guess is favoured.
                var dist = LessMath.Point2LineDist(guess.Src.X, guess.Src.Y, line.Src.X, line.Src.Y, line.Dst.X, line.Dst.Y);
                var angle = Math.Abs(LessMath.AngleBetweenLines(line.Src.X, line.Src.Y, line.Dst.X, line.Dst.Y,
                                        guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) -
                                    90);
                return (line, dist, angle);
            }).ToList();


            if (lines == null || lines.Count == 0) return null;

            #region try best find it

            double minDist, maxDist, minAngle, maxAngle, minLen, maxLen;
            minDist = lines.Min(pp => pp.Item2);
            maxDist = lines.Max(pp => pp.Item2);
            // A criterion counts only if its spread is wide enough: more than 10 for distance, and
            // more than 1 for angle and for length. Otherwise it adds 0, which also avoids
            // dividing by a zero range when all candidates are alike.
            var noDistCompare = minDist + 10 >= maxDist;

            minAngle = lines.Min(pp => pp.angle);
            maxAngle = lines.Max(pp => pp.angle);
            var noAngleCompare = minAngle + 1 >= maxAngle;

            minLen = lines.Min(pp => pp.line.Length());
            maxLen = lines.Max(pp => pp.line.Length());
            var noLenCompare = minLen + 1 >= maxLen;

            // Each criterion is min-max scaled to 0..1 and the three are summed; the lowest sum
            // wins, so nearer, more perpendicular and shorter pairs are preferred. For example,
            // dist 50/250, angle 2/10 and length 800/820 give scores 0 and 3, so the first pair is
            // picked.
            var line = lines.OrderBy(pp => (noDistCompare ? 0 : (pp.Item2 - minDist) / (maxDist - minDist)) +
                                           (noAngleCompare
                                               ? 0
                                               : (pp.angle - minAngle) / (maxAngle - minAngle)) +
                                           (noLenCompare ? 0 : (pp.line.Length() - minLen) / (maxLen - minLen)))
                .FirstOrDefault().line;
            #endregion
            if (line == null) return null;
            // switch data
            var v1 = new Vector3(line.Src - guess.Dst, 0);
            var v2 = new Vector3(line.Dst - guess.Dst, 0);
            if (Vector3.Cross(v1, v2).Z < 0)
            {
                (line.Dst, line.Src) = (line.Src, line.Dst);
            }

            // Only Global output is converted, with Transform2D and the same pose that converted
            // the guess. The other frames return the segment as detected.
            if (outCoordinateSystem == CoordinateSystem.ClosestLidar)
            {
            }
            else if (outCoordinateSystem == CoordinateSystem.Robot)
            {
            }
            else if (outCoordinateSystem == CoordinateSystem.Global)
            {
                line.Src = LessMath.Transform2D(robotPos, (float) lastLocation.th, line.Src, 0);
                line.Dst = LessMath.Transform2D(robotPos, (float) lastLocation.th, line.Dst, 0);
            }

            return line;
        }

        /// <param name="outCoordinateSystem">输入坐标系统/这里 目前只接受输出全局坐标系 detect param 写在detect方法里</param>
        /// <param name="filters">检测筛选器/Detect Pruning Filters</param>
        [LicenseOrBlock]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.Global, List<DetectFilter> filters = null)
        {
            // global location

            var lastLocation = DetourInterface.lastLocation;
            var posTuple = Tuple.Create(lastLocation.x, lastLocation.y, lastLocation.th);
            // Pairs here are obtained without centerChange, and every pair is returned rather than
            // one best match.
            return new LidarBlobPairDetector()
                {
                    LidarName = sensorName,
                    width = (float) LegWidth,
                    PotentialLegWidths = PotentialLegWidths,
                    width_error = LegWidthErr,
                    PillarFindingScope = PillarFindingScope,
                    sgnDir = SgnDir,
                }
                .ObtainPairs(new LidarBlobDetector() {blobDist = BlobDist, blobSz = BlobSize, BlobPtCount = BlobPtCount, padding = Padding})
                .Select(bp =>
                {
                    // Each endpoint is treated as a pose with zero heading and composed with the
                    // robot pose, which gives its world coordinates.
                    var p1 = LessMath.Transform2D(posTuple, Tuple.Create(bp.x1, bp.y1, 0.0));
                    var p2 = LessMath.Transform2D(posTuple, Tuple.Create(bp.x2, bp.y2, 0.0));
                    return new LineSegment(p1.Item1, p1.Item2, p2.Item1, p2.Item2);
                }).ToList();
        }
    }
}
