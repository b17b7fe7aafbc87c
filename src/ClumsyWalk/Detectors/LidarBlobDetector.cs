/*
 * Turns 2D lidar readings into cluster centres and matches pairs of clusters by their spacing.
 * Both SearchAllBlobs and LidarBlobPairDetector.ObtainPairs pick pivot points that are nearest the
 * sensor among their angular neighbours, then call LidarBlobDetector.Blob. Blob grows a cluster
 * outward from the pivot through an angle-sorted point array. ObtainPairs gathers and filters
 * points from the selected lidars, or takes a caller's list. It refines each cluster's centre by
 * weighted averaging, keeps cluster pairs whose distance lies within width_error of an expected
 * leg width, and derives each pair's midpoint, angle and projection, drawing each stage on the
 * "pair-detector" painter.
 */
using ClumsyCore;
using ClumsyCore.Configuration;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class LidarBlobDetector
    {
        /// <summary>
        /// Cluster returned by Blob. ls holds the pivot first, then the points found going forward,
        /// then those found going backward. end is one past the furthest index accepted forward,
        /// and st is one before the furthest index accepted backward.
        /// </summary>
        public class cBlob
        {
            public LidarPoint2D[] ls;
            public int st;
            public int end;
        }

        /// <summary>
        /// Number of consecutive rejected points a scan direction in Blob tolerates before it
        /// stops; each accepted point resets the count.
        /// </summary>
        public int padding = 5;
        /// <summary>
        /// Largest gap allowed between a candidate and the running centre in Blob. With fixCenter
        /// false the centre follows the last accepted point, so a cluster can chain along points
        /// that are each within this distance of the previous one.
        /// </summary>
        public float blobDist = 100f;
        /// <summary>
        /// Minimum number of points, pivot included, for Blob to return a cluster rather than null.
        /// </summary>
        public int BlobPtCount = 5;
        /// <summary>
        /// Largest distance any cluster point may lie from the pivot, which bounds the cluster's
        /// size even when it chains through blobDist.
        /// </summary>
        public float blobSz = 200f;
        /// <summary>
        /// Reads the latest frame of the named lidar and throws when no lidar has that name.
        /// Returns one cluster for each pivot that passes the nearest-point test and is accepted by
        /// Blob.
        /// </summary>
        public cBlob[] SearchAllBlobs(string lidarName, int PillarFindingScope = 5, double wndDist = 100)
        {
            var lidar = conf.layout.FindByName<Lidar2D>(lidarName);
            if (lidar==null) throw new Exception(string.Format("No lidar {0}", lidarName));
            var lastStat = (Lidar2DStat)lidar.getStatus();
            var p2ls = lastStat.lastFrame;
            // A lidar with no frame yet has no blobs, as ObtainPairs skips it.
            if (p2ls == null) return new cBlob[0];
            List<cBlob> blbs = new List<cBlob>();
            Tuple<double, double, double> lpos =
                    Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0);
            // Sorting comes before filtering so the array is in angle order for Blob. Points with
            // d of 10 or less are dropped, and coordinates are moved by the lidar's mount pose.
            // The new points keep the raw range d, which the nearest-point test compares, but not
            // th.
            p2ls = p2ls.OrderBy(p => p.th).Where(p=>p.d>10)
                .Select(p=> {
                    var p2 =
                    LessMath.Transform2D(lpos,
                    Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));
                    
                    return new LidarPoint2D() {
                        x = (float)p2.Item1,
                        y = (float)p2.Item2,
                        d = p.d
                    };
                })
                .ToArray();
            
            // Indices within PillarFindingScope of either end are never pivots, so the window
            // below always starts at a valid index.
            for (int i = PillarFindingScope; i < p2ls.Length - PillarFindingScope; i++)
            {
                if (p2ls[i].d < 10) continue;

                {
                    // The window covers indices i-PillarFindingScope through
                    // i+PillarFindingScope-1, limited to points within wndDist of point i, which
                    // includes point i itself when wndDist is positive. Sorted by range, its first
                    // entry is the nearest, so point i passes only if no neighbour is closer; a
                    // neighbour with an equal range still lets it pass. For example, scope 5 and i
                    // 12 examine indices 7 to 16.
                    var window = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope*2).Where(p => LessMath.dist(p.x, p.y, p2ls[i].x, p2ls[i].y) < wndDist)
                        .OrderBy(p => p.d).ToArray();
                    if (p2ls[i].d != window[0].d)
                    {
                        continue;
                    }
                    if (Blob(p2ls, i, false) is { } b)
                    {
                        blbs.Add(b);
                    }
                }
            }

            return blbs.ToArray();
        }
        /// <summary>
        /// Scans forward, then backward, from ls[pivot]; ls must be ordered by angle. A point joins
        /// when it is within blobDist of the running centre and within blobSz of the pivot;
        /// otherwise it counts as a miss. A scan stops after padding consecutive misses or at the
        /// array end. Returns null if any joining point has a smaller d than the pivot, or if fewer
        /// than BlobPtCount points joined.
        /// </summary>
        public cBlob Blob(LidarPoint2D[] ls, int pivot, bool fixCenter=false)
        {
            Painter bp1 = UI.getPainter("tray-detector", true);
            bp1.Clear();
            List<LidarPoint2D> blob = new List<LidarPoint2D>();
            LidarPoint2D blobCenter = ls[pivot];
            blob.Add(blobCenter);
            // After the scans, st holds the last index accepted going forward and back the first
            // index accepted going backward; backCursor is the backward cursor.
            int end, st, backCursor, back;
            end = pivot + 1;
            st = pivot;
            back = pivot;
            // Gaps are allowed: with padding 5, up to four rejected points in a row are skipped
            // over, and the fifth in a row ends the scan.
            for (int tolerance = 0; end != ls.Length && tolerance < padding; end++)
            {
                var d1 = LessMath.dist(ls[end].x, ls[end].y, blobCenter.x, blobCenter.y);
                var dp = LessMath.dist(ls[end].x, ls[end].y, ls[pivot].x, ls[pivot].y);
                if (d1 < blobDist && dp < blobSz)
                {
                    if (!fixCenter)
                        blobCenter = ls[end];
                    if (dp < blobSz)
                    {
                        // A joining point nearer the sensor than the pivot discards the whole
                        // cluster, so a cluster is only reported from its nearest point.
                        if (ls[end].d < ls[pivot].d)
                        {
                            return null;
                        }
                        blob.Add(ls[end]);
                        st = end;
                    }
                    tolerance = 0;
                }
                else
                {
                    tolerance++;
                }
            }
            // The centre is reset to the pivot so the backward scan chains from the pivot, not
            // from where the forward scan ended.
            blobCenter = ls[pivot];
            backCursor = pivot - 1;
            for (int tolerance = 0; backCursor >= 0 && tolerance < padding; backCursor--)
            {
                var d1 = LessMath.dist(ls[backCursor].x, ls[backCursor].y, blobCenter.x, blobCenter.y);
                var dp = LessMath.dist(ls[backCursor].x, ls[backCursor].y, ls[pivot].x, ls[pivot].y);
                if (d1 < blobDist && dp < blobSz)
                {
                    if (!fixCenter)
                        blobCenter = ls[backCursor];
                    if (dp < blobSz)
                    {
                        if (ls[backCursor].d < ls[pivot].d)
                        {
                            return null;
                        }
                        blob.Add(ls[backCursor]);
                        back = backCursor;
                    }
                    tolerance = 0;
                }
                else
                {
                    tolerance++;
                }
            }

            // Example: pivot 20 with forward points 21, 22 and 24 and backward points 19 and 18
            // gives six points, enough for BlobPtCount 5, with end 25 and st 17.
            if (blob.Count() < BlobPtCount) return null;
            else
                return new cBlob()
                {
                    ls = blob.ToArray(),
                    end = st+1,
                    st = back-1
                };
        }
    }

    /// <summary>
    /// Settings for ObtainPairs: which lidars to read, how pivots are chosen and which leg spacings
    /// form a pair.
    /// </summary>
    public class LidarBlobPairDetector
    {
        
        /// <summary>
        /// Expected spacing, used only when PotentialLegWidths is empty.
        /// </summary>
        [Obsolete]
        public float width = 700;
        /// <summary>
        /// Each entry is an accepted spacing. A cluster pair is added once for every width it
        /// matches, so overlapping ranges can yield the same pair more than once.
        /// </summary>
        public float[] PotentialLegWidths = new float[0];
        /// <summary>
        /// Pairs within this margin of a width are kept; those within five times the margin are
        /// only drawn as green candidates.
        /// </summary>
        public float width_error = 70f;
        public int sgnDir = 1;
        /// <summary>
        /// Single lidar name, consulted only when LidarNames is empty.
        /// </summary>
        [Obsolete]
        public string LidarName = "";
        /// <summary>
        /// Matched with string.Contains, so a lidar is read when its name occurs anywhere in this
        /// text. When both this and LidarName are empty, every lidar is read.
        /// </summary>
        public string LidarNames = ""; 
        public SlotType slotType = SlotType.Standing;
        /// <summary>
        /// Half-width, in indices, of the neighbour window used to test whether a point is the
        /// locally nearest one.
        /// </summary>
        public int PillarFindingScope = 20;
        /// <summary>
        /// Neighbours farther than this from the candidate are left out of the nearest-point test.
        /// </summary>
        public float PillarFindingDist = 300f;
        /// <summary>
        /// Cluster with a refined centre; the copies stored in pairs carry only the centre.
        /// </summary>
        public class SBlob
        {
            public LidarPoint2D[] ls;
            public float x, y;
        }
        /// <summary>
        /// One matched pair: end points with y1 at least y2, their distance, the midpoint (dstX,
        /// dstY), the midpoint's projection onto the pair direction (srcX, srcY) and the angle th
        /// in degrees.
        /// </summary>
        public class BlobPair
        {
            public double x1, x2, y1, y2, width, dstX, dstY, srcX, srcY, th;
        }
        private struct PairCandidate
        {
            public double d2;
            public LidarPoint2D p1;
            public LidarPoint2D p2;
        }
        public enum SlotType
        {
            Standing, Reflex
        }
        /// <summary>
        /// Strict on both ends: with target 700 and range 70, 630 and 770 are out and 769.9 is in.
        /// </summary>
        bool inRange(double compared, float target, float range)
        {
            return target - range < compared && compared < target + range;
        }
        /// <summary>
        /// Without p2lst, reads the last frame of each selected lidar, skips readings with d under
        /// 10, places points by the lidar's mount pose and flags those failing any filter. A
        /// supplied p2lst bypasses the lidars and filters entirely. Flagged points are drawn dim
        /// grey and left out; the rest are clustered, paired and converted to BlobPairs.
        /// </summary>
        public BlobPair[] ObtainPairs(LidarBlobDetector bDetector, List<LidarPoint2D> p2lst = null, List<DetectFilter> filters=null, Tuple<float, float, float> centerChange=null)
        {
            // The last known location defines the frame used by DefinedCenter filters.
            var currLoc = DetourInterface.lastLocation;
            var def_center = Tuple.Create((float)currLoc.x, (float)currLoc.y, (float)currLoc.th);
            var discarded = new List<bool>();
            if (p2lst == null)
            {
                p2lst = new List<LidarPoint2D>();
                foreach (var lidar in conf.layout.components.OfType<Lidar2D>())
                {
                    if (LidarNames.Length > 0)
                    {
                        if (!LidarNames.Contains(lidar.name))
                            continue;
                    }else if (LidarName != "")
                    {
                        if (lidar.name != LidarName)
                            continue;
                    }
                    var lastStat = (Lidar2DStat)lidar.getStatus();
                    if (lastStat.lastFrame == null)
                    {
                        continue;
                    }
                    foreach (var p in lastStat.lastFrame)
                    {
                        if (p.d < 10)
                            continue;
                        // A point is kept only if every filter accepts it. A filter whose
                        // testFunction is null rejects the point, and a filter with any other
                        // coordinate system is ignored.
                        bool discard = false;
                        var pOrig =
                        LessMath.Transform2D(
                        Tuple.Create(lidar.x, lidar.y, lidar.th),
                        Tuple.Create(p.x, p.y, 0f)
                        );
                        var pDef = LessMath.Transform2D(def_center, pOrig);
                        foreach (var dtf in filters??new List<DetectFilter>())
                        {
                            // BaseSensor filters test the raw reading coordinates, EachSensor
                            // filters test them after the lidar's mount pose, and DefinedCenter
                            // filters test them after the current location as well.
                            if (dtf.coordinateSystem == CoordinateSystem.BaseSensor)
                            {
                                if (dtf.testFunction?.Invoke(new Vector2(p.x, p.y)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discard = true;
                                    break;
                                }
                            }
                            else if (dtf.coordinateSystem == CoordinateSystem.EachSensor)
                            {
                                if (dtf.testFunction?.Invoke(new Vector2(pOrig.Item1, pOrig.Item2)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discard = true;
                                    break;
                                }
                            }
                            else if (dtf.coordinateSystem == CoordinateSystem.DefinedCenter)
                            {
                                if (dtf.testFunction?.Invoke(new Vector2(pDef.Item1, pDef.Item2)) ?? false)
                                {
                                    continue;
                                }
                                else
                                {
                                    discard = true;
                                    break;
                                }
                            }
                        }
                        // Filters above see coordinates before centerChange. The stored point goes
                        // through SolveTransform2D with centerChange, and d and th are recomputed
                        // from the result, with th in degrees from Atan2.
                        if (centerChange != null)
                        {
                            pOrig =
                            LessMath.SolveTransform2D(centerChange, pOrig);
                        }
                        var d = Math.Sqrt(pOrig.Item1 * pOrig.Item1 + pOrig.Item2 * pOrig.Item2);
                        p2lst.Add(new LidarPoint2D()
                        {
                            d = (float)d,
                            th = (float)(Math.Atan2(pOrig.Item2, pOrig.Item1) / Math.PI * 180),
                            x = pOrig.Item1,
                            y = pOrig.Item2
                        });
                        // discarded stays index-aligned with p2lst, which the drawing loop and the
                        // Where below rely on.
                        discarded.Add(discard);
                    }
                }
            }else
                discarded = Enumerable.Repeat(false, p2lst.Count).ToList();
            Tuple<double, double, double> cc = null;
            
            if (centerChange != null)
            {
                cc = Tuple.Create(centerChange.Item1 + 0.0, centerChange.Item2 + 0.0, centerChange.Item3 + 0.0);
            }

            var painter = UI.GetPainter("pair-detector", false, cc);
            painter.Clear();
            painter.Clear(1000);
            for(int i=0;i< p2lst.Count; i++)
            {
                var p = p2lst[i];
                painter.DrawDot(discarded[i]?System.Drawing.Color.DimGray: System.Drawing.Color.LightGray, p.x, p.y,1);
            }
            // Sorting by th merges all lidars into one angular order, which Blob's forward and
            // backward scans depend on.
            var p2ls = p2lst.Where((p,i) => !discarded[i]).OrderBy(p => p.th).ToArray();
            var blobs = new List<SBlob>();
            {
                if (slotType == SlotType.Standing)
                {
                    
                    for (int i = 0; i < p2ls.Length; i++)
                    {
                        if (p2ls[i].d < 10) continue;
                        {
                            // Same nearest-point test as SearchAllBlobs, but every index is tried.
                            // Skip with a negative count starts at the first element, so near the
                            // start the window is shorter on the left. The window still contains
                            // point i, so Min always has an element.
                            var minD = p2ls.Skip(i - PillarFindingScope).Take(PillarFindingScope * 2)
                                .Where(p=>LessMath.dist(p.x, p.y, p2ls[i].x, p2ls[i].y) < PillarFindingDist)
                                .Min(p=>p.d);
                            if (p2ls[i].d != minD)
                            {
                                continue;
                            }
                            if (bDetector.Blob(p2ls, i, false) is { } bs)
                            {
                                foreach(var b in bs.ls)
                                    painter.DrawLine(
                                        System.Drawing.Color.Blue, p2ls[i].x, p2ls[i].y, b.x, b.y);
                                // The centre starts at the pivot and is refined by three weighted
                                // averages of the cluster points. Each weight is LessMath.gaussmf
                                // of the point's distance to the previous estimate, with 30 and 0
                                // as its other arguments. On the first pass div is 1, so the pivot
                                // is used as is. Afterwards x and y are weighted sums and div is
                                // their weight total, seeded with 0.0001 so the division never has
                                // a zero divisor.
                                var x = (double)p2ls[i].x;
                                var y = (double)p2ls[i].y;
                                double div = 1;
                                {
                                    for (int titer = 0; titer < 3; titer++)
                                    {
                                        var ppx = x / div;
                                        var ppy = y / div;
                                        x = 0;
                                        y = 0;
                                        div = 0.0001;
                                        foreach (var p in bs.ls)
                                        {
                                            double d = LessMath.dist(ppx, ppy, p.x, p.y);
                                            double t = LessMath.gaussmf(d, 30, 0);
                                            x += t * p.x;
                                            y += t * p.y;
                                            div += t;
                                        }
                                    }
                                    
                                }
                                var blb = new SBlob()
                                {
                                    x= (float)(x/div),
                                    y = (float)(y / div),
                                    ls = bs.ls
                                };
                                blobs.Add(blb);
                            }
                        }
                    }
                }else if (slotType == SlotType.Reflex)
                {
                }
            }
            // Centres are labelled with their index in blobs so the drawing can be matched to the
            // list.
            for (int i=0;i< blobs.Count; i++)
            {
                var b = blobs[i];
                painter.DrawDot(System.Drawing.Color.GreenYellow, b.x, b.y, 3);
                painter.DrawText(System.Drawing.Color.GreenYellow, string.Format("{0}", i), b.x + 50, b.y);

            }
            
            List<Tuple<SBlob, SBlob>> pair;
            {
                pair = new List<Tuple<SBlob, SBlob>>();

                // Every unordered pair of clusters is tested once; n clusters give n(n-1)/2 tests,
                // for example 45 for 10.
                for (int i = 0; i < blobs.Count; i++)
                {
                    for (int i2 = i + 1; i2 < blobs.Count; i2++)
                    {
                        PairCandidate bp;
                        var p1 = blobs[i];
                        var p2 = blobs[i2];
                        bp.p1 = new LidarPoint2D()
                        {
                            x = p1.x,
                            y = p1.y
                        };
                        bp.p2 = new LidarPoint2D()
                        {
                            x = p2.x,
                            y = p2.y
                        };
                        float p1x = bp.p1.x, p1y = bp.p1.y, p2x = bp.p2.x, p2y = bp.p2.y;
                        bp.d2 = Math.Sqrt((p1x - p2x) * (p1x - p2x) + (p1y - p2y) * (p1y - p2y));
                        // An empty PotentialLegWidths falls back to width.
                        if (PotentialLegWidths.Length > 0)
                        {
                            foreach (var w in PotentialLegWidths)
                                PushLine(w, ref bp);
                        }
                        else
                            PushLine(width, ref bp);

                        void PushLine(float w, ref PairCandidate a)
                        {
                            // Example with width 700 and width_error 70: distance 800 is drawn
                            // green, being inside 350 to 1050, but not paired, while 740 is drawn
                            // and paired.
                            if (!inRange(a.d2, w, width_error * 5))
                                return;
                            painter.DrawLine(System.Drawing.Color.Green, a.p1.x, a.p1.y, a.p2.x, a.p2.y);
                            painter.DrawText(System.Drawing.Color.Green, string.Format("{0:0.0}", a.d2), (a.p1.x + a.p2.x) / 2, (a.p2.y + a.p1.y) / 2);
                            if (!inRange(a.d2, w, width_error))
                                return;
                            pair.Add(Tuple.Create(
                           new SBlob()
                           {
                               x = a.p1.x,
                               y = a.p1.y
                           },
                           new SBlob()
                           {
                               x = a.p2.x,
                               y = a.p2.y
                           }));
                        }
                    }
                }
            }
            // Each pair is ordered so (p1x, p1y) is the end with the larger y, or the second
            // cluster when both y are equal. th is the angle from p2 to p1, so it lies from 0 to
            // 180 degrees.
            var pairs = pair.Select(
                    p =>
                    {
                        double p1x, p1y, p2x, p2y;
                        if (p.Item1.y > p.Item2.y)
                        {
                            p1x = p.Item1.x;
                            p1y = p.Item1.y;
                            p2x = p.Item2.x;
                            p2y = p.Item2.y;
                        }
                        else
                        {
                            p2x = p.Item1.x;
                            p2y = p.Item1.y;
                            p1x = p.Item2.x;
                            p1y = p.Item2.y;
                        }
                        double deltaY = p1y - p2y;
                        double deltaX = p1x - p2x;
                        double d2 = deltaX * deltaX + deltaY * deltaY;
                        double mX = p.Item1.x * 0.5 + p.Item2.x * 0.5;
                        double mY = p.Item1.y * 0.5 + p.Item2.y * 0.5;
                        // (projX, projY) is the midpoint projected onto the line through the origin
                        // along the pair direction; it is stored as srcX and srcY. Example: ends
                        // (1000, 350) and (1000, -350) give width 700, midpoint (1000, 0), th 90
                        // and src (0, 0).
                        double projX = deltaX * (mX * deltaX + mY * deltaY) / d2;
                        double projY = (mX * deltaX + mY * deltaY) * deltaY / d2;
                        return new BlobPair()
                        {
                            x1 = p1x,
                            x2 = p2x,
                            y1 = p1y,
                            y2 = p2y,
                            width = Math.Sqrt(Math.Pow(p1x - p2x, 2) + Math.Pow(p1y - p2y, 2)),
                            dstX = (p.Item1.x + p.Item2.x) / 2,
                            dstY = (p.Item1.y + p.Item2.y) / 2,
                            srcX = (float)projX,
                            srcY = (float)projY,
                            th = (Math.Atan2(p1y - p2y, p1x - p2x) / Math.PI * 180)
                        };
                    }
                );
            var pairs2 = pairs.ToArray();
            foreach(var p in pairs2)
            {
                painter.DrawLine(System.Drawing.Color.Red, (float)p.x1, (float)p.y1, (float)p.x2, (float)p.y2, thickness:3);
                painter.DrawText(System.Drawing.Color.Red, string.Format("{0:0.0}", p.width), (float)(p.x1 + p.x2) / 2, (float)(p.y1 + p.y2) / 2);
            }
            BlobPair[] pairs3;
            // With centerChange, end points are mapped through Transform2D using centerChange's
            // position and angle. Only x1, y1, x2, y2 and width are carried over, so dstX, dstY,
            // srcX, srcY and th stay 0.
            if (centerChange != null)
            {
                pairs3 = pairs2.Select(bp =>
                 {
                     Vector2 bp1 = new Vector2((float)bp.x1, (float)bp.y1);
                     Vector2 bp2 = new Vector2((float)bp.x2, (float)bp.y2);

                     var np1 = LessMath.Transform2D(
                         new Vector2(centerChange.Item1, centerChange.Item2),
                         centerChange.Item3,
                         bp1, 0);
                     var np2 = LessMath.Transform2D(
                        new Vector2(centerChange.Item1, centerChange.Item2),
                        centerChange.Item3,
                        bp2, 0);
                     return new BlobPair()
                     {
                         x1 = np1.X,
                         y1 = np1.Y,
                         x2 = np2.X,
                         y2 = np2.Y,
                         width = bp.width
                     };
                 }).ToArray();
            }else
            {
                pairs3 = pairs2;
            }
            return pairs3;
        }
    }
}
