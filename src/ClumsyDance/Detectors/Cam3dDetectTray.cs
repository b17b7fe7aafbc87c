/*
 * Finds a tray opening in the last frame of a named 3D camera and returns it as one line segment.
 * DetectWithGuess fetches that frame and passes it, with the camera mount pose, to ActualDetect.
 * ActualDetect drops filtered points and points outside the height band, then keeps the frontmost
 * points of each Y–Z block. It sweeps thin horizontal slabs for long continuous runs that may be
 * top edges, collects the points just below each one and groups them into leg blobs. Two- and
 * three-leg layouts are tested on these blobs and may be refined by a pillar-pair search.
 * Overlapping results are pruned, and the one best matching the guess is returned.
 */
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Locationsystem = ClumsyCore.Interfaces.Location;
using ClumsyCore.DTools;
using DTools = ClumsyCore.DTools;
using CalvanexProtect;
using PointCloud = System.Numerics.Vector3;

namespace ClumsyDance.ClumsyDance.Detectors {
    /// <summary>
    /// Every tuning value below is static, so a change applies to all instances and is read again
    /// on each detection call; only isDebug is per instance.
    /// </summary>
    public class Cam3dDetectTray : IObjectDetector {
        public bool isDebug = true;

        /// <summary>
        /// Builds a 256-entry colour ramp from four 64-entry segments, each changing one component;
        /// for example, entry 64 is (0,1,1) and entry 128 is (0,1,0).
        /// </summary>
        static Cam3dDetectTray() {
            ColorslList = new Vector3[256];
            int kk = 0;
            for (int i = 0; i < 64; i++) ColorslList[kk++] = new Vector3(0, i / 64f, 1);
            for (int i = 0; i < 64; i++) ColorslList[kk++] = new Vector3(0, 1, (64 - i) / 64f);
            for (int i = 0; i < 64; i++) ColorslList[kk++] = new Vector3(i / 64f, 1, 0);
            for (int i = 0; i < 64; i++) ColorslList[kk++] = new Vector3(1, (64 - i) / 64f, 0);
        }

        public static Vector3[] ColorslList;
        public static bool enableRefine = true;
        /// <summary>
        /// Gates the layout tests: try3LegDetect runs only for Large or Any3D, and try2LegDetect
        /// runs only for TwoLeg3D or Any3D.
        /// </summary>
        public static TrayType trayType = TrayType.Any3D;
        /// <summary>
        /// Points with Z outside [zMin, zMax] are neither drawn nor detected.
        /// </summary>
        public static double zMin = -100;
        public static double zMax = 200;
        public static double trayWidthErr = 200;
        /// <summary>
        /// SearchAngle, SearchWidth and SearchDepth are read only by the two-leg refine filter, to
        /// match found pairs against the guess.
        /// </summary>
        public static double SearchAngle = 20;
        public static double SearchWidth = 1250;
        public static double SearchDepth = 1000;
        /// <summary>
        /// These values are copied into the LidarBlobPairDetector and LidarBlobDetector created for
        /// each refine attempt.
        /// </summary>
        public static int PillarFindingScope = 9;
        public static float BlobDist = 100;
        public static int BlobPtCount = 10;
        public static int Padding = 5;
        /// <summary>
        /// Slab thickness for the top-edge sweep; slabs start every 10 units, so with 25 each point
        /// falls into two or three overlapping slabs.
        /// </summary>
        public static double lineHeightInterval = 25;
        /// <summary>
        /// Cell size of the XY grid in which leg candidate points are grouped.
        /// </summary>
        public static int planeGridSize = 50;
        /// <summary>
        /// Eight-connected offsets, so diagonal grid cells join the same blob.
        /// </summary>
        static (int x, int y)[] neighbors = {
            (0,1),(0,-1),
            (1,0),(1,1),(1,-1),
            (-1,0),(-1,1),(-1,-1)
        };
        static System.Drawing.Color[] blobColors = {
            Color.Chocolate,
            Color.CornflowerBlue,
            Color.OliveDrab,
            Color.Brown,
            Color.DarkCyan
        };
        const bool DebugLayer = false;
        const bool DebugBlob = false;
        public static int RefineBlobPtCount = 12;
        public static int RefinePivotMinPointsN = 12;
        public static float RefineBlobSize = 100;
        /// <summary>
        /// Only every VisPointStep-th raw point is drawn in gray, which keeps drawing cheap on
        /// dense frames.
        /// </summary>
        public static int VisPointStep = 29;

