/*
 * Scores how well a group of scan points, picked by index from a shared list, lies along one line.
 * The constructor fits a line, drops the two points furthest from it and fits again. It then
 * measures every point against the second fit: the largest distance, the spread, how evenly the
 * points fall on either side, and runs of points on the same side.
 */
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static ClumsyCore.DTools.Painter;
using static ClumsyCore.Utilities.LessMath;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    class LineCandidate
    {
        /// <summary>
        /// Shared by every instance and read by index in the constructor, so it must be set before
        /// any candidate is built.
        /// </summary>
        public static List<Vector2> AllPoints;

        public List<int> Ids;
        public List<Vector2> Points;
        public LineSegment Fit;
        public float MaxDistance;
        public float StandardDeviation;
        public float SidePortion;
        public int ContinuousSameSideCnt;
        public List<int> ContinuousSameSideIds;

        public LineCandidate(List<int> ids)
        {
            this.Ids = ids.ToList();
            this.Points = ids.Select(ii => AllPoints[ii]).ToList();
            var fit = FitLineSegment(Points);
            var ps2 = Points.OrderByDescending(pp => Point2LineDist(pp, fit.Item2)).Skip(2).ToList();
            fit = FitLineSegment(ps2);
            // If the second fit fails, Fit and every score field keep their default values.
            if (fit.Item1)
            {

                this.Fit = fit.Item2;
                this.MaxDistance = (float)Points.Max(pp => Point2LineDist(pp, Fit));
                this.StandardDeviation = LineFittingStandardDeviation(Points, Fit);
                int cntSide = 0, maxSide = 0, thisSide = 0, preSide = 0;
                var runIds = new List<int>();
                for (int i = 0; i < Ids.Count; i++)
                {
                    var p = AllPoints[Ids[i]];
                    var bias = Point2LineBias(p, Fit);
                    int side = Math.Sign(bias);
                    if (side < 0) cntSide++;

                    // A change of side, including the first nonzero side against the starting 0,
                    // closes the current run. For example, biases -2, -3, +2 give the run [id0,
                    // id1], then [id2], and maxSide becomes 2 when +2 arrives.
                    if (side != preSide)
                    {
                        preSide = side;
                        if (thisSide > maxSide)
                        {
                            maxSide = thisSide;
                            ContinuousSameSideIds = runIds;
                        }
                        thisSide = 1;
                        runIds = new List<int>() { Ids[i] };
                    }
                    else
                    {
                        // Points within 1 of the line on the same side do not lengthen the run.
                        if (Math.Abs(bias) > 1)
                        {
                            thisSide++;
                            runIds.Add(Ids[i]);
                        }
                    }
                }
                // The last run is closed the same way.
                if (thisSide > maxSide)
                {
                    maxSide = thisSide;
                    ContinuousSameSideIds = runIds;
                }
                this.SidePortion = (float)cntSide / Ids.Count;
                // Folded so the value is the share on the less common side, from 0 to 0.5: 3 of 10
                // negative and 7 of 10 negative both give 0.3.
                this.SidePortion = Math.Min(SidePortion, 1 - SidePortion);
                this.ContinuousSameSideCnt = maxSide;
            }
        }
    }
}
