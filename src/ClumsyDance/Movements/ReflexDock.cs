/*
 * Docks the robot using the reflective markers in the front lidar's latest capture, in two phases
 * run by one iterator that issues one drive command per step. Phase one picks two marker points,
 * fits a line through the markers near them with FitLine, and steers toward a point offset from
 * that line until the perpendicular distance drops below stage2Dist. Phase two keeps markers near the
 * expected lateral offset, steers on the one with the smallest x and slows toward target. All
 * commands go through moveFunc, which carries the ramped speed in v across both phases.
 */
using ClumsyCore;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClumsyDance.ClumsyDance.Movements
{
    /// <summary>
    /// Holds the dock routine and the line fit it uses; it has no instance state.
    /// </summary>
    public class ReflexDock
    {
        /// <summary>
        /// Holds the current ramped forward speed; because the nested functions capture this local,
        /// writes made by moveFunc persist across every step of both phases.
        /// </summary>
        private struct V
        {
            public double enterSpeed;
        };

        //dist: approx distance between center of tag and lidar
        public static void Dock(float dockSign=1, float dist=640, float mirrorFactor=0.1f, float lookahead=500, float factor=0.18f, float factor2=0.5f, float maxTurn=10, float baseSpeed=200, float thresAcc=10, float stage2Dist=1500, float target=0, float finDist=800, float reflexClearance=5000, float ph2Bias=30
            )
        {
            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");
            // The status is read again through lastCapture on each step, so every iteration sees
            // the newest marker list.
            var lstat = (Lidar2DStat)lidar.getStatus();
            // Ranks markers by x minus the signed y, so the two lowest are those furthest toward
            // negative x and toward the side given by dockSign.
            float sortFunc(float2 p) { return p.x - dockSign * p.y; }
            float sortFunc2(float2 p) { return dockSign * p.y; }
            // Keeps markers whose signed y lies within 500 of -(dist + ph2Bias) and whose x is
            // above -reflexClearance; with the defaults, that is signed y between -1170 and -170
            // and x above -5000.
            bool pickFunc(float2 p) { return Math.Abs(dockSign * p.y + dist + ph2Bias) < 500 && p.x > -reflexClearance; }

            V v = new V();

            void moveFunc(double diff, double speed)
            {
                // Moves enterSpeed toward the requested speed by at most thresAcc per call; from 0
                // toward 200 with thresAcc 10, it takes 20 calls, and a stop request slows down
                // the same way. Only the speed is ramped; diff applies at once.
                v.enterSpeed -= Math.Sign(v.enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(v.enterSpeed - speed));
                speed = v.enterSpeed;
                G.lrDriver.MoveCart((float)(int)(-diff + speed), (float)(int)(diff + speed));
            }

            IEnumerable<bool> exec()
            {
                v.enterSpeed = 0;
                // A lastD of -1 means no distance has been accepted yet, so the jump check is
                // skipped on the first good reading.
                int lastD = -1;
                // lastTs is refreshed only on accepted readings, so more than 10 seconds of
                // missing markers or rejected jumps in a row raises an exception.
                var lastTs = DateTime.Now;
                while (true)
                {
                    var ls = lstat.lastCapture.reflexLs;

                    if (ls.Length < 2)
                    {
                        moveFunc(0, 0);
                        if (lastTs.AddSeconds(10) < DateTime.Now)
                        {
                            Console.WriteLine("continous 10 seconds bad, failed");
                            throw new Exception("failed");
                        }
                        yield return true;
                        continue;
                    }
                    //phase 1
                    var d = ls.OrderBy(sortFunc).Take(2).ToArray();
                    // These are the coefficients of the line A x + B y + C = 0 through the two
                    // picked points. Both points lie on it, so FitLine always gets at least two
                    // points.
                    float A = d[0].y - d[1].y, B = d[1].x - d[0].x, C = d[0].x * d[1].y - d[0].y * d[1].x;
                    var line = FitLine(ls.Where(p => Math.Abs(p.x * A + p.y * B + C) / Math.Sqrt(A * A + B * B) < 300).ToArray());
                    var p1 = d.OrderByDescending(sortFunc2).First();
                    // FitLine returns the fit line's normal; rotating it gives (A1, B1) along the
                    // line, flipped so its y part has the same sign as dockSign.
                    var A1 = line.Item2;
                    var B1 = -line.Item1;
                    if (B1 * dockSign < 0) { B1 = -B1; A1 = -A1; }
                    var len = Math.Sqrt(A1 * A1 + B1 * B1);
                    A1 = (float)(A1 / len); B1 = (float)(B1 / len);
                    //moves p1 with length dist * direction (A1,B1)
                    var op1 = new float2() { x = (float)(p1.x + A1 * dist), y = (float)(p1.y + B1 * dist) };
                    //calculate target
                    //find pertinent point on the line
                    var pertX = A1 * (op1.x * A1 + op1.y * B1) / len;
                    var pertY = B1 * (op1.x * A1 + op1.y * B1) / len;
                    // pert is op1's component along the line direction (len is about 1 here). What
                    // remains is the foot of the perpendicular from the lidar to the marker line,
                    // so d1 is that distance and (toLineX, toLineY) is the unit vector toward the
                    // line.
                    var toLineX = op1.x - pertX;
                    var toLineY = op1.y - pertY;
                    var toLineLen = Math.Sqrt(toLineX * toLineX + toLineY * toLineY);
                    toLineX /= toLineLen; toLineY /= toLineLen;
                    var d1 = toLineX * (op1.x - pertX) + toLineY * (op1.y - pertY);
                    // Scales the along-line offset by 1 + mirrorFactor and moves lookahead toward
                    // the line; with the defaults, that is 10% further along and 500 in.
                    var x0 = pertX * (1 + mirrorFactor) + lookahead * toLineX;
                    var y0 = pertY * (1 + mirrorFactor) + lookahead * toLineY;
                    // A change in d1 of more than 250 from the last accepted reading is treated as
                    // a wrong marker pair; the robot stops without updating lastD or lastTs.
                    if (lastD != -1 && Math.Abs(lastD - d1) > 250)
                    {
                        Console.WriteLine("probably bad reflex pair!");
                        moveFunc(0, 0);
                        if (lastTs.AddSeconds(10) < DateTime.Now)
                        {
                            Console.WriteLine("continous 10 seconds bad, failed");
                            throw new Exception("failed");
                        }
                        yield return true;
                        continue;
                    }
                    lastTs = DateTime.Now;
                    if (d1 < stage2Dist)
                    {
                        Console.WriteLine("Phase 1 complete");
                        break;
                    }
                    lastD = (int)d1;
                    //move towards lookahead
                    var deg = Math.Atan2(-y0, -x0);
                    deg = deg * 180 / Math.PI;
                    var m = Math.Sign(deg) * Math.Min(Math.Abs(deg * factor), maxTurn);
                    Console.WriteLine($"P1:M:{m}, {baseSpeed}, d:{d1}");
                    moveFunc(m, baseSpeed);
                    yield return true;
                }

                // missCount counts every empty step and is never reset, so 500 misses in total end
                // the docking without an exception.
                int missCount = 0;
                while (true)
                {
                    var ls = lstat.lastCapture.reflexLs.Where(pickFunc).OrderBy(p => p.x);
                    if (!ls.Any())
                    {
                        missCount++;
                        if (missCount == 500)
                        {
                            Console.WriteLine("no reflex found");
                            yield break;
                        }
                        moveFunc(0, 0);
                        yield return true;
                        continue;
                    }
                    var p1 = ls.First();
                    // Steers on this marker's lateral error from the expected signed offset -(dist
                    // + ph2Bias), scaled by factor2.
                    var deg = Math.Atan2(-(dockSign * p1.y + dist + ph2Bias), -p1.x);
                    deg = deg * 180 / Math.PI;
                    var m = Math.Sign(deg) * Math.Min(Math.Abs(deg * factor2), maxTurn);
                    Console.WriteLine($"P2:{m}, reflex:{p1.x}");
                    // The final moveFunc(0, 0) lowers the speed by at most thresAcc.
                    if (p1.x > -target)
                    {
                        moveFunc(0, 0);
                        Console.WriteLine($"Phase 2 complete, done");
                        yield break;
                    }
                    else if (p1.x > -target - finDist)
                    {
                        // Inside finDist, speed follows the remaining distance to the power 0.7;
                        // with target 0, finDist 800 and x at -400, this gives 0.5^0.7 ≈ 0.62,
                        // about 123 of 200, still subject to the ramp.
                        var movement2 = Math.Pow(Math.Max(0, -target - p1.x) / finDist, 0.7) * baseSpeed;
                        moveFunc(m, movement2);
                    }
                    else
                        moveFunc(m, baseSpeed);
                    yield return true;
                    continue;
                }
            }


            // exec runs only as WaitDriveTask enumerates it; each yield follows one drive command.
            DriveTask.WaitDriveTask(exec());
        }

        /// <summary>
        /// Fits a line through the points' mean along the main eigenvector of their covariance and
        /// returns it as Item1 x + Item2 y + Item3 = 0. An empty array makes k zero and every
        /// result NaN.
        /// </summary>
        internal static Tuple<double, double, double> FitLine(float2[] c_list)
        {

            double m_x = 0;
            double m_y = 0;
            double sxx = 0;
            double syy = 0;
            double sxy = 0;
            double k = 0;
            /* arthimetic mean, variance, covariance 
             * Using 1 as weight, for each point's weight so the unit vector can still be derived
             */
            for (int i = 0; i < c_list.Length; i++)
            {
                int w = 1;
                m_x += w* c_list[i].x;
                m_y += w * c_list[i].y;
                sxx += w * c_list[i].x * c_list[i].x;
                syy += w * c_list[i].y * c_list[i].y;
                sxy += w * c_list[i].x * c_list[i].y;
                k += w;
            }
            m_x /= k;
            m_y /= k;
            sxx /= k;
            syy /= k;
            sxy /= k;

            /* k_1 = sigma_x^2
             * k_2 = sigma_y^2
             */
            var k_1 = sxx - m_x * m_x;
            var c_xy = sxy - m_x * m_y;
            var k_2 = syy - m_y * m_y;
            //from eigenvalue equation det(A-lamdaI) = 0
            var delta = Math.Sqrt((k_1 - k_2) * (k_1 - k_2) + 4 * c_xy * c_xy);
            var k_max = k_1 + k_2 + delta;
            var k_min = k_1 + k_2 - delta;
            double l_2;
            double l_1;
            // The eigenvector (l_2, l_1) for the largest eigenvalue k_max/2 is taken from the
            // covariance row with the larger diagonal gap, so it stays nonzero. For points along
            // the x axis, k_2 = 0, c_xy = 0 and k_max/2 = k_1, so the else branch gives (k_1, 0),
            // which normalises to (1, 0).
            if (Math.Abs(k_1 - k_max / 2) > Math.Abs(k_2 - k_max / 2))
            {
                l_1 = k_max / 2 - k_1;
                l_2 = c_xy;
            }
            else
            {
                l_2 = k_max / 2 - k_2;
                l_1 = c_xy;
            }

            var l_len = Math.Sqrt(l_2 * l_2 + l_1 * l_1);
            l_2 /= l_len;
            l_1 /= l_len;

            // Item1 and Item2 form (l_1, -l_2), the normal to the direction (l_2, l_1), and C puts
            // the mean on the line; for the x-axis example, this gives (0, -1, m_y), that is, y =
            // m_y.
            var A = l_1;
            var B = -l_2;
            // d = px * A + py * B + C
            // A px + B py + C = 0;
            var C = l_2 * m_y - l_1 * m_x;

            return Tuple.Create(A, B, C);
        }
    }
}
