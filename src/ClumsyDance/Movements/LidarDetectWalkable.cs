/*
 * Builds a short-lived, degree-by-degree memory of obstacle distances ahead of the car from one
 * lidar, picks the widest clear opening and turns it into a smoothed steering target, then draws
 * it on a painter. GetWalkable keeps all its state in static fields, so results depend on how
 * often it is called: a gap of more than one second wipes the memory. LRWheelOdometryCalculator is
 * a stepwise movement that turns two wheel displacements into a translation and rotation. It adds
 * that to a running pose, which it draws and logs on each step.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib;
using ClumsyCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.IO;

using Vec3 = System.Tuple<double, double, double>;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class LidarDetectWalkable
    {
        /// <summary>
        /// Starts two seconds in the past so the very first call takes the reset branch.
        /// </summary>
        private static DateTime _lastInvoke = DateTime.Now - TimeSpan.FromSeconds(2);
        /// <summary>
        /// Slot i holds the smoothed obstacle distance at bearing i-90 degrees in car coordinates,
        /// so slot 0 is -90, slot 90 is straight ahead and slot 180 is +90.
        /// </summary>
        private static float[] _radar = Enumerable.Repeat(999999.0f, 181).ToArray();
        /// <summary>
        /// Time each slot last received a lidar hit; used to age out slots that stop being seen.
        /// </summary>
        private static DateTime[] _radarTime = Enumerable.Repeat(DateTime.Now, 181).ToArray();
        /// <summary>
        /// Smoothed target point in car coordinates, starting 5000 straight ahead (slot 90
        /// direction).
        /// </summary>
        private static Vector2 _dst = new Vector2(5000.0f, 0.0f);

        /// <summary>
        /// Returns null when no acceptable opening exists, otherwise the segment from the car to the
        /// side-shifted target, in car coordinates; safetyDist
        /// is the clearance a slot needs to count as open, and the margins are the lateral
        /// half-widths of the corridor checked beside the car.
        /// </summary>
        public static LineSegment GetWalkable(string lidarName, float safetyDist, float leftMargin = 1000.0f, float rightMargin = 1000.0f, Painter painter = null)
        {
            #region timeout check
            // After more than a second without a call the remembered distances are stale, so the
            // memory and target start over.
            if ((DateTime.Now - _lastInvoke).TotalSeconds > 1)
            {
                _radar = Enumerable.Repeat(999999.0f, 181).ToArray();
                _radarTime = Enumerable.Repeat(DateTime.Now, 181).ToArray();
                _dst = new Vector2(5000.0f, 0.0f);
            }
            _lastInvoke = DateTime.Now;
            #endregion

            if (painter != null) painter.Clear();

            Lidar2D lidar = Configuration.conf.layout.FindByName<Lidar2D>(lidarName);
            // The car pose is only used to place drawings in map coordinates.
            var carLocation = DetourInterface.lastLocation;

            #region calculate lidar position
            Vec3 lidarInCarCoord = LessMath.Transform2D(Tuple.Create(0.0, 0.0, 0.0), Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0));
            #endregion

            var lidarPoints = (lidar.getStatus() as Lidar2DStat).lastFrame.ToList();
            List<Vector2> frontPoints = new List<Vector2>();
            lidarPoints.ForEach((LidarPoint2D p) =>
            {
                var lidarPointInCarCoord = LessMath.Transform2D(lidarInCarCoord, Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));
                var r = Math.Atan2(lidarPointInCarCoord.Item2, lidarPointInCarCoord.Item1);
                // Keeps points whose bearing lies in [-90, 90] degrees, i.e. with non-negative
                // forward X, which keeps the slot index below within 0..180.
                if (-Math.PI / 2 <= r && r <= Math.PI / 2)
                {
                    frontPoints.Add(new Vector2(
                        (float)lidarPointInCarCoord.Item1,
                        (float)lidarPointInCarCoord.Item2));
                }
            });
            frontPoints.ForEach((Vector2 p)=> {
                // Example: a point at (1000, 1000) has bearing 45 degrees and lands in slot 135.
                int dirIndex = (int)Math.Round(Math.Atan2(p.Y, p.X) / Math.PI * 180) + 90;
                _radarTime[dirIndex] = DateTime.Now;
                float dist = p.Length();
                // A nearer reading replaces the slot at once, while a farther one moves it only
                // 0.1% toward the reading, so obstacles appear fast and clear slowly; e.g. 1000
                // with a 3000 reading becomes 1002.
                if (dist < _radar[dirIndex])
                {
                    _radar[dirIndex] = dist;
                }
                else
                {
                    var damper = 0.999f;
                    _radar[dirIndex] = _radar[dirIndex] * damper + (1 - damper) * dist;
                }
            });

            var now = DateTime.Now;
            for (int dir = 0; dir <= 180; dir++)
            {
                // Slots not hit for over 0.3 s grow 1% per call (2000 becomes 2020), so vanished
                // obstacles fade out, with a cap at 99999.
                if ((now - _radarTime[dir]).TotalSeconds > 0.3)
                {
                    _radar[dir] *= 1.01f;
                    _radar[dir] = Math.Min(99999.0f, _radar[dir]);
                }
            }

            #region max subarr
            // Finds the longest contiguous run of slots above safetyDist; l and r stay -1 if there
            // is none.
            int tmpl = -1, tmpr = -1, l = -1, r = -1, maxlength = -1;

            for (int i = 0; i <= 180; i++)
            {
                if (_radar[i] > safetyDist)
                {
                    if (tmpl == -1) tmpl = i;
                    tmpr = i;
                }
                // A run closes on a blocked slot or when it reaches slot 180, so an opening
                // touching the edge counts; a later run must be strictly longer to win, so ties
                // keep the lower indices.
                if (_radar[i] <= safetyDist || tmpr == 180)
                {
                    if (tmpr != -1 && tmpr - tmpl + 1 > maxlength)
                    {
                        maxlength = tmpr - tmpl + 1;
                        l = tmpl;
                        r = tmpr;
                    }
                    tmpl = tmpr = -1;
                }
            }
            #endregion

            #region calculate radar cartisian coords
            // Converts each slot to a car-frame point; slot 90 with distance d gives (d, 0), and
            // positive Y is to the left.
            List<Vector2> radarCartisian = new List<Vector2>();
            for (int i = 0; i <= 180; i++)
            {
                var radarX = _radar[i] * Math.Cos((i - 90) / 180.0f * Math.PI);
                var radarY = _radar[i] * Math.Sin((i - 90) / 180.0f * Math.PI);
                radarCartisian.Add(new Vector2((float)radarX, (float)radarY));
            }
            #endregion
            if (painter != null)
            {
                #region draw lines
                // Corridor edges run from the car to 5000 ahead at Y = +leftMargin and Y =
                // -rightMargin.
                Vec3 leftLineP1 = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(0.0, (double)leftMargin, 0.0));
                Vec3 leftLineP2 = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(5000.0, (double)leftMargin, 0.0));
                Vec3 rightLineP1 = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(0.0, (double)-rightMargin, 0.0));
                Vec3 rightLineP2 = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(5000.0, (double)-rightMargin, 0.0));
                painter.Add(new Painter.Line()
                {
                    color = System.Drawing.Color.Brown,
                    xy = new ClumsyCore.Sensors.float2[] {
                        new ClumsyCore.Sensors.float2 { x = (float)leftLineP1.Item1, y = (float)leftLineP1.Item2 },
                        new ClumsyCore.Sensors.float2 { x = (float)leftLineP2.Item1, y = (float)leftLineP2.Item2 },
                        new ClumsyCore.Sensors.float2 { x = (float)rightLineP2.Item1, y = (float)rightLineP2.Item2 },
                        new ClumsyCore.Sensors.float2 { x = (float)rightLineP1.Item1, y = (float)rightLineP1.Item2 }
                  } });
                frontPoints.ForEach((Vector2 p)=> { 
                    var tp= LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(p.X + 0.0, p.Y + 0.0, 0.0));
                    painter.Add(new ClumsyCore.DTools.Painter.Dot() { color = System.Drawing.Color.DarkGray, x = (float)tp.Item1, y = (float)tp.Item2 });
                });
                // Blue dots are smoothed distances, orange-red dots at 3000 mark clear slots, and
                // yellow-green dots at 2500 mark slots inside the chosen opening.
                for (int i = 0; i < radarCartisian.Count; i++)
                {
                    double tx = radarCartisian[i].X, ty = radarCartisian[i].Y;
                    var movedRadarPt = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(tx, ty, 0.0));
                    painter.Add(new Painter.Dot() { color = System.Drawing.Color.DeepSkyBlue, x = (float)movedRadarPt.Item1, y = (float)movedRadarPt.Item2 });
                    if (_radar[i] > safetyDist)
                    {
                        tx = 3000 * Math.Cos((i - 90) / 180.0f * Math.PI);
                        ty = 3000 * Math.Sin((i - 90) / 180.0f * Math.PI);
                        movedRadarPt = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(tx, ty, 0.0));
                        painter.Add(new Painter.Dot() { color = System.Drawing.Color.OrangeRed, x = (float)movedRadarPt.Item1, y = (float)movedRadarPt.Item2 });
                        if (l <= i && i <= r)
                        {
                            tx = 2500 * Math.Cos((i - 90) / 180.0f * Math.PI);
                            ty = 2500 * Math.Sin((i - 90) / 180.0f * Math.PI);
                            movedRadarPt = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(tx, ty, 0.0));
                            painter.Add(new Painter.Dot() { color = System.Drawing.Color.GreenYellow, x = (float)movedRadarPt.Item1, y = (float)movedRadarPt.Item2 });
                        }
                    }
                }
                #endregion
            }
            // Requires at least 10 slots (about 10 degrees); with no run, l = r = -1 gives width
            // 1, so that also returns null.
            if (r - l + 1 < 10)
            {
                Console.WriteLine("Walkable too narrow!!!");
                return null;
            }

            // Midpoint by integer division, e.g. l = 30, r = 100 gives 65.
            var dstDir = (l + r) / 2;
            var dstColor = Color.Cyan;

            #region diversion
            // An opening reaching more than 9 degrees past straight ahead on both sides means go
            // straight. An opening entirely on one side is rejected. One that only just touches
            // slot 90 keeps its midpoint.
            if (l < 90 - 9 && r > 90 + 9)
            {
                dstDir = 90;
                dstColor = Color.DeepPink;
            }
            else if ((l < 90 && r < 90) || (l > 90 && r > 90))
            {
                return null;
            }
            #endregion

            // Nearest lateral distance of left-side smoothed points within 5000 ahead; cutRight is
            // the same for the right side.
            var cutLeft = Math.Abs(radarCartisian.Where(p => p.Y > 0 && p.X < 5000).Min(p => p.Y));
            var cutRight = Math.Abs(radarCartisian.Where(p => p.Y < 0 && p.X < 5000).Max(p => p.Y));
            float intrude = 0.0f;


            if (cutLeft < leftMargin && cutRight < rightMargin)
            {
                Console.WriteLine("both sides blocked");
                return null;
            }
            else
            {
                // At most one branch applies here, since both-blocked returned above. A left
                // intrusion gives a negative (rightward) shift and a right one a positive shift,
                // each capped at a third of its margin: leftMargin 1000 with cutLeft 600 gives
                // -400, clamped to -333.3.
                if (cutLeft < leftMargin)
                    intrude = Math.Max(cutLeft - leftMargin, -leftMargin / 3);
                if (cutRight < rightMargin)
                    intrude = Math.Min(rightMargin - cutRight, rightMargin / 3);
            }
            Console.WriteLine($"cutLeft:{cutLeft}|intrude:{intrude}");

            // Moves the target 5% of the way toward the point 5000 along dstDir; from (5000, 0)
            // toward slot 120 (4330, 2500) it becomes about (4966.5, 125).
            _dst = _dst * 0.95f + 0.05f * new Vector2(5000 * (float)Math.Cos((dstDir - 90) / 180.0f * Math.PI), 5000 * (float)Math.Sin((dstDir - 90) / 180.0f * Math.PI));
            // The side offset is tripled and applied only to this copy, so it does not build up in
            // _dst across calls.
            var fd = _dst + new Vector2(0.0f, intrude * 3);
            if (painter != null)
            {
                var oldDst = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(_dst.X + 0.0, _dst.Y + 0.0, 0.0));
                var newDst = LessMath.Transform2D(Tuple.Create(carLocation.x, carLocation.y, carLocation.th), Tuple.Create(fd.X + 0.0, fd.Y + 0.0, 0.0));
                // Line from car to smoothed target in cyan, or deep pink when heading straight; a
                // gold line shows the side-shifted target.
                painter.Add(new ClumsyCore.DTools.Painter.Line()
                {
                    color = dstColor,
                    xy = new ClumsyCore.Sensors.float2[] {
                        new ClumsyCore.Sensors.float2 { x = (float)carLocation.x, y = (float)carLocation.y },
                        new ClumsyCore.Sensors.float2 { x = (float)oldDst.Item1, y = (float)oldDst.Item2 }
                    }
                });
                if (intrude != 0)
                {
                    painter.Add(new ClumsyCore.DTools.Painter.Line()
                    {
                        color = Color.Gold,
                        xy = new ClumsyCore.Sensors.float2[] {
                        new ClumsyCore.Sensors.float2 { x = (float)oldDst.Item1, y = (float)oldDst.Item2 },
                        new ClumsyCore.Sensors.float2 { x = (float)newDst.Item1, y = (float)newDst.Item2 }
                    }
                    });
                }
            }

            return new LineSegment(Vector2.Zero, fd);
        }

    }




    /// <summary>
    /// Each step of Get composes the latest wheel displacements into currentPos and yields true.
    /// </summary>
    public class LRWheelOdometryCalculator : ClumsyCore.Pilot.MovementDefinition
    {
        /// <summary>
        /// Displacement of the first two layout wheels for the current step, set from outside
        /// before each step.
        /// </summary>
        public Vector2[] WheelDetal = new Vector2[2];
        /// <summary>
        /// Number of equal sub-steps per step, and the length of the kept history.
        /// </summary>
        public int interpN = 1;

        public float detalXLinearFac = 1.0f;
        public float detalYLinearFac = 1.0f;
        public float detalThFac = 1.0f;

        /// <summary>
        /// Rolling histories of sub-step translations and rotations, trimmed to interpN entries.
        /// </summary>
        private List<Vector2> detalXYs = new List<Vector2>();
        private List<float> detalRads = new List<float>();

        private Tuple<float, float, float> currentPos = new Tuple<float, float, float>(0,0,0);

        public override IEnumerable<bool> Get()
        {
            var painter = UI.GetPainter("painter");

            while (true)
            {
                var chassisWheel = Configuration.conf.layout.components.OfType<ClumsyCore.LayoutDefinition.Wheel>().ToList();
                var ddetal = new Vector2[chassisWheel.Count()];
                for (int i = 0; i < WheelDetal.Length; i++) ddetal[i] = new Vector2(WheelDetal[i].X / interpN, WheelDetal[i].Y / interpN);
                var distance = new float[chassisWheel.Count()];
                // ddetal and distance do not change inside this loop, so each pass appends the
                // same pair and the histories end up holding interpN copies of this step's result.
                for (int yi = 0; yi < interpN; yi++)
                {
                    for (int i = 0; i < chassisWheel.Count(); i++) {
                        // Distance of each wheel from the car origin, used as its lever arm.
                        distance[i] = (float)Math.Sqrt(chassisWheel[i].x * chassisWheel[i].x + chassisWheel[i].y * chassisWheel[i].y);
                    }

                    // Translation is the distance-weighted mean of the two displacements; with
                    // equal distances, (10, 0) and (20, 0) give (15, 0).
                    Vector2 detalXY = (ddetal[0] * distance[0] + ddetal[1] * distance[1]) / (distance[0] + distance[1]);
                    var v1 = ddetal[0] - detalXY;
                    // Unit vector along the axle from wheel 1 to wheel 0.
                    Vector2 wd = Vector2.Normalize(new Vector2(chassisWheel[0].x, chassisWheel[0].y) - new Vector2(chassisWheel[1].x, chassisWheel[1].y));

                    // Dropping the axle-direction part leaves wheel 0's motion around the centre;
                    // its length over the lever arm approximates the turn. For wheels at (0, 300)
                    // and (0, -300) with v1 = (-5, 0) this gives 5/300, about 0.0167 rad, which is
                    // never negative.
                    var v2 = v1 - Vector2.Dot(v1, wd) * wd;
                    float detalRad = v2.Length() / distance[0];

                    detalXYs.Add(detalXY);
                    detalRads.Add(detalRad);

                    if (detalXYs.Count > interpN) detalXYs.RemoveAt(0);
                    if (detalRads.Count > interpN) detalRads.RemoveAt(0);
                }

                
                // Most frequent value in each history; OrderByDescending is stable, so ties fall
                // to the earliest group.
                var modeXY = (from x in detalXYs group x by x into g let count = g.Count() orderby count descending select g.Key).First();
                var modeRad = (from x in detalRads group x by x into g let count = g.Count() orderby count descending select g.Key).First();

                // Supplies the turn direction that the rotation length lacks: negative when wheel
                // 0 moved farther in X than wheel 1.
                int sign = (WheelDetal[0].X > WheelDetal[1].X) ? -1 : 1;

                // Marks the pose as it was before this step's update.
                painter.DrawDot(System.Drawing.Color.Chartreuse, currentPos.Item1, currentPos.Item2, 1);

                // Y is negated, and the rotation is scaled and converted to degrees before being
                // composed onto the pose.
                currentPos = LessMath.Transform2D(currentPos, Tuple.Create(modeXY.X * detalXLinearFac, -modeXY.Y * detalYLinearFac, (float)(modeRad * detalThFac * sign * 180 / Math.PI)));

                DLog.Log($"curX:{currentPos.Item1},curY:{currentPos.Item2},curTh:{currentPos.Item3}, curPos");

                // The loop never ends on its own; the caller decides how often steps run.
                yield return true;
            }
        }


    }

}
