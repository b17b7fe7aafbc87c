/*
 * Marks a layout region as touched when enough lidar points fall inside it. Calling capture adds
 * the region to a static set. A background thread polls that set every 50 ms and moves each listed
 * lidar's last frame into layout coordinates. It then counts the points inside each region's
 * outline and height band and writes the triggered flag, which the group lookup reads. Reset
 * clears the flag only until the next pass rewrites it.
 */
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "3D雷达触边")]
    public class Lidar3DSSC : Region
    {
        private Lidar3DSSCStat stat = new Lidar3DSSCStat();

        /// <summary>
        /// Comma-separated lidar names, split without trimming, so each piece must match a lidar
        /// name exactly.
        /// </summary>
        public string usingLidars = "";
        public float detectMinZ = -300;
        public float detectMaxZ = 1000;
        /// <summary>
        /// Number of inside points at which the region counts as triggered; counting stops as soon
        /// as it is reached.
        /// </summary>
        public int thresDot = 10;

        /// <summary>
        /// Returns the distinct group names of every triggered region that shares at least one
        /// group with filter, including that region's other groups; a null or empty filter yields
        /// an empty array.
        /// </summary>
        public static string[] GetGroupLidar3DSSC(string[] filter = null)
        {
            if (filter is null) filter = new string[] { };
            return ImmutableHashSet.ToImmutableHashSet(Configuration.conf.layout.components
                .OfType<Lidar3DSSC>()
                .Where(p => p.stat.triggered && p.group != null && p.group.Intersect(filter).Any())
                .SelectMany(p => p.group)
                ).ToArray();
        }

        public void SetStatTriggered(bool flag)
        {
            this.stat.triggered = flag;
        }

        [MethodMember(name = "重置状态")]
        public void reset()
        {
            this.stat.triggered = false;
        }


        [MethodMember(name = "捕捉")]
        public void capture()
        {
            // A region is registered at most once: only the initial status value lets it through,
            // and the status changes right after adding. A name that finds no lidar throws here,
            // before registering, rather than in the shared background thread.
            if (stat.status != "未开始捕获")
                Console.WriteLine("Already detecting...");
            else
            {
                foreach (var lidarN in usingLidars.Split(','))
                    if (Configuration.conf.layout.FindByName<Lidar3D>(lidarN) == null) throw new Exception("No lidar3d " + lidarN);
                stat.AddSCC(this);
                stat.status = "正在检测";
            }
        }

        public override object getStatus()
        {
            return stat;
        }


    }

    public class Lidar3DSSCStat
    {
        [SensorStatusMember(name = "状态")]
        public string status = "未开始捕获";

        [SensorStatusMember(name = "已触发")]
        public bool triggered;

        internal static HashSet<Lidar3DSSC> sccDetectors = new HashSet<Lidar3DSSC>();

        internal void AddSCC(Lidar3DSSC ssc)
        {
            lock (sccDetectors)
            {
                sccDetectors.Add(ssc);
            }
        }

        /// <summary>
        /// Runs once, on the first use of this type, so the first constructed region starts the
        /// single worker thread shared by all regions.
        /// </summary>
        static Lidar3DSSCStat()
        {
            new Thread(new ThreadStart(() =>
            {
                int a = 1, b = 0, nn = 0;
                int[] primes = new int[] { 13, 17, 19, 23, 29, 31 };
                // Sets up a shuffled visit order: a is the first listed prime that does not divide
                // number, so a and number are coprime and (ii*a+b) mod number hits each index
                // once. For 5 points, a=13 and b=11, giving the order 1,4,2,0,3. A count of zero
                // never reaches rollout, because the loop then does not run.
                void roll(int number)
                {
                    a = 1; b = 0; nn = number;
                    foreach (var prime in primes) {
                        if (number % prime != 0) {
                            a = prime; b = 11;
                            break;
                        }
                    }
                }
                int rollout(int ii)
                {
                    return (ii * a + b) % nn;
                }
                while (true)
                {
                    Thread.Sleep(50);
                    List<Lidar3DSSC> sccDetectorsA;
                    // Copies the set under the lock so capture can add regions while this pass
                    // iterates.
                    lock (sccDetectors)
                    {
                        sccDetectorsA = sccDetectors.ToList();
                    }
                    List<string> queryLidars = sccDetectorsA.Select(l => l.usingLidars.Split(',')).SelectMany(n => n).Distinct().ToList();
                    var points = new Dictionary<string, List<Vector3>>();
                    foreach (var lidarN in queryLidars)
                    {
                        // capture lets in only names that find a lidar; one that has left the
                        // layout since throws out of the loop.
                        var linfo = (Configuration.conf.layout.FindByName<Lidar3D>(lidarN) ?? throw new Exception("No lidar3d " + lidarN));
                        var stat = (Lidar3D.Lidar3DStat)linfo.getStatus();
                        var lframe = stat.lastCapture;
                        // With no frame yet, an empty list keeps the later lookups by name from
                        // failing.
                        if (lframe is null) { points[lidarN] = new List<Vector3>(); continue; }
                        var lidarTup = Tuple.Create(linfo.x, linfo.y, linfo.th);
                        // Rotates and shifts each point's X and Y by the lidar's pose into layout
                        // coordinates; Z is kept as measured.
                        points[lidarN] = lframe.rawXYZ.Select(p => { var pt = LessMath.Transform2D(lidarTup, Tuple.Create(p.X, p.Y, 0f)); return new Vector3(pt.Item1, pt.Item2, p.Z); }).ToList();
                    }
                    foreach (var ssc in sccDetectorsA)
                    {
                        var usingLidars = ssc.usingLidars.Split(',');
                        var contour = ssc.getContour();
                        var dotsInSSC = 0; var reached = false;
                        // The outline's bounding box gives a cheap prefilter before the exact
                        // polygon test.
                        var sscMinX = contour.Min(p => p.X);
                        var sscMinY = contour.Min(p => p.Y);
                        var sscMaxX = contour.Max(p => p.X);
                        var sscMaxY = contour.Max(p => p.Y);
                        // The count carries over between lidars, so points from several scanners
                        // add up toward the threshold.
                        foreach (var lidarN in usingLidars)
                        {
                            var randomSampled = points[lidarN].Where(pt => ssc.detectMinZ <= pt.Z && pt.Z <= ssc.detectMaxZ && sscMinX <= pt.X && pt.X <= sscMaxX && sscMinY <= pt.Y && pt.Y <= sscMaxY).ToList();
                            roll(randomSampled.Count);
                            for (int ii = 0; ii < randomSampled.Count; ii++)
                            {
                                var i = rollout(ii);
                                var pt = randomSampled[i];
                                if (LessMath.IsPointInPolygon4(contour, pt.X, pt.Y))
                                {
                                    dotsInSSC += 1;
                                    if (dotsInSSC >= ssc.thresDot)
                                    {
                                        reached = true;
                                        break;
                                    }
                                }
                            }
                            if (reached) break;
                        }
                        // Written on every pass, so a region stays triggered only while the
                        // current frames keep enough points inside it.
                        ssc.SetStatTriggered(reached);
                    }
                }
            }))
            { Name = "Lidar3DSSC Tester" }.Start();
        }
    }
}
