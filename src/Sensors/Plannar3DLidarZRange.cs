/*
 * Presents a 3D lidar as a 2D lidar. Each ReadLidar call blocks until the named 3D lidar's status
 * object is pulsed, then flattens that frame into a fixed number of angular bins. Points at or
 * below ignoreDist, or outside the open z band, are dropped; the band is tested on rawXYZ or
 * rawXYZ2Cart depending on useAbsolute. InitReadLidar must run first, since it resolves the 3D
 * lidar by name and stores the status object that ReadLidar waits on.
 */
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Linq;
using static ClumsyDance.Sensors.Lidar3D;

namespace ClumsyDance.Sensors
{
    [ComponentType(Name = "Z选择3D雷达二向化")]
    public class Plannar3DLidarZRange : Lidar2D
    {
        public class Planar3DLidarStat : Lidar2DStat
        {
            [FieldMember(desc = "二向化时间")] public double planarTime = 0;
        }

        [FieldMember(desc = "Zmin")] public float zmin = -50;
        [FieldMember(desc = "Zmax")] public float zmax = 50;

        [FieldMember(desc = "useAbsolute?")] public bool useAbsolute = true;

        [FieldMember(desc = "采样数量")] public int samples = 1024;
        [FieldMember(desc = "实际雷达名称")] public string lidar3dName = "noname";

        /// <summary>
        /// Status object of the source 3D lidar; set by InitReadLidar and dereferenced by
        /// ReadLidar.
        /// </summary>
        private Lidar3DStat sourceStat = null;

        public override void InitReadLidar()
        {
            OverideStat();
            Lidar3D l3d = ClumsyCore.Configuration.conf.layout.FindByName<Lidar3D>(lidar3dName);
            if (l3d != null && l3d is Lidar3D == false)
            {
                throw new Exception("layout contains " + lidar3dName + " but is not a 3d lidar");
            }
            if (l3d == null)
            {
                throw new Exception("plannar 3d lidar " + name + " depends on " + lidar3dName + " but it doesn't exist");
            }

            sourceStat = (l3d as Lidar3D).getStatus() as Lidar3D.Lidar3DStat;
        }

        /// <summary>
        /// Ensures stat is a Planar3DLidarStat so that the cast in ReadLidar succeeds.
        /// </summary>
        void OverideStat()
        {
            if ((stat is Planar3DLidarStat) == false)
            {
                stat = new Planar3DLidarStat();
                Console.WriteLine("<" + name + "> replace with new Planar3DLidarStat");
            }
        }

        public override object getStatus()
        {
            OverideStat();
            return stat;
        }

        public override Lidar2D.LidarOutput ReadLidar()
        {
            long tick = 0;
            lock (sourceStat.notify)
            {
                // Monitor.Wait releases the lock and blocks until notify is pulsed, so a pulse
                // sent before this call is missed and each scan waits for a later frame.
                System.Threading.Monitor.Wait(sourceStat.notify);
            }

            Lidar3DFrame output = sourceStat.lastCapture;
            tick = output.counter;

            Planar3DLidarStat stat = (Planar3DLidarStat)this.stat;

            List<RawLidar> points = new List<RawLidar>();

            {
                // Every bin starts at 999999 so that the first accepted point in a bin replaces
                // it.
                float[] sampleBuffer = Enumerable.Repeat(999999f, samples).ToArray();
                for (int i = 0; i < output.rawXYZ.Length; i++)
                {
                    if (output.rawAZD[i].d <= ignoreDist) continue;
                    if (useAbsolute == false)
                    {
                        if ((!(zmin < output.rawXYZ[i].Z && output.rawXYZ[i].Z < zmax)))
                            continue;
                    }
                    else
                    {
                        if (!(zmin < output.rawXYZ2Cart[i].Z && output.rawXYZ2Cart[i].Z < zmax))
                            continue;
                    }

                    var az = output.rawAZD[i].azimuth;
                    // The azimuth is wrapped into [0,360) and then scaled: with az = -90 and 1024
                    // samples it becomes 270 and then bin 768; with az = 359.9 it rounds to 1024,
                    // which the modulo wraps to bin 0.
                    int index = (int)(Math.Round((((az - Math.Floor(az / 360) * 360) / 360) * samples)) % samples);

                    // Horizontal range is d·cos(altitude in degrees); for example d = 10 at
                    // altitude 60 gives 5.
                    double planarDist = output.rawAZD[i].d * Math.Cos(output.rawAZD[i].altitude / 180 * Math.PI);
                    if (planarDist < sampleBuffer[index])
                        sampleBuffer[index] = (float)planarDist;
                }

                for (int i = 0; i < samples; i++)
                {
                    // Bin i lies at 360·i/samples degrees, and a bin whose value is not below
                    // maxDist reports 0.
                    points.Add(new RawLidar
                    {
                        d = (sampleBuffer[i] < maxDist ? sampleBuffer[i] : 0),
                        th = 360 * i / (float)samples,
                    });
                }
            }

            return new LidarOutput
            {
                points = points.ToArray(),
                tick = (int)tick
            };
        }
    }
}
