// The sensor jobs: painting a sensor's last frame, the sensor components' readings and the touch
// regions' background testers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.ClumsyWalk;
using ClumsyDance.Example;
using ClumsyDance.Sensors;
using Xunit;

namespace ClumsyDance.Tests
{
    public class SensorTests : IDisposable
    {
        /// <summary>
        /// Looks up a component of type T by name in the layout that the last Rig.Start loaded. A
        /// test that edits the returned object is changing the live layout, so Rig.Start must run
        /// first to reset it.
        /// </summary>
        static T Find<T>(string name) where T : class => ClumsyCore.Configuration.conf.layout.FindByName<T>(name);

        /// <summary>
        /// The shared painter is cleared before show runs, so the returned list holds only the dots
        /// that show drew. Any other kind of painter item is filtered out.
        /// </summary>
        static List<Painter.Dot> Dots(Action<Painter> show)
        {
            var pp = UI.GetPainter("SensorTests");
            pp.Clear();
            show(pp);
            return pp.items.OfType<Painter.Dot>().ToList();
        }

        /// <summary>
        /// Rectangle centred on the origin, corners listed in turn around it. Box(400, 300) is 800
        /// mm by 600 mm.
        /// </summary>
        static PointF[] Box(float hx, float hy) =>
            new[] { new PointF(-hx, -hy), new PointF(hx, -hy), new PointF(hx, hy), new PointF(-hx, hy) };

