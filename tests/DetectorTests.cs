// Detector jobs: lines, RANSAC, leg blobs and pairs, approach paths, corridor, V struct, corner, shelf front.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Example;
using FundamentalLib;
using Xunit;

namespace ClumsyDance.Tests
{
    public class DetectorTests
    {
        /// <summary>A wall as a lidar sees it: points alternately a mm to either side.</summary>
        static IEnumerable<Vector3> Jag(float x1, float y1, float x2, float y2, float step = 10, float a = 1)
        {
            // Even-indexed points move a mm to the right of the direction (x1, y1) to (x2, y2) and
            // odd ones a mm to its left, because (y1 - y2, x2 - x1) is the left normal. For a wall
            // from (2000, -1000) to (2000, 1000), n is (-1, 0), so x alternates 2001, 1999.
            var n = Vector3.Normalize(new Vector3(y1 - y2, x2 - x1, 0));
            return Rig.Wall(x1, y1, x2, y2, step).Select((p, i) => p + n * (i % 2 == 0 ? -a : a));
        }

        /// <summary>The near side of a leg of radius 30 centred at (x, y).</summary>
        static IEnumerable<Vector3> Leg(float x, float y) =>
            Enumerable.Range(-6, 13).Select(i => Math.Atan2(-y, -x) + i * 10 * Math.PI / 180)
                .Select(a => new Vector3(x + 30 * (float)Math.Cos(a), y + 30 * (float)Math.Sin(a), 0));

        /// <summary>
        /// The points are sorted by bearing Atan2(Y, X), from -180 toward 180 degrees, before
        /// Rig.Frame builds the frame for frontlidar.
        /// </summary>
        static void Feed(IEnumerable<Vector3> pts, int tick = 0) =>
            Program.FeedLidar2D("frontlidar", Rig.Frame(pts.OrderBy(p => Math.Atan2(p.Y, p.X))), tick);

        /// <summary>
        /// This is a plain Euclidean distance check with a 15 mm tolerance unless tol is given; the
        /// message shows both points.
        /// </summary>
        static void Near(float x, float y, Vector2 p, float tol = 15)
        {
            Assert.True(Vector2.Distance(new Vector2(x, y), p) < tol, $"({p.X},{p.Y}) is not near ({x},{y})");
        }

        /// <summary>
        /// Drops Z, for the helpers that take 2D points.
        /// </summary>
        static List<Vector2> Xy(IEnumerable<Vector3> pts) => pts.Select(p => new Vector2(p.X, p.Y)).ToList();

        [Fact]
        public void Lidar2dDetectLine_GivesTheWallInWorld()
        {
            // The expected world ends are the lidar-frame ends (2000, -1000) and (2000, 1000) put
            // through Transform2D with (1000, 500, 90): cos 0 and sin 1 give x = 1000 + 1000 =
            // 2000 and y = 500 + 2000 = 2500 for the first, and x = 1000 - 1000 = 0 for the
            // second.
            Rig.Start(1000, 500, 90);
            Feed(Jag(2000, -1000, 2000, 1000));
            IObjectDetector d = new Lidar2dDetectLine();
            var l = Assert.Single(d.DetectAll("frontlidar", CoordinateSystem.WORLD, null));
            Near(2000, 2500, l.Src);
            Near(0, 2500, l.Dst);
            l = Assert.Single(d.DetectAll("frontlidar", CoordinateSystem.LOCAL, null));
            Near(2000, -1000, l.Src);
            // a world filter and a lidar-frame filter keep lidar y from -500 to 0
            var filters = new List<DetectFilter> { new DetectFilter(CoordinateSystem.WORLD, v => v.X < 1500), new DetectFilter(CoordinateSystem.LOCAL, v => v.Y < 0) };
            // With heading 90, world x is 1000 minus lidar y, so X < 1500 means lidar y > -500.
            // The strict bounds drop the points at y = -500 and y = 0, leaving y from -490 to -10,
            // which gives the world x of 1490 and 1010 expected below.
            l = Assert.Single(d.DetectAll("frontlidar", CoordinateSystem.WORLD, filters));
            Near(1490, 2500, l.Src);
            Near(1010, 2500, l.Dst);
            Feed(new Vector3[0]);
            // An empty frame gives an empty list.
            Assert.Empty(d.DetectAll("frontlidar", CoordinateSystem.WORLD, null));
        }

