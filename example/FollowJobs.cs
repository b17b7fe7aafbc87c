/*
 * Registers jobs that drive the docking and following movements over the frames and print each
 * command they issue. SlotFollowing and TopHatFollowing are stepped by Program.Step, with
 * FrontLidar as the per-frame feed, and report commands through Print. Dock works differently: it
 * installs DriveTask.beforeStep so that ReflexDock.Dock's own loop pulls one frame per step. It
 * records wheel commands whenever G.lrDriver.commands has changed since the last check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.ClumsyDance.Movements;

namespace ClumsyDance.Example
{
    public static class FollowJobs
    {
        public static void Register(Dictionary<string, Action<List<Frame>>> jobs)
        {
            jobs["ReflexDock.Dock"] = frames => Dock(frames);
            jobs["SlotFollowing.ContinousFollow"] = frames => Follow(frames, new SlotFollowing());
            // The list given to Print here is never read again, so this job only prints the moves.
            jobs["TopHatFollowing.Get"] = frames => Program.Step(new TopHatFollowing { lidar2dName = "frontlidar", moveAction = Print(new List<(double, double)>()) }.Get(), frames, FrontLidar);
        }

        static void FrontLidar(Frame f) => Program.FeedLidar2D("frontlidar", f);

        /// <summary>A moveAction that prints each command and keeps it in sent.</summary>
        public static Action<double, double> Print(List<(double, double)> sent) => (th, speed) =>
        {
            // Commands are appended in the order they are sent, and the caller owns the list, so
            // it sees each command as soon as the next line prints it.
            sent.Add((th, speed));
            Console.WriteLine(FormattableString.Invariant($"move {th:0.00} {speed:0.00}"));
        };

        /// <summary>Follows the slots on the frames with moveAction printing; the commands it sent.</summary>
        public static List<(double, double)> Follow(List<Frame> frames, SlotFollowing follow)
        {
            var sent = new List<(double, double)>();
            // This replaces moveAction on the caller's SlotFollowing instance itself.
            follow.moveAction = Print(sent);
            Program.Step(follow.ContinousFollow(), frames, FrontLidar);
            return sent;
        }

        /// <summary>
        /// Docks on the front lidar's frames, one per step of the drive loop; points with z above 0
        /// are its reflective markers. Prints and returns the wheel commands (left, right).
        /// </summary>
        public static List<(double, double)> Dock(List<Frame> frames)
        {
            var sent = new List<(double, double)>();
            var lidar = ClumsyCore.Configuration.conf.layout.FindByName<Lidar2D>("frontlidar");
            // seen starts at the driver's current command counter, so commands issued before Dock
            // began are not recorded.
            int i = 0, seen = G.lrDriver.commands;
            void Note()
            {
                // Only the latest left and right values are recorded, so if the counter rose by
                // several between checks, only the last command is kept.
                if (G.lrDriver.commands == seen)
                    return;
                seen = G.lrDriver.commands;
                sent.Add((G.lrDriver.left, G.lrDriver.right));
                Console.WriteLine(FormattableString.Invariant($"drive {G.lrDriver.left:0} {G.lrDriver.right:0}"));
            }
            DriveTask.beforeStep = () =>
            {
                // Note runs before the next frame is fed, so it logs the command the previous step
                // issued. The hook returns false once all frames have been used.
                Note();
                if (i == frames.Count)
                    return false;
                // Ticks here start at 0 and rise by one per frame.
                Program.FeedLidar2D("frontlidar", frames[i], i);
                // Points with z above 0 become the reflective-marker list, and Scan runs again so
                // the lidar takes them in alongside the scan already fed. i advances only after
                // its frame is read.
                lidar.input.reflexLs = frames[i++].xyz.Where(p => p.Z > 0).Select(p => new float2 { x = p.X, y = p.Y }).ToArray();
                lidar.Scan();
                return true;
            };
            try
            {
                ReflexDock.Dock();
            }
            finally
            {
                // The hook is cleared even if Dock throws, so it does not stay installed for later
                // code.
                DriveTask.beforeStep = null;
            }
            // A last check catches any command issued after the final beforeStep call.
            Note();
            return sent;
        }
    }
}
