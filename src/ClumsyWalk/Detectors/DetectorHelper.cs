/*
 * Orders a detected segment's endpoints by side as seen from a pivot, then builds an approach path
 * ending at the segment's midpoint and heading perpendicular to it. The SetLeftRight overloads
 * decide the order from the sign of the 2D cross product. GetApproachPath orders the segment first
 * so the perpendicular always points the same way relative to the viewer. It then draws the path
 * on a painter and returns it in both world and vehicle frames, using the vehicle's last location.
 * An optional bias rotates and shifts the path's end around an anchor set back from the target.
 */
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using FundamentalLib;
using System;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using Utilities = ClumsyCore.Utilities;
using Sensors = ClumsyCore.Sensors;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class DetectorHelper
    {
        /// <summary>
        /// Adjust in place when leftToBe is right with regard to rightTobe
        /// </summary>

        public static void SetLeftRight(Vector2 pivot, ref Vector2 leftToBe, ref Vector2 rightToBe)
        {
            System.Numerics.Vector3 l = new Vector3(leftToBe - pivot, 0);
            System.Numerics.Vector3 r = new Vector3(rightToBe - pivot, 0);
            var cross = System.Numerics.Vector3.Cross(l, r);
            if (cross.Z > 0)//if l X r >0 ,then means currently left is on the right
            {
                (leftToBe, rightToBe) = (rightToBe, leftToBe);
            }
        }

        /// <summary>
        /// Only X and Y enter the cross product's Z, so endpoint heights do not affect the test but
        /// move with the swap.
        /// </summary>
        public static void SetLeftRight(Vector2 pivot, ref System.Numerics.Vector3 leftToBe, ref System.Numerics.Vector3 rightToBe)
        {
            System.Numerics.Vector3 l = leftToBe-new Vector3(pivot,0);
            System.Numerics.Vector3 r = rightToBe - new Vector3(pivot, 0);
            var cross = System.Numerics.Vector3.Cross(l, r);
            if (cross.Z > 0)//else r x l >0 ,then means currently left is on the right
            {
                (leftToBe, rightToBe) = (rightToBe, leftToBe);
            }
        }

        public static void SetLeftRight(Vector2 pivot, ref LineSegment ls)
        {
            var rawSrc = ls.Src3D;
            var rawDst = ls.Dst3D;
            SetLeftRight(pivot, ref rawSrc, ref rawDst);
            // The segment is rebuilt from the 3D endpoints so their heights survive, and the ref
            // now points to a new instance.
            ls = new LineSegment(rawSrc, rawDst);
        }


        /// <summary>
        /// For external tools, a image plane approach line
        /// </summary>
        public static PathResult GetApproachPath(LineSegment detectResult,
            Utilities.CoordinateSystem detectCoordsSystem = Utilities.CoordinateSystem.WORLD, float pathLen = 5000, 
            Tuple<float, float, float> bias = null, float biasAnchorDistance = 0)
        {
            // A null detection yields a null result without drawing anything.
            if (detectResult == null)
                return null;
            // Mean endpoint height, stamped as Z on every endpoint of the returned segments.
            float far = (detectResult.Src3D.Z + detectResult.Dst3D.Z) / 2;
            //Orient left->local line
            var car = DetourInterface.lastLocation;
            var carPos = Tuple.Create((float)car.x, (float)car.y, (float)car.th);
            // A world-frame detection is ordered from the car's position, and a local one from the
            // origin, which is the car itself. Any other frame skips ordering, still draws, and
            // then throws below.
            if (detectCoordsSystem == Utilities.CoordinateSystem.WORLD)
                SetLeftRight(new Vector2((float)car.x, (float)car.y), ref detectResult);
            else 
            if(detectCoordsSystem == Utilities.CoordinateSystem.LOCAL)
                SetLeftRight(Vector2.Zero, ref detectResult);
            //line center - axis x
            var targetCenter = ((detectResult.Src + detectResult.Dst) / 2);
            //center axis
            var cp = Vector2.Normalize(detectResult.Dst - detectResult.Src);
            // Example: with pivot (0,0), Src (1000,500) and Dst (1000,−500) are not swapped. cp =
            // (0,−1) gives −90 degrees, and adding 90 gives heading 0 at center (1000,0), pointing
            // away from the pivot.
            var biasCenter = Math.Atan2(cp.Y, cp.X) / Math.PI * 180;
            var targetAroundCenter = Tuple.Create(targetCenter.X, targetCenter.Y, (float)biasCenter
                + 90);
            //Note: Normal tolerent to offset along line        Normal   Offset along line
            //Note: Need also tolerent to Yaw of  the line     X positive,    
            //So when plan_len is small, the yaw of the predict angle is the same and far
            var path = targetAroundCenter;
            //Draw Relative Path     
            var p = UI.GetPainter("GetApproachPath", detectCoordsSystem == Utilities.CoordinateSystem.WORLD);
            p.Clear();
            p.Clear(3000);
            // Steps pathLen backwards along the heading; in the example above with pathLen 5000,
            // the start is (−4000,0).
            var approachPathOrigin = LessMath.Transform2D(path, Tuple.Create(-pathLen, 0f, 0f));//path prolonged by default path len
            p.DrawLine(Color.AliceBlue, approachPathOrigin.Item1, approachPathOrigin.Item2,
                path.Item1, path.Item2, false, true);
            if (bias != null)
            {
                //1.Get Path start point at (bias) around AnchorPoint
                //At (-AnchorDistance,0,+90)
                var path2 = LessMath.Transform2D(targetAroundCenter, Tuple.Create(-biasAnchorDistance, 0f, 0f));
                //We subtendPath from this point
                //Then prolong path
                path = LessMath.Transform2D(Tuple.Create(path2.Item1, path2.Item2,   
                        path2.Item3+bias.Item3),//+biasTh
                    Tuple.Create(biasAnchorDistance+bias.Item1,bias.Item2,0f));
                //The end point is prolonged by bias length
                approachPathOrigin = LessMath.Transform2D(Tuple.Create(path2.Item1, path2.Item2,
                        path2.Item3 + bias.Item3),//+biasTh
                    Tuple.Create(-pathLen+ biasAnchorDistance+bias.Item1, bias.Item2, 0f));
                // The biased start is pathLen behind the biased end along the rotated heading, so
                // the segment length stays pathLen.
                p.DrawLine(Color.Cyan, approachPathOrigin.Item1, approachPathOrigin.Item2,
                path.Item1, path.Item2, false, true);
            }
            //Output Local and World Path
            if (detectCoordsSystem == Utilities.CoordinateSystem.LOCAL)
            {
                //local path angle=detectCoord yaw+90deg
                var worldPath = LessMath.Transform2D(carPos, path);//path worldpath
                // Composing the car's world pose with the car-frame path gives its world
                // coordinates.
                var worldPath2 = LessMath.Transform2D(carPos, approachPathOrigin);
                return new PathResult()
                {
                    WorldPath = new LineSegment(new Vector3(worldPath2.Item1, worldPath2.Item2, far),
                        new Vector3(worldPath.Item1, worldPath.Item2, far)),
                    CarPath = new LineSegment(new Vector3(approachPathOrigin.Item1, approachPathOrigin.Item2, far),
                        new Vector3(path.Item1, path.Item2, far)),
                    PathLen = pathLen,
                    targetWidth = detectResult.Length()
                };
            }
            else if (detectCoordsSystem == Utilities.CoordinateSystem.WORLD)
            {
                // SolveTransform2D maps the world-frame path into the car's frame.
                var localPath = LessMath.SolveTransform2D(carPos, path);//world->local
                var localPath2 = LessMath.SolveTransform2D(carPos, approachPathOrigin);
                return new PathResult()
                {
                    WorldPath = new LineSegment(new Vector3(approachPathOrigin.Item1, approachPathOrigin.Item2, far),
                        new Vector3(path.Item1, path.Item2, far)),
                    CarPath = new LineSegment(new Vector3((float)localPath2.Item1, (float)localPath2.Item2, far),
                        new Vector3((float)localPath.Item1, (float)localPath.Item2, far)),
                    PathLen = pathLen,
                    targetWidth = detectResult.Length()
                };
            }
            else
                throw new Exception("invalid coordinate frame choice");
        }
    }
}