        [Fact]
        public void DetectAllLineSegments_SplitsRunsAtGapsAndBends()
        {
            // a gap over 20 between neighbours ends a run
            var gap = Xy(Jag(2000, -1000, 2000, -100).Concat(Jag(2000, 100, 2000, 1000)));
            // The 200 mm gap between y = -100 and y = 100 is expected to split the wall in two,
            // with the second run keeping the far end (2000, 1000).
            var ls = LineDetector.DetectAllLineSegments(gap, 7);
            Assert.Equal(2, ls.Count);
            Near(2000, 1000, ls[1].Dst);
            // a bend makes the points leave the fit
            var bend = Xy(Jag(2000, -1000, 2000, 0).Concat(Jag(2000, 0, 1000, 1000).Skip(1)));
            ls = LineDetector.DetectAllLineSegments(bend, 7);
            Assert.Equal(2, ls.Count);
            Assert.True(LessMath.AngleBetweenLines(ls[0], ls[1]) > 40);
            // points exactly on one line never cross their fit
            Assert.All(LineDetector.DetectAllLineSegments(Xy(Rig.Wall(2000, -1000, 2000, 1000)), 7), l => Assert.Equal(2000, l.Src.X, 1.0));
            // a run shorter than SeedNumThreshold points gives nothing
            Assert.Empty(LineDetector.DetectAllLineSegments(Xy(Jag(2000, 0, 2000, 80)), 7));
            // a run that ends on 16 points to one side of its fit counts them as its longest same-side run
            LineCandidate.AllPoints = Enumerable.Range(0, 96).Select(i => new Vector2(i * 10, i < 80 ? (i % 2 == 0 ? -2 : 2) : 5)).ToList();
            // The fit rises slightly toward the y = 5 tail. A few of the last alternating points
            // then fall on the same side as each other, but the 16 tail points above the fit make
            // the longest same-side run. The list 0 to 95 selects all 96 points.
            Assert.Equal(16, new LineCandidate(Enumerable.Range(0, 96).ToList()).ContinuousSameSideCnt);
        }

        [Fact]
        public void GetLineRANSAC_FitsTheWall()
        {
            var l = Assert.Single(LineDetector.GetLineRANSAC(Xy(Jag(2000, -1000, 2000, 1000)), 20, 1000, 5, 30));
            // The expected segment is centred on the wall's middle and is 5000 mm long, longer
            // than the 2000 mm wall. Its ends differ by under 20 mm in x, so it runs along the
            // wall.
            Near(2000, 0, (l.Item1 + l.Item2) / 2);
            Assert.Equal(5000, Vector2.Distance(l.Item1, l.Item2), 1.0);
            Assert.True(Math.Abs(l.Item1.X - l.Item2.X) < 20);
        }

        [Fact]
        public void GetLineRANSAC_Rules()
        {
            // two parallel walls: only the first found is kept
            var two = Xy(Jag(2000, -1000, 2000, 1000).Concat(Jag(3000, -1000, 3000, 1000)));
            Assert.Single(LineDetector.GetLineRANSAC(two, 20, 1000, 5, 30));
            // too few inliers
            Assert.Empty(LineDetector.GetLineRANSAC(Xy(Jag(2000, -100, 2000, 100)), 20, 200, 5, 30));
            // fewer than 13 points
            Assert.Throws<ArgumentOutOfRangeException>(() => LineDetector.GetLineRANSAC(Xy(Jag(2000, 0, 2000, 100)), 20, 10, 5, 30));
        }

