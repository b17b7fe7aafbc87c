/*
 * Drives the cart through a row of shelf legs using the front lidar, then ramps it to a stop. Each
 * step of Get reads the latest scan and keeps, for each slot ahead, the leg point nearest the
 * centre on each side. It then overlays both rows onto their midline and fits a line with
 * CalcLine. The cart steers toward a lookahead point on that line at a fixed speed for
 * inshelfMillis, then slows linearly over deaccMillis. Get is an iterator: it sends one wheel
 * command per step, and the caller advances it by enumerating.
 */
using ClumsyCore.Pilot;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using static ClumsyCore.DTools.Painter;
using static ClumsyCore.Utilities.LessMath;
using DT = ClumsyCore.DTools;
using System.Drawing;
using ClumsyCore.Interfaces;
using ClumsyDance.Legacy;
using static ClumsyDance.Legacy.LidarDetectTray;
using ClumsyCore;

namespace ClumsyDance.ClumsyDance.Movements
{
    public class KivaFollowShelfOfManyLegs : MovementDefinition
    {
        public float initSpeed = 800;
        public float inShelfSpeed = 300;
        public float stopDist = 500;
        /// <summary>
        /// Lengths are in scan-point units. Legs are searched for between 0.3 and 0.7 of width on
        /// each side of the cart's axis; with width 1150 that band runs from 345 to 805.
        /// </summary>
        public float width = 1150;
        public float lookahead = 500;
        /// <summary>
        /// Points are binned by forward distance into slots of resolution length, skipping the
        /// first startingSlot bins. With 50, 10 and 20, slot 0 holds distances that round to 500
        /// and slot 19 holds distances that round to 1450.
        /// </summary>
        public float resolution = 50;
        public int slots = 20;
        /// <summary>
        /// Steering gain: the lookahead bearing in radians times dfac is subtracted from the first
        /// wheel speed and added to the second.
        /// </summary>
        public float dfac = 10;
        public int inshelfMillis = 1000;
        public int deaccMillis = 500;
        public int startingSlot = 10;



        (double dirX, double dirY, float meanX, float meanY,
            double normalX, double normalY, double offset) CalcLine(IEnumerable<float2> tls)
        {


            // Total least-squares fit. A, B and C form the points' covariance matrix, sol1/2 is
            // its larger eigenvalue, and (dirX, dirY) is its eigenvector, the line direction.
            // (normalX, normalY) is a unit normal and offset puts the mean on the line, with
            // normalX*x + normalY*y + offset = 0. For example, points (0,0) and (2,0) give
            // direction (1,0), normal (0,-1) and offset 0, which is the line y = 0. An empty input
            // makes Average throw.
            var tls2 = tls as float2[] ?? tls.ToArray();
            var xx = tls2.Average(f => f.x);
            var yy = tls2.Average(f => f.y);
            var xx2 = tls2.Average(f => f.x * f.x);
            var xyy = tls2.Average(f => f.x * f.y);
            var yy2 = tls2.Average(f => f.y * f.y);

            var A = xx2 - xx * xx;
            var B = xyy - xx * yy;
            var C = yy2 - yy * yy;
            var er = Math.Sqrt((A - C) * (A - C) + 4 * B * B);
            var sol1 = A + C + er;
            var sol2 = A + C - er;

            double dirX, dirY;
            // Taking the row with the larger entry keeps the vector away from zero. When A > C and
            // B is 0, the first row would give (0, 0).
            if (Math.Abs(A - sol1 / 2) > Math.Abs(C - sol1 / 2))
            {
                dirY = sol1 / 2 - A;
                dirX = B;
            }
            else
            {
                dirY = B;
                dirX = sol1 / 2 - C;
            }
            var rl = Math.Sqrt(dirX * dirX + dirY * dirY);
            // Points that all coincide, as one leg point a side overlaid on the midline, give no
            // direction; the line then runs along the cart's axis through them.
            if (rl == 0) { dirX = 1; rl = 1; }
            dirX = dirX / rl;
            dirY = dirY / rl;

            var normalX = dirY;
            var normalY = -dirX;
            var offset = dirX * yy - dirY * xx;
            return (dirX, dirY, xx, yy, normalX, normalY, offset);
        }

