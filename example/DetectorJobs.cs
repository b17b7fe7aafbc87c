/*
 * Registers named jobs that each run one of the project's detectors on the frames read from FILE
 * and print what it finds. Most jobs first load frames[0] into the front 2D lidar through
 * Program.FeedLidar2D and then call the detector by the name "frontlidar", so the feed must come
 * before the call. The RANSAC and segment jobs skip the lidar and take the frame's x,y points
 * directly through Points. Program.guess, set from --guess, supplies the target segment or
 * direction where a job needs one; otherwise the job uses a default or throws. Results are printed
 * through Program.Show or with invariant-culture formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using FundamentalLib;

namespace ClumsyDance.Example
{
    public static class DetectorJobs
    {
        /// <summary>
        /// Keys take the form "Class.Method", and Main looks jobs up by these keys. Assigning
        /// through the indexer replaces an existing key instead of throwing.
        /// </summary>
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
            jobs["Lidar2dDetectLine.DetectAll"] = frames =>
            {
                // The detector finds its scan by the lidar's name, so it reads whatever
                // FeedLidar2D stored just before; results are requested in WORLD coordinates.
                Program.FeedLidar2D("frontlidar", frames[0]);
                IObjectDetector d = new Lidar2dDetectLine();
                foreach (var l in d.DetectAll("frontlidar", CoordinateSystem.WORLD, null))
                    Console.WriteLine(Program.Show(l));
            };
            jobs["LineDetector.GetLineRANSAC"] = frames =>
            {
                // Each result is a pair of points, and its two items become the ends of the
                // printed LineSegment.
                foreach (var l in LineDetector.GetLineRANSAC(Points(frames[0]), 20, 1000, 5, 30))
                    Console.WriteLine(Program.Show(new LineSegment(l.Item1, l.Item2)));
            };
            jobs["LineDetector.DetectAllLineSegments"] = frames =>
            {
                // The seed count is the NumSeed value exposed by Lidar2dDetectLine.
                foreach (var l in LineDetector.DetectAllLineSegments(Points(frames[0]), Lidar2dDetectLine.NumSeed))
                    Console.WriteLine(Program.Show(l));
            };
            jobs["LidarBlobDetector.SearchAllBlobs"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                // Each blob line gives the blob's first point, its number of points and its st and
                // end values.
                foreach (var b in new LidarBlobDetector().SearchAllBlobs("frontlidar"))
                    Console.WriteLine(FormattableString.Invariant(
                        $"blob ({b.ls[0].x:0.0},{b.ls[0].y:0.0}) points {b.ls.Length} st {b.st} end {b.end}"));
            };
            jobs["LidarBlobPairDetector.ObtainPairs"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                // Only one leg width, 700, is set, so pairs are sought at that width alone.
                var pd = new LidarBlobPairDetector { LidarNames = "frontlidar", PotentialLegWidths = new[] { 700f } };
                foreach (var p in pd.ObtainPairs(new LidarBlobDetector()))
                    Console.WriteLine(FormattableString.Invariant(
                        $"pair ({p.x1:0.0},{p.y1:0.0})-({p.x2:0.0},{p.y2:0.0}) width {p.width:0.0} mid ({p.dstX:0.0},{p.dstY:0.0}) th {p.th:0.0}"));
            };
            jobs["DetectorHelper.SetLeftRight"] = frames =>
            {
                var l = Segment(frames);
                // The robot's position is DetourInterface.lastLocation, which Main sets from
                // --pose; only its x and y are used, narrowed to float.
                var car = DetourInterface.lastLocation;
                // The segment is passed by ref, so SetLeftRight can replace l, and the printed
                // segment is the one it leaves behind.
                DetectorHelper.SetLeftRight(new Vector2((float)car.x, (float)car.y), ref l);
                Console.WriteLine("left-right " + Program.Show(l));
            };
            jobs["DetectorHelper.GetApproachPath"] = frames =>
            {
                var r = DetectorHelper.GetApproachPath(Segment(frames));
                Console.WriteLine("world " + Program.Show(r.WorldPath));
                Console.WriteLine("car " + Program.Show(r.CarPath));
                Console.WriteLine(FormattableString.Invariant($"length {r.PathLen:0.0} width {r.targetWidth:0.0}"));
            };
            jobs["LidarDetectCorridor.GetCorridor"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                // Without --guess the corridor width is 1200; with --guess 0,0,1000,0 it is the
                // segment's length, 1000.
                var width = Program.guess == null ? 1200 : Program.guess.Length();
                Console.WriteLine(Program.Show(LidarDetectCorridor.GetCorridor("frontlidar", width)));
            };
            jobs["Lidar2dDetectVStruct.DetectAll"] = frames =>
            {
                // the runtime's scan loop: each frame a new lidar_tick; DetectAll waits for
                // FramesToAverage (1) tick it has not seen, the last one fed
                for (int i = 0; i < frames.Count; i++)
                    Program.FeedLidar2D("frontlidar", frames[i], i + 1);
                IObjectDetector d = new Lidar2dDetectVStruct();
                var ls = d.DetectAll("frontlidar", CoordinateSystem.Lidar, null);
                // The count is printed first, so an empty result still yields the line "segments
                // 0".
                Console.WriteLine("segments " + ls.Count);
                foreach (var l in ls)
                    Console.WriteLine(Program.Show(l));
            };
            jobs["LidarDetectCorner.DetectCorner"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                // The direction is Dst minus Src and is not normalised: --guess 0,0,3,4 gives
                // (3,4). Without --guess it is the unit X axis.
                var dir = Program.guess == null ? Vector2.UnitX : Program.guess.Dst - Program.guess.Src;
                Console.WriteLine(Program.Show(new LidarDetectCorner { lidarName = "frontlidar" }.DetectCorner(dir.X, dir.Y)));
            };
            jobs["LidarDetectShelf.FrontTry"] = frames =>
            {
                Program.FeedLidar2D("frontlidar", frames[0]);
                // Here the four --guess numbers mean an approximate point (Src) followed by a
                // direction (Dst), not the two ends of a segment.
                var g = Program.guess ?? throw new Exception("FrontTry needs --guess approxX,approxY,dirX,dirY");
                Console.WriteLine(Program.Show(LidarDetectShelf.FrontTry("frontlidar", g.Src.X, g.Src.Y, g.Dst.X, g.Dst.Y)));
            };
        }

        /// <summary>
        /// Drops each point's Z and keeps only x and y.
        /// </summary>
        static List<Vector2> Points(Frame f) => f.xyz.Select(p => new Vector2(p.X, p.Y)).ToList();

        /// <summary>The --guess segment, else the first line found in the frame, in world coordinates.</summary>
        static LineSegment Segment(List<Frame> frames)
        {
            if (Program.guess != null)
                return Program.guess;
            Program.FeedLidar2D("frontlidar", frames[0]);
            // Uses the one-argument DetectAll and takes the first line; a frame with no line
            // throws, and Main prints the message and exits with 1.
            return new Lidar2dDetectLine().DetectAll("frontlidar").FirstOrDefault()
                ?? throw new Exception("no line in the frame");
        }
    }
}