        [Fact]
        public void Blobs_TwoLegsMakeOnePair()
        {
            Rig.Start();
            // Each Leg gives 13 points, 10 degrees apart over ±60 degrees about the bearing from
            // its centre toward the origin. The two centres are 700 mm apart in y, the width given
            // to the pair detector.
            Feed(Leg(1500, 350).Concat(Leg(1500, -350)));
            var blobs = new LidarBlobDetector().SearchAllBlobs("frontlidar");
            Assert.Equal(2, blobs.Length);
            Assert.All(blobs, b => Assert.Equal(13, b.ls.Length));
            var p = Assert.Single(new LidarBlobPairDetector { LidarNames = "frontlidar", PotentialLegWidths = new[] { 700f } }
                .ObtainPairs(new LidarBlobDetector()));
            Assert.Equal(350, p.y1, 10.0);
            Assert.Equal(-350, p.y2, 10.0);
            // The expected 1475 lies between the leg centres' x of 1500 and their nearest points
            // at x = 1470.
            Assert.Equal(1475, p.dstX, 10.0);
            Assert.Equal(90, p.th, 1.0);
        }

        [Fact]
        public void Blobs_Rules()
        {
            Rig.Start();
            Assert.Equal("No lidar backlidar", Assert.Throws<Exception>(() => new LidarBlobDetector().SearchAllBlobs("backlidar")).Message);
            // no frame delivered yet
            ((Lidar2DStat)ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>("frontlidar").getStatus()).lastFrame = null;
            Assert.Empty(new LidarBlobDetector().SearchAllBlobs("frontlidar"));
            Feed(Leg(1500, 350).Concat(Leg(1500, -350)));
            var pd = new LidarBlobPairDetector { LidarNames = "frontlidar", PotentialLegWidths = new[] { 900f } };
            // spacing outside width_error
            Assert.Empty(pd.ObtainPairs(new LidarBlobDetector()));
            pd.PotentialLegWidths = new[] { 700f };
            // a filter rejecting the right leg
            var left = new List<DetectFilter> { new DetectFilter(CoordinateSystem.BaseSensor, v => v.Y > 0) };
            Assert.Empty(pd.ObtainPairs(new LidarBlobDetector(), filters: left));
            // a null test rejects every point
            Assert.Empty(pd.ObtainPairs(new LidarBlobDetector(), filters: new List<DetectFilter> { new DetectFilter(CoordinateSystem.EachSensor, null) }));
            // legs with fewer than BlobPtCount points
            Assert.Empty(new LidarBlobDetector { BlobPtCount = 14 }.SearchAllBlobs("frontlidar"));
        }

        [Fact]
        public void GetApproachPath_EndsAtTheMidpointFacingTheEdge()
        {
            Rig.Start(0, 0, 30);
            Feed(Jag(2000, -1000, 2000, 1000));
            var edge = new Lidar2dDetectLine().DetectAll("frontlidar").Single();
            var r = DetectorHelper.GetApproachPath(edge);
            // The wall's midpoint (2000, 0), turned by 30 degrees, is (2000 cos 30, 2000 sin 30) =
            // (1732, 1000). CarPath is 5000 mm along the car's x axis, from (-3000, 0) to that
            // midpoint.
            Near(1732, 1000, r.WorldPath.Dst);
            Assert.Equal(5000, r.WorldPath.Length(), 1.0);
            Near(2000, 0, r.CarPath.Dst);
            Near(-3000, 0, r.CarPath.Src);
        }

        [Fact]
        public void DetectorHelper_Rules()
        {
            Rig.Start(1000, 0, 0);
            // Src on the right of the pivot is swapped to the left
            var l = new LineSegment(new Vector3(3000, -500, 7), new Vector3(3000, 500, 9));
            // Src (3000, -500) is right of the pivot, so the ends swap. Src3D then carries Z 9,
            // which shows that the 3D ends move whole. The second call leaves the segment as it
            // is.
            DetectorHelper.SetLeftRight(new Vector2(1000, 0), ref l);
            Assert.Equal(new Vector3(3000, 500, 9), l.Src3D);
            DetectorHelper.SetLeftRight(new Vector2(1000, 0), ref l);
            Assert.Equal(new Vector3(3000, 500, 9), l.Src3D);
            Assert.Null(DetectorHelper.GetApproachPath(null));
            // a car-frame edge: the world path is moved by the car pose
            var r = DetectorHelper.GetApproachPath(new LineSegment(2000, -500, 2000, 500), CoordinateSystem.LOCAL, 1000);
            Near(2000, 0, r.CarPath.Dst);
            Near(3000, 0, r.WorldPath.Dst);
            Near(2000, 0, r.WorldPath.Src);
            // bias turns the path around the anchor
            r = DetectorHelper.GetApproachPath(new LineSegment(3000, 500, 3000, -500), bias: Tuple.Create(0f, 100f, 0f));
            Near(3000, 100, r.WorldPath.Dst);
            // The Lidar frame is expected to be refused with this message.
            Assert.Equal("invalid coordinate frame choice",
                Assert.Throws<Exception>(() => DetectorHelper.GetApproachPath(l, CoordinateSystem.Lidar)).Message);
        }

