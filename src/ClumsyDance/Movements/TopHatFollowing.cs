/*
 * Follows a slot by finding, in each 2D lidar frame, three line segments that form a left wall, a
 * right wall and an end wall. It then steers toward a look-ahead point on a path through the slot
 * and slows as the end wall gets closer. Get is an iterator that handles one frame per MoveNext:
 * it converts the points through the lidar mounting pose, detects segments with LineDetector using
 * the tuning fields, and tests ordered triples until one passes. The accepted triple gives a
 * heading and a target speed to Move, which ramps enterSpeed before calling moveAction. Iteration
 * ends once the end wall is nearer than stopDistance.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using LessokajiProtect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using FundamentalLib;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.ClumsyWalk.Detectors;
using System.Drawing;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class TopHatFollowing : MovementDefinition
    {
        public string lidar2dName = "noName";
        public double distBetween = 50;
        public double dist2Line = 5;
        public double avgDist2Line = 3;
        public double angleThreshold = 10;
        public int angleInvalidCnt = 4;
        public int numSeed = 10;
        public Action<double, double> moveAction = null;
        /// <summary>
        /// Speed last sent through moveAction. Move steps it toward each new target, so its
        /// starting value is where the first ramp begins.
        /// </summary>
        public double enterSpeed = 0;
        /// <summary>
        /// Largest change in enterSpeed that Move allows per call.
        /// </summary>
        public double thresAcc = 30;
        /// <summary>
        /// Expected slot width. A value of zero or below turns the width check off.
        /// </summary>
        public double knownWidth = -1;
        public int failThreshold = 10;
        public double baseSpeed = 0;
        /// <summary>
        /// Together with stopDistance, finSpeed and stoppingPow, this shapes the braking curve
        /// applied below.
        /// </summary>
        public double slowDownDist = 500;
        public double stopDistance = 600;
        public double lookAhead = 500;
        public double stoppingPow = 0.5;
        public float finSpeed = 0;
        public double midBias = 0;
        /// <summary>
        /// Reverse mode measures the heading against 180 instead of 0 and negates the speed.
        /// </summary>
        public bool isReverse = false;

        private Vector2 TransformPoint2D(Tuple<float, float, float> b, Tuple<float, float, float> t)
        {
            var relativeResult = LessMath.Transform2D(b, t);
            return new Vector2(relativeResult.Item1, relativeResult.Item2);
        }

        private void Move(double th, double speed)
        {
            // Moves enterSpeed toward speed by at most thresAcc. For example, with enterSpeed 0,
            // speed 100 and thresAcc 30, the difference is -100, so enterSpeed becomes 30. A gap
            // smaller than thresAcc is closed in one call, and equal values give sign 0, so
            // nothing changes.
            enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(enterSpeed - speed));
            speed = enterSpeed;
            DLog.Log($"move:{th:0.0},{speed:0.0} slot-follow-move");
            moveAction(th, speed);
        }
        
        [LicenseOrBlockAttribute]
        public override IEnumerable<bool> Get()
        {
            // LineDetector settings are static, so they are applied once per run before any
            // detection.
            LineDetector.DistanceBetween = distBetween;
            LineDetector.Distance2Line = dist2Line;
            LineDetector.AvgDistance2Line = avgDist2Line;
            LineDetector.AngleInvalidCnt = angleInvalidCnt;
            LineDetector.AngleThreshold = angleThreshold;

            // i counts consecutive frames in which no slot was found and is reset on a detection.
            // The loop exits through shouldStop, or once failThreshold frames in a row find no slot.
            for (int i = 0; true ;)
            {
                // Yielding first means the first MoveNext returns before any sensing. Each later
                // call processes one fresh frame.
                yield return true;

                var lidar2d = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidar2dName);
                var lidarPoints = (lidar2d.getStatus() as Lidar2DStat).lastFrame.ToList();
                var currentLocation = DetourInterface.lastLocation;
                var lidarPos = Tuple.Create((double)lidar2d.x + 0, (double)lidar2d.y + 0, (double)lidar2d.th + 0);

                // Only the lidar mounting pose is applied here, not the robot pose. Points
                // therefore sit relative to the robot, with the origin at Vector2.Zero and forward
                // along +X, which the side tests below depend on.
                Vector2 LidarPointToWorldPoint(LidarPoint2D p)
                {
                    var worldPoint = LessMath.Transform2D(lidarPos, Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));
                    return new Vector2((float)worldPoint.Item1, (float)worldPoint.Item2);
                }

                var worldPoints = lidarPoints.Select(LidarPointToWorldPoint).ToList();
                var worldLineSegments = LineDetector.DetectAllLineSegments(worldPoints, numSeed);
                

                var worldPainter = UI.GetPainter("TopHatFollowing_World_painter", doInit: false, color: Tuple.Create(0.0, 0.0, 0.0));
                var localPainter = UI.GetPainter("TopHatFollowing_painter");

                // Cleared every frame so the drawings show only the current frame's candidates.
                worldPainter.Clear();
                localPainter.Clear();

                bool detected = false;
                bool shouldStop = false;

                // Ordered triples are used, so every assignment of left wall, end wall and right
                // wall is tried.
                foreach (var combination in LessMath.GetPermutations(worldLineSegments, 3))
                {
                    var line1 = combination[0];
                    var shortLine = combination[1];
                    var line2 = combination[2];

                    // The end wall must cross the forward axis at 60 degrees or more, so it faces
                    // the robot.
                    var angleDiff = LessMath.AngleBetweenLines(new LineSegment(0, 0, 1000, 0), shortLine);

                    if (angleDiff < 60) continue; //shortLine is opposite of the robot

                    var ls11 = line1.Src;
                    var ls12 = line1.Dst;
                    var ls21 = line2.Src;
                    var ls22 = line2.Dst;

                    // The first wall must start left of the forward axis and the second must start
                    // right of it.
                    if (!LessMath.IsAtLeft(Vector2.Zero, Vector2.UnitX, ls11)) continue;
                    if (LessMath.IsAtLeft(Vector2.Zero, Vector2.UnitX, ls21)) continue;

                    var ss1 = shortLine.Src;
                    var ss2 = shortLine.Dst;

                    DetectorHelper.SetLeftRight(Vector2.Zero, ref ss1, ref ss2);
                    DetectorHelper.SetLeftRight(Vector2.Zero, ref ls11, ref ls12);
                    DetectorHelper.SetLeftRight(Vector2.Zero, ref ls22, ref ls21);

                    // These side tests require both walls to start on the robot's side of the end
                    // wall and the end wall's endpoints to lie between the two walls, so triples
                    // that cross each other rather than enclose a slot are rejected.
                    if (LessMath.IsAtLeft(ss1, ss2, ls11)) continue;
                    if (LessMath.IsAtLeft(ss1, ss2, ls21)) continue;
                    if (LessMath.IsAtLeft(ls11, ls12, ss2)) continue;
                    if (!LessMath.IsAtLeft(ls21, ls22, ss1)) continue;

                    // Each side wall must be within 5 degrees of perpendicular to the end wall.
                    if (LessMath.AngleBetweenLines(
                            shortLine.Src.X, shortLine.Src.Y, shortLine.Dst.X, shortLine.Dst.Y,
                            line1.Src.X, line1.Src.Y, line1.Dst.X, line1.Dst.Y) < 85) continue; //line must be wall
                    if (LessMath.AngleBetweenLines(
                            shortLine.Src.X, shortLine.Src.Y, shortLine.Dst.X, shortLine.Dst.Y,
                            line2.Src.X, line2.Src.Y, line2.Dst.X, line2.Dst.Y) < 85) continue; //line must be wall

                    // The slot corners are where each side wall's line meets the end wall's line.
                    // Parallel lines give no corner and the triple is skipped.
                    var (isIntersect1, intersect1) = LessMath.TwoLinesIntersection(ls11, ls12, ss1, ss2);
                    if (!isIntersect1) continue;
                    var (isIntersect2, intersect2) = LessMath.TwoLinesIntersection(ls21, ls22, ss1, ss2);
                    if (!isIntersect2) continue;

                    if (!LessMath.IsAtLeft(Vector2.Zero, Vector2.UnitX, intersect1)) continue;
                    if (LessMath.IsAtLeft(Vector2.Zero, Vector2.UnitX, intersect2)) continue;

                    var lineWidth = Vector2.Distance(intersect1, intersect2);

                    // Example: with knownWidth 800, a measured width of 950 is off by 150, which
                    // is more than 100, so it is rejected.
                    if (knownWidth > 0
                        && Math.Abs(knownWidth - lineWidth) > 100)
                        continue;

                    var lineT = new LineSegment(intersect1, intersect2);

                    // Builds a 5000-long path into the slot from the corner segment, with midBias
                    // as the lateral part of the offset.
                    var approachPath = DetectorHelper.GetApproachPath(lineT, CoordinateSystem.world, 5000f, Tuple.Create(0f, (float)midBias, 0f), 0f);

                    worldPainter.DrawLine(Color.DarkCyan, approachPath.WorldPath);

                    var lineT5m = new LineSegment(ss1, ss2);

                    worldPainter.DrawLine(Color.Chartreuse, lineT5m);

                    worldPainter.DrawLine(Color.Cyan, ls11, ls12, thickness: 3);
                    worldPainter.DrawLine(Color.Gold, ls21, ls22, thickness: 3);

                    // Perpendicular distance from the robot to the line through both corners,
                    // taken as the distance to the end wall.
                    var wallDist = LessMath.Point2LineDist(0, 0, intersect1.X, intersect1.Y, intersect2.X, intersect2.Y);

                    Hedingben.ToastText($"wallD:{wallDist:0.0}, angle:{approachPath.WorldPath.Angle():0.0}", "3 walls");

                    // Pure-pursuit style steering: find the point on the path closest to the
                    // robot, then advance lookAhead along the path's direction. The heading is the
                    // bearing from the robot to that point.
                    var closeP = LessMath.PerpendicularPoint(Vector2.Zero, approachPath.WorldPath);
                    var closeLine = new LineSegment(Vector2.Zero, closeP);

                    worldPainter.DrawLine(Color.Red, closeLine, false, false);

                    var lookAheadD = Tuple.Create((float)lookAhead, 0.0f, 0.0f);
                    var lookAheadP = LessMath.Transform2D(Tuple.Create(closeP.X, closeP.Y, (float)approachPath.WorldPath.Angle()), lookAheadD);
                    var lookAheadPath = new LineSegment(Vector2.Zero, new Vector2(lookAheadP.Item1, lookAheadP.Item2));

                    worldPainter.DrawLine(Color.Red, lookAheadPath);

                    var goalTh = LessMath.ThDiff(lookAheadPath.Angle(), LessMath.RoundTh(isReverse ? 180 : 0));
                    var goalSpeed = baseSpeed;
                    // Example: with baseSpeed 300, finSpeed 0, stopDistance 600, slowDownDist 500
                    // and stoppingPow 0.5, a wallDist of 725 gives (125/500)^0.5 = 0.5, so the
                    // speed is 150. At or below 600 the result is finSpeed.
                    if (wallDist < stopDistance + slowDownDist)
                        goalSpeed = Math.Pow(Math.Max(0, wallDist - stopDistance) / slowDownDist, stoppingPow) * (baseSpeed - finSpeed) + finSpeed;
                    if (isReverse)
                        goalSpeed *= -1;
                    // Move still runs on this frame, so the final command is ramp-limited and may
                    // not yet equal finSpeed.
                    if (wallDist < stopDistance)
                    {
                        shouldStop = true;
                    }

                    detected = true;

                    Move((goalTh), goalSpeed);

                    // Only the first triple that passes steers the robot on each frame.
                    break;



                }
                if (shouldStop) break;

                if (!detected)
                {
                    i++;
                }
                else
                {
                    i = 0;
                }
                if (i >= failThreshold) break;

            }
            yield break;
        }

    }

}
