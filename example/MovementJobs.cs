using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Sensors.Camera;
using ClumsyDance.ClumsyDance.Movements;
using ClumsyDance.ClumsyWalk.Movements;

namespace ClumsyDance.Example
{
    public static class MovementJobs
    {
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
            // FILE: one point a frame, the tag's pose seen by the down camera: x y th; NaN NaN NaN is a step with no tag
            jobs["LessTagFinetuneKivaPose.Get"] = frames =>
            {
                var lesstag = ClumsyCore.Configuration.conf.layout.FindByName<LessTag>("lesstag");
                Program.Step(new LessTagFinetuneKivaPose().Get(), frames, f =>
                {
                    lesstag.stat.currentID = float.IsNaN(f.xyz[0].X) ? -1 : 1;
                    lesstag.stat.biasX = f.xyz[0].X;
                    lesstag.stat.biasY = f.xyz[0].Y;
                    lesstag.stat.biasTh = f.xyz[0].Z;
                });
            };
            // FILE: front lidar frames (x y) of two rows of shelf legs
            jobs["KivaFollowShelfOfManyLegs.Get"] = frames =>
                Program.Step(new KivaFollowShelfOfManyLegs().Get(), frames, f => Program.FeedLidar2D("frontlidar", f));
            // FILE: front lidar frames (x y); prints the target the opening gives, from the painter
            jobs["LidarDetectWalkable.GetWalkable"] = frames =>
            {
                var painter = UI.GetPainter("walkable");
                foreach (var f in frames)
                {
                    Program.FeedLidar2D("frontlidar", f);
                    Console.WriteLine("walkable " + Program.Show(LidarDetectWalkable.GetWalkable("frontlidar", 1500, 1000, 1000, painter)));
                }
            };
            // FILE: two points a frame, the displacements of wheel 0 and wheel 1: x y
            jobs["LRWheelOdometryCalculator.Get"] = frames =>
            {
                ClumsyCore.Configuration.conf.layout.components.AddRange(new LayoutComponent[]
                {
                    new ClumsyCore.LayoutDefinition.Wheel { name = "leftwheel", y = 300 },
                    new ClumsyCore.LayoutDefinition.Wheel { name = "rightwheel", y = -300 },
                });
                var odo = new LRWheelOdometryCalculator();
                Program.Step(odo.Get(), frames, f => odo.WheelDetal = new[] { new Vector2(f.xyz[0].X, f.xyz[0].Y), new Vector2(f.xyz[1].X, f.xyz[1].Y) });
            };
        }
    }
}