        [Fact]
        public void GetCorridor_GivesTheMidline()
        {
            Rig.Start();
            Feed(Jag(200, 600, 3000, 600, 20).Concat(Jag(200, -600, 3000, -600, 20)));
            // The walls are 1200 mm apart, the width asked for. The midline is 5000 mm long,
            // centred at x = (200 + 3000) / 2 = 1600, so it runs from -900 to 4100 at y = 0.
            var l = LidarDetectCorridor.GetCorridor("frontlidar", 1200);
            Near(-900, 0, l.Src);
            Near(4100, 0, l.Dst);
            // rough walls give each side several fitted lines, some running backward: the midline keeps its length
            Feed(Jag(200, 600, 3000, 600, 20, 8).Concat(Jag(200, -600, 3000, -600, 20, 8)));
            l = LidarDetectCorridor.GetCorridor("frontlidar", 1200);
            Assert.Equal(5000, l.Length(), 1.0);
            Assert.True(Math.Abs(l.Src.Y) < 15 && Math.Abs(l.Dst.Y) < 15);
        }

        [Fact]
        public void GetCorridor_Rules()
        {
            Rig.Start();
            Feed(Jag(200, 600, 3000, 600, 20).Concat(Jag(200, -600, 3000, -600, 20)));
            // A 1500 mm width does not match walls 1200 mm apart, so the result is null.
            Assert.Null(LidarDetectCorridor.GetCorridor("frontlidar", 1500));
            // walls across the heading are left out
            Feed(Jag(2000, 100, 2000, 1500, 20).Concat(Jag(3200, -100, 3200, -1500, 20)));
            Assert.Null(LidarDetectCorridor.GetCorridor("frontlidar", 1200));
            Feed(new Vector3[0]);
            // An empty frame is expected to throw, not to give null.
            Assert.Throws<ArgumentOutOfRangeException>(() => LidarDetectCorridor.GetCorridor("frontlidar", 1200));
        }

        /// <summary>
        /// The apex (1000, 0) is farther from the origin than the wing tips at x = 953, so the V
        /// opens toward the lidar. SkipLast(1) keeps the apex from being listed twice.
        /// </summary>
        static IEnumerable<Vector3> V(float dx = 0) =>
            Jag(953 + dx, 125, 1000 + dx, 0, 4).SkipLast(1).Concat(Jag(1000 + dx, 0, 953 + dx, -125, 4));

        static List<LineSegment> VStruct(List<DetectFilter> filters)
        {
            IObjectDetector d = new Lidar2dDetectVStruct();
            // The call runs on a task with a 5000 ms limit, so a DetectAll that never returns
            // fails the test instead of stalling the run.
            var t = Task.Run(() => d.DetectAll("frontlidar", CoordinateSystem.Lidar, filters));
            Assert.True(t.Wait(5000), "DetectAll did not return");
            return t.Result;
        }

        [Fact]
        public void VStruct_DetectAll_SpansTheWingTipsOfTheLastScan()
        {
            Rig.Start();
            Feed(V(), 1);
            // The second frame moves the V 20 mm farther out. The expected tips at x = 953 + 20 =
            // 973 show that only this last scan is used.
            Feed(V(20), 2);
            var l = Assert.Single(VStruct(null));
            Near(973, -125, l.Src);
            Near(973, 125, l.Dst);
            // seen from the other side, the V does not count
            Feed(V().Select(p => new Vector3(1953 - p.X, p.Y, 0)), 3);
            Assert.Empty(VStruct(null));
        }

