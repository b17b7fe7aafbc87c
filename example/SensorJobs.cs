/*
 * Registers jobs that feed the frames to sensor components and print what they produce. The Show
 * jobs print painter dots, the z-range and dodger jobs print each scan's range readings, and the
 * safety-region jobs print trigger states. Some components read on their own threads, so the
 * helpers wait for them. ScanZRange runs the scan as a task while a background thread keeps
 * feeding the 3D lidar, WaitCameraPass polls the region's status, and the 3D-lidar region job
 * sleeps between frames. PackCamera writes a frame into the binary layout that the dodger receives
 * through DObject.Post.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.ClumsyWalk;
using ClumsyDance.Sensors;

namespace ClumsyDance.Example
{
    public static class SensorJobs
    {
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
            jobs["Extensions.ShowLidar"] = frames =>
            {
                // Every frame is fed before painting, so the painter draws the lidar as the last
                // frame left it.
                for (int i = 0; i < frames.Count; i++)
                    Program.FeedLidar2D("frontlidar", frames[i], i);
                PrintDots(pp => pp.ShowLidar("frontlidar"));
            };
            jobs["Extensions.ShowLidar3D"] = frames =>
            {
                for (int i = 0; i < frames.Count; i++)
                    Program.FeedLidar3D("lidar3d", frames[i], i);
                PrintDots(pp => pp.ShowLidar3D("lidar3d"));
            };
            jobs["Extensions.ShowCamera3D"] = frames =>
            {
                foreach (var f in frames)
                    Program.FeedCamera3D("camera3d", f, f.xyz.Length);
                PrintDots(pp => pp.ShowCamera3D("camera3d"));
            };

            jobs["Camera3DDodger.ReadLidar"] = frames =>
            {
                var dodger = ClumsyCore.Configuration.conf.layout.FindByName<Camera3DDodger>("dodger");
                // the reader keeps the first frame's length, so every frame must have its size
                if (frames.Any(f => f.xyz.Length != frames[0].xyz.Length))
                    throw new Exception("dodger frames must all have " + frames[0].xyz.Length + " points");
                // The first frame is posted once before InitReadLidar so the reader has a frame to
                // start from, and the loop then posts it again as frame 0.
                DObject.Post(dodger.name, PackCamera(frames[0], 0));
                dodger.InitReadLidar();
                for (int i = 0; i < frames.Count; i++)
                {
                    DObject.Post(dodger.name, PackCamera(frames[i], i));
                    // Each post is followed by one Scan, so each printed scan corresponds to one
                    // frame.
                    dodger.Scan();
                    PrintScan(i, dodger);
                }
            };

            jobs["Plannar3DLidarZRange.ReadLidar"] = frames =>
            {
                var zrange = ClumsyCore.Configuration.conf.layout.FindByName<Plannar3DLidarZRange>("zrange");
                zrange.InitReadLidar();
                for (int i = 0; i < frames.Count; i++)
                {
                    // Counters start at 1 so each frame gets a new one, and each scan may take up
                    // to 2000 ms before it throws.
                    ScanZRange(zrange, frames[i], i + 1, 2000);
                    PrintScan(i, zrange);
                }
            };

            jobs["Camera3DSSC.capture"] = frames =>
            {
                // The region is an 800 by 600 rectangle centred 1000 ahead on x, watching camera3d
                // and belonging to the group "front".
                var ssc = new Camera3DSSC
                {
                    name = "camssc", x = 1000, usingTofCams = "camera3d", group = new[] { "front" },
                    contour = new[] { new PointF(-400, -300), new PointF(400, -300), new PointF(400, 300), new PointF(-400, 300) }
                };
                // The region is added to the layout before capture starts.
                ClumsyCore.Configuration.conf.layout.components.Add(ssc);
                ssc.capture();
                // The status object is fetched once and read again after each frame;
                // WaitCameraPass depends on the tester updating this same object.
                var st = (Camera3DSSCStat)ssc.getStatus();
                for (int i = 0; i < frames.Count; i++)
                {
                    Program.FeedCamera3D("camera3d", frames[i], frames[i].xyz.Length);
                    // The wait makes sure a tester pass has run after the feed, so the triggered
                    // flag reflects this frame.
                    WaitCameraPass(st, 2000);
                    Console.WriteLine(FormattableString.Invariant($"frame {i}: triggered {st.triggered} dots {st.dots}"));
                }
            };

            jobs["Lidar3DSSC.capture"] = frames =>
            {
                // Two 1000 by 600 regions sit 1000 ahead, 300 to the left and 300 to the right,
                // each in the group "front" plus its own side.
                var left = Lidar3DRegion("ssc_left", 300, "left");
                var right = Lidar3DRegion("ssc_right", -300, "right");
                ClumsyCore.Configuration.conf.layout.components.AddRange(new[] { left, right });
                left.capture();
                right.capture();
                for (int i = 0; i < frames.Count; i++)
                {
                    Program.FeedLidar3D("lidar3d", frames[i], i);
                    // Both regions are reset after the new frame is fed, so a trigger left from
                    // the previous frame does not carry over.
                    left.reset();
                    right.reset();
                    // the tester passes every 50 ms; four passes see the frame
                    Thread.Sleep(200);
                    // The group's names are sorted so the printed list does not depend on
                    // enumeration order.
                    Console.WriteLine(FormattableString.Invariant(
                        $"frame {i}: left {((Lidar3DSSCStat)left.getStatus()).triggered} right {((Lidar3DSSCStat)right.getStatus()).triggered} groups [{string.Join(",", Lidar3DSSC.GetGroupLidar3DSSC(new[] { "front" }).OrderBy(g => g))}]"));
                }
            };

            // This job ignores the frames and only prints the compile information.
            jobs["DanceInfo.CompileInfo"] = frames => Console.WriteLine(DanceInfo.CompileInfo);
        }

        static void PrintDots(Action<Painter> show)
        {
            var pp = UI.GetPainter("SensorJobs");
            // Clearing first keeps earlier items out of the count, and only Dot items are printed.
            pp.Clear();
            show(pp);
            var dots = pp.items.OfType<Painter.Dot>().ToList();
            Console.WriteLine("dots " + dots.Count);
            foreach (var d in dots)
                Console.WriteLine(FormattableString.Invariant($"{d.x:0.0} {d.y:0.0} {d.color.R},{d.color.G},{d.color.B}"));
        }

        static void PrintScan(int i, Lidar2D lidar)
        {
            var st = (Lidar2DStat)lidar.getStatus();
            // The printed readings come from the status's lastFrame, as bearing th and distance d.
            Console.WriteLine("frame " + i + ": readings " + st.lastFrame.Length);
            foreach (var p in st.lastFrame)
                Console.WriteLine(FormattableString.Invariant($"th {p.th:0.00} d {p.d:0.0}"));
        }

        /// <summary>The camera frame in the layout Camera3DDodger.CameraOutput3D.deserialize reads: one row of points.</summary>
        public static byte[] PackCamera(Frame f, int tick)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The header is the point count, a row count of 1 and the tick, each a 32-bit int,
            // written little-endian by BinaryWriter.
            w.Write(f.xyz.Length);
            w.Write(1);
            w.Write(tick);
            for (int i = 0; i < f.xyz.Length; i++)
            {
                w.Write(f.xyz[i].X);
                w.Write(f.xyz[i].Y);
                w.Write(f.xyz[i].Z);
                // Each point is three floats, a constant byte 100, three colour bytes and the
                // point's distance as a float. Colour values are cast to byte without a range
                // check.
                w.Write((byte)100);
                w.Write((byte)f.rgb[i].Item1);
                w.Write((byte)f.rgb[i].Item2);
                w.Write((byte)f.rgb[i].Item3);
                w.Write(f.xyz[i].Length());
            }
            return ms.ToArray();
        }

        /// <summary>
        /// One scan of the z-range lidar: its ReadLidar waits for a pulse of the 3D lidar, so a
        /// background thread feeds the frame again and again until the scan is back; the scan
        /// itself runs as a task waited for at most ms.
        /// </summary>
        public static void ScanZRange(Plannar3DLidarZRange zrange, Frame frame, long counter, int ms)
        {
            // The task is created without being started so the feeder can check IsCompleted from
            // the start.
            var scan = new Task(zrange.Scan);
            var until = DateTime.Now.AddMilliseconds(ms);
            var feeder = new Thread(() =>
            {
                // The feeder stops when the scan completes or the deadline passes, whichever comes
                // first.
                while (!scan.IsCompleted && DateTime.Now < until)
                {
                    Program.FeedLidar3D(zrange.lidar3dName, frame, counter);
                    Thread.Sleep(5);
                }
            }) { IsBackground = true };
            scan.Start();
            feeder.Start();
            // WaitAny returns -1 on timeout, and the scan task is then left running.
            if (Task.WaitAny(new[] { scan }, ms) < 0)
                throw new TimeoutException(zrange.name + " read no frame of " + zrange.lidar3dName + " in " + ms + " ms");
            // GetResult rethrows any exception from Scan directly rather than wrapped in an
            // AggregateException.
            scan.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the region's tester pass has started (each pass sets triggeredVal to 0) and
        /// has had time to end; the pass takes far less than the 100 ms it sleeps between passes.
        /// </summary>
        public static void WaitCameraPass(Camera3DSSCStat st, int ms)
        {
            // Setting 1 first means a 0 seen later can only come from a pass that started after
            // this call.
            st.triggeredVal = 1;
            var until = DateTime.Now.AddMilliseconds(ms);
            while (st.triggeredVal != 0)
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("Camera3DSSC tester made no pass in " + ms + " ms");
                Thread.Sleep(5);
            }
            // The extra 30 ms gives the pass that just started time to finish before its result is
            // read.
            Thread.Sleep(30);
        }

        /// <summary>
        /// Builds a 3D-lidar region reading lidar3d: a 1000 by 600 rectangle centred at x 1000 and
        /// the given y, in the group "front" plus side.
        /// </summary>
        static Lidar3DSSC Lidar3DRegion(string name, float y, string side) => new Lidar3DSSC
        {
            name = name, x = 1000, y = y, usingLidars = "lidar3d", group = new[] { "front", side },
            contour = new[] { new PointF(-500, -300), new PointF(500, -300), new PointF(500, 300), new PointF(-500, 300) }
        };
    }
}
