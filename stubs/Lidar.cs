// Stand-in for the runtime's 2D lidar component and its shared-memory frame buffer. The
// runtime's scan loop is Scan(): it reads one frame and stores it in the status, as points in
// the lidar's own frame (mm, degrees). A plain Lidar2D is the device: ReadLidar hands back the
// frame last given to it in input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ClumsyCore
{
    /// <summary>
    /// A named buffer shared between processes in the runtime; here, between objects of one
    /// process. Post stores a new frame under a name, Wait blocks until a frame newer than the
    /// last one this object read arrives.
    /// </summary>
    public class DObject
    {
        static readonly Dictionary<string, (byte[] data, long version)> store = new Dictionary<string, (byte[], long)>();
        readonly string name;
        long seen;

        public DObject(string name, int size)
        {
            this.name = name;
        }

        public static void Post(string name, byte[] data)
        {
            lock (store)
            {
                store[name] = (data, store.TryGetValue(name, out var old) ? old.version + 1 : 1);
                Monitor.PulseAll(store);
            }
        }

        /// <summary>Reads up to len bytes from offset of the newest frame.</summary>
        public Func<byte[]> Reader(int offset, int len) => () =>
        {
            lock (store)
            {
                if (!store.TryGetValue(name, out var f)) throw new Exception("No data in " + name);
                seen = f.version;
                return f.data.AsSpan(offset, Math.Min(len, f.data.Length - offset)).ToArray();
            }
        };

        public void Wait()
        {
            lock (store)
                while (!store.TryGetValue(name, out var f) || f.version == seen)
                    Monitor.Wait(store);
        }
    }
}

namespace ClumsyCore.Sensors
{
    /// <summary>A 2D point, as the runtime's painters and reflector lists carry it.</summary>
    public struct float2
    {
        public float x, y;
    }
}

namespace ClumsyCore.Sensors.Lidar
{
    public class LidarPoint2D
    {
        public float x, y, d, th;
    }

    public class Lidar2DStat
    {
        public LidarPoint2D[] lastFrame = new LidarPoint2D[0];
        public Lidar2D.LidarOutput lastCapture;
        public int lidar_tick;
    }

    public class Lidar2D : LayoutComponent
    {
        public struct RawLidar
        {
            public float d, th;
        }

        public class LidarOutput
        {
            public RawLidar[] points = new RawLidar[0];
            public int tick;
            public float2[] reflexLs = new float2[0];
        }

        public Lidar2DStat stat = new Lidar2DStat();
        public float ignoreDist = 10, maxDist = 30000;
        protected DObject so;
        protected Func<byte[]> read;

        /// <summary>The device's next frame.</summary>
        public LidarOutput input = new LidarOutput();

        public virtual void InitReadLidar() { }

        public virtual LidarOutput ReadLidar() => input;

        public override object getStatus() => stat;

        /// <summary>One step of the runtime's scan loop; readings outside (ignoreDist, maxDist) are dropped.</summary>
        public void Scan()
        {
            var o = ReadLidar();
            var st = (Lidar2DStat)getStatus();
            st.lastCapture = o;
            st.lidar_tick = o.tick;
            st.lastFrame = o.points.Where(p => p.d > ignoreDist && p.d < maxDist).Select(p => new LidarPoint2D
            {
                d = p.d,
                th = p.th,
                x = (float)(p.d * Math.Cos(p.th / 180 * Math.PI)),
                y = (float)(p.d * Math.Sin(p.th / 180 * Math.PI))
            }).ToArray();
        }
    }
}