        /// <summary>
        /// Sets the shared blob-detection parameters and clears all painters before the first step.
        /// The front lidar's mounting pose brings scan points into the cart frame.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            LidarDetectTray.blobDist = 100;
            LidarDetectTray.BlobPtCount = 3;
            UI.ClearAllPainters();
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");
            var lidarPos = Tuple.Create(lidar.x + 0.0, lidar.y + 0.0, lidar.th + 0.0);

            DateTime t0 = DateTime.Now;
            var painter = UI.getPainter("debug-move");
            while (true)
            {
                #region find slots and alignment errors
                var locPos = DetourInterface.lastLocation;
                var frame = (lidar.getStatus() as Lidar2DStat).lastFrame;
                var dataPts = frame.ToList();
                painter.Clear();

                // For each slot, upper keeps the point with the smallest y in the positive band
                // and lower keeps the point with the largest y in the negative band, which is the
                // inner edge of each leg row.
                var upper = new float2?[this.slots];
                var lower = new float2?[this.slots];
                foreach (var dp in dataPts)
                {
                    // dpgpos is the point in the cart frame and is used for binning and fitting.
                    // dpuiloc is carried on through the localized pose for drawing only.
                    var dpgpos = Transform2D(lidarPos, Tuple.Create(dp.x + 0.0, dp.y + 0.0, 0.0));
                    var dpuiloc = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), dpgpos);
                    painter.Add(new Dot() { color = Color.Gray, size = 1, x = (float)dpuiloc.Item1, y = (float)dpuiloc.Item2 });
                    //slot2d

