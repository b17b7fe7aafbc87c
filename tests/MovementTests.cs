// Movements stepped as the example's drive loop steps them: the frame handed over, then one step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyDance.ClumsyDance.Movements;
using ClumsyDance.Example;
using ClumsyCore.Sensors.Camera;
using ClumsyDance.ClumsyWalk.Movements;
using Xunit;

namespace ClumsyDance.Tests
{
    public class MovementTests
    {
        static LessTag.LessTagStat Tag(int id, float x, float y, float th)
        {
            var stat = ClumsyCore.Configuration.conf.layout.FindByName<LessTag>("lesstag").stat;
            stat.currentID = id;
            stat.biasX = x;
            stat.biasY = y;
            stat.biasTh = th;
            return stat;
        }

        [Fact]
        public void LessTagFinetune_TagAheadLeft_DrivesForwardWithTurnTerm()
        {
            Rig.Start();
            G.lrDriver = new LRDriver();
            Tag(1, 60, 1, 3);
            var steps = new LessTagFinetuneKivaPose().Get().GetEnumerator();
            Assert.True(steps.MoveNext());
            // forward speed rate-limited to 10, turn 10 x 0.955 degrees added to the first wheel
            Assert.Equal(19.55, G.lrDriver.left, 2);
            Assert.Equal(0.45, G.lrDriver.right, 2);
        }

        [Fact]
        public void LessTagFinetune_AtTag_RotatesUntilTenAlignedSteps()
        {
            Rig.Start();
            G.lrDriver = new LRDriver();
            Tag(1, 5, 0, 3);
            var steps = new LessTagFinetuneKivaPose().Get().GetEnumerator();
            Assert.True(steps.MoveNext());
            Assert.Equal((10f, -10f), (G.lrDriver.left, G.lrDriver.right));
            Tag(1, 5, 0, 0.5f);
            for (int i = 0; i < 9; i++)
            {
                Assert.True(steps.MoveNext());
                Assert.True(steps.Current);
            }
            Assert.True(steps.MoveNext());
            Assert.False(steps.Current);
            Assert.Equal((0f, 0f), (G.lrDriver.left, G.lrDriver.right));
        }

        [Fact]
        public void LessTagFinetune_NoTagOrNoReader_StopsWithoutDriving()
        {
            Rig.Start();
            G.lrDriver = new LRDriver();
            Tag(-1, 0, 0, 0);
            var steps = new LessTagFinetuneKivaPose().Get().GetEnumerator();
            int n = 0;
            while (n < 20 && steps.MoveNext())
                n++;
            Assert.Equal(5, n);
            Assert.Equal(0, G.lrDriver.commands);

            ClumsyCore.Configuration.conf.layout.components.RemoveAll(c => c.name == "lesstag");
            Assert.Throws<Exception>(() => new LessTagFinetuneKivaPose().Get().GetEnumerator().MoveNext());
        }

        /// <summary>Two rows of shelf legs at y = 500 + shift and -500 + shift, three legs a row.</summary>
        static Frame Legs(float shift, bool lowerRow = true) =>
            Rig.Frame(new[] { 600f, 900f, 1200f }.SelectMany(x => Rig.Wall(x, 500 + shift, x + 60, 500 + shift, 20)
                .Concat(lowerRow ? Rig.Wall(x, -500 + shift, x + 60, -500 + shift, 20) : Enumerable.Empty<System.Numerics.Vector3>())));

        [Fact]
        public void KivaFollowShelf_RowsShiftedLeft_SteersLeft()
        {
            Rig.Start();
            G.lrDriver = new LRDriver();
            Program.FeedLidar2D("frontlidar", Legs(120));
            var steps = new KivaFollowShelfOfManyLegs().Get().GetEnumerator();
            Assert.True(steps.MoveNext());
            // midline y = 120, lookahead 500: bearing atan(120/500) x dfac 10 off each wheel
            Assert.Equal(297.64, G.lrDriver.left, 2);
            Assert.Equal(302.36, G.lrDriver.right, 2);
            // one leg point a side: both fall on the midpoint, and the line runs along the cart
            Program.FeedLidar2D("frontlidar", Rig.Frame(new[] { new System.Numerics.Vector3(600, 620, 0), new System.Numerics.Vector3(600, -380, 0) }));
            Assert.True(steps.MoveNext());
            Assert.Equal(297.64, G.lrDriver.left, 2);
        }