        [LicenseDetail(trialMinutes = 60)]
        public LineSegment DetectWithGuess(string sensorName, LineSegment guess, CoordinateSystem guessCoordinateSystem = CoordinateSystem.Gui,
            CoordinateSystem outCoordinateSystem = CoordinateSystem.Gui, List<DetectFilter> filters = null) {
            // Cleared on each call so drawings from the previous detection do not stay on screen.
            Painter painter = UI.GetPainter("Cam3dDetectTray-DetectWithGuess-painter");
            painter.Clear();


            // A missing camera is an error and throws, while a camera with no frame yet only logs
            // and yields null.
            var cam = Configuration.conf.layout.FindByName<Camera3D>(sensorName);
            if (cam == null) throw new Exception("No camera " + sensorName);
            var stat = cam.getStatus() as Camera3D.Camera3DStat;
            var currentFrame = stat.lastCapture;
            if (currentFrame == null) {
                DLog.Log("null cam lastCapture");
                return null;
            }
            var bgrs = currentFrame.colors;
            var xyzs = currentFrame.XYZs;
            // The camera's mount pose (x, y, th) goes in as sensorPosTup; ActualDetect combines it
            // with the vehicle pose itself.
            return ActualDetect(Tuple.Create(cam.x, cam.y, cam.th), xyzs, bgrs, filters, painter, guess);
        }

