// Stand-ins for the 3D devices: a 3D lidar and a 3D camera. They are layout components whose
// last capture is whatever frame the caller hands to Feed; a new frame wakes the waiters.
using System.Numerics;
using System.Threading;
using ClumsyCore;

namespace ClumsyDance.Sensors
{
    public class Lidar3D : LayoutComponent
    {
        public struct AZD
        {
            public float d, azimuth, altitude, intensity;
        }

        public class Lidar3DFrame
        {
            public long counter;
            public Vector3[] rawXYZ, rawXYZ2Cart;
            public AZD[] rawAZD;
        }

        public class Lidar3DStat
        {
            public readonly object notify = new object();
            public Lidar3DFrame lastCapture;
        }

        /// <summary>Mounting tilt in degrees.</summary>
        public float pitch, roll;
        readonly Lidar3DStat stat = new Lidar3DStat();

        public override object getStatus() => stat;

        public void Feed(Lidar3DFrame frame)
        {
            lock (stat.notify)
            {
                stat.lastCapture = frame;
                Monitor.PulseAll(stat.notify);
            }
        }
    }

    public class Camera3D : LayoutComponent
    {
        public class Camera3DFrame
        {
            public Vector3[] XYZs, correctXYZs;
            public (int, int, int)[] colors;
            public float[] depths;
        }

        public class Camera3DStat
        {
            public int width, height;
            public Camera3DFrame lastCapture;
        }

        readonly Camera3DStat stat = new Camera3DStat();

        public override object getStatus() => stat;

        public void Feed(Camera3DFrame frame, int width, int height)
        {
            stat.width = width;
            stat.height = height;
            stat.lastCapture = frame;
        }
    }
}

namespace ClumsyCore.Sensors.Camera
{
    /// <summary>A camera looking down at floor tags; only its mounting pose is used.</summary>
    public class DownCamera : LayoutComponent { }

    /// <summary>The floor-tag reader: its status is the tag last handed to it.</summary>
    public class LessTag : LayoutComponent
    {
        public class LessTagStat
        {
            /// <summary>-1 while no tag is seen.</summary>
            public int currentID = -1;
            /// <summary>The tag's pose relative to the camera, mm and degrees.</summary>
            public float biasX, biasY, biasTh;
        }

        public string camname = "";
        public readonly LessTagStat stat = new LessTagStat();

        public override object getStatus() => stat;
    }
}
