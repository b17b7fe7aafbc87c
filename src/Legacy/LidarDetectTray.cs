/*
 * Locates a tray in one 2D lidar frame and returns an approach line plus a width. FrontTry takes
 * either the named lidar's last frame, applying the caller's filters, or a supplied point array,
 * then drops the discarded points. It grows clusters through Blob, starting with the points
 * nearest the approximate location. For each cluster it calls blobSearcher, which fits a line to
 * the cluster's face, walks outward on both sides for leg clusters and accepts a balanced, nearly
 * opposite pair. FrontTry assigns the painter field before blobSearcher draws on it.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.Utilities;
using System.Drawing;
using FundamentalLib;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Interfaces;
using System.Reflection;
using ClumsyDance.ClumsyWalk.Detectors;
using System.Numerics;

namespace ClumsyDance.Legacy
{
    public class LidarDetectTray
    {
        public string lidarName = "stackerlidar";
        public Painter painter;
        /// <summary>
        /// Tray size in mm. The search gives up once the next candidate lies farther than this from
        /// the approximate point. Legs only count at 0.25 to 0.75 of it from the face centre, which
        /// is 250 to 750 mm at the default.
        /// </summary>
        public float tray_sz = 1000; // mm
        /// <summary>
        /// Largest distance from the running centre at which Blob accepts a point; also the reach
        /// of FrontTry's slide toward the nearest-range point.
        /// </summary>
        public static float blobDist = 50f; // mm
        /// <summary>
        /// Largest distance a Blob point may have from the pivot, so a cluster spans at most 400
        /// mm.
        /// </summary>
        public static float blobSz = 200f; // mm
        /// <summary>
        /// Number of consecutive rejected points after which a scan stops; an accepted point resets
        /// the count, so gaps of up to padding - 1 points are bridged.
        /// </summary>
        public static int padding = 4;
        public static int BlobPtCount = 3;
        /// <summary>
        /// Depth in mm of the band kept behind the outermost points, both for the face points and
        /// for each leg.
        /// </summary>
        public float legBleeding = 35.0f;
        public int legMinCnt = 3;
        /// <summary>
        /// Fewest points kept for the face line fit, even when 70 percent of the band would be
        /// fewer.
        /// </summary>
        public static int PivotMinPointsN = 7;

        /// <summary>
        /// Allowed relative difference between the two leg distances: at 0.2, distances of 400 and
        /// 450 mm pass because 50 &lt; 80.
        /// </summary>
        public float unbalanceFac = 0.2f;
        /// <summary>
        /// The cosine between the two centre-to-leg vectors must fall below this value minus 1,
        /// which is -0.97, so the legs lie within about 14 degrees of opposite directions.
        /// </summary>
        public float unstraightFac = 0.03f;

        /// <summary>
        /// When true, the frame is ordered by the negated LessMath.thDiff against the approach
        /// bearing, and Blob's neighbour scans then follow that array order.
        /// </summary>
        public bool sort = true;

        /// <summary>
        /// A cluster's points, plus st and end: the indices just before and just after its scanned
        /// span, so its members lie strictly between them.
        /// </summary>
        public class cBlob
        {
            public LidarPoint2D[] ls;
            public int st, end;
        }

        /// <summary>
        /// Grows a cluster outward from pivot in both array directions, accepting points within
        /// blobDist of the running centre and within blobSz of the pivot. The centre follows the
        /// last accepted point unless fixCenter is set. Returns null if any accepted point has a
        /// smaller range d than the pivot, so only a cluster's nearest point can seed it. Also
        /// returns null if fewer than BlobPtCount points are found.
        /// </summary>
        public static cBlob Blob(LidarPoint2D[] ls, int pivot, bool fixCenter = false)
        {
            Painter painter = UI.GetPainter("" + System.Reflection.MethodInfo.GetCurrentMethod(), true);

            List<LidarPoint2D> blob = new List<LidarPoint2D>();
            LidarPoint2D center = ls[pivot];
            blob.Add(center);

            // e and st hold the last accepted index on each side and stay at pivot if no point is
            // accepted there.
            int s = pivot + 1, e = pivot, st = pivot;

            // fwd
            for (int cons = 0; s != ls.Length && cons < padding; s++)
            {
                double dCen = LessMath.dist(ls[s].x, ls[s].y, center.x, center.y);
                double dPv = LessMath.dist(ls[s].x, ls[s].y, ls[pivot].x, ls[pivot].y);
                if (dCen < blobDist && dPv < blobSz)
                {
                    if (!fixCenter) center = ls[s];
                    if (dPv < blobSz)
                    {
                        if (ls[s].d < ls[pivot].d)
                        {
                            return null;
                        }
                        blob.Add(ls[s]);
                        e = s;
                    }
                    cons = 0;
                }
                else cons++;
            }

            // backward
            center = ls[pivot];
            for (int s2 = pivot - 1, cons = 0; s2 >= 0 && cons < padding; s2--)
            {
                double dCen = LessMath.dist(ls[s2].x, ls[s2].y, center.x, center.y);
                double dPv = LessMath.dist(ls[s2].x, ls[s2].y, ls[pivot].x, ls[pivot].y);
                if (dCen < blobDist && dPv < blobSz)
                {
                    if (!fixCenter) center = ls[s2];
                    if (dPv < blobSz)
                    {
                        if (ls[s2].d < ls[pivot].d)
                        {
                            return null;
                        }
                        blob.Add(ls[s2]);
                        st = s2;
                    }
                    cons = 0;
                }
                else cons++;
            }

            if (blob.Count() < BlobPtCount) return null;

            // Example: pivot 10 with forward hits at 11 and 12 and a backward hit at 9 gives end =
            // 13 and st = 8.
            return new cBlob { ls = blob.ToArray(), end = e + 1, st = st - 1 };
        }

        /// <summary>
        /// Returns the approach for the first cluster, in order of distance from the approximate
        /// point, that blobSearcher accepts. Returns null when candidates run out, when one lies
        /// beyond tray_sz, or when anything throws. Given ls, the view is placed at givenPos and
        /// filters are ignored.
        /// </summary>
        public Position FrontTry( double approxX, double approxY, double dirX, double dirY,
            LidarPoint2D[] ls = null, Tuple<double, double, double> givenPos = null,
            List<DetectFilter> filters = null)
        {
            try
            {
                bool[] discarded = new bool[1];

                if (ls == null)
                {
                    Lidar2D lider = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
                    if (lider == null) throw new Exception(string.Format("No lidar {0}", lidarName));
                    Lidar2DStat m = (Lidar2DStat)lider.getStatus();
                    ls = m.lastFrame;
                    // The lidar's layout pose places the debug view and transforms points for the
                    // filters.
                    Tuple<double, double, double> pos = Tuple.Create(lider.x + 0.0, lider.y + 0.0, lider.th + 0.0);
                    painter = UI.GetPainter("tray-detector", false, pos);
                    float th = (float)(Math.Atan2(approxY, approxX) / Math.PI * 180);

                    if (sort)
                        ls = ls.OrderBy(p => -LessMath.thDiff(p.th, th)).ToArray();


                    discarded = new bool[ls.Length];

                    if (filters != null)
                    {
                        // Composing the last location with the lidar pose gives a second
                        // transformed coordinate for the filters.
                        Location l = ClumsyCore.Interfaces.DetourInterface.lastLocation;
                        Tuple<double, double, double> fw = Tuple.Create(l.x, l.y, l.th);
                        for (int i = 0; i < ls.Length; i++)
                        {
                            var pt = ls[i];
                            var ptLider = LessMath.Transform2D(pos, Tuple.Create(pt.x + 0.0, pt.y + 0.0, 0.0d));
                            var ptWorldRef = LessMath.Transform2D(fw, ptLider);
                            foreach (var flt in filters)
                            {
                                // A point is discarded at the first filter whose testFunction
                                // returns anything but true, a missing function included. LIDER
                                // sees raw coordinates, WORLD sees ptWorldRef and FORKLIFT sees
                                // ptLider. Filters with any other system are skipped.
                                if (flt.coordinateSystem == CoordinateSystem.LIDER)
                                {
                                    if (flt.testFunction?.Invoke(new Vector2(pt.x, pt.y)) == true) continue;
                                    discarded[i] = true;
                                    break;
                                }
                                else if (flt.coordinateSystem == CoordinateSystem.WORLD)
                                {
                                    if (flt.testFunction?.Invoke(new Vector2((float)ptWorldRef.Item1, (float)ptWorldRef.Item2)) == true) continue;
                                    discarded[i] = true;
                                    break;
                                }
                                else if (flt.coordinateSystem == CoordinateSystem.FORKLIFT)
                                {
                                    if (flt.testFunction?.Invoke(new Vector2((float)ptLider.Item1, (float)ptLider.Item2)) == true) continue;
                                    discarded[i] = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    discarded = new bool[ls.Length];
                    painter = UI.GetPainter("tray-detector", false, givenPos);
                    float th = (float)(Math.Atan2(approxY, approxX) / Math.PI * 180);

                    if (sort)
                        ls = ls.OrderBy(p => -LessMath.thDiff(p.th, th)).ToArray();
                }

                painter.Clear();
                for (int i = 0; i < ls.Length; i++)
                {
                    // The green component rises with the index so the ordering shows; discarded
                    // points are dimmed.
                    var clr = Color.FromArgb(255, (int)((1.0f * i / ls.Length) * 250), 128);
                    if (discarded[i])
                        clr = Color.DimGray;
                    painter.DrawDot(clr, ls[i].x, ls[i].y, 1);
                }

                // Filtering happens after drawing, so indices from here on count kept points only.
                ls = ls.Where((p, i) => !discarded[i]).ToArray();


                // st stays 0 unless a later point is nearer to the approximate location.
                double min = 99999;
                int st = 0;
                for (int i = 0; i < ls.Length; i++)
                {
                    var dist = LessMath.dist(ls[i].x, ls[i].y, approxX, approxY);
                    if (dist < min) { st = i; min = dist; }
                }

                // Rotates the array so the nearest point sits at the middle. With 10 points and st
                // = 7, the first 2 move to the end and the point lands at index 5. When st is
                // below half the length, the negative counts leave the array unchanged.
                ls = ls.Skip(st - (ls.Length / 2)).Concat(ls.Take(st - (ls.Length / 2))).ToArray();


                bool[] visited = new bool[ls.Length];

                var ords = ls.Select((p, i) => new { p = p, i = i }).OrderBy(pck => LessMath.dist(pck.p.x, pck.p.y, approxX, approxY)).ToArray();
                for (int i = 0; i < ls.Length;)
                {
                    cBlob blob = null;
                    while (blob == null)
                    {
                        // Skips points already inside an earlier cluster; running out of
                        // candidates means no tray.
                        while (visited[ords[i].i])
                            if (!(++i < ls.Length)) return null;
                        // Candidates come in rising distance, so the first one beyond tray_sz ends
                        // the search.
                        if (LessMath.dist(approxX, approxY, ords[i].p.x, ords[i].p.y) > tray_sz) return null;
                        int io = ords[i].i;
                        {
                            // Slides each way through points within blobDist, moving to any point
                            // of equal or smaller range. Blob is seeded from the side that reached
                            // the smaller range, because Blob rejects a pivot that is not nearest
                            // in its cluster.
                            int min2 = io; LidarPoint2D lb = ls[io];
                            for (int ptr = io, cons = 0; ptr < ls.Length && cons < padding; ptr++)
                                if (LessMath.dist(lb.x, lb.y, ls[ptr].x, ls[ptr].y) < blobDist && ls[ptr].d <= lb.d) { lb = ls[ptr]; min2 = ptr; }
                                else cons++;
                            int min3 = io; LidarPoint2D ls2 = ls[io];
                            for (int ptr = io, cons = 0; ptr > 0 && cons < padding; ptr--)
                                if (LessMath.dist(ls2.x, ls2.y, ls[ptr].x, ls[ptr].y) < blobDist && ls[ptr].d <= ls2.d) { ls2 = ls[ptr]; min3 = ptr; }
                                else cons++;
                            if (lb.d < ls2.d)
                                io = min2;
                            else io = min3;
                        }
                        // A null cluster moves on to the next candidate.
                        blob = Blob(ls, io);
                        i++;
                    }


                    // Marks the cluster's scanned span so that later candidates inside it are
                    // skipped.
                    for (int j = blob.st + 1; j < blob.end; j++)
                        visited[j] = true;
                    // The first pass uses the caller's direction. A hit is re-run with the
                    // direction from the face centre toward the found start point, and that second
                    // result is returned, null included.
                    var plr = blobSearcher(blob, (float)(dirX), (float)(dirY), ls, 0.7);
                    if (plr != null)
                        return blobSearcher(blob, (float)(plr.srcX - plr.dstX), (float)(plr.srcY - plr.dstY), ls, 0.7);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, such as First on an empty set in
                // blobSearcher.
                DLog.Log(ExceptionFormatter.FormatEx(ex) + "from " + MethodBase.GetCurrentMethod().DeclaringType.FullName);
                return null;
            }
        }

        /// <summary>
        /// Fits the face of the seed cluster along the given direction and takes its midpoint as
        /// the tray centre. Collects leg candidates on both sides and pairs them. Returns a line
        /// from a point 10000 mm back along the leg pair's normal to the face centre, with the leg
        /// separation as width, or null.
        /// </summary>
        Position blobSearcher(cBlob pb, float dirX, float dirY, LidarPoint2D[] ls, double thres = 0.7)
        {
            var blob = pb.ls;
            #region horizontal minoko analyzer
            double len = Math.Sqrt(dirX * dirX + dirY * dirY);
            dirX /= (float)len; dirY /= (float)len;

            // Keeps points within legBleeding of the third-largest projection on the unit
            // direction, so two outlying points cannot set the band.
            var pts = blob.Select(p => new { p = p, d = p.x * dirX + p.y * dirY }).OrderByDescending(pck => pck.d).ToArray();
            float thresPB = pts[Math.Min(2, pts.Length - 1)].d - legBleeding;
            var cdp = pts.Where(p => p.d > thresPB).Select(pck => pck.p);

            // cdp keeps the descending order, so this takes the top 70 percent of the band but at
            // least PivotMinPointsN points, or all of them if fewer.
            blob = cdp.Take((int)Math.Max(cdp.Count() * thres, PivotMinPointsN)).ToArray();

            float fx = blob.Average(f => f.x), fy = blob.Average(f => f.y);
            float gg = blob.Average(f => f.x * f.x), hh = blob.Average(f => f.x * f.y), ii = blob.Average(f => f.y * f.y);
            // dd, ee and e are the variances of x and y and their covariance.
            float dd = gg - fx * fx, e = hh - fx * fy, ee = ii - fy * fy;

            // r / 2 is the larger eigenvalue of the covariance matrix, and each branch gives its
            // eigenvector, the face direction. Picking the larger of the two differences keeps the
            // vector away from zero. Example: points along the x axis give e = ee = 0 and r / 2 =
            // dd, so the else branch yields (dd, 0), which normalises to (1, 0).
            double ff = Math.Sqrt((dd - ee) * (dd - ee) + 4 * e * e);
            double r = dd + ee + ff;
            double dirxL, diryL;
            if (Math.Abs(dd - r / 2) > Math.Abs(ee - r / 2))
            {
                diryL = r / 2 - dd;
                dirxL = e;
            }
            else
            {
                dirxL = r / 2 - ee;
                diryL = e;
            }
            double lend = Math.Sqrt(dirxL * dirxL + diryL * diryL);
            dirxL /= lend; diryL /= lend;


            // Front side extraction
            double A = diryL, B = -dirxL, C = dirxL * fy - diryL * fx;
            double dAB = Math.Sqrt(A * A + B * B);
            // A, B and C describe the fitted line through the mean point. dd is a point's position
            // along that line and d its perpendicular distance. The whole band cdp is used,
            // keeping points within 50 mm.
            var pp = cdp.Select(p => new { p = p, dd = (p.x - fx) * dirxL + (p.y - fy) * diryL, d = Math.Abs((A * p.x + B * p.y + C) / dAB) }).Where(p => p.d < 50).OrderBy(p => p.dd).ToArray();
            // Drops three points at each end. With short runs the two picks may swap or coincide,
            // which still leaves a midpoint.
            var pl = pp.Skip(Math.Min(3, pp.Length - 1)).First();
            var pr = pp.Skip(pp.Length - 4).First();
            float pX = (pl.p.x + pr.p.x) / 2, pY = (pl.p.y + pr.p.y) / 2;
            painter.DrawDot(Color.Red, pX, pY, 5);

            List<Tuple<float, float>> fLegs = new List<Tuple<float, float>>();
            // detect legs in front
            {
                // Walks forward from the end of the seed cluster to each next index where Blob
                // succeeds; reaching the last index ends the walk.
                for (int i = pb.end; i < ls.Length;)
                {
                    cBlob b = null;
                    while ((b = Blob(ls, i)) == null) { if (i < ls.Length - 1) i++; else break;}
                    if (i >= ls.Length - 1) break;

                    // Keeps a leg's points within legBleeding of the value at the 20 percent rank
                    // on the perpendicular (dirY, -dirX), then orders them by projection on the
                    // direction.
                    var pp2 = b.ls.Select(p => new { p = p, d = p.x * dirY + p.y * -dirX }).ToArray();
                    float thresK = pp2.OrderByDescending(pck => pck.d).ToArray()[(int)(pp2.Length * 0.2f)].d - legBleeding;
                    cdp = pp2.Where(p => p.d > thresK).Select(p => p.p).Select(p => new { p = p, d = p.x * dirX + p.y * dirY }).OrderByDescending(pck => pck.d).Select(pck => pck.p).ToArray();
                    // A cluster with fewer than legMinCnt points is skipped.
                    var blob2 = cdp.Take(Math.Max((int)(cdp.Count() * thres), legMinCnt)).ToArray();
                    if (blob2.Length < legMinCnt)
                    {
                        i = b.end + 1;
                        continue;
                    }

                    // The second point in direction order stands for the leg.
                    var x = (blob2[1].x);
                    var y = (blob2[1].y);
                    var d = LessMath.dist(x, y, pX, pY);
                    if (d > tray_sz * 0.25 && d < tray_sz * 0.75)
                        fLegs.Add(Tuple.Create(x, y));
                    i = b.end + 1;
                }
            }

            // detect legs in back
            List<Tuple<float, float>> rLegs = new List<Tuple<float, float>>();
            {
                // Mirrors the forward walk going backward from the seed cluster, measuring on the
                // opposite perpendicular (-dirY, dirX).
                for (int i = pb.st; i >= 0;)
                {
                    cBlob b = null;
                    while ((b = Blob(ls, i)) == null) { if (i > 0) i--; else break; }
                    if (i <= 0) break;
                    var pp2 = b.ls.Select(p => new { p = p, d = p.x * -dirY + p.y * dirX }).ToArray();
                    float thresK = pp2.OrderByDescending(pck => pck.d).ToArray()[(int)(pp2.Length * 0.2f)].d - legBleeding;
                    cdp = pp2.Where(p => p.d > thresK).Select(p => p.p).Select(p => new { p = p, d = p.x * dirX + p.y * dirY }).OrderByDescending(pck => pck.d).Select(pck => pck.p).ToArray();
                    var blob2 = cdp.Take(Math.Max((int)(cdp.Count() * thres), legMinCnt)).ToArray();
                    if (blob2.Length < legMinCnt)
                    {
                        i = b.st - 1;
                        continue;
                    }
                    var x = blob2[1].x;
                    var y = blob2[1].y;
                    var d = LessMath.dist(x, y, pX, pY);
                    if (d > tray_sz * 0.25 && d < tray_sz * 0.75)
                        rLegs.Add(Tuple.Create(x, y));
                    i = b.st - 1;
                }
            }




            List<Tuple<Tuple<float, float>, Tuple<float, float>>> lfs = new List<Tuple<Tuple<float, float>, Tuple<float, float>>>();

            foreach (var lf in fLegs)
            {
                foreach (var lr in rLegs)
                {
                    var df = LessMath.dist(lf.Item1, lf.Item2, pX, pY);
                    var dr = LessMath.dist(lr.Item1, lr.Item2, pX, pY);
                    // Pairs a front and a back leg when their distances agree within unbalanceFac
                    // and the face centre lies nearly between them.
                    if ((Math.Abs(df - dr) < Math.Min(df, dr) * unbalanceFac) && ((pX - lf.Item1) * (pX - lr.Item1) + (pY - lf.Item2) * (pY - lr.Item2)) / df / dr < (unstraightFac - 1)
                        )
                    {
                        lfs.Add(Tuple.Create(lf, lr));
                    }
                }
            }

            if (!lfs.Any())
            {
                foreach (var i in blob) painter.DrawDot(Color.DarkGray, i.x, i.y, 3);
                painter.DrawDot(Color.Red, pX, pY, 3);
                foreach (var i in fLegs)
                {
                    var dist = LessMath.dist(i.Item1, i.Item2, pX, pY);
                    painter.DrawLine(Color.Green, i.Item1, i.Item2, pX, pY, false, false, 1, false);
                    painter.DrawDot(Color.Green, i.Item1, i.Item2, 1);
                    painter.DrawText(Color.Green, string.Format("{0:0.0}", dist), (i.Item1 + pX) * 0.5f, (i.Item2 + pY) * 0.5f);
                }

                foreach (var i in rLegs)
                {
                    var dist = LessMath.dist(i.Item1, i.Item2, pX, pY);
                    painter.DrawLine(Color.Yellow, i.Item1, i.Item2, pX, pY, false, false, 1, false);
                    painter.DrawDot(Color.Yellow, i.Item1, i.Item2, 1);
                    painter.DrawText(Color.Yellow, string.Format("{0:0.0}", dist), (i.Item1 + pX) * 0.5f, (i.Item2 + pY) * 0.5f);
                }
                return null;
            }
            // Picks the pair with the smallest product of distances to the face centre.
            var cfr = lfs.OrderBy(p => LessMath.dist(pX, pY, p.Item2.Item1, p.Item2.Item2) * LessMath.dist(p.Item1.Item1, p.Item1.Item2, pX, pY)).First();

            var fdx = (cfr.Item1.Item1 - cfr.Item2.Item1);
            var fdy = (cfr.Item1.Item2 - cfr.Item2.Item2);

            double bb = Math.Sqrt(fdx * fdx + fdy * fdy);
            float a1 = -fdy;
            float b2 = fdx;


            // (a1, b2) is normal to the leg line and has length bb. So offsetX and offsetY below
            // form the face centre's projection onto that normal, pointing from the frame origin
            // toward the centre's side.
            double projScale = (pX * a1 + pY * b2) / Math.Sqrt(a1 * a1 + b2 * b2) / bb;



            double offsetX = a1 * projScale;
            double offsetY = b2 * projScale;

            double pN = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);

            double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
            double dotProd = ((offsetX / pN) * dirX / dirLen + (offsetY / pN) * dirY / dirLen) ;


            // Fails unless the unit normal points against the search direction with a cosine of at
            // least 0.8, that is, within about 37 degrees.
            if (-dotProd < 0.8) return null;

            // At 10000 mm, the start point lies 10 m from the face centre toward the frame origin.
            offsetX = offsetX / pN * 10000.0;
            offsetY = offsetY / pN * 10000.0;

            foreach (var i in blob) painter.DrawDot(Color.DarkGray, i.x, i.y, 3);
            painter.DrawDot(Color.Red, pX, pY, 3);
            foreach (var i in fLegs)
            {
                painter.DrawLine(Color.Green, i.Item1, i.Item2, pX, pY, false, false, 1, false);
                painter.DrawDot(Color.Green, i.Item1, i.Item2, 1);
            }
            foreach (var i in rLegs)
            {
                painter.DrawLine(Color.Yellow, i.Item1, i.Item2, pX, pY, false, false, 1, false);
                painter.DrawDot(Color.Yellow, i.Item1, i.Item2, 1);
            }
            painter.DrawLine(Color.GreenYellow, (float)(pX - offsetX), (float)(pY - offsetY), pX, pY, false, false, 1, false);
            painter.DrawDot(Color.Cyan, (float)(pX - offsetX), (float)(pY - offsetY), 1);
            painter.Clear(3000);

            // width is bb, the distance between the chosen legs.
            return new Position { srcX = (float)(pX - offsetX), srcY = (float)(pY - offsetY), dstX = pX, dstY = pY, width = bb };
            #endregion
        }
    }
}