        [Theory]
        [InlineData(CoordinateSystem.Lidar, 0f, 0)]
        [InlineData(CoordinateSystem.Neat, 500f, 0)]
        [InlineData(CoordinateSystem.Local2, 0f, 0)]
        [InlineData(CoordinateSystem.Sensor, 0f, 1)]
        public void VStruct_FiltersDropPoints(CoordinateSystem cs, float carY, int segments)
        {
            // keeps y above carY in the filter's frame; Sensor is not a filter frame and keeps all
            Rig.Start(0, carY, 0);
            Feed(V(), 7);
            // For Lidar the test rejects every point, and for Local2 it keeps only the upper arm
            // (y > 0). Both are expected to give no segment.
            Assert.Equal(segments, VStruct(new List<DetectFilter> { new DetectFilter(cs, v => cs != CoordinateSystem.Lidar && v.Y > carY) }).Count);
        }

        [Fact]
        public void DetectCorner_BuildsTheSegmentOnTheArmAcrossDir()
        {
            Rig.Start();
            // The corner is at (800, 800), with one arm along y = 800 and one along x = 800.
            Feed(Jag(1800, 800, 800, 800, 4).SkipLast(1).Concat(Jag(800, 800, 800, 1800, 4)));
            var l = new LidarDetectCorner { lidarName = "frontlidar" }.DetectCorner(1, 0);
            // Each expected segment is 1000 mm long and ends at the middle of one arm: (800, 1300)
            // on the x = 800 arm for direction (1, 0), and (1300, 800) on the y = 800 arm for
            // direction (0, 1).
            Near(-200, 1300, l.Src);
            Near(800, 1300, l.Dst);
            l = new LidarDetectCorner { lidarName = "frontlidar" }.DetectCorner(0, 1);
            Near(1300, 1800, l.Src);
            Near(1300, 800, l.Dst);
        }

        [Fact]
        public void DetectCorner_Rules()
        {
            Rig.Start();
            // With no lidarName set, the expected message names stackerlidar.
            Assert.Equal("No lidar stackerlidar", Assert.Throws<Exception>(() => new LidarDetectCorner().DetectCorner(1, 0)).Message);
            var corner = new LidarDetectCorner { lidarName = "frontlidar" };
            // a straight wall has no corner
            Feed(Jag(2000, 0, 2000, 2000, 4));
            Assert.Null(corner.DetectCorner(1, 0));
            // the corner lies at th below stTh
            Feed(Jag(1800, -800, 800, -800, 4).SkipLast(1).Concat(Jag(800, -800, 800, -1800, 4)));
            Assert.Null(corner.DetectCorner(1, 0));
            // no arm within 60 degrees of approxTh
            Feed(Jag(1800, 800, 800, 800, 4).SkipLast(1).Concat(Jag(800, 800, 800, 1800, 4)));
            Assert.Null(new LidarDetectCorner { lidarName = "frontlidar", approxTh = 225 }.DetectCorner(1, 0));
        }

        [Fact]
        public void FrontTry_FindsTheShelfFrontInWorld()
        {
            Rig.Start(1000, 500, 0);
            Feed(Jag(2000, -800, 2000, 800));
            // The lidar-frame wall ends (2000, ±800), moved by (1000, 500), sit at world x = 3000
            // and y = 1300 and -300. The expected -290 is within the 15 mm tolerance of -300.
            var l = LidarDetectShelf.FrontTry("frontlidar", 3000, 500, 1000, 500);
            Near(3000, 1300, l.Src);
            Near(3000, -290, l.Dst);
        }

        [Theory]
        [InlineData(400, 2000, 0, 0, 300)]      // shorter than LineMinLength
        [InlineData(1000, 2000, 2000, 1000, 1500)] // along the search axis
        [InlineData(800, 2500, 0, 0, 300)]      // outside searchDepth: too few points
        public void FrontTry_Rules(float half, float ax, float dirX, float dirY, float depth)
        {
            Rig.Start();
            // half sets the wall from y = -half to half at x = 2000, so the three cases feed walls
            // 800, 2000 and 1600 mm long.
            Feed(Jag(2000, -half, 2000, half));
            Assert.Null(LidarDetectShelf.FrontTry("frontlidar", ax, 0, dirX, dirY, depth));
        }
    }
}
