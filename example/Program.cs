/*
 * The runtime's part, done for one job: builds the layout with the device stand-ins and the
 * project's sensor components, sets the robot's location, hands the devices frames read from FILE
 * and runs the job asked for, printing what comes back.
 *
 *   dotnet run --project example -- JOB FILE [--pose x,y,th] [--guess x1,y1,x2,y2]
 *
 * FILE: one point per line (2D lidar: x y in mm in the sensor's frame; 3D: x y z, and r g b for
 * the camera), frames separated by a blank line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.Sensors;
using FundamentalLib;

namespace ClumsyDance.Example
{
    /// <summary>One frame of FILE: its points and, for a camera, their colours.</summary>
    public class Frame
    {
        public Vector3[] xyz;
        public (int, int, int)[] rgb;
    }

    public static class Program
    {
        public static LineSegment guess;

        /// <summary>The jobs by name; each takes the frames of FILE.</summary>
        public static readonly Dictionary<string, Action<List<Frame>>> jobs = new Dictionary<string, Action<List<Frame>>>();

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: JOB FILE [--pose x,y,th] [--guess x1,y1,x2,y2]");
                return 2;
            }
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1].Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (args[i] == "--pose")
                    DetourInterface.lastLocation = new Location { x = v[0], y = v[1], th = v[2] };
                else if (args[i] == "--guess")
                    guess = new LineSegment(v[0], v[1], v[2], v[3]);
            }
            DetectorJobs.Register(jobs);
            TrayJobs.Register(jobs);
            MovementJobs.Register(jobs);
            FollowJobs.Register(jobs);
            SensorJobs.Register(jobs);
            if (!jobs.TryGetValue(args[0], out var job))
            {
                Console.WriteLine("unknown job " + args[0] + "; jobs: " + string.Join(" ", jobs.Keys));
                return 2;
            }
            LoadLayout();
            int rc = 0;
            try
            {
                job(ReadFrames(args[1]));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                rc = 1;
            }
            // sensor components leave their capture threads running
            Environment.Exit(rc);
            return rc;
        }

        /// <summary>The robot's layout: the devices and the project's sensor components on it.</summary>
        public static void LoadLayout()
        {
            ClumsyCore.Configuration.conf.layout = new ClumsyCore.Layout.Layout();
            ClumsyCore.Configuration.conf.layout.components.AddRange(new LayoutComponent[]
            {
                new Lidar2D { name = "frontlidar" },
                new Lidar3D { name = "lidar3d" },
                new Camera3D { name = "camera3d" },
                new DownCamera { name = "downcam" },
                new LessTag { name = "lesstag", camname = "downcam" },
                new Plannar3DLidarZRange { name = "zrange", lidar3dName = "lidar3d" },
                new Camera3DDodger { name = "dodger" },
            });
        }

        public static List<Frame> ReadFrames(string path)
        {
            var frames = new List<Frame>();
            var pts = new List<float[]>();
            foreach (var line in File.ReadLines(path).Append(""))
            {
                if (line.Trim().Length == 0)
                {
                    if (pts.Count > 0)
                        frames.Add(new Frame
                        {
                            xyz = pts.Select(p => new Vector3(p[0], p[1], p.Length > 2 ? p[2] : 0)).ToArray(),
                            rgb = pts.Select(p => p.Length > 5 ? ((int)p[3], (int)p[4], (int)p[5]) : (255, 255, 255)).ToArray()
                        });
                    pts = new List<float[]>();
                    continue;
                }
                pts.Add(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray());
            }
            return frames;
        }

        /// <summary>The 2D lidar's scan: the frame as range and bearing, stored by the runtime's scan step.</summary>
        public static void FeedLidar2D(string name, Frame frame, int tick = 0)
        {
            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>(name);
            lidar.input = new Lidar2D.LidarOutput
            {
                tick = tick,
                points = frame.xyz.Select(p => new Lidar2D.RawLidar
                {
                    d = new Vector2(p.X, p.Y).Length(),
                    th = (float)(Math.Atan2(p.Y, p.X) / Math.PI * 180)
                }).ToArray()
            };
            lidar.Scan();
        }

        public static void FeedLidar3D(string name, Frame frame, long counter = 0)
        {
            ClumsyCore.Configuration.conf.layout.FindByName<Lidar3D>(name).Feed(new Lidar3D.Lidar3DFrame
            {
                counter = counter,
                rawXYZ = frame.xyz,
                rawXYZ2Cart = frame.xyz,
                rawAZD = frame.xyz.Select(p => new Lidar3D.AZD
                {
                    d = p.Length(),
                    azimuth = (float)(Math.Atan2(p.Y, p.X) / Math.PI * 180),
                    altitude = (float)(Math.Atan2(p.Z, new Vector2(p.X, p.Y).Length()) / Math.PI * 180),
                    intensity = 100
                }).ToArray()
            });
        }

        /// <summary>The camera's frame, one row of width points per line of the image.</summary>
        public static void FeedCamera3D(string name, Frame frame, int width)
        {
            ClumsyCore.Configuration.conf.layout.FindByName<Camera3D>(name).Feed(new Camera3D.Camera3DFrame
            {
                XYZs = frame.xyz,
                correctXYZs = frame.xyz,
                colors = frame.rgb,
                depths = frame.xyz.Select(p => p.Length()).ToArray()
            }, width, frame.xyz.Length / width);
        }

        /// <summary>
        /// The runtime's drive loop over the frames: feeds a frame, steps the movement once and
        /// prints the drive command it sent, until it ends, yields false or the frames run out.
        /// </summary>
        public static void Step(IEnumerable<bool> movement, List<Frame> frames, Action<Frame> feed)
        {
            using (var steps = movement.GetEnumerator())
            {
                foreach (var f in frames)
                {
                    feed(f);
                    int sent = G.lrDriver.commands;
                    bool more = steps.MoveNext();
                    if (G.lrDriver.commands != sent)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "drive left={0:0.00} right={1:0.00}", G.lrDriver.left, G.lrDriver.right));
                    if (!more || !steps.Current)
                        break;
                }
            }
        }

        public static string Show(LineSegment l) =>
            l == null ? "none" : FormattableString.Invariant($"({l.Src.X:0.0},{l.Src.Y:0.0})-({l.Dst.X:0.0},{l.Dst.Y:0.0})");
    }
}
