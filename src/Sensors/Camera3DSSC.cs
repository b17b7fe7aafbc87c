/*
 * Flags a touch when enough camera points within configured height bands fall inside this region's
 * contour. capture builds one check per named camera and registers a combined action with the
 * stat. The stat's static background thread runs every registered action about every 100 ms. Each
 * pass reruns all camera checks against each camera's latest capture and then sets triggered, so
 * triggered reflects only the most recent pass.
 */
using ClumsyCore;
using ClumsyCore.Layout;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace ClumsyDance.Sensors;
[Serializable]
public class Camera3DSSCStat {
    [SensorStatusMember(name = "状态")]
    public string status = "未开始捕获";
    [SensorStatusMember(name = "已触发")]
    public bool triggered = false;
    [SensorStatusMember(name = "触发力度")]
    public float triggeredVal = 1f;
    [SensorStatusMember(name = "检测点数量")]
    public int dots = 0;

    /// <summary>
    /// Shared by all stat instances and read by the background thread, hence the lock; registering
    /// the same detector again replaces its action.
    /// </summary>
    static Dictionary<Camera3DSSC, Action> sccDetectors = new Dictionary<Camera3DSSC, Action>();
    public void AddSSC(Camera3DSSC ssc, Action act) {
        lock (sccDetectors) {
            sccDetectors[ssc] = act;
        }
    }
    /// <summary>
    /// Runs once, on first use of the type, and starts a thread that loops forever. Actions are
    /// copied out under the lock so they run without blocking AddSSC.
    /// </summary>
    static Camera3DSSCStat() {
        new Thread(() => {
            while (true) {
                Thread.Sleep(100);
                Action[] acts;
                lock (sccDetectors) {
                    acts = sccDetectors.Values.ToArray();
                }
                foreach (var act in acts) {
                    act();
                }
            }
        }) { Name= "CamSSCStat Tester" }.Start();
    }
}

//避障
[ComponentType(Name = "3D相机触边")]
public class Camera3DSSC : Region {
    /// <summary>
    /// Comma-separated camera names, split without trimming. If any name finds no camera, capture
    /// throws before registering anything.
    /// </summary>
    public string usingTofCams = "";
    /// <summary>
    /// Inclusive [low, high] Z pairs; a point passes if it lies in any pair, and an unpaired last
    /// value is ignored.
    /// </summary>
    public float[] heightThreshold = [100, 1000];
    public float stopDist = 100; //停止距离
    public float directionX = 1.0f;
    public float directionY = 0.0f;
    /// <summary>
    /// A touch needs more than thresDot points inside the contour, so the default 10 needs 11.
    /// </summary>
    public int thresDot = 10;

    [NonSerialized]
    private Camera3DSSCStat stat = new Camera3DSSCStat();

    [MethodMember(name = "捕捉")]
    public void capture() {
        // status doubles as a guard so each region registers its checks only once.
        if(stat.status!= "未开始捕获") {
            Console.WriteLine("Already detecting...");
            return;
        }
        List<Action> als = new List<Action>();
        // A pass gathers its result here and sets triggered once at its end, so a reader on
        // another thread never sees a touched region as untouched while a pass runs.
        bool touched = false;
        foreach (var ss in usingTofCams.Split(',')) {
            var cam = Configuration.conf.layout.FindByName<Camera3D>(ss);
            if (cam == null) throw new Exception("No camera "+ss);
            var lstat = (Camera3D.Camera3DStat)cam.getStatus();
            als.Add(() => {
                if (lstat.lastCapture == null) return;
                var contour = getContour();
                var points = lstat.lastCapture.correctXYZs
                    .Where(p => {
                        for (int i = 0; i < heightThreshold.Length; i += 2) {
                            if (i + 1 >= heightThreshold.Length) return false;
                            if (heightThreshold[i] <= p.Z && p.Z <= heightThreshold[i+1]) return true;

                        }
                        return false;
                    })
                    .ToArray();
                int pc = points.Length;
                int n = 1;
                int s = 0;
                // Takes the first listed prime that does not divide pc as the stride. Because that
                // prime is coprime with pc, (i*n+11)%pc visits every index once in scattered
                // order, so an early break still samples the whole cloud. For example, pc = 26
                // picks 17 and visits indices 11, 2, 19 and so on; if all five primes divide pc,
                // the scan is sequential.
                foreach (int i in new int[] { 13, 17, 19, 23, 29 }) {
                    if (pc % i != 0) {
                        n = i;
                        s = 11; break;
                    }
                }
                int inside = 0;
                for (int i = 0; i < pc; ++i) {
                    int ix = (i * n + s) % pc;
                    var ip = points[ix];
                    var tp = LessMath.Transform2D(Tuple.Create(cam.x, cam.y, cam.th), Tuple.Create(ip.X, ip.Y, 0f));
                    if (LessMath.IsPointInPolygon4(contour, new PointF(tp.Item1, tp.Item2))) {
                        inside++;
                        if (inside > thresDot) {
                            touched = true;
                            break;
                        }
                    }
                }
                stat.dots += inside;
            });
        }
        stat.AddSSC(this, () => {
            touched = false;
            stat.dots = 0;
            stat.triggeredVal = 0f;
            foreach (var al in als) al();
            stat.triggered = touched;
        });
        stat.status = "正在检测";
    }
    public override object getStatus() => stat;
}
