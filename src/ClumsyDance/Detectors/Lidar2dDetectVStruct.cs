/*
 * Turns scans from a named 2D lidar into line segments describing a V-shaped structure. DetectAll
 * waits for FramesToAverage new scans. It drops points that fail any filter in the lidar, vehicle
 * or world frame, orders the rest by bearing and passes them to LineDetector with this class's
 * thresholds. Each (origin, angle) candidate becomes one segment across the tips of the V. That
 * segment is returned in the lidar frame, the vehicle frame or, by default, the world frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;

namespace ClumsyDance.ClumsyDance.Detectors {
    public class Lidar2dDetectVStruct : IObjectDetector {
        /// <summary>
        /// Width of the neat scan segment we take for starting our investigation 
        /// </summary>
        public float SeedLength = 30;
        /// <summary>
        /// Angle of the V. the bigger is more "closed"
        /// </summary>
        public float VAngle = 139;
        /// <summary>
        /// Length of each wing of the V
        /// </summary>
        public float VWingLength = 133;
        /// <summary>
        /// If true, the lidar "sees" the convex side of a V Struct. (Given that the lidar is placed at negative angle.)
        /// </summary>
        public bool FacingConvexSide = false;

        /// <summary>
        /// Number of distinct scans, told apart by lidar_tick, that DetectAll waits for; a value of
        /// 0 or less skips the scan loop entirely.
        /// </summary>
        public int FramesToAverage = 1;

        /// <summary>
        /// These five values are copied into LineDetector's static settings on every processed
        /// scan, so afterwards they are also the settings any other LineDetector caller sees.
        /// </summary>
        public double distBetween = 50;
        public double dist2Line = 5;
        public double avgDist2Line = 3;
        public double AngleThreshold = 10;
        public int AngleInvalidCnt = 4;

        /// <summary>
        /// This implementation DOES apply filters by itself. Each filter specifies a test function that a point must pass to be kept.
        /// </summary>
        public List<LineSegment> DetectAll(string sensorName, CoordinateSystem outCoordinateSystem = CoordinateSystem.Neat,
            List<DetectFilter> filters = null) {
            // The pose is read once, before any scan, so every scan and the final output use it
            // even if the vehicle moves meanwhile.
            var carPos = DetourInterface.lastLocation;
            var carPosTup = Tuple.Create((float)carPos.x, (float)carPos.y, (float)carPos.th);

            var lidar = Configuration.conf.layout.FindByName<Lidar2D>(sensorName);
            var sensorPosTup = Tuple.Create(lidar.x, lidar.y, lidar.th);

            // Widens the sensor pose to doubles; the same offset goes to the painter and to
            // LineDetector.DetectAllCandidates.
            var sensorOffset = Tuple.Create(sensorPosTup.Item1 + 0d,
                sensorPosTup.Item2 + 0d, sensorPosTup.Item3 + 0d);

            var painter = UI.GetPainter("Lidar2dDetectVStruct.DetectAll", offset: sensorOffset);
            painter.Clear();
            painter.Clear(1000);

            var step = 0;

            var candidates = new List<(Vector2 origin, double ang)>();

            long last_tick = -1;
            // Polls every 5 ms until lidar_tick changes, so each counted step is a scan not yet
            // processed; the call blocks for as long as the tick stays the same.
            while (step < FramesToAverage) {
                var stat = lidar.getStatus() as Lidar2DStat;
                if (stat.lidar_tick == last_tick) {
                    Thread.Sleep(5);
                    continue;
                }

                step++;
                last_tick = stat.lidar_tick;

                var frame = stat.lastFrame.ToList();

                LineDetector.DistanceBetween = distBetween;
                LineDetector.Distance2Line = dist2Line;
                LineDetector.AvgDistance2Line = avgDist2Line;
                LineDetector.AngleInvalidCnt = AngleInvalidCnt;
                LineDetector.AngleThreshold = AngleThreshold;

                var points = frame.Select(p => new Vector2(p.x, p.y)).ToList();



                // discarded[i] flags points[i]; a point is dropped as soon as one applicable
                // filter rejects it.
                var discarded = new bool[points.Count];

                // Apply filters.....
                if (filters != null) {
                    for (var i = 0; i < points.Count; i++) {
                        var pnt = points[i];

                        // Coordinates for filters: the raw point is composed with the sensor
                        // mounting pose for the vehicle frame, then with the vehicle pose for the
                        // world frame.
                        var p_LOCAL = LessMath.Transform2D(sensorPosTup, Tuple.Create(pnt.X, pnt.Y, 0f));

                        var p_NEAT = LessMath.Transform2D(carPosTup, p_LOCAL);

                        // Filters are checked in order: a passing test moves on to the next
                        // filter, while a failing test or a null testFunction discards the point
                        // and stops. A filter in any other coordinate system is skipped, so it
                        // keeps the point.
                        foreach (var fil in filters) {
                            if (fil.coordinateSystem == CoordinateSystem.Lidar) {
                                if (fil.testFunction?.Invoke(new Vector2(pnt.X, pnt.Y)) ?? false) continue;
                                discarded[i] = true;
                                break;
                            }
                            
                            if (fil.coordinateSystem == CoordinateSystem.Local2) {
                                if (fil.testFunction?.Invoke(new Vector2(p_LOCAL.Item1, p_LOCAL.Item2)) ?? false) continue;
                                discarded[i] = true;
                                break;
                            } 
                            
                            if (fil.coordinateSystem == CoordinateSystem.Neat) {
                                if (fil.testFunction?.Invoke(new Vector2(p_NEAT.Item1, p_NEAT.Item2)) ?? false) continue;
                                discarded[i] = true;
                                break;
                            }
                        }
                    }
                }

                // SORT from small to big by angle, and only keep points that remained (not discarded)
                points = points.Where((_, i) => discarded[i] == false).ToList();
                // Math.Atan2 gives bearings from -π to π, so the kept points are ordered by
                // increasing bearing around the sensor origin.
                points.Sort((p, q) => Math.Atan2(p.Y, p.X).CompareTo(Math.Atan2(q.Y, q.X)));

                var lines = LineDetector.DetectAllCandidates(points, SeedLength, true, sensorOffset, true);

                // Neighbouring lines are the two wings when they open at VAngle from their
                // crossing; the candidate is the middle of the wing tips, facing along the V.
                for (var k = 0; k + 1 < lines.Count; k++) {
                    var (crossed, vertex) = LessMath.TwoLinesIntersection(lines[k].Fit.Src, lines[k].Fit.Dst, lines[k + 1].Fit.Src, lines[k + 1].Fit.Dst);
                    if (!crossed) continue;
                    var w1 = Vector2.Normalize((lines[k].Fit.Src + lines[k].Fit.Dst) / 2 - vertex);
                    var w2 = Vector2.Normalize((lines[k + 1].Fit.Src + lines[k + 1].Fit.Dst) / 2 - vertex);
                    if (Math.Abs(Math.Acos(Vector2.Dot(w1, w2)) / Math.PI * 180 - VAngle) > AngleThreshold) continue;
                    var axis = Vector2.Normalize(w1 + w2);
                    // The convex side has the vertex nearer to the lidar than the tips.
                    if (Vector2.Dot(axis, vertex) > 0 != FacingConvexSide) continue;
                    candidates.Add((vertex + axis * (float)(VWingLength * Math.Cos(VAngle / 2.0 / 180 * Math.PI)),
                        Math.Atan2(axis.Y, axis.X) / Math.PI * 180));
                }
            }


            var ret = candidates.Select(rr => {
                    // Half the distance between the wing tips, because wings of length W opening
                    // at angle A have tips 2·W·sin(A/2) apart. With 133 and 139°, sin(69.5°) ≈
                    // 0.937, so l ≈ 124.6 and each segment is about 249 long.
                    var l = (VWingLength * Math.Sin(VAngle / 2.0 / 180 * Math.PI));

                    // The endpoints sit l from the candidate origin at ang + 90 and ang − 90, so
                    // the segment is centred on the origin and perpendicular to the candidate
                    // direction.
                    var v = LessMath.Transform2D(rr.origin, (float)rr.ang + 90, (float)l, 0, 0);
                    var v2 = LessMath.Transform2D(rr.origin, (float)rr.ang - 90, (float)l, 0, 0);
                    return new LineSegment(v, v2);
                })
                .ToList();

            // Segments are built in the lidar frame, so Lidar returns them unchanged. Local2
            // applies the sensor mounting pose, and every other value, Neat included, also applies
            // the vehicle pose captured at entry.
            switch (outCoordinateSystem) {
                case CoordinateSystem.Lidar: 
                    return ret;

                case CoordinateSystem.Local2: {
                    return ret.Select(rr => {
                        var p = LessMath.Transform2D(sensorPosTup, Tuple.Create(rr.Src.X, rr.Src.Y, 0f));
                        var p2 = LessMath.Transform2D(sensorPosTup, Tuple.Create(rr.Dst.X, rr.Dst.Y, 0f));
                        return new LineSegment(p.Item1, p.Item2, p2.Item1, p2.Item2);
                    }).ToList();
                }
                default: {
                    return ret.Select(rr => {
                        var p = LessMath.Transform2D(sensorPosTup, Tuple.Create(rr.Src.X, rr.Src.Y, 0f));
                        p = LessMath.Transform2D(carPosTup, p);
                        var p2 = LessMath.Transform2D(sensorPosTup, Tuple.Create(rr.Dst.X, rr.Dst.Y, 0f));
                        p2 = LessMath.Transform2D(carPosTup, p2);
                        return new LineSegment(p.Item1, p.Item2, p2.Item1, p2.Item2);
                    }).ToList();
                }
            }
            
        }
    }
}