        [Fact]
        public void KivaFollowShelf_EndsAfterDecelerationAndWaitsOutAMissingRow()
        {
            Rig.Start();
            G.lrDriver = new LRDriver();
            Program.FeedLidar2D("frontlidar", Legs(0));
            var steps = new KivaFollowShelfOfManyLegs { inshelfMillis = 0, deaccMillis = 5 }.Get().GetEnumerator();
            int n = 0;
            while (n < 50 && steps.MoveNext())
            {
                n++;
                Thread.Sleep(2);
            }
            Assert.InRange(n, 2, 10);
            Assert.Equal((0f, 0f), (G.lrDriver.left, G.lrDriver.right));

            // one row unseen: the step goes on and sends nothing
            Program.FeedLidar2D("frontlidar", Legs(0, false));
            G.lrDriver = new LRDriver();
            Assert.True(new KivaFollowShelfOfManyLegs().Get().GetEnumerator().MoveNext());
            Assert.Equal(0, G.lrDriver.commands);
        }

        static FundamentalLib.LineSegment Walkable(params IEnumerable<System.Numerics.Vector3>[] walls)
        {
            Program.FeedLidar2D("frontlidar", Rig.Frame(walls.SelectMany(w => w)));
            return LidarDetectWalkable.GetWalkable("frontlidar", 1500, 1000, 1000, UI.GetPainter("walkable"));
        }

        [Fact]
        public void LidarDetectWalkable_WallOnLeft_ShiftsTargetRight()
        {
            Rig.Start();
            Thread.Sleep(1100); // a gap over 1 s starts the static memory afresh
            var l = Walkable(Rig.Wall(0, 600, 3000, 600, 100));
            // target straight ahead at 5000, pushed a third of the 1000 margin, tripled, to the right
            Assert.Equal(new System.Numerics.Vector2(5000, -1000), l.Dst);
        }

        [Fact]
        public void LidarDetectWalkable_BlockedOrOneSided_NoneUntilMemoryWiped()
        {
            Rig.Start();
            Thread.Sleep(1100);
            Assert.Null(Walkable(Rig.Wall(0, 600, 3000, 600, 100), Rig.Wall(0, -600, 3000, -600, 100)));
            // the right wall is remembered while calls come within a second
            Assert.Null(Walkable(Rig.Wall(0, 600, 3000, 600, 100)));
            Thread.Sleep(1100);
            Assert.NotNull(Walkable(Rig.Wall(0, 600, 3000, 600, 100)));
            // a wall 1000 ahead from bearing 0 to +90 leaves an opening on the right side only
            Assert.Null(Walkable(Enumerable.Range(0, 91).Select(a => new System.Numerics.Vector3(
                1000 * MathF.Cos(a * MathF.PI / 180), 1000 * MathF.Sin(a * MathF.PI / 180), 0))));
        }

        /// <summary>Steps the odometry once per pair of wheel displacements; the painter's dots are the poses before each step.</summary>
        static List<ClumsyCore.DTools.Painter.Dot> Odometry(params float[] wheelX)
        {
            var painter = UI.GetPainter("painter");
            painter.Clear();
            var odo = new LRWheelOdometryCalculator();
            var steps = odo.Get().GetEnumerator();
            for (int i = 0; i < wheelX.Length; i += 2)
            {
                odo.WheelDetal = new[] { new System.Numerics.Vector2(wheelX[i], 0), new System.Numerics.Vector2(wheelX[i + 1], 0) };
                Assert.True(steps.MoveNext());
            }
            return painter.items.OfType<ClumsyCore.DTools.Painter.Dot>().ToList();
        }

        static void Wheels()
        {
            ClumsyCore.Configuration.conf.layout.components.AddRange(new LayoutComponent[]
            {
                new ClumsyCore.LayoutDefinition.Wheel { name = "leftwheel", y = 300 },
                new ClumsyCore.LayoutDefinition.Wheel { name = "rightwheel", y = -300 },
            });
        }

        [Fact]
        public void LRWheelOdometry_RightWheelFarther_TurnsLeft()
        {
            Rig.Start();
            Wheels();
            var dots = Odometry(10, 20, 10, 10, 0, 0);
            Assert.Equal((15f, 0f), (dots[1].x, dots[1].y));
            // 5 mm over a 300 mm arm: 0.955 degrees, so the next 10 mm goes 0.167 mm to the left
            Assert.Equal(25, dots[2].x, 2);
            Assert.Equal(0.1667, dots[2].y, 3);
        }

        [Fact]
        public void LRWheelOdometry_LeftWheelFartherTurnsRight_NoWheelsThrows()
        {
            Rig.Start();
            Wheels();
            Assert.Equal(-0.1667, Odometry(20, 10, 10, 10, 0, 0)[2].y, 3);
            Rig.Start();
            Assert.Throws<IndexOutOfRangeException>(() => Odometry(10, 20));
        }
    }
}
