// Stand-in for the runtime's painter: it renders nothing and keeps every drawn item in a list,
// so that a caller can read back what a detector or movement drew.
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore.Sensors;
using FundamentalLib;

namespace ClumsyCore.DTools
{
    public class Painter
    {
        public class Dot
        {
            public Color color;
            public float x, y, size = 1;
        }

        public class Line
        {
            public Color color;
            public float width = 1;
            public bool endArrow;
            public float2[] xy;
        }

        public class Text
        {
            public Color color;
            public string text;
            public float x, y;
        }

        public string name;
        public readonly List<object> items = new List<object>();

        public void Add(object item)
        {
            lock (items) items.Add(item);
        }

        public void Clear()
        {
            lock (items) items.Clear();
        }

        /// <summary>The runtime keeps the old drawing for ms; here it goes at once.</summary>
        public void Clear(int ms) => Clear();

        public void DrawDot(Color color, float x, float y, float size = 1) =>
            Add(new Dot { color = color, x = x, y = y, size = size });

        public void DrawDot(Color color, Vector2 p, float size = 1) => DrawDot(color, p.X, p.Y, size);

        public void DrawDot3D(Color color, Vector3 p, float size = 1) => DrawDot(color, p.X, p.Y, size);

        public void DrawLine(Color color, double x1, double y1, double x2, double y2, bool startArrow = false,
            bool endArrow = false, float width = 1, bool dashed = false) =>
            Add(new Line { color = color, width = width, endArrow = endArrow, xy = new[] { new float2 { x = (float)x1, y = (float)y1 }, new float2 { x = (float)x2, y = (float)y2 } } });

        public void DrawLine(Color color, double x1, double y1, double x2, double y2, float thickness) =>
            DrawLine(color, x1, y1, x2, y2, false, false, thickness);

        public void DrawLine(Color color, Vector2 a, Vector2 b, bool startArrow = false, bool endArrow = false, float thickness = 1) =>
            DrawLine(color, a.X, a.Y, b.X, b.Y, startArrow, endArrow, thickness);

        public void DrawLine(Color color, LineSegment line, bool startArrow = false, bool endArrow = false, float thickness = 1) =>
            DrawLine(color, line.Src, line.Dst, startArrow, endArrow, thickness);

        public void DrawLine3D(Color color, Vector3 a, Vector3 b, float width = 1) =>
            DrawLine(color, a.X, a.Y, b.X, b.Y, width: width);

        public void DrawText(Color color, string text, float x, float y) =>
            Add(new Text { color = color, text = text, x = x, y = y });

        public void DrawText(Color color, string text, Vector2 p) => DrawText(color, text, p.X, p.Y);
    }
}
