/*
 * Tests the tray detectors against synthetic sensor data. Helpers build 2D lidar scans of round
 * legs and 3D point frames of a table, and feed them to named sensors through Program and Rig.
 * Each test then calls DetectWithGuess, or ActualDetect directly, and checks the returned segment
 * ends within a tolerance or expects null or an exception. Each test calls Rig.Start before
 * feeding any frame. Several tests also change static detector settings or layout values: trayType
 * is restored in a finally block, while the fuse count, mount x and pitch are left as set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Example;
using FundamentalLib;
using Xunit;

namespace ClumsyDance.Tests
{
    public class TrayTests
    {
        /// <summary>The near side of a leg of radius 30 centred at (x, y), as the 2D lidar sees it.</summary>
        static IEnumerable<Vector3> Leg(float x, float y) =>
            Enumerable.Range(-14, 29).Select(i => Math.Atan2(-y, -x) + i * 5 * Math.PI / 180)
                .Select(a => new Vector3(x + 30 * (float)Math.Cos(a), y + 30 * (float)Math.Sin(a), 0));

        /// <summary>
        /// All legs are merged and sorted by bearing atan2(Y, X) from the sensor, so the points of
        /// several legs interleave into one sweep, as a scan would be.
        /// </summary>
        static void Feed(params IEnumerable<Vector3>[] legs) =>
            Program.FeedLidar2D("frontlidar", Rig.Frame(legs.SelectMany(l => l).OrderBy(p => Math.Atan2(p.Y, p.X))));

        /// <summary>
        /// A table 1000 ahead: a top bar 800 long at z 95 and 100 on two legs 760 apart, from z bottom up;
        /// legs seen every 5 mm are too sparse for the pillar-pair refine, every 1 mm refine.
        /// </summary>
        static Frame Table(float bottom = -50, int legStep = 5)
        {
            // Each bar row has 201 points from y −400 to 400 in steps of 4, and there are two
            // rows, at z 95 and z 100.
            var bar = new[] { 95f, 100f }.SelectMany(z => Enumerable.Range(0, 201).Select(i => new Vector3(1000, -400 + 4 * i, z)));
            // Each leg is 41 wide (y ± 20) at y ±380 and layered every 10 in z from bottom up to
            // 90. bottom −50 gives (90 + 50) / 10 + 1 = 15 layers and bottom 60 only 4. legStep 5
            // gives 9 points per layer and legStep 1 gives 41.
            var legs = new[] { -380f, 380f }.SelectMany(y => Enumerable.Range(0, (int)((90 - bottom) / 10) + 1)
                .SelectMany(k => Enumerable.Range(0, 40 / legStep + 1).Select(j => new Vector3(1000, y - 20 + legStep * j, bottom + 10 * k))));
            return Rig.Frame(bar.Concat(legs));
        }

        /// <summary>
        /// The default tolerance of 30 is the leg radius. Leg samples only the face toward the
        /// sensor, e.g. Leg(1500, 0) has its nearest point at (1470, 0), so expected ends sit about
        /// 25 short of the leg centre.
        /// </summary>
        static void Near(float x, float y, Vector2 p, float tol = 30) =>
            Assert.True(Vector2.Distance(new Vector2(x, y), p) < tol, $"({p.X},{p.Y}) is not near ({x},{y})");

#pragma warning disable CS0618 // LegWidth is obsolete, yet it is the width the pairs are matched to
        /// <summary>
        /// A LegWidth of 700 matches legs at lidar y ±350. The pair at ±500, 1000 apart, yields
        /// null in the next test.
        /// </summary>
        static IObjectDetector TwoLeg() => new Lidar2dDetect2LegTray { LegWidth = 700 };
#pragma warning restore CS0618

        [Fact]
        public void TwoLegTray_DetectWithGuess_GivesTheLegPairInWorld()
        {
            // robot at (1000, 500) facing +y: lidar (1500, ±350) is world (1000 ∓ 350, 2000)
            Rig.Start(1000, 500, 90);
            Feed(Leg(1500, 350), Leg(1500, -350));
            // Global in and out, so the segment comes back in world coordinates. The guess runs
            // from the robot to (1000, 2000).
            var l = TwoLeg().DetectWithGuess("frontlidar", new LineSegment(1000, 500, 1000, 2000), CoordinateSystem.Global, CoordinateSystem.Global, null);
            // Src is the lidar +y leg: its face at lidar (1475, 350) with heading 90 maps to (1000
            // − 350, 500 + 1475) = (650, 1975).
            Near(650, 1975, l.Src);
            Near(1350, 1975, l.Dst);
            // the nearer, more perpendicular pair wins over one farther from the guess
            Feed(Leg(1500, 350), Leg(1500, -350), Leg(2500, 1200), Leg(2500, 500));
            // Both pairs are 700 apart, so only their placement against this robot-frame guess
            // along x can pick the (1500, ±350) pair.
            l = TwoLeg().DetectWithGuess("frontlidar", new LineSegment(0, 0, 1500, 0), CoordinateSystem.Robot, CoordinateSystem.Robot, null);
            Near(1475, 350, l.Src);
        }

        [Fact]
        public void TwoLegTray_FindsNothingOffWidthOrFiltered_AndDetectAllIsRefused()
        {
            Rig.Start();
            // Legs 1000 apart do not match LegWidth 700.
            Feed(Leg(1500, 500), Leg(1500, -500));
            Assert.Null(TwoLeg().DetectWithGuess("frontlidar", new LineSegment(0, 0, 1500, 0), CoordinateSystem.Robot, CoordinateSystem.Robot, null));
            Feed(Leg(1500, 350), Leg(1500, -350));
            // In each sensor's frame only points with Y > 0 pass, which leaves a single leg and so
            // no pair.
            var left = new List<DetectFilter> { new DetectFilter(CoordinateSystem.EachSensor, v => v.Y > 0) };
            Assert.Null(TwoLeg().DetectWithGuess("frontlidar", new LineSegment(0, 0, 1500, 0), CoordinateSystem.Robot, CoordinateSystem.Robot, left));
            Assert.Equal("No licence for DetectAll",
                Assert.Throws<UnauthorizedAccessException>(() => TwoLeg().DetectAll("frontlidar", CoordinateSystem.Global, null)).Message);
        }

        [Fact]
        public void ThreeLegTray_DetectWithGuess_SpansTheOuterLegsInWorld()
        {
            Rig.Start(1000, 1000, 0);
            // With heading 0, lidar (1500, y) is world (2500, 1000 + y). Src and Dst span the
            // outer legs 1000 apart, with the middle leg between them.
            Feed(Leg(1500, -500), Leg(1500, 0), Leg(1500, 500));
            IObjectDetector d = new Lidar2dDetect3LegTray();
            var l = d.DetectWithGuess("frontlidar", new LineSegment(2500, 1000, 1000, 1000), CoordinateSystem.Global, CoordinateSystem.Global, null);
            Near(2480, 1500, l.Src);
            Near(2480, 500, l.Dst);
            // a world filter sees the legs at world x 2500, a forklift filter at x 1500 ahead of the robot
            var filters = new List<DetectFilter> { new DetectFilter(CoordinateSystem.WORLD, v => v.X > 2000), new DetectFilter(CoordinateSystem.FORKLIFT, v => v.X < 2000) };
            // The legs sit near world x 2470 and forklift x 1470, so both filters pass them only
            // if each is evaluated in its own system. Evaluated in the other frame, every leg
            // would be dropped and l would be null.
            l = d.DetectWithGuess("frontlidar", new LineSegment(2500, 1000, 1000, 1000), CoordinateSystem.Global, CoordinateSystem.Global, filters);
            Near(2480, 1500, l.Src);
        }

        [Fact]
        public void ThreeLegTray_Rules()
        {
            Rig.Start();
            IObjectDetector d = new Lidar2dDetect3LegTray();
            var guess = new LineSegment(1500, 0, 0, 0);
            // Robot input with Global output is refused, whereas Global in and Global out is
            // accepted below.
            Assert.Equal("** wrong input coordinate system!",
                Assert.Throws<Exception>(() => d.DetectWithGuess("frontlidar", guess, CoordinateSystem.Robot, CoordinateSystem.Global, null)).Message);
            // side legs at 300 and 600 from the centre are unbalanced
            Feed(Leg(1500, -300), Leg(1500, 0), Leg(1500, 600));
            Assert.Null(d.DetectWithGuess("frontlidar", guess, CoordinateSystem.Global, CoordinateSystem.Global, null));
            // side legs beyond three quarters of traySize do not count
            Feed(Leg(1500, -800), Leg(1500, 0), Leg(1500, 800));
            Assert.Null(d.DetectWithGuess("frontlidar", guess, CoordinateSystem.Global, CoordinateSystem.Global, null));
        }

        [Fact]
        public void Cam3dTray_DetectWithGuess_GivesTheTableFrontInWorld()
        {
            Rig.Start(0, 0, 90);
            // The second argument is the point count of the frame. Heading 90 maps camera (x, y)
            // to world (−y, x).
            Program.FeedCamera3D("camera3d", Table(), Table().xyz.Length);
            IObjectDetector d = new Cam3dDetectTray();
            var l = d.DetectWithGuess("camera3d", new LineSegment(0, 1000, 0, 0), CoordinateSystem.Gui, CoordinateSystem.Gui, null);
            // camera (1000, ±380) is world (∓380, 1000), left end first as seen from the robot
            Near(-380, 1000, l.Src, 5);
            Near(380, 1000, l.Dst, 5);
            // refined on the leg pair with the camera mounted 300 ahead: the pair moves with the mount
            ClumsyCore.Configuration.conf.layout.FindByName<global::ClumsyDance.Sensors.Camera3D>("camera3d").x = 300;
            // legStep 1 gives 41 points per leg layer, dense enough for the pillar-pair refine.
            Program.FeedCamera3D("camera3d", Table(legStep: 1), Table(legStep: 1).xyz.Length);
            l = d.DetectWithGuess("camera3d", new LineSegment(0, 1300, 0, 0), CoordinateSystem.Gui, CoordinateSystem.Gui, null);
            Near(-380, 1300, l.Src, 5);
            Near(380, 1300, l.Dst, 5);
        }

        [Fact]
        public void Cam3dTray_Rules()
        {
            Rig.Start();
            IObjectDetector d = new Cam3dDetectTray();
            var guess = new LineSegment(1000, 0, 0, 0);
            // An unknown sensor name throws, with the name in the message.
            Assert.Equal("No camera cam", Assert.Throws<Exception>(() => d.DetectWithGuess("cam", guess, CoordinateSystem.Gui, CoordinateSystem.Gui, null)).Message);
            // no frame yet
            Assert.Null(d.DetectWithGuess("camera3d", guess, CoordinateSystem.Gui, CoordinateSystem.Gui, null));
            // a filter that drops all, legs too short to stand out below the top, a guess along the table
            var all = new List<DetectFilter> { new DetectFilter(CoordinateSystem.Vehicle, v => false) };
            // ActualDetect takes a zero offset tuple, the frame's xyz and rgb, the filters, a
            // painter and the guess. A Vehicle filter returning false empties the cloud.
            Assert.Null(Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), Table().xyz, Table().rgb, all, ClumsyCore.UI.GetPainter("t"), guess));
            // Table(60) has legs only from z 60 to 90, just under the bar at 95.
            Assert.Null(Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), Table(60).xyz, Table(60).rgb, null, ClumsyCore.UI.GetPainter("t"), guess));
            // This guess lies along the table front at x 1000 instead of pointing at it.
            Assert.Null(Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), Table().xyz, Table().rgb, null, ClumsyCore.UI.GetPainter("t"), new LineSegment(1000, -500, 1000, 500)));
            // two legs are no large tray
            Cam3dDetectTray.trayType = TrayType.Large;
            // The finally block puts trayType back to Any3D even if the assert fails, so later
            // tests do not run with Large.
            try
            {
                Assert.Null(Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), Table().xyz, Table().rgb, null, ClumsyCore.UI.GetPainter("t"), guess));
            }
            finally
            {
                Cam3dDetectTray.trayType = TrayType.Any3D;
            }
        }

        [Fact]
        public void Lidar3dTray_DetectWithGuess_FusesCapturesAndFindsTheTable()
        {
            Rig.Start();
            // A fuse count of 2 matches the two frames handed to FeedWhile below.
            Lidar3dDetectTray.LivoxFrameFuseCount = 2;
            var l = TrayJobs.FeedWhile("lidar3d", new List<Frame> { Table(), Table() }, () =>
                new Lidar3dDetectTray().DetectWithGuess("lidar3d", new LineSegment(1000, 0, 0, 0), CoordinateSystem.Neat, CoordinateSystem.Neat, null));
            // In Neat the +380 leg is Src and the −380 leg is Dst, each within 5.
            Near(1000, 380, l.Src, 5);
            Near(1000, -380, l.Dst, 5);
            // a lidar pitched 10 degrees sees the table tilted; fusing levels it again
            ClumsyCore.Configuration.conf.layout.FindByName<global::ClumsyDance.Sensors.Lidar3D>("lidar3d").pitch = 10;
            var p = 10 / 180f * MathF.PI;
            // A rotation about y by p: the bar point (1000, y, 100) becomes x ≈ 984.8 − 17.4 =
            // 967.4 and z ≈ 173.6 + 98.5 = 272.1. The expected front at x 1000 depends on undoing
            // this with the configured pitch.
            var tilted = Rig.Frame(Table().xyz.Select(v => new Vector3(MathF.Cos(p) * v.X - MathF.Sin(p) * v.Z, v.Y, MathF.Sin(p) * v.X + MathF.Cos(p) * v.Z)));
            l = TrayJobs.FeedWhile("lidar3d", new List<Frame> { tilted, tilted }, () =>
                new Lidar3dDetectTray().DetectWithGuess("lidar3d", new LineSegment(1000, 0, 0, 0), CoordinateSystem.Neat, CoordinateSystem.Neat, null));
            Near(1000, 380, l.Src, 5);
            // An unknown lidar name throws, with the name in the message.
            Assert.Equal("No Lidar3D: none", Assert.Throws<Exception>(() =>
                new Lidar3dDetectTray().DetectWithGuess("none", new LineSegment(1000, 0, 0, 0), CoordinateSystem.Neat, CoordinateSystem.Neat, null)).Message);
        }

        [Fact]
        public void Cam3dShelf_IsRefused()
        {
            Rig.Start();
            IObjectDetector d = new Cam3dDetectShelf();
            // Both entry points throw on the shelf detector, in any coordinate system.
            Assert.Throws<UnauthorizedAccessException>(() => d.DetectAll("camera3d", CoordinateSystem.OffsetOf, null));
            Assert.Throws<UnauthorizedAccessException>(() => d.DetectWithGuess("camera3d", new LineSegment(1000, 0, 0, 0), CoordinateSystem.Global, CoordinateSystem.Global, null));
        }
    }
}
