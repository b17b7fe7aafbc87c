using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyDance.ClumsyDance.Movements;
using ClumsyDance.Example;
using Xunit;

namespace ClumsyDance.Tests
{
    public class FollowTests
    {
        /// <summary>Reflective markers (z = 1) at the given x on the line y, in the front lidar's frame.</summary>
        static Frame Marks(float y, params float[] xs) => Rig.Frame(xs.Select(x => new Vector3(x, y, 1)));

        /// <summary>Two pillars, a 60 mm face each, width apart around (x, y).</summary>
        static IEnumerable<Vector3> Pair(float x, float y, float width = 700) =>
            Rig.Wall(x, y + width / 2 - 30, x, y + width / 2 + 30).Concat(Rig.Wall(x, y - width / 2 - 30, x, y - width / 2 + 30));

        static List<Frame> Approach(float y, params float[] xs) => xs.Select(x => Rig.Frame(Pair(x, y))).ToList();

        [Theory]
        [InlineData(-1)]
        [InlineData(1)]
        public void DockTurnsAwayFromTheMarkerLineSide(int side)
        {
            Rig.Start();
            var sent = FollowJobs.Dock(new List<Frame> { Marks(side * 2000, -1500, -1000, -500), Marks(side * 1900, -1500, -1000, -500) });
            Assert.Equal(2, sent.Count);
            // phase one: the ramp's first two speeds, 10 and 20, around a turn of 0.18 * 12 degrees
            Assert.All(sent, c => Assert.Equal(side, Math.Sign(c.Item1 - c.Item2)));
            Assert.Equal(20, (sent[1].Item1 + sent[1].Item2) / 2, 0);
            // phase two at once (marker line nearer than stage2Dist): the turn grows with the marker's
            // lateral error from the docking offset, 670
            var turns = new[] { 100, 400 }.Select(e => FollowJobs.Dock(new List<Frame> { Marks(-670 + side * e, -1500, -1000) }).Single());
            Assert.Equal(new[] { 3.0 * side, 15 * side }, turns.Select(c => c.Item1 - c.Item2));
        }

        [Fact]
        public void DockStopsOnLostOrJumpingMarkersAndEnds()
        {
            Rig.Start();
            // one marker only: stop command
            Assert.Equal((0.0, 0.0), FollowJobs.Dock(new List<Frame> { Marks(-2000, -1500) }).Single());
            // the marker line jumps 400 nearer: a bad pair, the ramp slows from 10 to 0
            Assert.Equal((0.0, 0.0), FollowJobs.Dock(new List<Frame> { Marks(-2000, -1500, -1000), Marks(-1600, -1500, -1000) })[1]);
            // within stage2Dist with the nearest marker already passed: done on the first frame
            Assert.Single(FollowJobs.Dock(new List<Frame> { Marks(-1000, 100, 600), Marks(-1000, 100, 600) }));
            // phase two without a marker near the docking offset: the 500th miss ends it, sending nothing
            Assert.Equal(499, FollowJobs.Dock(Enumerable.Repeat(Marks(-1400, -1500, -1000), 600).ToList()).Count);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(1)]
        public void FollowTurnsTowardTheSlotSideAndEndsNearIt(int side)
        {
            Rig.Start();
            var sent = FollowJobs.Follow(Approach(side * 40, 1000, 910, 820, 730, 640, 550, 460), new SlotFollowing());
            // steering ramps by 1 degree a step toward the slot; the last frames lie in the slowdown zone
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5 }.Select(t => t * side), sent.Select(c => c.Item1));
            Assert.All(sent, c => Assert.True(c.Item2 > 0));
        }

        [Fact]
        public void FollowRejectsBadPairsAndMovesToTheNextSlot()
        {
            Rig.Start();
            // pillars 900 apart, or 700 apart with stray points between them: no pair, the last command (none) repeats
            var wide = Rig.Frame(Pair(1000, 0, 900));
            var cluttered = Rig.Frame(Pair(1000, 0).Concat(Rig.Wall(1000, -100, 1000, 100, 40)));
            Assert.All(FollowJobs.Follow(new List<Frame> { wide, cluttered }, new SlotFollowing()), c => Assert.Equal((0.0, 0.0), c));
            // already in the last slot's slowdown zone: ends before any command
            Assert.Empty(FollowJobs.Follow(Approach(0, 500, 500), new SlotFollowing()));
            // two slots: the near one is passed, steering follows the far one on the right
            var two = Rig.Frame(Pair(900, 40).Concat(Pair(1800, -200)));
            Assert.True(FollowJobs.Follow(new List<Frame> { two }, new SlotFollowing { Slots = 2 }).Single().Item1 < 0);
        }

        [Fact]
        public void FollowWithFinalTurnStopsAtTheLastSlotAndStartsAfreshWhenCalledAgain()
        {
            Rig.Start();
            var follow = new SlotFollowing { FinalTurnCompensate = true, StopDistance = 200 };
            // within StopDistance of a slot straight ahead: the final turn has nothing left to turn
            FollowJobs.Follow(Approach(0, 600, 510, 420, 330, 240, 150), follow);
            Assert.True(follow.Finished);
            // a second follow on the same instance drives again from rest
            Assert.Equal((0.0, 30.0), FollowJobs.Follow(Approach(0, 1000), follow).Single());
            Assert.False(follow.Finished);
        }

        [Fact]
        public void TopHatFollowingIsRefused()
        {
            Rig.Start();
            var jobs = new Dictionary<string, Action<List<Frame>>>();
            FollowJobs.Register(jobs);
            Assert.Throws<UnauthorizedAccessException>(() => jobs["TopHatFollowing.Get"](Approach(0, 1000)));
        }
    }
}
