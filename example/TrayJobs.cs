using System;
using System.Collections.Generic;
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
            // --guess: the tray's front edge in world coordinates, whose length is the legs' spacing
            jobs["Lidar2dDetect2LegTray.DetectWithGuess"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
#pragma warning disable CS0618 // LegWidth is obsolete, yet it is the width the pairs are matched to
                IObjectDetector d = new Lidar2dDetect2LegTray { LegWidth = Guess().Length() };
#pragma warning restore CS0618
                Console.WriteLine(Program.Show(d.DetectWithGuess("frontlidar", Guess(), CoordinateSystem.Global, CoordinateSystem.Global, null)));
            };
            jobs["Lidar2dDetect2LegTray.DetectAll"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                IObjectDetector d = new Lidar2dDetect2LegTray();
                foreach (var l in d.DetectAll("frontlidar", CoordinateSystem.Global, null))
                    Console.WriteLine(Program.Show(l));
            };
            // --guess: from the tray's centre leg toward the robot, in world coordinates
            jobs["Lidar2dDetect3LegTray.DetectWithGuess"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                IObjectDetector d = new Lidar2dDetect3LegTray();
                Console.WriteLine(Program.Show(d.DetectWithGuess("frontlidar", Guess(), CoordinateSystem.Global, CoordinateSystem.Global, null)));
            };
        }

        static LineSegment Guess() => Program.guess == null ? throw new Exception("this job needs --guess x1,y1,x2,y2")
            : new LineSegment(Program.guess.Src, Program.guess.Dst);
    }
}