                    var islot = (int)(Math.Round(dpgpos.Item1 / this.resolution) - startingSlot);
                    if (islot >= 0 && islot < this.slots)
                    {
                        if (dpgpos.Item2 > this.width * 0.3 && dpgpos.Item2 < this.width * 0.7f)
                        {
                            if (!upper[islot].HasValue || upper[islot].Value.y > dpgpos.Item2)
                                upper[islot] = new float2() { x = (float)dpgpos.Item1, y = (float)dpgpos.Item2 };
                        }
                        if (dpgpos.Item2 < -this.width * 0.3 && dpgpos.Item2 > -this.width * 0.7f)
                        {
                            if (!lower[islot].HasValue || lower[islot].Value.y < dpgpos.Item2)
                                lower[islot] = new float2() { x = (float)dpgpos.Item1, y = (float)dpgpos.Item2 };
                        }
                    }
                }
                Console.WriteLine(
                "upper=" + string.Join(",", Enumerable.Range(0, this.slots).Where(i => upper[i].HasValue))
                );
                Console.WriteLine(
                "lower=" + string.Join(",", Enumerable.Range(0, this.slots).Where(i => lower[i].HasValue))
                );
                for (int i = 0; i < this.slots; ++i)
                {
                    if (!upper[i].HasValue) continue;
                    var dp = upper[i].Value;
                    var dpgpos = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(dp.x + 0.0, dp.y + 0.0, 0.0));
                    painter.Add(new Dot() { color = Color.Red, size = 1, x = (float)dpgpos.Item1, y = (float)dpgpos.Item2 });
                }

                for (int i = 0; i < this.slots; ++i)
                {
                    if (!lower[i].HasValue) continue;
                    var dp = lower[i].Value;
                    var dpgpos = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(dp.x + 0.0, dp.y + 0.0, 0.0));
                    painter.Add(new Dot() { color = Color.Green, size = 1, x = (float)dpgpos.Item1, y = (float)dpgpos.Item2 });
                }

                // Each band needs at least one point in this scan for a centre line. Without one,
                // as at the shelf end or a gap between legs, the last command stands for this step.
                if (!upper.Any(p => p.HasValue) || !lower.Any(p => p.HasValue))
                {
                    if ((DateTime.Now - t0).TotalMilliseconds >= inshelfMillis) break;
                    yield return true;
                    continue;
                }
                var upperX = upper.Where(p => p.HasValue).Average(p => p.Value.x);
                var upperY = upper.Where(p => p.HasValue).Average(p => p.Value.y);
                var lowerX = lower.Where(p => p.HasValue).Average(p => p.Value.x);
                var lowerY = lower.Where(p => p.HasValue).Average(p => p.Value.y);
                var upperCenter = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(upperX + 0.0, upperY + 0.0, 0.0));
                painter.Add(new Dot() { color = Color.Red, size = 3, x = (float)upperCenter.Item1, y = (float)upperCenter.Item2 });
                var lowerCenter = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(lowerX + 0.0, lowerY + 0.0, 0.0));
                painter.Add(new Dot() { color = Color.Green, size = 3, x = (float)lowerCenter.Item1, y = (float)lowerCenter.Item2 });

                // Each side is shifted by the gap between its own mean and the midpoint of both
                // means, so the two rows fall onto the centre line. For example, means at y 500
                // and -520 put the midpoint at -10, so an upper point at y 510 moves to 0.
                var visiblePoints = upper.Where(p => p.HasValue)
                    .Select(p => new float2() { x = p.Value.x - upperX + (upperX + lowerX) / 2, y = p.Value.y - upperY + (upperY + lowerY) / 2 })
                    .Concat(lower.Where(p => p.HasValue)
                        .Select(p => new float2() { x = p.Value.x - lowerX + (upperX + lowerX) / 2, y = p.Value.y - lowerY + (upperY + lowerY) / 2 }))
                    .ToArray();
                var para = CalcLine(visiblePoints);
                var paraX = para.dirX;
                var paraY = para.dirY;
                for (int j = 0; j < visiblePoints.Length; ++j)
                {
                    var p = visiblePoints[j];
                    var loc = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(p.x + 0.0, p.y + 0.0, 0.0));
                    painter.Add(new Dot() { color = Color.Yellow, size = 1, x = (float)loc.Item1, y = (float)loc.Item2 });
                }



                // denom is 1 because CalcLine returns a unit normal. (px, py) is the foot of the
                // perpendicular from the cart origin to the centre line, and (lx, ly) lies
                // lookahead further along the line's direction.
                var denom = para.normalX * para.normalX + para.normalY * para.normalY;
                var px = -para.offset * para.normalX / denom;
                var py = -para.offset * para.normalY / denom;
                var lx = px + paraX * lookahead;
                var ly = py + paraY * lookahead;
                var l1 = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(px - paraX * 1000 + 0.0, py - paraY * 1000 + 0.0, 0.0));
                var l2 = Transform2D(Tuple.Create(locPos.x, locPos.y, locPos.th), Tuple.Create(lx + paraX * 1000 + 0.0, ly + paraY * 1000 + 0.0, 0.0));
                painter.DrawLine(Color.Yellow, (float)l1.Item1, (float)l1.Item2, (float)l2.Item1, (float)l2.Item2);

                Console.WriteLine($"-px={px},  py={py}, lkx={lx}, lky={ly}");

                #endregion

                //move
                var ang = Math.Atan2(ly, lx);
                var v = inShelfSpeed;
                // A target at a positive bearing slows the first wheel and speeds up the second.
                // For example, ang 0.1 with dfac 10 gives 299 and 301.
                G.lrDriver.MoveCart((float)(v - ang * dfac), (float)(v + ang * dfac));
                // The time check comes after the command, so the last command is sent but not
                // yielded. Time is counted from the start of Get, not per step.
                if ((DateTime.Now - t0).TotalMilliseconds >= inshelfMillis) break;
                yield return true;
            }
            Console.WriteLine("straight go done");
            #region decel and ending
            t0 = DateTime.Now;
            while (true)
            {
                var tp = (DateTime.Now - t0).TotalMilliseconds;
                // Speed falls linearly from inShelfSpeed to 0; for example, it is 150 at 250 of
                // 500 ms. Because the step yields before the exit check, the final step always
                // sends zero.
                var v = Math.Max(0, 1 - tp / deaccMillis);
                G.lrDriver.MoveCart((float)(inShelfSpeed * v), (float)(inShelfSpeed * v));
                yield return true;
                if (tp > deaccMillis) break;
            }

            Console.WriteLine("Done");

            #endregion
        }
    }
}
