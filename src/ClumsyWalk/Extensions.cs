/*
 * Draws the latest frame of a named 2D lidar, 3D lidar or depth camera onto a Painter in world
 * coordinates. Each method looks up the sensor by name in the layout configuration. It composes
 * the vehicle's last location with the sensor's mounting pose into one transform, then maps each
 * point's x and y through it, so height is dropped. Any exception, such as a missing sensor or an
 * absent frame, is caught and printed rather than thrown. Dots added before the failure stay on
 * the painter.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using FundamentalLib;
using OpenCvSharp;
using System;
using System.Drawing;
using ClumsyCore;
namespace ClumsyDance.ClumsyWalk
{
    public static class Extensions
    {
        public static void ShowLidar(this Painter pp,string lidarName)
        {
            try
            {
                var l = Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Lidar.Lidar2D>(lidarName);
                var lp = ClumsyCore.Interfaces.DetourInterface.lastLocation;
                // Composing the vehicle's world pose with the sensor's pose on the vehicle gives
                // the sensor's world pose; the "+ 0d" promotes the fields so both tuples are
                // double.
                var transform = LessMath.Transform2D(Tuple.Create(lp.x, lp.y, lp.th), Tuple.Create(l.x + 0d, l.y + 0d, l.th + 0d));
                foreach (var point in (l.getStatus() as ClumsyCore.Sensors.Lidar.Lidar2DStat).lastFrame)
                {
                    // Each scan point is treated as a pose with heading 0, and only the resulting
                    // position is drawn.
                    var wp = LessMath.Transform2D(transform, Tuple.Create(point.x + 0d, point.y + 0d, 0d));
                    pp.Add(new Painter.Dot() { color = Color.Purple, x = (float)wp.Item1, y = (float)wp.Item2 });
                }
            }catch (Exception ex)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(ex));
            }
        }

        public static void ShowLidar3D(this Painter pp, string lidarName)
        {
            try
            {
                var l = Configuration.conf.layout.FindByName<global::ClumsyDance.Sensors.Lidar3D>(lidarName);
                var lp = ClumsyCore.Interfaces.DetourInterface.lastLocation;
                var transform = LessMath.Transform2D(Tuple.Create(lp.x, lp.y, lp.th), Tuple.Create((double)l.x, (double)l.y, (double)l.th));
                // The Z of each raw point is ignored, so the 3D scan is flattened onto the floor
                // plane.
                foreach (var point in (l.getStatus() as global::ClumsyDance.Sensors.Lidar3D.Lidar3DStat).lastCapture.rawXYZ)
                {
                    var wp = LessMath.Transform2D(transform, Tuple.Create(point.X + 0d, point.Y + 0d, 0d));
                    pp.Add(new Painter.Dot() { color = Color.Purple, x = (float)wp.Item1, y = (float)wp.Item2 });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(ex));
            }
        }



        public static void ShowCamera3D(this Painter pp, string camName)
        {
            try
            {
                var c = Configuration.conf.layout.FindByName<global::ClumsyDance.Sensors.Camera3D>(camName);
                // The explicit check gives a named error; it is still caught below and only
                // printed.
                if (c == null)
                    throw new Exception("No camera " + camName);
                var cs = c.getStatus() as global::ClumsyDance.Sensors.Camera3D.Camera3DStat;
                var lastFrame = cs.lastCapture;
                var colors = lastFrame.colors;
                var points = lastFrame.XYZs;
                var lp = ClumsyCore.Interfaces.DetourInterface.lastLocation;
                // The float tuple form is used here to match the float point coordinates of the
                // camera cloud.
                var transform = LessMath.Transform2D(Tuple.Create((float)lp.x, (float)lp.y, (float)lp.th), Tuple.Create(c.x, c.y, c.th));
                // Only every 19th point is drawn to thin the cloud, e.g. 1900 points give 100 dots
                // at indexes 0, 19, …, 1881. The colour array is indexed with the same i, so it
                // must be at least as long as the point array.
                for (int i = 0; i < points.Length; i+=19)
                {
                    var wp = LessMath.Transform2D(transform, Tuple.Create(points[i].X, points[i].Y, 0f));
                    pp.DrawDot(Color.FromArgb(255, colors[i].Item1, colors[i].Item2, colors[i].Item3), wp.Item1, wp.Item2,1f);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("ShowLidar Ex:" + ExceptionFormatter.FormatEx(ex));
            }
        }
    }
}