        // Lidar3DSSC regions stay registered with the static tester, which throws when a lidar
        // they name is missing from a later test's layout; they are let go after each test.
        public void Dispose()
        {
            // Reads the private static registry by reflection, so renaming that field or changing
            // its type breaks every test's teardown here. The set is cleared while holding a lock
            // on the set itself.
            var set = (HashSet<Lidar3DSSC>)typeof(Lidar3DSSCStat).GetField("sccDetectors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (set) set.Clear();
        }

        [Fact]
        public void ShowLidar_DrawsLastFrameInWorld()
        {
            // Robot at (1000, 500) facing 90 degrees: a local point (x, y) lands at (1000 - y, 500
            // + x). For example, (1000, -200) goes to (1200, 1500).
            Rig.Start(1000, 500, 90);
            Program.FeedLidar2D("frontlidar", Rig.Frame(Rig.Wall(800, -50, 800, 50, 50)));
            // The second frame, at tick 1, replaces the first. Its wall from -200 to 200 at a 50
            // mm step gives 9 points, while the first frame's 3 points at x 800 must not be drawn.
            Program.FeedLidar2D("frontlidar", Rig.Frame(Rig.Wall(1000, -200, 1000, 200, 50)), 1);
            var dots = Dots(pp => pp.ShowLidar("frontlidar"));
            Assert.Equal(9, dots.Count);
            Assert.Equal(1200, dots[0].x, 1);
            Assert.Equal(1500, dots[0].y, 1);
            Assert.Equal(800, dots[8].x, 1);
            Assert.Equal(1500, dots[8].y, 1);
        }

        [Fact]
        public void ShowCamera3D_DrawsEvery19thPointInItsColour()
        {
            Rig.Start(0, 0, 0);
            // A 390 mm wall at a 10 mm step gives 40 points. Setting red to each point's index
            // shows which points were drawn: indices 0, 19 and 38, at x 1000, 1190 and 1380.
            var f = Rig.Frame(Rig.Wall(1000, 0, 1390, 0));
            f.rgb = f.rgb.Select((_, i) => (i, 0, 0)).ToArray();
            Program.FeedCamera3D("camera3d", f, f.xyz.Length);
            var dots = Dots(pp => pp.ShowCamera3D("camera3d"));
            Assert.Equal(new[] { 1000f, 1190f, 1380f }, dots.Select(d => (float)Math.Round(d.x)));
            Assert.Equal(new[] { 0, 19, 38 }, dots.Select(d => (int)d.color.R));
        }

        [Fact]
        public void MissingSensorOrFrame_DrawsNothingAndReadsNothing()
        {
            Rig.Start();
            // Unknown names and the layout's lidar3d, which has no frame fed since Rig.Start, must
            // all draw nothing rather than throw.
            Assert.Empty(Dots(pp => pp.ShowLidar("nolidar")));
            Assert.Empty(Dots(pp => pp.ShowLidar3D("lidar3d")));
            Assert.Empty(Dots(pp => pp.ShowCamera3D("nocam")));

            // Pointing zrange at an absent lidar makes InitReadLidar throw, and its message must
            // contain "doesn't exist".
            var zrange = Find<Plannar3DLidarZRange>("zrange");
            zrange.lidar3dName = "nolidar";
            Assert.Contains("doesn't exist", Assert.Throws<Exception>(zrange.InitReadLidar).Message);

            // One listed camera exists and one does not. Capture fails on the missing one, and the
            // status stays at its initial text.
            var ssc = new Camera3DSSC { name = "camssc", usingTofCams = "camera3d,nocam", contour = Box(400, 300) };
            Assert.Equal("No camera nocam", Assert.Throws<Exception>(ssc.capture).Message);
            Assert.Equal("未开始捕获", ((Camera3DSSCStat)ssc.getStatus()).status);
            // a touch region left with no lidar named
            var lssc = new Lidar3DSSC { name = "lssc", contour = Box(400, 300) };
            // usingLidars is never set, so capture must throw and leave the status unchanged.
            Assert.Equal("No lidar3d ", Assert.Throws<Exception>(lssc.capture).Message);
            Assert.Equal("未开始捕获", ((Lidar3DSSCStat)lssc.getStatus()).status);
        }

        // n points in one 80 mm cell, zStep apart in height.
        static Frame Post(float x, int n, float zStep) =>
            Rig.Frame(Enumerable.Range(0, n).Select(i => new Vector3(x + i * 5, 180 + i * 4, i * zStep)));

        static LidarPoint2D[] Dodge(Frame f)
        {
            // The first frame is posted before InitReadLidar and the second after it. Scan then
            // fills the status's lastFrame, which is returned.
            var dodger = Find<Camera3DDodger>("dodger");
            DObject.Post("dodger", SensorJobs.PackCamera(f, 0));
            dodger.InitReadLidar();
            DObject.Post("dodger", SensorJobs.PackCamera(f, 1));
            dodger.Scan();
            return ((Lidar2DStat)dodger.getStatus()).lastFrame;
        }

        [Fact]
        public void Dodger_ReadsPostAtMeanOfItsMidBand()
        {
            Rig.Start();
            var r = Assert.Single(Dodge(Post(980, 10, 50)));
            // mid band: points 2..8, mean (1005, 200)
            Assert.Equal(Math.Sqrt(1005 * 1005 + 200 * 200), r.d, 1);
            Assert.Equal(Math.Atan2(200, 1005) / Math.PI * 180, r.th, 2);
        }

        [Theory]
        [InlineData(10, 15)] // mid band spans 90 mm, not above heightDiff 130
        [InlineData(4, 200)] // fewer points than numGrid
        public void Dodger_SkipsLowOrSparseCell(int n, float zStep)
        {
            Rig.Start();
            Assert.Empty(Dodge(Post(980, n, zStep)));
        }

        static LidarPoint2D[] ZRange(params Vector3[] points)
        {
            // The tick passed in, 7, must come back as lidar_tick, which shows that the scan
            // processed this frame.
            var zrange = Find<Plannar3DLidarZRange>("zrange");
            zrange.InitReadLidar();
            SensorJobs.ScanZRange(zrange, Rig.Frame(points), 7, 2000);
            Assert.Equal(7, ((Lidar2DStat)zrange.getStatus()).lidar_tick);
            return ((Lidar2DStat)zrange.getStatus()).lastFrame;
        }

        [Fact]
        public void ZRange_KeepsNearestInBandPerBearing()
        {
            Rig.Start();
            // Bearing 0 holds the points at 800 and 1000, and only the nearer is kept. The point
            // (1000, 50) lies at 2.86 degrees, which falls in bin 8 of 1024, each bin 0.35 degrees
            // wide. The point at z 200 is dropped as out of band.
            var r = ZRange(new Vector3(800, 0, 40), new Vector3(1000, 0, 0), new Vector3(1000, 50, 0), new Vector3(500, 50, 200));
            Assert.Equal(new[] { 0f, 360 * 8 / 1024f }, r.Select(p => p.th));
            Assert.Equal(800, r[0].d, 1);
            Assert.Equal(Math.Sqrt(1000 * 1000 + 50 * 50), r[1].d, 1);
        }

        [Theory]
        [InlineData(800, 50)]  // on zmax: the band is open
        [InlineData(800, -60)] // below zmin
        [InlineData(8, 0)]     // within ignoreDist
        public void ZRange_DropsPointOutsideBandOrTooNear(float x, float z)
        {
            Rig.Start();
            Assert.Empty(ZRange(new Vector3(x, 0, z)));
        }

        static (bool, int) CameraTouch(IEnumerable<Vector3> points)
        {
            // Fresh layout each call. The region is centred at x 1000, its box spans x 600 to 1400
            // and y -300 to 300, and capture starts before the frame is fed.
            Rig.Start();
            var ssc = new Camera3DSSC { name = "camssc", x = 1000, usingTofCams = "camera3d", contour = Box(400, 300) };
            ClumsyCore.Configuration.conf.layout.components.Add(ssc);
            ssc.capture();
            Program.FeedCamera3D("camera3d", Rig.Frame(points), points.Count());
            var st = (Camera3DSSCStat)ssc.getStatus();
            // Waits up to 2000 for a tester pass before reading the triggered flag and the dot
            // count.
            SensorJobs.WaitCameraPass(st, 2000);
            return (st.triggered, st.dots);
        }

        /// <summary>
        /// n points stepping 20 mm in x and 10 mm in y from (x, -100), all at height z.
        /// </summary>
        static IEnumerable<Vector3> Row(int n, float x, float z) =>
            Enumerable.Range(0, n).Select(i => new Vector3(x + i * 20, -100 + i * 10, z));

        [Fact]
        public void Camera3DSSC_TouchedByMoreThanThresDotPoints()
        {
            // 11 points span x 800 to 1000 and y -100 to 0, inside the box at height 300.
            Assert.Equal((true, 11), CameraTouch(Row(11, 800, 300)));
        }

        [Theory]
        [InlineData(10, 800, 300, 10)] // not more than thresDot
        [InlineData(15, 800, 50, 0)]   // under the height band
        [InlineData(15, 1500, 300, 0)] // outside the contour
        public void Camera3DSSC_NotTouched(int n, float x, float z, int dots)
        {
            // A row starting at x 1500 lies wholly past the box's far edge at 1400.
            Assert.Equal((false, dots), CameraTouch(Row(n, x, z)));
        }

        /// <summary>
        /// Regions centred at (1000, y) with a 1000 by 600 box, each grouped as front plus its
        /// side.
        /// </summary>
        static Lidar3DSSC Region(string name, float y, string side) => new Lidar3DSSC
        {
            name = name, x = 1000, y = y, usingLidars = "lidar3d", group = new[] { "front", side }, contour = Box(500, 300)
        };

        static bool Triggered(Lidar3DSSC r) => ((Lidar3DSSCStat)r.getStatus()).triggered;

        // The tester passes every 50 ms: a region that should trigger is waited for up to 2 s,
        // one that should not is read after four passes.
        static bool WaitTriggered(Lidar3DSSC r, bool expect)
        {
            if (!expect)
                Thread.Sleep(200);
            // The loop returns as soon as the flag matches what is expected, so a case that should
            // trigger ends early.
            for (int i = 0; i < 200 && Triggered(r) != expect; i++)
                Thread.Sleep(10);
            return Triggered(r);
        }

        [Fact]
        public void Lidar3DSSC_GroupsOfTriggeredRegion()
        {
            Rig.Start();
            var left = Region("ssc_left", 300, "left");
            var right = Region("ssc_right", -300, "right");
            ClumsyCore.Configuration.conf.layout.components.AddRange(new[] { left, right });
            left.capture();
            right.capture();
            // Shifted by 200, the row spans x 600 to 780 and y 100 to 190. This is inside the left
            // region's y range, 0 to 600, and outside the right region's, -600 to 0.
            Program.FeedLidar3D("lidar3d", Rig.Frame(Row(10, 600, 200).Select(p => p + new Vector3(0, 200, 0))));
            Assert.True(WaitTriggered(left, true));
            Assert.False(WaitTriggered(right, false));
            // Querying "front" returns the groups of the triggered left region. "right" matches no
            // triggered region, and an empty query returns nothing.
            Assert.Equal(new[] { "front", "left" }, Lidar3DSSC.GetGroupLidar3DSSC(new[] { "front" }).OrderBy(g => g));
            Assert.Empty(Lidar3DSSC.GetGroupLidar3DSSC(new[] { "right" }));
            Assert.Empty(Lidar3DSSC.GetGroupLidar3DSSC());
            // reset holds only until the next pass
            left.reset();
            // The frame is still present, so the next pass triggers the region again.
            Assert.True(WaitTriggered(left, true));
        }

        [Theory]
        [InlineData(9, 200)]   // fewer than thresDot
        [InlineData(12, 1500)] // above detectMaxZ
        [InlineData(12, -400)] // below detectMinZ
        public void Lidar3DSSC_NotTriggered(int n, float z)
        {
            Rig.Start();
            var left = Region("ssc_left", 300, "left");
            ClumsyCore.Configuration.conf.layout.components.Add(left);
            left.capture();
            // Same placement as the triggering case, so only the count or the height keeps the
            // region quiet.
            Program.FeedLidar3D("lidar3d", Rig.Frame(Row(n, 600, z).Select(p => p + new Vector3(0, 200, 0))));
            Assert.False(WaitTriggered(left, false));
        }

        [Fact]
        public void DanceInfo_CompileInfoNamesBuilderTimeAndBranch()
        {
            // Expects a non-space token, then @, a timestamp with seconds and a signed hour
            // offset, then |, and a token ending in an underscore and hex digits.
            Assert.Matches(@"^\S+@\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d\|\S+_[0-9a-f]+$", DanceInfo.CompileInfo);
        }
    }
}