        [LicenseDetail(trialMinutes = 60)]
        public static LineSegment ActualDetect(Tuple<float, float, float> sensorPosTup,
            Vector3[] xyzs, (int, int, int)[] colors, List<DetectFilter> filters,
            Painter painter, LineSegment guess) {
            Painter vispainter = UI.GetPainter("3dDetectTray-ActualDetect-allVis");
            vispainter.Clear();

            // posT is the vehicle pose combined with the mount pose; the results and drawings pass
            // camera-frame XY points through it.
            var carPos = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            var carPosTup = Tuple.Create((float) carPos.x, (float) carPos.y, (float) carPos.th);
            var posT = LessMath.Transform2D(carPosTup, sensorPosTup);
            // Holds one flag per input point, so indexes stay aligned with xyzs until the filtered
            // copy is made.
            var discarded = new bool[xyzs.Length];

            if (filters != null) {
                for (int i = 0; i < xyzs.Length; i++) {
                    var p = xyzs[i];
                    var xy = LessMath.Transform2D(sensorPosTup, Tuple.Create(p.X, p.Y, 0f));
                    var xyg = LessMath.Transform2D(carPosTup, xy);
                    // A point is discarded at the first Sensor, Vehicle or Gui filter whose
                    // testFunction is null or returns false; filters in other coordinate systems
                    // are ignored. For example, if the first filter passes and the second fails,
                    // the point is dropped.
                    foreach (var f in filters) {
                        if (f.coordinateSystem == CoordinateSystem.Sensor) {
                            if (f.testFunction?.Invoke(new System.Numerics.Vector2(p.X, p.Y)) ?? false) { continue; }
                            discarded[i] = true;
                            break;
                        } else if (f.coordinateSystem == CoordinateSystem.Vehicle) {
                            if (f.testFunction?.Invoke(new System.Numerics.Vector2(xy.Item1, xy.Item2)) ?? false) { continue; }
                            discarded[i] = true;
                            break;
                        } else if (f.coordinateSystem == CoordinateSystem.Gui) {
                            if (f.testFunction?.Invoke(new System.Numerics.Vector2(xyg.Item1, xyg.Item2)) ?? false) { continue; }
                            discarded[i] = true;
                            break;
                        }
                    }
                }
            }

            //show in gray color
            // Checks discarded before the height band, because the array is not yet compacted here
            // and i still indexes the original points.
            for (int i = 0; i < xyzs.Length; i += VisPointStep) {
                if (discarded[i]) continue;
                var p = xyzs[i];
                if (p.Z < zMin || p.Z > zMax) continue;
                var xyg = LessMath.Transform2D(posT, Tuple.Create(p.X, p.Y, 0f));
                painter.DrawDot(Color.Gray, xyg.Item1, xyg.Item2, 1f);
                painter.DrawDot3D(Color.Gray, new Vector3(xyg.Item1, xyg.Item2, p.Z), 1f);
            }

            // From here on, xyzs holds only kept points, so the discarded flags no longer apply to
            // it.
            xyzs = xyzs.Where((a, i) => !discarded[i]).ToArray();
            List<PointCloud> pointCloudLst = xyzs.Where(p => p.Z >= zMin && p.Z <= zMax).ToList();
            // This guard is needed because fp.Min and fp.Max below throw on an empty sequence.
            if (pointCloudLst.Count == 0) {
                DLog.Log("指定范围内没有点云 Cam3dDetectTray");
                return null; // failed detection
            }

            Dictionary<ValueTuple<int, int>, List<PointCloud>> blocksDict = new Dictionary<ValueTuple<int, int>, List<PointCloud>>();
            for (int i = 0; i < pointCloudLst.Count; i++) {
                PointCloud p = pointCloudLst[i];

                // Bins points by Y and Z into 20-unit blocks. The cast truncates toward zero, so
                // Y=45 gives 2, while Y=-15 and Y=15 both give 0, making the bins at zero twice as
                // wide.
                ValueTuple<int, int> blockIndex = (x: (int) (p.Y / 20f), y: (int) (p.Z / 20f));
                if (blocksDict.TryGetValue(blockIndex, out List<PointCloud> blockLst)) blockLst.Add(p);
                else blocksDict.Add(blockIndex, new List<PointCloud> { p });
            }

            // Inside each block, keeps only points within 30 of the smallest X, the surface
            // closest along X. For example, a block with X values 800, 820 and 1400 keeps 800 and
            // 820.
            var fp = new List<PointCloud>();
            foreach (var blk in blocksDict) {
                var minx = blk.Value.Min(p => p.X);
                foreach (var p in blk.Value)
                    if (p.X - minx < 30) fp.Add(p);
            }

            List<LineSegment> possibleTops = new List<LineSegment>();
            // Indexed like fp; it marks points already used as legs of an accepted top edge so
            // that later tops cannot claim them.
            bool[] fpTaken = new bool[fp.Count];

            float minz = fp.Min(p => p.Z);
            float maxz = fp.Max(p => p.Z);
            // Slabs are swept by rising z, so top edges found at lower heights come first in
            // possibleTops and are processed first.
            for (float z = minz; z < maxz; z += 10) {
                List<PointCloud> ps = fp.Where(p => p.Z >= z && p.Z < z + lineHeightInterval).ToList();
                // Slabs with more than 10000 points are skipped, since a flat surface that dense
                // is not a thin edge.
                if (ps.Count > 10000) continue;
                // Sorting by angle around the camera origin lets neighbouring points of a
                // horizontal edge follow each other in the list.
                ps = ps.OrderBy(p => Math.Atan2(p.Y, p.X)).ToList();
                //search for circular linked and split
                int rid = 0, lid = 0;
                for (int i = 1; i < ps.Count; i++) {
                    var dst = Vector3.Distance(ps[i], ps[i - 1]);
                    // A gap over 75 between angular neighbours closes the current run from rid to
                    // lid, and a new run starts at i.
                    if (dst > 75) {
                        handleLine();
                        rid = lid = i;
                        continue;
                    }
                    lid = i;
                }
                handleLine();
                //handle per line
                void handleLine() {
                    // A run must hold more than 250 points and span more than 500 to count as a
                    // top; for example, indices 10 to 300 hold 291 points, which passes the count
                    // test.
                    if (lid - rid + 1 > 25 * 10) {
                        // Src is the later point in angle order (lid) and Dst the earlier (rid);
                        // both take the slab's lower bound z as height.
                        var ll = new LineSegment(new System.Numerics.Vector3(ps[lid].X, ps[lid].Y, z), new System.Numerics.Vector3(ps[rid].X, ps[rid].Y, z));
                        if (ll.Length() > 500) {
                            possibleTops.Add(ll);
                        }
                    }
                }
            }
            List<LineSegment> ret = new List<LineSegment>();
            foreach (var topL in possibleTops) {
                //对于找到的线段两侧，再往下一定的高度，找更有可能的线段
                var cp = findCandi(topL);

                // Groups candidate points into planeGridSize cells by floor of X and Y, storing
                // indexes into cp. Floor sends X=-10 to cell -1, not 0.
                var planeGrid = new Dictionary<ValueTuple<int, int>, List<int>>();
                for (int k = 0; k < cp.Count; k++) {
                    var pii = cp[k];
                    int i = (int) Math.Floor(pii.Item1.X / planeGridSize);
                    int j = (int) Math.Floor(pii.Item1.Y / planeGridSize);
                    if (planeGrid.TryGetValue((i, j), out List<int> lst)) lst.Add(k);
                    else planeGrid.Add((i, j), new List<int> { k });
                }

                // Keeps cells whose points cover at least three distinct 10-unit height bins,
                // meaning vertical structure such as a leg. For example, Z values -45, -35 and -25
                // fall in bins -5, -4 and -3, so the cell is kept.
                var hGrids = planeGrid.Where(kvp => {
                    var hmap = new SortedDictionary<int, int>();
                    foreach (var ppid in kvp.Value) {
                        var pi = cp[ppid];
                        //出现的高度granularity设为10cm
                        var hzi = (int) Math.Floor(pi.Item1.Z / 10f);
                        if (hmap.ContainsKey(hzi)) hmap[hzi] += 1; else hmap[hzi] = 1;
                    }
                    var hh = hmap.Where(pair => pair.Value > 0).Select(pair => pair.Key).ToList();
                    var hl = hh.Count;

                    //圈定范围有三个有效高度
                    if (hl < 3) return false;
                    return true;
                }).ToList();

                var visited = new bool[hGrids.Count];

                var blobs = new List<List<int>>();
                // Flood-fills kept cells into blobs of cp indexes; a cell already taken by an
                // earlier blob gives an empty list and is skipped.
                for (int i = 0; i < hGrids.Count; i++) {
                    List<int> blob = new List<int>();
                    bfs(i, blob);
                    if (blob.Count > 0) blobs.Add(blob);
                }

                // Each blob becomes its own one-element group, so potentialBlobs pairs every
                // blob's XY centroid with its index list.
                var indexLsts = new List<List<int>>();
                for (int i = 0; i < blobs.Count; i++)
                    indexLsts.Add(new List<int> { i });
                List<ValueTuple<System.Numerics.Vector2, List<int>>> potentialBlobs =
                    indexLsts.Select(bc => blobAverage(bc)).ToList();

                var isBlur = new bool[cp.Count];

                // Returns untaken fp points 20 to 70 below the top's height that are within 100 of
                // it in XY and project strictly between -50 and length+50 along it. Each point is
                // paired with its fp index so fpTaken can be set later.
                List<(PointCloud, int)> findCandi(LineSegment line) {
                    double topLen = line.Length();
                    return fp.Select((p, i) => (p, i))
                        .Where(pi => !fpTaken[pi.Item2] &&
                                     pi.Item1.Z >= line.Src3D.Z - 70 &&
                                     pi.Item1.Z < line.Src3D.Z - 20 &&
                                     LessMath.Point2LineDist(new System.Numerics.Vector2(pi.Item1.X, pi.Item1.Y), line) < 100 &&
                                     between(LessMath.PerpendicularPosition(pi.Item1.X, pi.Item1.Y,
                                         line.Src.X, line.Src.Y, line.Dst.X, line.Dst.Y), -50, topLen + 50))
                        .ToList();
                }

                // Recursive: each neighbour cell is found by a linear FindIndex over hGrids, so
                // the cost grows with the square of the cell count.
                void bfs(int i, List<int> ids) {
                    if (visited[i]) return;
                    visited[i] = true;
                    ids.AddRange(hGrids[i].Value);
                    foreach (var nb in neighbors) {
                        var nn = (hGrids[i].Key.Item1 + nb.x, hGrids[i].Key.Item2 + nb.y);
                        int h = hGrids.FindIndex(pair => pair.Key.Item1 == nn.Item1 && pair.Key.Item2 == nn.Item2);
                        if (h < 0 || visited[h]) continue;
                        bfs(h, ids);
                    }
                }

                (System.Numerics.Vector2, List<int>) blobAverage(List<int> blobIndices) {
                    // Averages the XY of all points in the listed blobs; a blob's list is never
                    // empty, so cnt is above zero.
                    var sum = new System.Numerics.Vector2();
                    int cnt = 0;
                    foreach (var blobi in blobIndices) {
                        foreach (var pi in blobs[blobi]) {
                            sum += new System.Numerics.Vector2(cp[pi].Item1.X, cp[pi].Item1.Y);
                            cnt++;
                        }
                    }
                    return (sum / cnt, blobIndices);
                }

                // Turns a group's points into polar samples: d is the planar range, and th is the
                // angle in degrees from atan2. For example, (1000,1000) gives d≈1414.2 and th=45.
                List<LidarPoint2D> attemptProjection(List<int> blobIndices) {
                    List<LidarPoint2D> rawPts = new List<LidarPoint2D>();
                    foreach (var blobi in blobIndices) {
                        var blob = blobs[blobi];
                        foreach (var pi in blob) {
                            if (isBlur[pi]) continue;
                            var xy = LessMath.Transform2D(Tuple.Create(0f, 0f, 0f), Tuple.Create(cp[pi].Item1.X, cp[pi].Item1.Y, 0f));
                            rawPts.Add(new LidarPoint2D {
                                x = xy.Item1,
                                y = xy.Item2,
                                d = (float) Math.Sqrt(xy.Item1 * xy.Item1 + xy.Item2 * xy.Item2),
                                th = (float) ((Math.Atan2(xy.Item2, xy.Item1) / (Math.PI)) * 180),
                            });
                        }
                    }
                    return rawPts;
                }

                // Both bounds are exclusive.
                static bool between(double x, double l, double r) {
                    return x > l && x < r;
                }
                // Resamples points into 0.1-degree angle bins, keeping the smallest range in each
                // bin and placing it at the bin centre. It expects at least one point, because
                // rawPts[0] throws on an empty list.
                List<LidarPoint2D> neatenOutput(List<LidarPoint2D> rawPts) {
                    rawPts = rawPts.OrderBy(pp => pp.th).ToList();
                    float currentStartingTh = rawPts[0].th;
                    float binMinD = 99999;
                    float minTh = 0.1f;

                    List<LidarPoint2D> ret2 = new List<LidarPoint2D>();
                    foreach (var pp in rawPts) {
                        // A bin is written only when a later point lands beyond it. For example,
                        // with th 10.00 (d 900), 10.05 (d 800) and 10.32 (d 700), the bin starting
                        // at 10.00 is written at 10.05 with d 800, and the next bin starts at
                        // 10.30.
                        if (pp.th > currentStartingTh + minTh) {
                            var middleTh = (currentStartingTh + minTh * 0.5f) / 180 * Math.PI;
                            ret2.Add(new LidarPoint2D {
                                d = binMinD,
                                th = currentStartingTh + minTh * 0.5f,
                                x = (float) Math.Cos(middleTh) * binMinD,
                                y = (float) Math.Sin(middleTh) * binMinD,
                            });
                            binMinD = pp.d;
                            // Moves the start by whole bins: floor((10.32-10.00)/0.1)=3 advances
                            // it by 0.3, so empty bins are skipped without output.
                            currentStartingTh += minTh * (int) Math.Floor((pp.th - currentStartingTh) / minTh);

                        } else binMinD = Math.Min(binMinD, pp.d);
                    }
                    return ret2;
                }

                // Returns the spread of the group's projections along ls; for example, projections
                // from 120 to 260 give a width of 140.
                double blobWidth(List<int> blobIndices, LineSegment ls) {
                    double minPos = 999999999;
                    double maxPos = -999999999;
                    foreach (var blobi in blobIndices) {
                        foreach (var pi in blobs[blobi]) {
                            if (isBlur[pi]) continue;
                            double h = LessMath.PerpendicularPosition(cp[pi].Item1.X, cp[pi].Item1.Y,
                                ls.Src.X, ls.Src.Y, ls.Dst.X, ls.Dst.Y);
                            minPos = Math.Min(h, minPos);
                            maxPos = Math.Max(h, maxPos);
                        }
                    }
                    return maxPos - minPos;
                }

                // Collects results from both layout tests for this top edge, in the frame produced
                // by posT.
                List<LineSegment> possibleTrays = new List<LineSegment>();

                // Three legs are accepted when they are ordered, evenly spaced, nearly collinear,
                // with nothing in between, and of similar width.
                void try3LegDetect() {
                    if (!(trayType == TrayType.Large || trayType == TrayType.Any3D)) return;
                    // Ordered triples are enumerated, so the IsAtLeft tests below select the
                    // orientation in which ba0, ba1 and ba2 follow each other as seen from the
                    // camera origin.
                    var combs3 = LessMath.GetPermutations(potentialBlobs.Select((bc, i) => (bc, i)).ToList(), 3);
                    foreach (var com in combs3) {
                        var ba0 = com[0].Item1.Item1;
                        var ba1 = com[1].Item1.Item1;
                        var ba2 = com[2].Item1.Item1;
                        if (!LessMath.IsAtLeft(Vector2.Zero, ba1, ba0)) continue;
                        if (LessMath.IsAtLeft(Vector2.Zero, ba1, ba2)) continue;
                        var d01 = Vector2.Distance(ba0, ba1);
                        // Adjacent legs must be 200 to 700 apart.
                        if (d01 < 200 || d01 > 700) continue;
                        var d12 = Vector2.Distance(ba1, ba2);
                        if (d12 < 200 || d12 > 700) continue;
                        var l01 = new LineSegment(ba0, ba1);
                        var l12 = new LineSegment(ba1, ba2);
                        // The directions ba0→ba1 and ba1→ba2 may differ by at most 10, so the
                        // three centroids lie almost on one line.
                        if (Math.Abs(LessMath.ThDiff(l01.Angle(), l12.Angle())) > 10) continue;

                        bool isDiscardLine = false;
                        // Rejects the triple if another blob projects between ba0 and ba2 and any
                        // of its points lies within 30 of the ba0–ba2 line, because something
                        // stands in the opening.
                        for (int i = 0; i < potentialBlobs.Count; i++) {
                            if (i == com[0].Item2 || i == com[1].Item2 || i == com[2].Item2) continue;
                            double d = LessMath.PerpendicularPosition(
                                potentialBlobs[i].Item1.X, potentialBlobs[i].Item1.Y,
                                ba0.X, ba0.Y, ba2.X, ba2.Y);
                            if (d > 0 && d < Vector2.Distance(ba0, ba2)) {
                                foreach (var blobi in potentialBlobs[i].Item2) {
                                    foreach (var pi in blobs[blobi]) {
                                        if (LessMath.Point2LineDist(cp[pi].Item1.X, cp[pi].Item1.Y, ba0.X, ba0.Y, ba2.X, ba2.Y) < 30) {
                                            isDiscardLine = true;
                                            break;
                                        }
                                    }
                                    if (isDiscardLine) break;
                                }
                            }
                        }
                        if (isDiscardLine) continue;

                        // The widths below are measured along a line fitted through the three
                        // centroids, not along the top edge.
                        var (isFit, fitLine) = LessMath.FitLineSegment(com.Select(bi => bi.Item1.Item1).ToList(), -1);
                        if (!isFit) continue;
                        double widthSum = 0, widthMax = -999999, widthMin = 999999;
                        for (int k = 0; k < 3; k++) {
                            var width = blobWidth(com[k].Item1.Item2, fitLine);
                            widthMax = Math.Max(widthMax, width);
                            widthMin = Math.Min(widthMin, width);
                            widthSum += width;
                        }
                        // For example, widths 80, 100 and 120 give a ratio of 1.5 and a sum of
                        // 300, and with a top length of 1000 the sum ratio of 0.3 passes both
                        // tests.
                        if (widthMax / widthMin > 3) continue;
                        if (widthSum / topL.Length() > 0.5) continue;

                        //got the line now
                        var lls = new LineSegment(ba0, ba2);
                        bool isRefined = false;

                        if (enableRefine) {
                            // Only the two outer legs form allPt, the input to the pair search.
                            var lpid = attemptProjection(com[0].Item1.Item2);
                            lpid.AddRange(attemptProjection(com[2].Item1.Item2));
                            var allPt = neatenOutput(lpid);

                            {
                                // The middle leg is added after allPt was built, so it only
                                // appears in the red drawing.
                                lpid.AddRange(attemptProjection(com[1].Item1.Item2));
                                var hhpt = neatenOutput(lpid);
                                foreach (var pp in hhpt) {
                                    var ch = LessMath.Transform2D(posT, Tuple.Create(pp.x, pp.y, 0f));
                                    painter.DrawDot(Color.Red, ch.Item1, ch.Item2, 1f);
                                }
                            }

                            {
                                // The expected pillar spacing is the top length minus 100, with
                                // tolerance trayWidthErr.
                                var finder = new LidarBlobPairDetector { width = (float) topL.Length() - 100, width_error = (float) trayWidthErr, PillarFindingScope = PillarFindingScope };
                                var pairs = finder.ObtainPairs(new LidarBlobDetector { blobDist = BlobDist, BlobPtCount = BlobPtCount, padding = Padding }, allPt);
                                IEnumerable<LineSegment> guessedLinesViz = pairs.Select((bp) =>
                                {
                                    return new LineSegment(bp.x1, bp.y1, bp.x2, bp.y2);
                                });
                                // Among the found pairs, the one whose line is nearest guess.Src
                                // is taken, while the pairs are still in the camera frame, so
                                // guess.Src is brought back into that frame through posT.
                                var gs = LessMath.SolveTransform2D(posT, Tuple.Create(guess.Src.X, guess.Src.Y, 0f));
                                LineSegment min = guessedLinesViz.OrderBy(p => LessMath.Point2LineDist(gs.Item1, gs.Item2, p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y)).FirstOrDefault();
                                if (min != null) {
                                    lls = min;
                                    isRefined = true;
                                }
                            }
                        }

                        // With refining on, a three-leg result is kept only if a pair was found;
                        // with refining off, the raw ba0–ba2 line is kept.
                        if ((enableRefine && isRefined) || !enableRefine) {
                            var src = LessMath.Transform2D(posT, Tuple.Create(lls.Src.X, lls.Src.Y, 0f));
                            var dst = LessMath.Transform2D(posT, Tuple.Create(lls.Dst.X, lls.Dst.Y, 0f));
                            painter.DrawLine(Color.Gray, new Vector2(src.Item1, src.Item2), new Vector2(dst.Item1, dst.Item2), false);
                            possibleTrays.Add(new LineSegment(src.Item1, src.Item2, dst.Item1, dst.Item2));
                        }
                    }
                }

                //2 leg tables
                void try2LegDetect() {
                    // Runs only when exactly two blobs exist under this top.
                    if (!(trayType == TrayType.TwoLeg3D || trayType == TrayType.Any3D)) return;
                    if (potentialBlobs.Count != 2) return;
                    var combs2 = LessMath.GetPermutations(potentialBlobs.Select((b, i) => (b, i)).ToList(), 2);
                    foreach (var com in combs2) {
                        var ba0 = com[0].Item1.Item1;
                        var ba1 = com[1].Item1.Item1;
                        // Each leg centroid must lie within 100 of the matching top end, so only
                        // one of the two orders can pass.
                        if (Vector2.Distance(topL.Src, ba0) > 100) continue;
                        if (Vector2.Distance(topL.Dst, ba1) > 100) continue;

                        bool isDiscardLine = false;
                        for (int i = 0; i < potentialBlobs.Count; i++) {
                            if (i == com[0].Item2 || i == com[1].Item2) continue;
                            double d = LessMath.PerpendicularPosition(
                                potentialBlobs[i].Item1.X, potentialBlobs[i].Item1.Y,
                                ba0.X, ba0.Y, ba1.X, ba1.Y);
                            if (d > 0 && d < Vector2.Distance(ba0, ba1)) {
                                isDiscardLine = true;
                                break;
                            }
                        }
                        if (isDiscardLine) continue;
                        //got the line now
                        var lls = new LineSegment(ba0, ba1);
                        bool isRefined = false;

                        if (enableRefine) {
                            var lpid = attemptProjection(com[0].Item1.Item2);
                            var lpt = attemptProjection(com[1].Item1.Item2);
                            lpid.AddRange(lpt);

                            lpid = lpid.OrderBy(pp => pp.th).ToList();
                            var allPt = neatenOutput(lpid);
                            foreach (var pp in allPt) {
                                var ch = LessMath.Transform2D(posT, Tuple.Create(pp.x, pp.y, 0f));
                                painter.DrawDot(Color.Red, ch.Item1, ch.Item2, 1f);
                            }

                            // The two-leg search allows 50 more width tolerance than the three-leg
                            // search.
                            var finder = new LidarBlobPairDetector {
                                width = (float) topL.Length() - 100,
                                width_error = (float) trayWidthErr + 50,
                                PillarFindingScope = PillarFindingScope,
                            };
                            var pairs = finder.ObtainPairs(
                                new LidarBlobDetector { blobDist = BlobDist, BlobPtCount = BlobPtCount, padding = Padding, },
                                allPt);
                            var posTup = Tuple.Create<double, double, double>(posT.Item1, posT.Item2, posT.Item3);
                            // Pairs are placed with posT, the vehicle and mount poses, before
                            // being compared with the guess.
                            IEnumerable<LineSegment> guessedLinesViz = pairs.Select((bp) =>
                            {
                                var src = LessMath.Transform2D(posTup, Tuple.Create<double, double, double>(bp.x1, bp.y1, 0));
                                var dst = LessMath.Transform2D(posTup, Tuple.Create<double, double, double>(bp.x2, bp.y2, 0));
                                return new LineSegment(src.Item1, src.Item2, dst.Item1, dst.Item2);
                            });
                            // A pair passes when its angle to the guess exceeds 90-SearchAngle (70
                            // with the default 20), both ends lie within SearchWidth of the guess
                            // line, and guess.Src lies within SearchDepth of it.
                            IEnumerable<LineSegment> possibles = guessedLinesViz.Where(p =>
                                LessMath.AngleBetweenLines(p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y,
                                    guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) > 90 - SearchAngle &&
                                LessMath.Point2LineDist(p.Dst.X, p.Dst.Y, guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) < SearchWidth &&
                                LessMath.Point2LineDist(p.Src.X, p.Src.Y, guess.Src.X, guess.Src.Y, guess.Dst.X, guess.Dst.Y) < SearchWidth &&
                                LessMath.Point2LineDist(guess.Src.X, guess.Src.Y, p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y) < SearchDepth);
                            var min = possibles.OrderBy(p => LessMath.Point2LineDist(guess.Src.X, guess.Src.Y, p.Src.X, p.Src.Y, p.Dst.X, p.Dst.Y)).FirstOrDefault();
                            if (min != null) {
                                // The chosen pair is passed through SolveTransform2D with posT,
                                // and the result is mapped forward through posT below, like the
                                // unrefined line.
                                var src2 = LessMath.SolveTransform2D(posT, Tuple.Create(min.Src.X, min.Src.Y, 0f));
                                var dst2 = LessMath.SolveTransform2D(posT, Tuple.Create(min.Dst.X, min.Dst.Y, 0f));
                                lls = new LineSegment(src2.Item1, src2.Item2, dst2.Item1, dst2.Item2);
                                isRefined = true;
                            } else DLog.Log("fail to refine");
                        }

                        // Unlike the three-leg case, the two-leg result is added even when
                        // refining fails; orange marks a refined line and gray an unrefined one.
                        var src = LessMath.Transform2D(posT, Tuple.Create(lls.Src.X, lls.Src.Y, 0f));
                        var dst = LessMath.Transform2D(posT, Tuple.Create(lls.Dst.X, lls.Dst.Y, 0f));
                        painter.DrawLine(isRefined ? Color.DarkOrange : Color.Gray, new Vector2(src.Item1, src.Item2), new Vector2(dst.Item1, dst.Item2), false);
                        possibleTrays.Add(new LineSegment(src.Item1, src.Item2, dst.Item1, dst.Item2));
                    }
                }

                try3LegDetect();
                try2LegDetect();

                // When no layout matches, the candidate points stay untaken and remain available
                // to later top edges.
                if (possibleTrays.Count == 0)
                    continue;

                // Marks this top's leg points as taken so that tops processed later cannot reuse
                // them.
                cp.ForEach(pi => { fpTaken[pi.Item2] = true; });
                ret.AddRange(possibleTrays);
            }

            // Removes a result lying along a longer one: both ends within 100 of it, projecting
            // between -50 and length+50, and more than 150 shorter. The longer result must not be
            // more than 50 higher. For example, a 900 line along a 1200 line is removed, because
            // 900 < 1050.
            var toRemove = new bool[ret.Count];
            for (int i = 0; i < ret.Count; i++) {
                for (int j = 0; j < ret.Count; j++) {
                    if (j == i || toRemove[j]) continue;
                    if (ret[j].Src3D.Z > ret[i].Src3D.Z + 50) continue;
                    var pp = ret[i].Src;
                    var qq = ret[i].Dst;
                    var dp = LessMath.Point2LineDist(pp, ret[j]);
                    if (dp > 100) continue;
                    var dq = LessMath.Point2LineDist(qq, ret[j]);
                    if (dq > 100) continue;
                    var lr = ret[j];
                    var len = lr.Length();
                    var dpp = LessMath.PerpendicularPosition(pp.X, pp.Y, lr.Src.X, lr.Src.Y, lr.Dst.X, lr.Dst.Y);
                    var dqq = LessMath.PerpendicularPosition(qq.X, qq.Y, lr.Src.X, lr.Src.Y, lr.Dst.X, lr.Dst.Y);
                    if (-50 <= dpp && dpp <= len + 50 && -50 <= dqq && dqq <= len + 50 && ret[i].Length() < len - 150) {
                        toRemove[i] = true; break;
                    }
                }
            }
            var filter = ret.Where((a, i) => !toRemove[i]).ToList();
            // Keeps results more than 70 away from the guess direction, so they lie across the
            // guess.
            var left = filter.Where(ll => LessMath.AngleBetweenLines(
                ll.Src.X, ll.Src.Y, ll.Dst.X, ll.Dst.Y, guess.Src.X,
                guess.Src.Y, guess.Dst.X, guess.Dst.Y) > 70).ToList();
            if (left.Count == 0) return null;
            // The survivor closest to guess.Dst wins; guess must be non-null here.
            var min = left.OrderBy(ll => LessMath.Point2LineDist(guess.Dst, ll)).First();

            var pos = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            DetectorHelper.SetLeftRight(new Vector2((float) pos.x, (float) pos.y), ref min);
            painter.Clear(1000);
            return min;
        }
    }
}
