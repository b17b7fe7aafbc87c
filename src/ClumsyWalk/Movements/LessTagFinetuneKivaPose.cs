/*
 * Steers a differential-drive vehicle onto a floor tag seen by a downward camera, issuing one
 * wheel command per enumeration step. Get is a coroutine: each yielded true asks the caller to
 * advance it again on the next tick. The first loop drives toward the tag's position in vehicle
 * coordinates until it is within tagPrecision, slowing with distance and with heading error. The
 * second loop rotates in place toward the tag's heading and, on the tenth step with under 1 degree
 * of error, stops the wheels and yields false. Both loops rate-limit their commands per step and
 * subtract a slow running average of the error.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Camera;
using ClumsyDance.Sensors;
using ClumsyDance.ClumsyWalk;
using System;
using System.Collections.Generic;
using Comm = ClumsyCore.G;
using ClumsyCore.Utilities;

namespace ClumsyDance.ClumsyWalk.Movements
{
    public class LessTagFinetuneKivaPose : MovementDefinition
    {
        /// <summary>
        /// Radius around the tag inside which the first loop ends.
        /// </summary>
        public float tagPrecision = 10; //in cm
        /// <summary>
        /// Exponent on distance/20 for speed; e.g. with 0.5 and a distance of 80, (80/20)^0.5 = 2,
        /// so the speed is 2 × tagMoveSpeed = 200 before heading scaling.
        /// </summary>
        public float stoppingPow = 0.5f; // Distance / 20cm -> speed control
        public float tagMoveSpeed = 100; //in cm/s
        /// <summary>
        /// Passed with the heading error to LessMath.gaussmf, which scales the speed down when the
        /// tag is not straight ahead.
        /// </summary>
        public float firstThAccuracy = 1; //in degree
        /// <summary>
        /// Fraction of the running-average error subtracted from the current error in both loops.
        /// </summary>
        public float nfFac = 0.01f;//Notch Filter factor
        /// <summary>
        /// Gain from degrees of error to the wheel-speed difference.
        /// </summary>
        public float dthFac = 10f;
        /// <summary>
        /// Largest change of the turn command in one step.
        /// </summary>
        public float thresRotAcc = 10;
        /// <summary>
        /// Largest change of the forward speed in one step.
        /// </summary>
        public float thresAcc = 10;
        /// <summary>
        /// Clamp on the turn command, applied only in the rotate-in-place loop.
        /// </summary>
        public float maxWSpeed = 100;
        //Using lesstag to locate; -> see cam
        public override IEnumerable<bool> Get()
        {
            LessTag lesstag = Configuration.conf.layout.FindByName<LessTag>("lesstag");
            if (lesstag == null)
                throw new Exception($"No camera {lesstag}");
            LessTag.LessTagStat lstat = (LessTag.LessTagStat)lesstag.getStatus();
            DownCamera cam = Configuration.conf.layout.FindByName<DownCamera>(lesstag.camname);
            int fail = 0;
            double enterSpeed = 0;

            double lastTh = 0;
            double enterRot = 0;


            while (true)
            {
                // A currentID of -1 is treated as "no tag seen" for this step.
                if (lstat.currentID == -1)
                {
                    fail++;
                    yield return true;
                    if (fail >= 5)
                    {
                        Console.WriteLine($"Failed, no lesstag detected");
                        yield break;
                    }
                    continue;
                }
                fail = 0;
                //We are at x, looking at (x,y)
                Tuple<float, float, float> posTag = LessMath.Transform2D(Tuple.Create(cam.x, cam.y, cam.th),//Camera relative to vehicle (0,0)
                    Tuple.Create(lstat.biasX, lstat.biasY, lstat.biasTh));//Tag relative to camera
                //Aim lesstag (x,y)
                double th = (Math.Atan2(posTag.Item2, posTag.Item1) / Math.PI * 180);
                // For example, a tag at (30, 30) gives th = 45 degrees and dist ≈ 42.4.
                double dist = (Math.Sqrt(posTag.Item1 * posTag.Item1 + posTag.Item2 * posTag.Item2));
                //assume (0,0)
                if (dist < tagPrecision)
                {
                    break;
                }
                double speed = Math.Pow(Math.Max(0, dist) / 20, stoppingPow) * tagMoveSpeed;
                //When drive toward 0 deg, Th should ~= 0, otherwise slow down 
                speed *= LessMath.gaussmf(th, firstThAccuracy, 0);
                th -= (nfFac * lastTh);


                double turn = th * dthFac;
                //Simulate Acceleration
                enterRot -= Math.Sign(enterRot - turn) * Math.Min(thresRotAcc, Math.Abs(enterRot - turn));
                turn = enterRot;

                //Simulate Acc
                enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min(thresAcc, Math.Abs(enterSpeed - speed));
                speed = (float)enterSpeed;//Update lastSpeed
                // The turn is split symmetrically as a difference between the two wheel speeds
                // around the forward speed.
                double left = speed + turn;
                double right = speed - turn;

                Comm.lrDriver.MoveCart((float)left, (float)right);
                Console.WriteLine($"l{left:0.00},r{right:0.00},t{turn:0.00}, th={th}, d={dist}, speed={speed}");
                // Exponential moving average with weight 0.04 on the newest value; it feeds the
                // nfFac correction on the next step.
                lastTh = th * 0.04 + 0.96 * lastTh;
                yield return true;
            }
            Console.WriteLine($"caliberation dist done");

            double lastDth = 0;
            int streak = 0;
            enterRot = 0;
            while (true)
            {
                // As in the first loop, five steps in a row with no tag end the movement.
                if (lstat.currentID == -1)
                {
                    fail++;
                    yield return true;
                    if (fail >= 5) { Console.WriteLine($"Failed, no lesstag detected"); yield break; }
                    continue;
                }
                fail = 0;
                //Rotate in place to align Lesstag with cam
                //Aim lesstag (x,y)
                Tuple<float, float, float> posTag = LessMath.Transform2D(Tuple.Create(lesstag.x, lesstag.y, lesstag.th),//Tag relative to cam
                    Tuple.Create(lstat.biasX, lstat.biasY, lstat.biasTh));
                double dth = posTag.Item3;//amend a little turn
                // Wraps the angle into [-180, 180]; e.g. 350 becomes 350 − 1·360 = −10.
                dth -= Math.Round(dth / 360) * 360;
                // Keeps the unfiltered error for the log line.
                double odth = dth;
                if (Math.Abs(dth) < 1d)//Require success for 10 times
                {
                    // streak is not reset when the error grows again, so it counts every step
                    // under 1 degree.
                    streak++;
                    if (streak == 10)
                    {
                        Comm.lrDriver.MoveCart(0, 0);
                        Console.WriteLine($"Turn done");
                        yield return false;
                    }
                }
                dth -= nfFac * lastDth;
                double turn = dth * dthFac;
                //Simulate Acceleration
                enterRot -= Math.Sign(enterRot - turn) * Math.Min(thresRotAcc, Math.Abs(enterRot - turn));
                turn = enterRot;
                if (Math.Abs(turn) > maxWSpeed)
                    turn = Math.Sign(turn) * maxWSpeed;
                double left = turn;
                double right = -turn;


                //Simulate back
                dth = (left - right) / 2 / dthFac;
                // Wheel values are truncated to int here, unlike the float command in the first
                // loop.
                Comm.lrDriver.MoveCart((int)left, (int)right);
                Console.WriteLine($"l{left:0.00},r{right:0.00},t{turn:0.00},odth{odth:0.00}, dth{dth:0.00}");
                lastDth = dth * 0.04 + 0.96 * lastDth;
                yield return true;
            }
        }
    }
}
