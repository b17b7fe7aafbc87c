/*
 * Steers a robot toward successive pillar pairs found in merged 2D lidar scans, as a lazy loop
 * that the caller advances one step per enumeration. Each step moves points from every configured
 * Lidar2D into the robot frame, finds blobs at local range minima and refines their centres, and
 * pairs blobs whose spacing matches the expected tray width. It then rejects pairs with too many
 * stray points around them and picks one, either by score or by closeness to the previous pick.
 * The chosen pair gives a perpendicular distance and a lookahead point, from which rate-limited
 * steering and speed go out through moveAction. The slot counter advances near each pair; on the
 * last slot the loop slows and ends, optionally after an in-place turn.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Legacy;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static ClumsyCore.Utilities.LessMath;

namespace ClumsyDance.ClumsyDance.Movements
{
    /// <summary>
    /// ContinousFollow sets Finished, turning and lastSlot, and clears them again when it starts,
    /// so a second call on the same instance starts afresh.
    /// </summary>
    public class SlotFollowing
    {
        /// <summary>
        /// Raised on every step that selects a pair, with the current slot index, the distance from
        /// the robot origin to the pair midpoint, and the pair angle in degrees.
        /// </summary>
        public delegate void CloseToTargetHandle(int targetIndex, double distance, double angle);
        public event CloseToTargetHandle CloseToTarget;

        public enum SlotType
        {
            Standing,
            Reflex
        }

        public int BlobPointCount = 6; // barang yg diangkat tinggi
        public int BlobSize = 80; // lebar barang
        public double BlobSearchRadius = 100; // Radius pencarian
        public float BlobDistance = 80;
        public float TrayWidth = 700;
        /// <summary>
        /// When set, indexed by the current slot index, so it needs at least Slots entries; it only
        /// affects pairing, while scoring and CheckPair still use TrayWidth.
        /// </summary>
        public float[] TrayWidths = null;
        /// <summary>
        /// Half-width of the accepted band around the expected width, with strict bounds on both
        /// sides.
        /// </summary>
        public float TrayWidthRange = 70;
        /// <summary>
        /// Shifts the target centre along the pair direction; positive values move it toward the
        /// pillar with the larger y.
        /// </summary>
        public double Bias = 0;
        public float LookupNextDistance = 1000;
        public int IgnorePillar = 0; // sisi kanan (+) atau kiri (-)
        public int Slots = 1;
        public int PillarFindingScope = 20;
        public double SafeDistance = 200;
        /// <summary>
        /// Flips which side of x = IgnorePillar keeps blobs and which side of a pair counts as
        /// outer in CheckPair.
        /// </summary>
        public int SignDirection = 1;
        public bool IsReverse = false;

        public bool FilterMin = true;
        /// <summary>
        /// Pairs whose midpoint has |x| at or below this are dropped before selection.
        /// </summary>
        public float xTruncate = 100;
        public double MaxFirstYDiff = 500;
        public double MaxFirstThetaDiff = 30;

        public double MaxDistance = 5000;

        /// <summary>
        /// Extra rotation in degrees applied to every point after the lidar mounting pose.
        /// </summary>
        public float thBias = 0;

        public float seqThDiffTolerance = 5;

        public float BaseSpeed = 700;           // mm per second
        /// <summary>
        /// Both limits are step sizes per loop step, not per second, so the real rate depends on
        /// how often the caller advances the loop.
        /// </summary>
        public double MaxAcceleration = 30;     // per iteration
        public double MaxSteeringAcceleration = 1;  // per iteration

        public float StopDistance = 50;
        public float SlowdownDistance = 500;
        public double MaxAngleThreshold = 10;
        public double LookaheadDistance = 200;
        public double LookaheadStopFactor = 1;
        public float FinalSpeed = 0;
        /// <summary>
        /// Exponent on the remaining-distance fraction in the last-slot speed ramp; values below 1
        /// keep speed higher until close to the stop.
        /// </summary>
        public double StoppingPow = 0.5;

        public float MirrorFactor = 0.2f; // if the tray is too close to the wall, the AMR will try to get "closer" to the tray = crash. this factor will "mirror" the tray and we follow this mirrored path to avoid crashing.

        public bool FinalTurnCompensate = false;
        public double FinalTurnCompensateFac = 1;
        public double FinalTurnPrecision = 0.1;
        /// <summary>
        /// Zero or negative disables the timeout.
        /// </summary>
        public double TimeoutSecond = -1;

        public bool Finished;
        public bool NoMemory = false;
        public LineSegment PathSeg = null;
        public System.Action<string> raiseAlarm = null;
        public System.Action UpdateLastMove;
        /// <summary>
        /// Set once a finish is detected; with FinalTurnCompensate it switches steps into the
        /// in-place turn.
        /// </summary>
        private bool turning = false;

        public SlotType slotType = SlotType.Standing;
        public bool useFixedCenter = true;
        public double sigma_s1 = 50;
        public double sigma_s2 = 30;
        public float innerIgnore = 150;
        public float depthOuter = 100;
        public float depthOuterFar = 400;
        public float depthInner = 50;
        public float outerPadding = 50;
        public int allowedBadpoints = 5;

        /// <summary>
        /// Becomes true when the last slot first enters the slowdown zone and enables the speed
        /// ramp from then on.
        /// </summary>
        private bool lastSlot = false;
        public System.Action<double, double> moveAction = null;
        public System.Func<bool> stopCondition = null;
        public System.Func<bool> waitCondition = null;

        /// <summary>
        /// Rate-limited speed and steering carried between steps; each step moves them toward the
        /// new targets by at most MaxAcceleration and MaxSteeringAcceleration.
        /// </summary>
        public double enterSpeed;
        public double enterRot;

        /// <summary>
        /// Strict on both ends: with target 700 and range 70, only 630 &lt; compared &lt; 770
        /// passes.
        /// </summary>
        private bool inRange(double compared, float target, float range)
        {       
            return target - range < compared && compared < target + range;
        }

        /// <summary>
        /// Counts scan points in two bands around the line through the pair and accepts the pair
        /// when fewer than allowedBadpoints fall in them; a negative depthOuterFar accepts every
        /// pair.
        /// </summary>
        private bool CheckPair(LidarBlobPairDetector.BlobPair pair, LidarPoint2D[] p2lst)
        {
            if (depthOuterFar < 0) return true;
            double x1 = pair.x1, x2 = pair.x2, y1 = pair.y1, y2 = pair.y2;


            // b and c give the pair direction, e its length, and gd the constant term that makes
            // dperp a signed perpendicular distance from the line.
            double b = x2 - x1, c = y2 - y1, d = b * b + c * c, e = Math.Sqrt(d);
            double fx = b / e, fy = c / e; // unit parallel vector
            double gd = x1 * (y1 - y2) - y1 * (x1 - x2);
            int bad = 0;
            foreach (LidarPoint2D p in p2lst)
            {
                double x = p.x, y = p.y;
                double dperp = (c * x - b * y + gd) / e;

                // project points to line.
                
                double proj = ((x - x1) * b + (y - y1) * c) / d;
                double pointx = x1 + proj * b, pointy = y1 + proj * c;

                // dalong is 0 at (x2,y2) and grows toward (x1,y1), so it equals the pair length at
                // the first pillar.
                double dalong = (x2 -pointx) * fx + (y2 - pointy)*fy; // distance along the panel-wise parallel vector
                // Outer band: beyond depthOuter up to depthOuterFar, across the whole pair plus
                // outerPadding. Inner band: near the line but at least innerIgnore from either
                // pillar, so pillar points are not counted. With TrayWidth 700 and innerIgnore
                // 150, a point at dperp 20 and dalong 300 counts as bad; at dalong 100 it does
                // not.
                if (depthOuter < dperp * SignDirection && dperp * SignDirection < depthOuterFar && dalong > -outerPadding && dalong < TrayWidth + outerPadding) bad++;
                else if (-depthInner < dperp * SignDirection && dperp * SignDirection <= depthOuter && dalong > innerIgnore && dalong < TrayWidth - innerIgnore) bad++;

            }
            // With allowedBadpoints 5, four bad points pass and five reject.
            return bad < allowedBadpoints;
        }

        /// <summary>
        /// Yields true after each ordinary step and false when a finish is found without
        /// FinalTurnCompensate; it ends by yield break on timeout, stop condition, final turn done,
        /// or reaching the last slot. moveAction must be set, since it is called without a null
        /// check.
        /// </summary>
        public IEnumerable<bool> ContinousFollow(bool skipManuver = false)
        {
            var painter = ClumsyCore.UI.GetPainter("ai-move");

            DLog.Log($"Start follow slots, {Slots} slot, dist={TrayWidth}mm. Full params:\r\n{this.DepackObject()}");
            // Minimum pair distance; raised past the previous pair when the slot advances and
            // lifted to -999 once a pair is selected.
            double dmin = 0;
            // Overwritten by the first selection before the memory branch reads them, because
            // noMemory starts true.
            double lastX = 99999999;
            double lastY = 9999999999;

            double lastDist = 999999;
            double lastTh = 0;

            double lastSpeed = 0;
            double wz = 0;
            double wx = 9999999;

            double vx = 0;
            double vy = 0;

            enterSpeed = 0;
            enterRot = 0;
            Finished = turning = lastSlot = false;

            // Local switch between the scored search (true) and following the previous pick
            // (false); the NoMemory field forces it back to true after each step.
            bool noMemory = true;

            double oldT = 0;

            int trayIndex = 0;
            // Updated only at the end of a step that commanded motion from a selected pair; all
            // alarms, timeouts and the finish test measure time from it.
            DateTime lastTimeAtRealFeature = DateTime.Now;
            DateTime? lastLostTime = null;
            double lastChange = 0;

            var skipManuverIterCount = 0;

            while (true)
            {
                UpdateLastMove?.Invoke();
                painter.Clear();
                painter.Clear(1000);

                if (lastTimeAtRealFeature.AddSeconds(1) < DateTime.Now)
                {
                    var milliseconds = (int)(DateTime.Now - lastTimeAtRealFeature).TotalMilliseconds;
                    // Fires only while the hundreds-of-milliseconds digit is 0, e.g. between 2000
                    // and 2099 ms, so it repeats about once per second while blind.
                    if (milliseconds / 100 % 10 == 0)
                    {
                        this.raiseAlarm?.Invoke("sf blind");
                    }
                }       

                if (TimeoutSecond > 0 && lastTimeAtRealFeature.AddSeconds(TimeoutSecond) < DateTime.Now)
                {
                    DLog.Log("terminated for timeout sf");
                    yield break;
                }

                // Needs both the condition and 10 s without a pair before it stops the robot and
                // ends the loop.
                if (stopCondition != null && stopCondition() && lastTimeAtRealFeature.AddSeconds(10) <= DateTime.Now)
                {
                    DLog.Log("terminated for stop condition met");
                    moveAction(0, 0);
                    yield break;
                }

                // The step continues after this stop, so a pair found later in the same step still
                // sends a new move command.
                if (waitCondition != null && waitCondition() && lastTimeAtRealFeature.AddSeconds(1) <= DateTime.Now) // halt for a while, then send a warning
                {
                    DLog.Log("stop for wait condition met");
                    moveAction(0, 0);
                    if (lastTimeAtRealFeature.AddSeconds(60) <= DateTime.Now)
                        this.raiseAlarm?.Invoke("sf error stop");
                }

                List<LidarPoint2D> p2l = new List<LidarPoint2D>();
                foreach (Lidar2D lidar in ClumsyCore.Configuration.conf.layout.components.OfType<Lidar2D>())
                {
                    Lidar2DStat lidar2DStat = (Lidar2DStat)lidar.getStatus();
                    if (lidar2DStat.lastFrame == null) continue;
                    LidarPoint2D[] scan = lidar2DStat.lastFrame;

                    for (int i = 0; i < scan.Length; i++)
                    {
                        LidarPoint2D p = scan[i];
                        // Points with d below 10 are treated as invalid returns.
                        if (p.d < 10) continue;

                        // Moves each point by the lidar mounting pose into the robot frame, then
                        // rotates it by thBias, and recomputes range and bearing in degrees from
                        // the result.
                        var tr = LessMath.Transform2D(LessMath.Transform2D(Tuple.Create<float, float, float>(lidar.x, lidar.y, lidar.th), Tuple.Create<float, float, float>(p.x, p.y, 0)), Tuple.Create<float, float, float>(0, 0, thBias));

                        var dist = Math.Sqrt(tr.Item1 * tr.Item1 + tr.Item2 * tr.Item2);
                        var atan = (float)(Math.Atan2(tr.Item2, tr.Item1) / Math.PI * 180);
                        p2l.Add(new LidarPoint2D { d = (float)dist, th = atan, x = tr.Item1, y = tr.Item2 });
                    }
                }

                // Sorting by bearing makes array neighbours angular neighbours, which the blob
                // window below relies on.
                var p2ls = p2l.OrderBy(p => p.th).ToArray();

                foreach (LidarPoint2D scanPoint in p2ls)
                    painter.Add(new Painter.Dot()
                    {
                        color = System.Drawing.Color.White,
                        x = scanPoint.x,
                        y = scanPoint.y
                    });

                var blobs = new List<SBlob>();
                if (slotType == SlotType.Standing)
                {
                    for (int i = 0; i < p2ls.Length; ++i)
                    {

                        if (p2ls[i].d < 10) continue;
                        // which means the points was discarded/invalid

                        // -20, +20 neighboring points for higher accuracy
                        var v = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope * 2).Where(p => p.d > 10 && dist(p.x, p.y, p2ls[i].x, p2ls[i].y) < this.BlobSearchRadius)
                            .OrderBy(p => p.d).ToArray();


                        // Only a point with the smallest range within BlobSearchRadius among its
                        // window seeds a blob, so each pillar is found at its nearest return.
                        if (p2ls[i].d != v[0].d) continue; // skip if its not the shortest ray for blob detection

                        // These are static settings on LidarDetectTray, so they affect every user
                        // of that class.
                        LidarDetectTray.BlobPtCount = BlobPointCount;
                        LidarDetectTray.blobSz = BlobSize;
                        LidarDetectTray.blobDist = BlobDistance;

                        var blob = LidarDetectTray.Blob(p2ls, i, useFixedCenter);
                        if (blob == null) continue;

                        // Gaussian-weighted mean shift: eight rounds, each recentring on the
                        // weighted mean of the blob points around the previous centre; the first
                        // four use sigma_s1 and the last four the narrower sigma_s2.
                        double x = p2ls[i].x, y = p2ls[i].y, D = 1;

                        for (int j = 0; j < 8; ++j)
                        {
                            double X = x / D, Y = y / D, G;
                            x = 0;
                            y = 0;
                            // D starts slightly above zero so the next division stays finite when
                            // every weight is zero.
                            D = 0.0001;

                            foreach (var p in blob.ls)
                            {
                                G = gaussmf(LessMath.dist(X, Y, p.x, p.y), j < 4 ? sigma_s1 : sigma_s2, 0);
                                x += G * p.x;
                                y += G * p.y;
                                D += G;
                            }
                        }
                        var sblob = new SBlob { x = (float)(x / D), y = (float)(y / D), ls = blob.ls };
                        // centroiding

                        if (SignDirection * sblob.x > SignDirection * IgnorePillar)
                            blobs.Add(sblob);
                    }
                }
                else if (slotType == SlotType.Reflex)
                {

                }


                foreach (SBlob sBlob in blobs)
                    painter.Add(new Painter.Dot()
                    {
                        color = System.Drawing.Color.Red,
                        size = 5f,
                        x = sBlob.x,
                        y = sBlob.y
                    });
                // Candidate pairs of blob centres whose spacing matches the expected width of the
                // current slot.
                var pairs = new List<Tuple<SBlob, SBlob>>();
                var bestPair = float.MaxValue;
                double bestLen = 0;
                foreach (SBlob sBlob1 in blobs)
                    foreach (SBlob sBlob2 in blobs)
                    {
                        // Keeping only sBlob1.y > sBlob2.y takes each unordered pair once and
                        // drops pairs with equal y.
                        if (sBlob1 == sBlob2 || sBlob1.y <= sBlob2.y) continue;

                        var x1 = sBlob1.x;
                        var y1 = sBlob1.y;
                        var x2 = sBlob2.x;
                        var y2 = sBlob2.y;

                        var l = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
                        var tw = this.TrayWidth;
                        if (this.TrayWidths != null) tw = this.TrayWidths[trayIndex];

                        // bestPair and bestLen record the width mismatch closest to the
                        // expectation.
                        if (bestPair > Math.Abs(l - tw))
                        {
                            bestPair = (float)Math.Abs(l - tw);
                            bestLen = l;
                        }

                        if (!inRange(l, tw, this.TrayWidthRange))
                        {
                            painter.DrawLine(Color.FromArgb(100, Color.Gray), x1, y1, x2, y2, false, false, width: 1);
                            continue;

                        }

                        // The copies carry only the centres, not the blob points.
                        pairs.Add(Tuple.Create(
                            new SBlob { x = sBlob1.x, y = sBlob1.y },
                            new SBlob { x = sBlob2.x, y = sBlob2.y }
                            ));
                    }

                // Scores each pair, drops pairs beyond MaxDistance or failing CheckPair as null,
                // and keeps midpoint, width, distance and angle.
                var pickedPairs =
                    pairs
                        .Select(p =>
                        {
                            double a, b, c, d;
                            if (p.Item1.y > p.Item2.y)
                            {
                                a = p.Item1.x;
                                b = p.Item1.y;
                                c = p.Item2.x;
                                d = p.Item2.y;
                            }
                            else
                            {
                                a = p.Item2.x;
                                b = p.Item2.y;
                                c = p.Item1.x;
                                d = p.Item1.y;
                            }

                            var pairWidth = Math.Sqrt((a - c) * (a - c) + (b - d) * (b - d));
                            // Lateral offset weighs five times more than forward offset. Midpoint
                            // (1000, 50) with width 710 and TrayWidth 700 gives d3 = 1000 + 250 +
                            // 10 = 1260.
                            var d3 = Math.Abs(a + c) / 2 + Math.Abs(b + d) / 2 * 5 +
                                (this.FilterMin ? pairWidth - TrayWidth : 0);
                            // Since (a,b) is the pillar with larger y, th lies between 0 and 180
                            // degrees; 90 means the pillars line up along the y axis.
                            var th = Math.Atan2(b - d, a - c) / Math.PI * 180;
                            var distance = Math.Sqrt(Math.Pow((a + c) / 2, 2) + Math.Pow((b + d) / 2, 2));
                            if (distance > MaxDistance) return null;

                            if (CheckPair(new LidarBlobPairDetector.BlobPair
                            {
                                x1 = a,
                                x2 = c,
                                y1 = b,
                                y2 = d
                            }, p2ls) == false)
                            {
                                painter.DrawLine(Color.DarkOliveGreen, a, b, c, d, false, false, width: 1);
                                return null;
                            }
                            return new
                            {
                                pair = p,
                                distance,
                                pairWidth,
                                d3,
                                x = (p.Item1.x + p.Item2.x) / 2,
                                y = (p.Item1.y + p.Item2.y) / 2,
                                th
                            };
                        }
                    ).ToArray();
                // A deferred query over the array, so each use re-filters the same null-free
                // results.
                var filteredPairs =
                    pickedPairs.Where(p => p != null);
                foreach (var pair in filteredPairs)
                {
                    painter.Add(new Painter.Line()
                    {
                        color = System.Drawing.Color.Cyan,
                        xy = new float2[]
                        {
                            new float2
                            {
                                x = pair.pair.Item1.x,
                                y = pair.pair.Item1.y
                            },
                            new float2
                            {
                                x = pair.pair.Item2.x,
                                y =  pair.pair.Item2.y
                            }
                        }
                    });

                    painter.Add(new Painter.Line()
                    {
                        color = System.Drawing.Color.Pink,
                        xy = new float2[]
                        {
                            new float2
                            {
                                x = (pair.pair.Item1.x + pair.pair.Item2.x) * 0.5f,
                                y = (pair.pair.Item1.y + pair.pair.Item2.y) * 0.5f
                            },
                            new float2
                            {
                                x = pair.pair.Item2.x,
                                y = pair.pair.Item2.y
                            }
                        }
                    });
                    painter.Add(new Painter.Dot()
                    {
                        color = System.Drawing.Color.Pink,
                        x = (float)pair.d3,
                        y = (pair.pair.Item2.y + pair.pair.Item1.y) / 2
                    });
                    painter.Add(new Painter.Text()
                    {
                        color = System.Drawing.Color.Pink,
                        text = $"{pair.distance:0.0}, {pair.pairWidth:0.0}",
                        x = (pair.pair.Item2.x + pair.pair.Item1.x) / 2,
                        y = (pair.pair.Item2.y + pair.pair.Item1.y) / 2
                    });
                }

                // dmin keeps the search past the slot just left; xTruncate drops pairs whose
                // midpoint is nearly level with the robot.
                var filteredPairsArr =
                    filteredPairs.Where(p => p.distance > dmin && Math.Abs(p.x) > xTruncate).ToArray();
                if (noMemory)
                {
                    if (trayIndex == 0)
                    {
                        // prioritize pairs whose width is closer to the wanted tray width
                        filteredPairsArr = filteredPairsArr.Where(p => Math.Abs(p.y) < MaxFirstYDiff && Math.Abs(p.th - 90) < MaxFirstThetaDiff).ToArray();

                        // Among pairs that share a pillar within 10 mm, a pair is discarded when
                        // another one at the same or greater distance has a width closer to
                        // TrayWidth.
                        var discard = new bool[filteredPairsArr.Length];
                        for (int i = 0; i < filteredPairsArr.Length; ++i)
                        {
                            var lp = filteredPairsArr[i].pair;
                            for (int j = 0; j < filteredPairsArr.Length; ++j)
                            {
                                if (i == j) continue;
                                if (dist(filteredPairsArr[j].pair.Item1.x, filteredPairsArr[j].pair.Item1.y, lp.Item1.x, lp.Item1.y) > 10 &&
                                    dist(filteredPairsArr[j].pair.Item2.x, filteredPairsArr[j].pair.Item2.y, lp.Item2.x, lp.Item2.y) > 10) continue;
                                if (filteredPairsArr[i].distance > filteredPairsArr[j].distance) continue;

                                if (Math.Abs(filteredPairsArr[i].pairWidth - this.TrayWidth) > Math.Abs(filteredPairsArr[j].pairWidth - this.TrayWidth))
                                {
                                    discard[i] = true;
                                    break;
                                }
                            }
                        }
                        filteredPairsArr = filteredPairsArr.Where((p, i) => !discard[i]).ToArray();


                        // Lowest d3 first, so the nearest, most centred pair wins.
                        filteredPairsArr = filteredPairsArr.OrderBy(p => p.d3).ToArray();

                    }
                    else
                    {
                        // prioritize pairs with consistently lower th difference to the last tray
                        filteredPairsArr =
                            filteredPairsArr.Where(p => Math.Abs(p.th - lastTh) < this.seqThDiffTolerance)
                                .OrderBy(p => p.d3 + Math.Abs(p.th - lastTh) * 10).ToArray();
                    }

                }
                else
                {
                    // prioritize the least change in CoT, not lowest distance
                    filteredPairsArr =
                        filteredPairsArr.OrderBy(
                            p => ClumsyCore.Utilities.LessMath.dist(p.x, p.y, lastX, lastY))
                            .Where(p => ClumsyCore.Utilities.LessMath.dist(p.x, p.y, lastX, lastY) < Math.Max(100, lastChange + 100) && Math.Abs(p.th - lastTh) < this.seqThDiffTolerance)
                            .ToArray();
                    // lastChange only grows within a slot, widening the accepted radius; after a
                    // 30 mm jump the radius becomes 130 mm. It returns to 0 when the slot
                    // advances.
                    if (filteredPairsArr.Length > 0)
                        lastChange = Math.Max(lastChange, LessMath.dist(filteredPairsArr[0].x, filteredPairsArr[0].y, lastX, lastY));
                }




                var selectedPair = filteredPairsArr.FirstOrDefault();
                // No pair: repeat the last steering and speed, and treat a loss close to the
                // target as a finish.
                if (selectedPair == null)
                {
                    moveAction(wz, lastSpeed);
                    // The margin is 10% of StopDistance clamped to 25..100; StopDistance 50 gives
                    // 50 + 25 = 75.
                    if (lastTimeAtRealFeature.AddSeconds(1) < DateTime.Now && lastDist < StopDistance + Math.Min(Math.Max(25, StopDistance * 0.1), 100))
                    {
                        DLog.Log("it is very close to target, sf finished");
                        this.Finished = true;
                        this.turning = true;
                        // false tells the caller the follow is done; if it keeps enumerating, the
                        // loop goes on.
                        if (this.FinalTurnCompensate == false)
                            yield return false;
                    }
                    yield return true;
                    continue;
                }

                lastLostTime = null;

                CloseToTarget?.Invoke(trayIndex, selectedPair.distance, selectedPair.th);


                // Lifts the distance floor so later steps can follow this pair as it gets closer.
                dmin = -999;

                var selectPair = selectedPair.pair;
                // Orders the pair so Item1 has the smaller y; the direction (ddx, ddy) then points
                // toward the higher-y pillar.
                if (selectPair.Item1.y > selectPair.Item2.y)
                    selectPair = Tuple.Create(selectPair.Item2, selectPair.Item1);


                lastX = selectedPair.x;
                lastY = selectedPair.y;
                lastTh = selectedPair.th;


                var ddy = (selectPair.Item2.y - selectPair.Item1.y);
                var ddx = (selectPair.Item2.x - selectPair.Item1.x);
                var d2 = ddx * ddx + ddy * ddy;

                // The target centre is the pair midpoint moved by Bias along the unit pair
                // direction.
                var pcx = selectPair.Item1.x * 0.5 + selectPair.Item2.x * 0.5 + Bias * ddx / Math.Sqrt(d2);
                var pcy = selectPair.Item1.y * 0.5 + selectPair.Item2.y * 0.5 + Bias * ddy / Math.Sqrt(d2);

                // component of the target along the tray direction
                var px = ddx * (pcx * ddx + pcy * ddy) / d2;
                var py = (pcx * ddx + pcy * ddy) * ddy / d2;

                // v is the part of the centre perpendicular to the pair line; its length is the
                // robot's perpendicular distance to the line, and v is then normalised to a unit
                // vector.
                vx = pcx - px;
                vy = pcy - py;
                double restDistance = Math.Sqrt(vx * vx + vy * vy);
                vx /= restDistance;
                vy /= restDistance;
                lastDist = restDistance;

                // The lookahead grows as the robot enters the slowdown zone. With 200, Slowdown
                // 500, Stop 50 and factor 1, rest 1000 gives 200, rest 300 gives 300, and rest 50
                // gives 400.
                var lookahead = (float)(LookaheadDistance * (1 + Math.Max(0, SlowdownDistance - (restDistance - StopDistance)) / SlowdownDistance * LookaheadStopFactor));

                // The aim point is the along-line offset scaled by 1 + MirrorFactor plus the
                // lookahead along the unit perpendicular.
                var lzx = px * (1 + MirrorFactor) + lookahead * vx;
                var lzy = py * (1 + MirrorFactor) + lookahead * vy;

                // Applies only on the last slot, once within StopDistance + SlowdownDistance.
                if (restDistance < StopDistance + SlowdownDistance && trayIndex == this.Slots - 1)
                {
                    // Without FinalTurnCompensate, the loop ends the first time this zone is
                    // entered.
                    if (this.lastSlot == false)
                    {
                        DLog.Log($"almost done, target={this.StopDistance}, ed={restDistance}");
                        if (this.FinalTurnCompensate == false)
                            yield break;
                    }
                    this.lastSlot = true;



                    // With FinalTurnCompensate, the step continues and the turn branch below runs
                    // from now on.
                    if (restDistance < this.StopDistance)
                    {
                        DLog.Log($"last tray reached, restDistance={restDistance:0.0}, tray={trayIndex}");
                        this.Finished = true;
                        this.turning = true;
                        if (this.FinalTurnCompensate == false)
                            yield break;
                    }
                }
                // Any slot except the last: advance the index and restart the scored search,
                // requiring the next pair to be at least SafeDistance beyond this one.
                if (restDistance < LookupNextDistance && trayIndex != this.Slots - 1)
                {
                    trayIndex++;
                    DLog.Log($"looking for next tray, restDistance={restDistance:0.0}, targetTrayDistance={selectedPair.distance:0.0}, safeDist={this.SafeDistance:0.0}, curslot={trayIndex}");
                    wx = double.MaxValue;
                    lastChange = 0;
                    dmin = selectedPair.distance + SafeDistance;
                    noMemory = true;
                    continue;
                }
                else wx = Math.Min(wx, restDistance);


                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.Orange,
                    xy = new float2[]
                            {
                                new float2
                                {
                                    x = selectPair.Item1.x,
                                    y = selectPair.Item1.y
                                },
                                new float2
                                {
                                    x =  selectPair.Item2.x,
                                    y =  selectPair.Item2.y
                                }
                            }
                });
                painter.DrawLine(Color.Red, (float)pcx, (float)pcy, (float)px, (float)py, false, true);
                painter.DrawLine(Color.Yellow, 0, 0, (float)lzx, (float)lzy);


                // Bearing of the aim point in degrees, wrapped to (-180, 180]; -30 gives 330 and
                // then -30 again.
                var turn = Math.Atan2(lzy, lzx) / Math.PI * 180;


                var t0 = turn - Math.Floor(turn / 360) * 360;
                if (t0 > 180) t0 -= 360;

                // A heading jump of more than 10 degrees while the previous heading was near
                // straight is treated as a bad pick. Steering is held and speed decays linearly to
                // zero over one second since the last good step, e.g. 60% after 0.4 s. oldT and
                // the timestamp are left unchanged.
                if (noMemory == false && Math.Abs(oldT - t0) > 10 && Math.Abs(oldT) < 2)
                {
                    DLog.Log($"warn: sudden change in turn: {oldT}->{t0}");
                    moveAction.Invoke(wz, enterSpeed* Math.Max(1 - (DateTime.Now - lastTimeAtRealFeature).TotalSeconds, 0)); // keep turning, decelerate
                    yield return true;
                    continue;
                }

                oldT = t0;

                noMemory = false;
                if (NoMemory) noMemory = true;

                double speed = BaseSpeed;

                if (this.lastSlot)
                {
                    // Speed ramp on the last slot, truncated to int. Rest 300, Stop 50, Slowdown
                    // 500, StoppingPow 0.5, BaseSpeed 700, FinalSpeed 0: (250/500)^0.5 × 700 ≈
                    // 494.
                    speed = (int)(Math.Pow(Math.Max(0, restDistance - this.StopDistance) / this.SlowdownDistance, this.StoppingPow) * (this.BaseSpeed - this.FinalSpeed) + this.FinalSpeed);
                }

                if (IsReverse) speed *= -1;

                // acceleration
                enterSpeed = enterSpeed-Math.Sign(enterSpeed - speed) * Math.Min(MaxAcceleration, Math.Abs(enterSpeed - speed));
                speed = enterSpeed;


                // Scales speed by gaussmf of the heading error with width MaxAngleThreshold,
                // applied after the rate limit so enterSpeed itself is not reduced.
                speed *= LessMath.gaussmf(t0, MaxAngleThreshold, 0);

                // Kept as the speed to repeat on steps where no pair is found.
                lastSpeed = speed;

                // Same rate limit for steering; from 0 toward 5 degrees with limit 1 it becomes 1.
                enterRot = enterRot - Math.Sign(enterRot - t0) * Math.Min(MaxSteeringAcceleration, Math.Abs(enterRot - t0));
                t0 = enterRot;
                wz = t0;

                // Final turn: rotate in place until the perpendicular direction to the pair line
                // is within FinalTurnPrecision of 0 degrees, or 180 when reversing.
                if (this.FinalTurnCompensate && this.turning)
                {
                    double targetAngle = 0;
                    var turnAng = Math.Atan2(pcy - py, pcx - px) / Math.PI * 180;
                    if (this.IsReverse)
                        targetAngle = 180;

                    var turnAngDiff = LessMath.ThDiff(turnAng, targetAngle);

                    if (Math.Abs(turnAngDiff) < this.FinalTurnPrecision) yield break;

                    moveAction(turnAngDiff * this.FinalTurnCompensateFac, 0);
                }
                else
                {
                    // Counts only steps that command motion, so the path-offset log runs once, on
                    // the first such step.
                    skipManuverIterCount += 1;


                    if (skipManuverIterCount == 1)
                    {
                        if (PathSeg != null)
                        {
                            var me = DetourInterface.lastLocation;
                            var ddxx = PathSeg.Dst.X - PathSeg.Src.X;
                            var ddyy = PathSeg.Dst.Y - PathSeg.Src.Y;

                            var d22 = ddxx * ddxx + ddyy * ddyy;
                            var ee = Math.Sqrt(d22);

                            var d3 = PathSeg.Src.X * (PathSeg.Src.Y - PathSeg.Dst.Y) - PathSeg.Src.Y * (PathSeg.Src.X - PathSeg.Dst.X);

                            // Signed perpendicular distance of the last known location from the
                            // line through PathSeg, using the same formula as CheckPair.
                            var distperp = (ddyy * me.x - ddxx * me.y + d3) / ee;

                            DLog.Log($"found first tray, perpendicular distance is {distperp}");

                        }
                    }
                    // First argument is the rate-limited steering angle in degrees, second the
                    // signed speed.
                    moveAction(t0, speed);
                }
                lastTimeAtRealFeature = DateTime.Now;
                yield return true;


            }


        }

        /// <summary>
        /// A blob centre with the points that formed it; the copies used in pairs keep ls null.
        /// </summary>
        private class SBlob
        {
            public LidarPoint2D[] ls;
            public float x;
            public float y;
        }
    }
}
