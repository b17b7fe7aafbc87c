/*
 * Registers jobs that run the tray and shelf detectors on FILE's first frame, or on every frame
 * where 3D-lidar captures are fused. Each job first feeds the device its detector reads and then
 * calls the detector with the segment from Guess and coordinate systems that vary by detector.
 * FeedWhile keeps the 3D lidar supplied while detection runs on another task, and returns the
 * detection's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using FundamentalLib;

namespace ClumsyDance.Example
{
    public static class TrayJobs
    {
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
            // --guess: from the robot toward the tray, in world coordinates
            jobs["Lidar2dDetect2LegTray.DetectWithGuess"] = frames =>
            {
                // The feed must come first, because the detector reads the lidar's stored scan by
                // name.
                Program.FeedLidar2D("frontlidar", frames[0]);
#pragma warning disable CS0618 // LegWidth is obsolete, yet it is the width the pairs are matched to
                IObjectDetector d = new Lidar2dDetect2LegTray { LegWidth = 700 };
#pragma warning restore CS0618
                // Both the guess and the result are in Global coordinates.
                Console.WriteLine(Program.Show(d.DetectWithGuess("frontlidar", Guess(), CoordinateSystem.Global, CoordinateSystem.Global, null)));
            };
            jobs["Lidar2dDetect2LegTray.DetectAll"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                IObjectDetector d = new Lidar2dDetect2LegTray();
                // Without a guess, every tray found is printed, one per line.
                foreach (var l in d.DetectAll("frontlidar", CoordinateSystem.Global, null))
                    Console.WriteLine(Program.Show(l));
            };
            // --guess: from the tray's centre leg toward the robot, in world coordinates
            jobs["Lidar2dDetect3LegTray.DetectWithGuess"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                IObjectDetector d = new Lidar2dDetect3LegTray();
                // Both the guess and the result are in Global coordinates; the guess's direction
                // is reversed compared with the two-leg job above.
                Console.WriteLine(Program.Show(d.DetectWithGuess("frontlidar", Guess(), CoordinateSystem.Global, CoordinateSystem.Global, null)));
            };
            // --guess: from the tray toward the robot, in world coordinates; the camera's frame is one image row
            jobs["Cam3dDetectTray.DetectWithGuess"] = frames =>
            {
                // The width equals the point count, so the frame is fed as a single image row.
                Program.FeedCamera3D("camera3d", frames[0], frames[0].xyz.Length);
                IObjectDetector d = new Cam3dDetectTray();
                // This detector takes its guess and returns its result in Gui coordinates.
                Console.WriteLine(Program.Show(d.DetectWithGuess("camera3d", Guess(), CoordinateSystem.Gui, CoordinateSystem.Gui, null)));
            };
            // ActualDetect works on the frame's own arrays with a zero origin tuple, so no camera
            // feed is needed; it draws to the "TrayJobs" painter.
            jobs["Cam3dDetectTray.ActualDetect"] = frames =>
                Console.WriteLine(Program.Show(Cam3dDetectTray.ActualDetect(Tuple.Create(0f, 0f, 0f), frames[0].xyz, frames[0].rgb, null,
                    ClumsyCore.UI.GetPainter("TrayJobs"), Guess())));
            jobs["Cam3dDetectShelf.DetectAll"] = frames =>
            {
                Program.FeedCamera3D("camera3d", frames[0], frames[0].xyz.Length);
                IObjectDetector d = new Cam3dDetectShelf();
                // All shelves found are printed in OffsetOf coordinates.
                foreach (var l in d.DetectAll("camera3d", CoordinateSystem.OffsetOf, null))
                    Console.WriteLine(Program.Show(l));
            };
            jobs["Cam3dDetectShelf.DetectWithGuess"] = frames =>
            {
                Program.FeedCamera3D("camera3d", frames[0], frames[0].xyz.Length);
                IObjectDetector d = new Cam3dDetectShelf();
                // The camera is fed one row, as in the tray job, and the shelf comes back in
                // Global coordinates.
                Console.WriteLine(Program.Show(d.DetectWithGuess("camera3d", Guess(), CoordinateSystem.Global, CoordinateSystem.Global, null)));
            };
            // the 3D lidar's captures of FILE, fused: the device sends them again and again until the detection is done
            jobs["Lidar3dDetectTray.DetectWithGuess"] = frames =>
            {
                // The fuse count is set to the number of frames, so one cycle through FILE
                // supplies every capture. It is static and stays set afterwards.
                Lidar3dDetectTray.LivoxFrameFuseCount = frames.Count;
                // The detection runs inside FeedWhile and uses Neat coordinates for both the guess
                // and the result.
                Console.WriteLine(Program.Show(FeedWhile("lidar3d", frames, () =>
                    ((IObjectDetector)new Lidar3dDetectTray()).DetectWithGuess("lidar3d", Guess(), CoordinateSystem.Neat, CoordinateSystem.Neat, null))));
            };
        }

        /// <summary>The 3D lidar's capture loop, one frame every 50 ms with a new counter, while detect runs.</summary>
        public static LineSegment FeedWhile(string lidar3d, List<Frame> frames, Func<LineSegment> detect)
        {
            // Frame 0 is fed with counter 0 before detection starts, so a capture is already there
            // when the detector first reads.
            Program.FeedLidar3D(lidar3d, frames[0], 0);
            var task = Task.Run(detect);
            // Each 50 ms wait that times out feeds the next frame in a cycle: with three frames,
            // counters 1, 2, 3 and 4 feed frames 1, 2, 0 and 1.
            for (long counter = 1; !task.Wait(50); counter++)
                Program.FeedLidar3D(lidar3d, frames[(int)(counter % frames.Count)], counter);
            // A detector exception comes out of task.Wait as an AggregateException, and Main
            // prints its message.
            return task.Result;
        }

        /// <summary>
        /// Returns a new segment built from the guess's ends, so the detector gets its own object
        /// rather than Program.guess itself.
        /// </summary>
        static LineSegment Guess() => Program.guess == null ? throw new Exception("this job needs --guess x1,y1,x2,y2")
            : new LineSegment(Program.guess.Src, Program.guess.Dst);
    }
}
