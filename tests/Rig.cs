// The layout and frames of a test, joined as the example joins them.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyDance.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClumsyDance.Tests
{
    public static class Rig
    {
        /// <summary>A fresh layout with the robot at (x, y, th).</summary>
        public static void Start(double x = 0, double y = 0, double th = 0)
        {
            Program.LoadLayout();
            DetourInterface.lastLocation = new Location { x = x, y = y, th = th };
        }

        /// <summary>Points every step mm along the wall from (x1, y1) to (x2, y2), both ends included.</summary>
        public static IEnumerable<Vector3> Wall(float x1, float y1, float x2, float y2, float step = 10)
        {
            var a = new Vector3(x1, y1, 0);
            var b = new Vector3(x2, y2, 0);
            int n = (int)((b - a).Length() / step);
            return Enumerable.Range(0, n + 1).Select(i => Vector3.Lerp(a, b, (float)i / n));
        }

        public static Frame Frame(IEnumerable<Vector3> points) =>
            new Frame { xyz = points.ToArray(), rgb = points.Select(_ => (255, 255, 255)).ToArray() };
    }
}
