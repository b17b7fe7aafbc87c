/*
 * Fits straight lines to 2D scan points in two ways. GetLineRANSAC repeatedly samples a few
 * points, fits a line to each sample and keeps each 5000-long line that has enough inliers and
 * differs in angle from the lines already kept. DetectAllCandidates walks points ordered by angle
 * and grows each run of neighbouring points into a line while LineCandidate's fit statistics stay
 * within the static thresholds; the next run starts after it. DetectAllLineSegments returns only
 * the fitted segments of those runs. The thresholds used are public statics, so a change applies
 * to every later call.
 */
using ClumsyCore;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore.DTools;
using Vector2 = System.Numerics.Vector2;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LineDetector
    {
        const bool Debug = false;
        public static double DistanceBetween = 50;
        public static double Distance2Line = 5;
        public static double AvgDistance2Line = 3;
        public static double AngleThreshold = 10;
        public static int AngleInvalidCnt = 4;
        /// <summary>
        /// The fewest points a run must have before a line fit is tried.
        /// </summary>
        public static int SeedNumThreshold = 10;
        /// <summary>
        /// Runs whose LineCandidate.StandardDeviation is above this are rejected.
        /// </summary>
        public static float StandardDeviationThreshold = 3;
        /// <summary>
        /// The lowest LineCandidate.SidePortion that is accepted.
        /// </summary>
        public static float SidePortionThreshold = 0.39f;
        /// <summary>
        /// The highest LineCandidate.ContinuousSameSideCnt that is accepted.
        /// </summary>
        public static int ContinuousSameSideThreshold = 13;

        /// <summary>
        /// Returns lines in no ranked order. Each one is 5000 long, centred on the mean of its
        /// inliers and aligned with its sample's fit. inPoints needs at least 13 points, because
        /// each sample step calls Random.Next(13, Count), which throws when Count is below 13.
        /// Seeding Random with the point count makes results repeat for inputs of the same size.
        /// </summary>
        public static List<(Vector2, Vector2)> GetLineRANSAC(List<Vector2> inPoints, float point2LineDist, int iter, int randN, int cntThres)
        {
            Random rand = new Random(inPoints.Count);
            Vector2 finalVectorSrc = new Vector2();
            Vector2 finalVectorDst = new Vector2();
            List<(Vector2, Vector2)> results = new List<(Vector2, Vector2)>();
            for (int o = 0; o < iter; o++)
            {
                float x1;
                float y1;
                float x2;
                float y2;
                int cnt;    //denote how many points are close to the line
                List<Vector2> inLier;   // inliers which suits the detection

                int i = 0;


                int k = rand.Next(0, inPoints.Count);
                List<Vector2> tempP = new List<Vector2>();
                while (i < randN)
                {
                    // Steps forward by at least 13 indices and wraps around. Example: Count 100, k
                    // 90 and a step of 20 give k 10.
                    k = (k + rand.Next(13, inPoints.Count)) % inPoints.Count;
                    tempP.Add(inPoints[k]);
                    i += 1;
                }
                // Sum of the absolute X deviations. Below 0.01, all samples share one X (a
                // vertical or repeated set), and this try is skipped.
                float aa = tempP.Average(p => p.X);
                float bb = 0;
                foreach (var a in tempP)
                    bb += Math.Abs(a.X - aa);
                if (bb < 1e-2)
                    continue;
                const int stdDev = -1;
                // Only the fitted segment (Item2) of FitLineSegment's result is used; stdDev -1 is
                // passed through unchanged.
                var fit1 = LessMath.FitLineSegment(tempP, stdDev).Item2;
                x1 = fit1.Src.X;
                y1 = fit1.Src.Y;
                x2 = fit1.Dst.X;
                y2 = fit1.Dst.Y;
                cnt = 0;
                inLier = new List<Vector2>();
                // Counts and collects every input point within point2LineDist of the sample's
                // fitted line.
                inPoints.ForEach((p) =>
                {
                    if (LessMath.Point2LineDist(p.X, p.Y, x1, y1, x2, y2) < point2LineDist)
                    {
                        cnt++;
                        inLier.Add(p);
                    }
                });
                // The line needs strictly more than cntThres inliers.
                if (cnt > cntThres)
                {
                    // The line is moved to the inlier mean but keeps the sample fit's direction;
                    // it is not refitted to the inliers.
                    finalVectorSrc = new Vector2(inLier.Average(p => p.X), inLier.Average(p => p.Y));
                    finalVectorDst = fit1.Dst-fit1.Src;
                    finalVectorDst /= finalVectorDst.Length();
                    // The ends lie 2500 on either side of the centre along the unit direction.
                    var src = finalVectorSrc+finalVectorDst/2f*5000;
                    var dst = finalVectorSrc - finalVectorDst / 2f*5000;
                    bool app = true;
                    // A line within 0.5 in angle of any kept line is dropped whatever its offset,
                    // so of two parallel walls in one list only the first found is kept.
                    foreach (var pp in results)
                        if (LessMath.AngleBetweenLines(src.X, src.Y, dst.X, dst.Y, pp.Item1.X, pp.Item1.Y, pp.Item2.X, pp.Item2.Y) < 0.5)
                        {
                            app = false;
                            break;
                        }
                    if(app)
                        results.Add((src, dst));
                }
            }
            return results;
        }

        /// <summary>
        /// Splits pts into runs of neighbouring points that form lines. Unless sorted is true, pts
        /// is sorted in place by polar angle, which reorders the caller's list. Both named painters
        /// are cleared on entry; rejection notes are drawn even when visualize is false.
        /// </summary>
        internal static List<LineCandidate> DetectAllCandidates(List<Vector2> pts, float seedLength, bool sorted = false, Tuple<double, double, double> rtPos = null, bool visualize = true)
        {
            Painter p = UI.GetPainter(nameof(LineDetector)+"."+ nameof(DetectAllCandidates), rtPos: rtPos);
            p.Clear();

            if(!sorted)
                pts.Sort((lhs, rhs) => Math.Atan2(lhs.Y, lhs.X).CompareTo(Math.Atan2(rhs.Y, rhs.X)));

            #region line
            if(visualize)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    p.DrawDot(Color.DarkMagenta, pts[i]);
                    if (i > 0)
                    {
                        p.DrawLine(Color.Gray, pts[i - 1], pts[i]);
                    }
                }
            }
            #endregion line

            // Shared static list, set to pts before any LineCandidate is built from the indices
            // below.
            LineCandidate.AllPoints = pts;
            var lines = new List<LineCandidate>();
            var tempPainter = UI.GetPainter(nameof(LineDetector) + "." + nameof(DetectAllCandidates) + ".tempPainter", rtPos: rtPos);
            tempPainter.Clear();
            // i is the first index of the run being grown; the loop body advances it.
            for (int i = 1; i < pts.Count; )
            {
                int lineSeg = i;
                bool initialized = false;
                var chosenIds = new List<int>();
                LineCandidate bestCandidate = null;
                for (; lineSeg < pts.Count; lineSeg++)
                {
                    tempPainter.Clear();
                    // A gap of more than 20 between consecutive points ends the run.
                    if (Vector2.Distance(pts[lineSeg], pts[lineSeg - 1]) > 20)
                        break;

                    chosenIds.Add(lineSeg);

                    // No fit is tried until the run has SeedNumThreshold points and reaches at
                    // least seedLength from pts[i].
                    if (lineSeg - i + 1 < SeedNumThreshold || Vector2.Distance(pts[i], pts[lineSeg]) < seedLength)
                    {
                        continue;
                    }
                    var candidate = new LineCandidate(chosenIds);

                    #region fix first point
                    {
                        int firstFailure;

                        // Drops leading points up to the first one whose side of the fit differs
                        // from its successor's while it lies within 9 of the line, which is where
                        // the points first cross the line; with no such crossing none is dropped.
                        // The trimmed chosenIds is kept, so later growth continues from the
                        // trimmed start.
                        for (firstFailure = 0; firstFailure + 1 < chosenIds.Count; firstFailure++)
                        {
                            // precondition
                            var preConPt = pts[chosenIds[firstFailure]];

                            // post condition
                            int preConSide = Math.Sign(LessMath.Point2LineBias(preConPt, candidate.Fit));
                            int pstConSide = Math.Sign(LessMath.Point2LineBias(pts[chosenIds[firstFailure + 1]], candidate.Fit));

                            if (preConSide != pstConSide && Math.Abs(LessMath.Point2LineDist(preConPt, candidate.Fit)) < 9)
                                break;
                        }

                        if (firstFailure + 1 == chosenIds.Count) firstFailure = 0;
                        chosenIds = chosenIds.Skip(firstFailure).ToList();
                        candidate = new LineCandidate(chosenIds);
                    }
                    #endregion fix first point

                    #region visualize
                    // Any failed quality test ends growth, and bestCandidate stays the last run
                    // that passed. The failure notes are drawn only if some run had already
                    // passed and this one has a fit to draw.
                    if (candidate.Fit == null 
                        || candidate.StandardDeviation > StandardDeviationThreshold
                        || candidate.ContinuousSameSideCnt > ContinuousSameSideThreshold
                        || candidate.MaxDistance > 15
                        || candidate.SidePortion < SidePortionThreshold)
                    {
                        if (initialized && candidate.Fit != null)
                        {
                            var message = "";
                            if (candidate.StandardDeviation > StandardDeviationThreshold)
                                message += $"StandardDeviation:{candidate.StandardDeviation}\n";
                            if (candidate.ContinuousSameSideCnt > ContinuousSameSideThreshold)
                            {
                                message += $"ContinuousSameSideCnt:{candidate.ContinuousSameSideCnt}\n";
                                foreach (var j in candidate.ContinuousSameSideIds)
                                {
                                    var pos = pts[j];
                                    p.DrawLine(Color.Red, pos, pos.PerpendicularPoint(candidate.Fit));
                                }
                            }
                            if (candidate.MaxDistance > 15)
                                message += $"MaxDistance:{candidate.MaxDistance}\n";
                            if (candidate.SidePortion < SidePortionThreshold)
                                message += $"SidePortion:{candidate.SidePortion}\n";
                            p.DrawLine(Color.GreenYellow, candidate.Fit);
                            var last = pts[candidate.Ids.Last()];
                            tempPainter.DrawLine(Color.Cyan, last, last.PerpendicularPoint(candidate.Fit));
                            p.DrawText(Color.GreenYellow, message, (candidate.Fit.Src + candidate.Fit.Dst) / 2);
                        }
                        break;
                    }
                    #endregion visualize




                    #region remove tail outlier
                    {
                        // Looks at up to 5 points past the end of the run and sums their signed
                        // offsets from the fit.
                        int validCnt = 0;
                        float totalBias = 0;
                        for (int j = lineSeg + 1; j < pts.Count && j - lineSeg <= 5; j++)
                        {
                            validCnt++;
                            totalBias += LessMath.Point2LineBias(pts[j], candidate.Fit);
                        }
                        // At the last point no points follow, so 0/0 gives NaN; NaN fails the > 6
                        // test, so growth is not stopped here.
                        float avgBias = totalBias / validCnt;

                        // This run passed every test, so it becomes the best result so far.
                        bestCandidate = candidate;
                        initialized = true;

                        // If the following points lie more than 6 to one side on average, the
                        // points are bending away from the line, so the run ends with this
                        // candidate.
                        if (Math.Abs(avgBias) > 6)
                        {
                            p.DrawText(Color.GreenYellow, "tail terminates", pts[chosenIds.Last()]);
                            break;
                        }
                    }
                    #endregion remove tail outlier
                }

                // After a run is kept, scanning restarts just past the point where growth stopped,
                // and that point is not reused; otherwise the start moves by one. Example: a run
                // from 5 that fails at 40 gives a next i of 41.
                i = initialized ? lineSeg + 1 : i + 1;
                if (initialized)
                    lines.Add(bestCandidate);
            }

            #region visualize
            if (visualize)
            {
                foreach (var candidate in lines)
                {
                    p.DrawText(Color.DarkGray, $"std:{candidate.StandardDeviation}|maxD:{candidate.MaxDistance:0.00}|SP:{candidate.SidePortion:0.00}", (candidate.Fit.Src + candidate.Fit.Dst) / 2);
                    p.DrawLine(Color.Cyan, candidate.Fit);
                    var first = candidate.Ids.First();
                    var last = candidate.Ids.Last();
                    var perpFirst = pts[first].PerpendicularPoint(candidate.Fit);
                    var perpLast = pts[last].PerpendicularPoint(candidate.Fit);
                    p.DrawLine(Color.Cyan, pts[first], perpFirst);
                    p.DrawLine(Color.Cyan, pts[last], perpLast);
                }
            }
            #endregion visualize

            return lines;
        }

        /// <summary>
        /// numSeed is passed as seedLength, the minimum span of a run as a distance rather than a
        /// point count. Candidate drawing is off, but the painters are still cleared.
        /// </summary>
        public static List<LineSegment> DetectAllLineSegments(List<Vector2> pts, int numSeed, bool sorted = false, Tuple<double, double, double> rtPos = null)
        {
            var lineCandidates = DetectAllCandidates(pts, numSeed, sorted, rtPos, false);
            return lineCandidates.Select(cc => cc.Fit).ToList();
        }
    }
}
