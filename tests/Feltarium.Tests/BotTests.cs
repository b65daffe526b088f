/*
 * Checks the bot's shot planner on bare PoolSimulation tables, with no engine booted: each test
 * builds a table, asks BotShotPlanner for a shot or a cue-ball spot, and checks the chosen ball,
 * pocket or spot. One test also plays the planned shot through the simulation to see the ball
 * drop.
 */
using Feltarium;
using UnityEngine;
using Xunit;

namespace Feltarium.Tests
{
    public class BotTests
    {
        /// <summary>
        /// The cue ball is ball 0 at index 0, and object balls are numbered from 1 in argument
        /// order, so sim.Balls[i] is ball i; BlockedBallGetsASafeHitNotAPot relies on this when it
        /// takes balls off by index.
        /// </summary>
        private static PoolSimulation Table(Vector2 cue, params Vector2[] balls)
        {
            var sim = new PoolSimulation();
            sim.Balls.Add(new PoolSimulation.Ball { Number = 0, Position = cue });
            for (int i = 0; i < balls.Length; i++)
            {
                sim.Balls.Add(new PoolSimulation.Ball { Number = i + 1, Position = balls[i] });
            }
            return sim;
        }

        [Fact]
        public void PlannedCutShotPotsTheBall()
        {
            // A cut into the right foot pocket from across the table: the strength has to allow
            // for the cut and the cloth.
            PoolSimulation sim = Table(new Vector2(-.3f, -.4f), new Vector2(.8f, -.35f));
            Assert.True(BotShotPlanner.TryPlan(sim, new CompetitiveRules(), BotDifficulty.Strong, out BotShotPlan plan));
            Assert.Equal(1, plan.Ball);
            Assert.Equal(2, plan.Pocket);
            PoolSimulation shot = sim.Copy();
            shot.Shoot(plan.Direction, plan.Strength, Vector2.zero, 0f);
            // Steps of 0.01 give at most 60 simulated seconds; the loop ends early once every ball
            // has stopped.
            for (int i = 0; i < 6000 && !shot.Settled; i++) { shot.Step(.01f); }
            Assert.Contains(shot.Pocketed, p => p.Number == 1 && p.Pocket == 2);
            Assert.True(shot.Cue.InPlay);
        }

        [Fact]
        public void BlockedBallGetsASafeHitNotAPot()
        {
            // Ball 2 at the origin lies on the straight line from the cue at x = -0.5 to ball 1 at
            // x = 0.5, so the expected plan names no pocket (-1).
            PoolSimulation sim = Table(new Vector2(-.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 0f));
            Assert.True(BotShotPlanner.TryPlanRotation(sim, 1, BotDifficulty.Strong, out BotShotPlan plan));
            Assert.Equal(-1, plan.Pocket);
            sim.Balls[2].InPlay = false;
            Assert.True(BotShotPlanner.TryPlanRotation(sim, 1, BotDifficulty.Strong, out plan));
            Assert.Equal(1, plan.Ball);
            Assert.True(plan.Pocket >= 0);
            // With the cue ball itself out of play, no shot can be planned.
            sim.Balls[0].InPlay = false;
            Assert.False(BotShotPlanner.TryPlanRotation(sim, 1, BotDifficulty.Strong, out plan));
        }

        [Fact]
        public void PlacementTakesAFreeSpotInTheKitchenWhenAskedAndSetsUpAPot()
        {
            PoolSimulation sim = Table(new Vector2(-.5f, 0f), new Vector2(.7f, .3f));
            var rules = new CompetitiveRules();
            // After Restart(0) the rules are at a break, so the spot must be free with the kitchen
            // flag and at x ≤ -0.56.
            rules.Restart(0);
            Assert.True(BotShotPlanner.TryPlaceCue(sim, rules, out Vector2 spot));
            Assert.True(spot.x <= -.56f && sim.IsFree(spot, true));
            // On the break the bot hits the nearest ball and names no pocket.
            Assert.True(BotShotPlanner.TryPlan(sim, rules, BotDifficulty.Strong, out BotShotPlan plan));
            Assert.Equal(1, plan.Ball);
            Assert.Equal(-1, plan.Pocket);

            // With false the spot may lie past -0.56, and putting the cue there must leave a
            // pottable ball.
            Assert.True(BotShotPlanner.TryPlaceRotationCue(sim, 1, false, BotDifficulty.Strong, out spot));
            Assert.True(spot.x > -.56f && sim.IsFree(spot, false));
            sim.Cue.Position = spot;
            Assert.True(BotShotPlanner.TryPlanRotation(sim, 1, BotDifficulty.Strong, out plan));
            Assert.True(plan.Pocket >= 0);
        }
    }
}
