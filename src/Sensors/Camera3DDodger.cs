/*
 * Turns each 3D camera frame into 2D range readings for obstacle avoidance. InitReadLidar
 * deserializes one frame to learn its byte length, which deserialize leaves in the static
 * deserializePtr, and then re-creates read with that length. So InitReadLidar must run before
 * ReadLidar, and later frames are expected to keep that size. ReadLidar bins every point into
 * square XY cells, and each cell whose middle Z spread exceeds heightDiff becomes one polar
 * reading at the mean XY of its mid-band points.
 */
using FundamentalLib;
using ClumsyCore;
using ClumsyCore.Layout;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ClumsyDance.Sensors;

[ComponentType(Name = "3D相机作避障雷达")]
public class Camera3DDodger : Lidar2D {
    public struct CameraPoint3D {
        public float X;
        public float Y;
        public float Z;
        public byte intensity;
        public byte r;
        public byte g;
        public byte b;
        public float depth;
    }

    public class CameraOutput3D {
        public CameraPoint3D[] points;
        public int tick;
        public int width;
        public int height;

        public static int deserializePtr;

        /// <summary>
        /// Frame layout is width at byte 0, height at 4 and tick at 8, then width*height packed
        /// 20-byte points from byte 12, and buf must hold all of them. For example, a 640x480 frame
        /// gives deserializePtr = 12 + 307200*20 = 6144012.
        /// </summary>
        public static unsafe CameraOutput3D deserialize(byte[] buf) {
            CameraOutput3D ret = new CameraOutput3D();
            ret.width = BitConverter.ToInt32(buf, 0);
            ret.height = BitConverter.ToInt32(buf, 4);
            deserializePtr = 12 + ret.width * ret.height * sizeof(CameraPoint3D);
            ret.tick = BitConverter.ToInt32(buf, 8);
            ret.points = new CameraPoint3D[ret.width * ret.height];
            int sz = ret.points.Length * sizeof(CameraPoint3D);
            fixed (byte* src = buf)
            fixed (void* dst = ret.points) {
                Buffer.MemoryCopy(src + 12, dst, sz, sz);
            }
            return ret;
        }
    }
    public override void InitReadLidar() {
        so = new DObject(name, 10 * 1024 * 1024);
        read = so.Reader(0, 10 * 1024 * 1024);
        CameraOutput3D.deserialize(read());
        read = so.Reader(0, CameraOutput3D.deserializePtr);
        DLog.Log(name + " generated deserializer");
    }


    /// <summary>
    /// For example, cell (2, 3) gives key 2*65535+3 = 131073.
    /// </summary>
    public static int toId(int x,int y) {
        return x * 65535 + y;
    }

    class gridCell {
        public List<System.Numerics.Vector3> list = new List<System.Numerics.Vector3>();
    }
    public double numGrid = 5;
    [FieldMember(desc ="栅格大小")]
    public double gridSz = 80;
    [FieldMember(desc = "检测高度阈值")]
    public double heightDiff = 130;


    public override Lidar2D.LidarOutput ReadLidar() {
        so.Wait();
        var o3d = CameraOutput3D.deserialize(read());
        var ps = o3d.points.Select(p=>new System.Numerics.Vector3(p.X,p.Y,p.Z)).ToArray();
        var d = new Dictionary<int, gridCell>();
        List<RawLidar> l = new List<RawLidar>();
        foreach (var p in ps) {
            // The int cast truncates toward zero, so with gridSz 80 both X = -50 and X = 50 land
            // in column 0. This makes the cells at index 0 twice as wide as the others.
            int gid = toId((int)(p.X / gridSz), (int)(p.Y / gridSz));
            if (d.TryGetValue(gid, out var mm)) {
                mm.list.Add(p);
            }
            else {
                d[gid] = mm = new gridCell();
                mm.list.Add(p);
            }
        }
        foreach (var mm in d.Values) {

            // Cells with fewer than numGrid points are skipped. For the rest, the 20th and 80th
            // percentile Z values bound the band, which ignores outliers at both ends; for
            // example, 10 points use sorted indices 2 and 8.
            var pt = mm.list.OrderBy(p => p.Z).ToArray();
            if (mm.list.Count < numGrid) continue;
            var min = pt[(int)(mm.list.Count * 0.2)].Z;
            var max = pt[(int)(mm.list.Count * 0.8)].Z;
            if(max-min > heightDiff) {
                var ptt = pt.Where(p => p.Z >= min && p.Z <= max).ToArray();
                float x = ptt.Average(p => p.X);
                float y = ptt.Average(p => p.Y);
                // Gives distance and bearing in degrees from the origin of the point coordinates;
                // for example, a mean of (300, 400) gives d = 500 and th ≈ 53.13.
                l.Add(new RawLidar() {
                    d = (float)Math.Sqrt(x * x + y * y),
                    th = (float)(Math.Atan2(y, x) / Math.PI * 180)
                });
                
            }
        }
        return new LidarOutput() { 
            points  =l.ToArray(),
            tick = o3d.tick
        };
    }
}
