// Stand-in for the ClumsyCore robot runtime that loads this plug-in: its layout and
// configuration, painters, log, pose source and wheel driver. It keeps what is handed to it
// in memory so that a caller can read it back; it drives no robot and draws no screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ClumsyCore
{
    /// <summary>Painters by name; the same name gives the same painter.</summary>
    public class UI
    {
        public static readonly Dictionary<string, DTools.Painter> painters = new Dictionary<string, DTools.Painter>();

        public static DTools.Painter GetPainter(string name, bool? world = null, Tuple<double, double, double> rtPos = null,
            Tuple<double, double, double> offset = null, bool doInit = true, Tuple<double, double, double> color = null)
        {
            lock (painters)
            {
                if (!painters.TryGetValue(name, out var p))
                    painters[name] = p = new DTools.Painter { name = name };
                return p;
            }
        }

        public static DTools.Painter getPainter(string name, bool? world = null) => GetPainter(name, world);

        public static void ClearAllPainters()
        {
            lock (painters)
                foreach (var p in painters.Values) p.Clear();
        }
    }

    /// <summary>The runtime's drive loop: steps a movement until it ends or the loop is stopped.</summary>
    public class DriveTask
    {
        /// <summary>Runs before each step, where the runtime's sensors capture; false stops the task.</summary>
        public static Func<bool> beforeStep;

        public static void WaitDriveTask(IEnumerable<bool> steps)
        {
            using (var e = steps.GetEnumerator())
                while ((beforeStep == null || beforeStep()) && e.MoveNext()) { }
        }
    }

    /// <summary>The runtime's pop-up note on its screen; here a console line.</summary>
    public class Hedingben
    {
        public static void ToastText(string text, string title) => Console.WriteLine(title + ": " + text);
    }

    /// <summary>Left/right wheel driver; it records the last speeds it was given.</summary>
    public class LRDriver
    {
        public float left, right;
        public int commands;

        public void MoveCart(float left, float right)
        {
            this.left = left;
            this.right = right;
            commands++;
        }
    }

    public class G
    {
        public static LRDriver lrDriver = new LRDriver();
    }

    /// <summary>Base of every layout component: a named pose with a status object.</summary>
    public class LayoutComponent
    {
        public string name = "";
        public float x, y, th;

        public virtual object getStatus() => null;
    }

    /// <summary>A layout area: its pose places the contour points, given around the pose.</summary>
    public class Region : LayoutComponent
    {
        public string[] group;
        public PointF[] contour = new PointF[0];

        public PointF[] getContour() => contour.Select(p =>
        {
            var t = Utilities.LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(p.X, p.Y, 0f));
            return new PointF(t.Item1, t.Item2);
        }).ToArray();
    }
}

namespace ClumsyCore.Configuration
{
    public class conf
    {
        public static Layout.Layout layout = new Layout.Layout();
    }
}

namespace ClumsyCore.Utilities
{
    public class Configuration
    {
        public class conf : ClumsyCore.Configuration.conf { }
    }

    /// <summary>The log, written to the console.</summary>
    public class DLog
    {
        public static void Log(string msg) => Console.WriteLine(msg);
    }

    public static class ObjectDump
    {
        /// <summary>The public fields of an object as name=value lines, for the log.</summary>
        public static string DepackObject(this object o) =>
            string.Join("\r\n", o.GetType().GetFields().Select(f => f.Name + "=" + f.GetValue(o)));
    }

    public class ExceptionFormatter
    {
        public static string FormatEx(Exception ex) => ex.GetType().Name + ": " + ex.Message;
    }

    public enum CoordinateSystem
    {
        WORLD, LOCAL, Global, OffsetOf, Neat, Gui, Robot, Local, Lidar, ClosestLidar, Vehicle, Sensor, LIDER, FORKLIFT, EachSensor, DefinedCenter, BaseSensor, Local2, world = WORLD
    }
}

namespace ClumsyCore.Layout
{
    /// <summary>The components the runtime loaded for this robot.</summary>
    public class Layout
    {
        public List<ClumsyCore.LayoutComponent> components = new List<ClumsyCore.LayoutComponent>();

        public T FindByName<T>(string name) where T : class =>
            components.FirstOrDefault(c => c.name == name) as T;
    }
}

namespace ClumsyCore.Interfaces
{
    public class Location
    {
        public double x, y, th;
    }

    public class DetourInterface
    {
        /// <summary>The vehicle's pose in world coordinates, mm and degrees.</summary>
        public static Location lastLocation = new Location();
    }
}

namespace ClumsyCore.Pilot
{
    /// <summary>A movement: the runtime steps Get until it ends.</summary>
    public abstract class MovementDefinition
    {
        public abstract IEnumerable<bool> Get();
    }
}

namespace ClumsyCore.LayoutDefinition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentType : Attribute
    {
        public string Name;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FieldMember : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SensorStatusMember : Attribute
    {
        public string name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MethodMember : Attribute
    {
        public string name;
    }

    /// <summary>A chassis wheel on the layout.</summary>
    public class Wheel : ClumsyCore.LayoutComponent { }
}
