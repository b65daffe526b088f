/*
 * Drives PoolSimulation with real strokes and checks where balls end up and what the shot records:
 * first contact, pocketed balls with their pocket, cushion and bank flags, combination sources,
 * and the highlights ShotHighlights.Collect derives from them. Table builds a bare table whose
 * first position is the cue ball. Play shoots, then steps in 0.01 increments until the simulation
 * reports Settled. Further tests cover IsFree, the cue elevation CueClearance.Solve chooses when a
 * ball lies behind the cue ball, the hop from a steep stroke, and the camera distance from
 * CameraFraming.
 */
using System.Collections.Generic;
using Feltarium;
using UnityEngine;
using Xunit;

namespace Feltarium.Tests
{
    public class PhysicsTests
    {
        private const float R = PoolSimulation.BallRadius;

        private static PoolSimulation Table(params Vector2[] positions)
        {
            var sim = new PoolSimulation();
            // Ball numbers follow argument order, so the first position is ball 0, the cue ball.
            for (int i = 0; i < positions.Length; i++) { sim.Balls.Add(new PoolSimulation.Ball { Number = i, Position = positions[i] }); }
            return sim;
        }

        private static PoolSimulation Play(PoolSimulation sim, Vector2 direction, float speed, Vector2 tip, float elevation = 0f)
        {
            sim.Shoot(direction, speed, tip, elevation);
            // At most 10000 steps, or 100 simulated seconds; the assert then fails a shot that
            // never comes to rest instead of judging a moving table.
            for (int i = 0; i < 10000 && !sim.Settled; i++) { sim.Step(.01f); }
            Assert.True(sim.Settled);
            return sim;
        }

        /// <summary>
        /// Ball 1 sits exactly 0.2 along both axes from the cue ball, so the (1, 1) stroke meets it
        /// full on; only the tip offset differs between calls.
        /// </summary>
        private static PoolSimulation Diagonal(Vector2 tip) => Play(Table(new Vector2(.7f, .14f), new Vector2(.9f, .34f)), new Vector2(1f, 1f), 1.5f, tip);

        [Fact]
        public void StraightShotPotsTheBallInTheCornerAndSpinDecidesTheCueBall()
        {
            var sim = Diagonal(new Vector2(0f, -.6f));
            Assert.Equal(1, sim.FirstContact);
            Assert.Equal(new[] { new PoolSimulation.PocketedBall { Number = 1, Pocket = 5 } }, sim.Pocketed);
            Assert.False(sim.Balls[1].InPlay);
            Assert.True(sim.LastObjectContact.ContainsKey(1));
            // A plain pot with the cue ball left on the table yields the single highlight None.
            Assert.Equal(new[] { ShotHighlightKind.None }, ShotHighlights.Collect(sim));
            // Draw brings the cue ball back from the contact (x ≈ 0.86); follow takes it in after the ball.
            Assert.True(sim.Cue.InPlay && sim.Cue.Position.x < .83f);
            // With follow the cue ball runs on into the same pocket, recorded as ball 0 in pocket
            // 5.
            Assert.Contains(new PoolSimulation.PocketedBall { Number = 0, Pocket = 5 }, Diagonal(new Vector2(0f, .6f)).Pocketed);
        }

        [Fact]
        public void CushionsReboundAndRecordBanks()
        {
            // A lone cue ball shot straight at the far cushion counts as a rail before contact and
            // rolls back along the same line.
            var plain = Play(Table(new Vector2(.6f, 0f)), Vector2.right, 1f, Vector2.zero);
            Assert.True(plain.CueTouchedFarRail && plain.CueRailBeforeContact);
            Assert.True(plain.Cue.Position.x < .6f && Mathf.Abs(plain.Cue.Position.y) < .001f);
            // Side spin throws the rebound towards its own side: right english to the shooter's right (−y).
            Assert.True(Play(Table(new Vector2(.6f, 0f)), Vector2.right, 1f, new Vector2(.8f, 0f)).Cue.Position.y < -.1f);

            // The stroke runs at −69.5° from the x axis, and the cue ball starts 0.3 back along it
            // from ball 1 at (0.5, 0).
            Vector2 line = new Vector2(Mathf.Cos(-69.5f * Mathf.Deg2Rad), Mathf.Sin(-69.5f * Mathf.Deg2Rad));
            var bank = Play(Table(new Vector2(.5f, 0f) - line * .3f, new Vector2(.5f, 0f)), line, 1.6f, new Vector2(0f, -.3f));
            Assert.Contains(new PoolSimulation.PocketedBall { Number = 1, Pocket = 5 }, bank.Pocketed);
            // BankPositions keeps where ball 1 met the cushion, below y −0.5 on the side the line
            // heads towards.
            Assert.True(bank.BankPositions[1].y < -.5f);
            // The cue ball reached ball 1 before any rail.
            Assert.False(bank.CueRailBeforeContact);
            Assert.Equal(new[] { ShotHighlightKind.Bank }, ShotHighlights.Collect(bank));
        }

        [Fact]
        public void CombinationRecordsItsSource()
        {
            // All three balls lie on one 45° line, 0.3 apart on each axis, so the cue ball drives
            // ball 1 straight into ball 2.
            var sim = Play(Table(new Vector2(.3f, -.26f), new Vector2(.6f, .04f), new Vector2(.9f, .34f)), new Vector2(1f, 1f), 2f, Vector2.zero);
            Assert.Equal(1, sim.FirstContact);
            // LastObjectSource maps a ball to the object ball that last struck it: ball 2 maps to
            // ball 1, and ball 1, struck only by the cue ball, has no entry.
            Assert.Equal(1, sim.LastObjectSource[2]);
            Assert.False(sim.LastObjectSource.ContainsKey(1));
            // One shot can carry several highlights, returned here in this order.
            Assert.Equal(new[] { ShotHighlightKind.Double, ShotHighlightKind.Combo, ShotHighlightKind.Skewer }, ShotHighlights.Collect(sim));

            // Ball 1 is 0.3 off the stroke line, so the cue ball never touches it, FirstContact
            // stays −1 and the only highlight is None.
            var miss = Play(Table(new Vector2(-.3f, 0f), new Vector2(0f, .3f)), Vector2.right, 1f, Vector2.zero);
            Assert.Equal(-1, miss.FirstContact);
            Assert.Equal(new List<ShotHighlightKind> { ShotHighlightKind.None }, ShotHighlights.Collect(miss));
        }

        [Fact]
        public void FixedLagComesBackToTheHeadRailAndTheBreakSpreadsTheRack()
        {
            // A lag from near the head rail has to reach the far rail and come back to rest
            // between −0.94 and −0.86.
            var lag = Play(Table(new Vector2(-.85f, 0f)), Vector2.right, 1.25f, Vector2.zero);
            Assert.True(lag.CueTouchedFarRail);
            Assert.InRange(lag.Cue.Position.x, -.94f, -.86f);
            foreach (int count in new[] { 7, 9 })
            {
                var sim = new PoolSimulation();
                sim.Rack(count);
                // The small y component keeps the break stroke off dead centre.
                Play(sim, new Vector2(1f, .002f), 3.8f, Vector2.zero);
                // The starting bounds are out of reach either way; if no object ball stayed on the
                // table the spans would be −18 and the assert would fail.
                float minX = 9f, maxX = -9f, minY = 9f, maxY = -9f;
                foreach (var ball in sim.Balls)
                {
                    if (ball.Number == 0 || !ball.InPlay) { continue; }
                    minX = Mathf.Min(minX, ball.Position.x); maxX = Mathf.Max(maxX, ball.Position.x);
                    minY = Mathf.Min(minY, ball.Position.y); maxY = Mathf.Max(maxY, ball.Position.y);
                }
                // Object balls still in play must spread more than 0.4 on both axes.
                Assert.True(maxX - minX > .4f && maxY - minY > .4f);
            }
        }

        [Fact]
        public void IsFreeRefusesOccupiedSpotsAndSpotsOutsideTheKitchen()
        {
            var sim = new PoolSimulation();
            sim.Rack(5);
            // The boolean asks for a spot inside the kitchen: (−0.56, 0) is both free and in it.
            Assert.True(sim.IsFree(new Vector2(-.56f, 0f), true));
            // One radius past the foot spot at (0.56, 0) lands on a racked ball.
            Assert.False(sim.IsFree(new Vector2(.56f + R, 0f), false));
            // The centre is empty but outside the kitchen, so it passes only when the kitchen is
            // not required.
            Assert.False(sim.IsFree(new Vector2(0f, 0f), true));
            Assert.True(sim.IsFree(new Vector2(0f, 0f), false));
            Assert.False(sim.IsFree(new Vector2(-1.1f, .54f), true));
        }

        [Fact]
        public void SolveRaisesTheCueOverABallBehindTheCueBall()
        {
            var open = Table(new Vector2(0f, 0f));
            // With nothing behind the cue ball the chosen elevation stays between 0.5 and 5.
            Assert.True(CueClearance.Solve(open, Vector2.right, Vector2.zero, 0f, out float low));
            Assert.InRange(low, .5f, 5f);

            var sim = Table(new Vector2(0f, 0f), new Vector2(-.2f, 0f));
            // A ball 0.2 behind the cue ball pushes the elevation up to between 10 and 16.
            Assert.True(CueClearance.Solve(sim, Vector2.right, Vector2.zero, 0f, out float raised));
            Assert.InRange(raised, 10f, 16f);
            Assert.InRange(CueClearance.VisibleLength(sim, Vector2.right, Vector2.zero, 0f, .64f), .1f, .15f);
            // The ball now almost touches the cue ball, 2R + 0.002 between centres: no elevation
            // clears it, Solve returns false and hands back the elevation it was given, 3.
            sim.Balls[1].Position = new Vector2(-2f * R - .002f, 0f);
            Assert.False(CueClearance.Solve(sim, Vector2.right, Vector2.zero, 3f, out float kept));
            Assert.Equal(3f, kept);
        }

        [Fact]
        public void OnlyASteepCueMakesTheCueBallHop()
        {
            // Shoots a lone cue ball at speed 2 with the given elevation for 40 steps, 0.4
            // simulated seconds, recording its peak height and returning how far it got.
            float Reach(float elevation, out float top)
            {
                var sim = Table(new Vector2(-.8f, 0f));
                sim.Shoot(Vector2.right, 2f, Vector2.zero, elevation);
                top = 0f;
                for (int i = 0; i < 40; i++) { sim.Step(.01f); top = Mathf.Max(top, sim.Cue.Height); }
                return sim.Cue.Position.x;
            }
            float flat = Reach(0f, out float flatTop), slight = Reach(5f, out float slightTop);
            Reach(40f, out float steepTop);
            // Each peak starts at 0 and only grows through Max, so a zero sum means neither the
            // flat nor the 5° stroke left the cloth.
            Assert.Equal(0f, flatTop + slightTop);
            // The slight elevation may cost at most 0.01 of distance against the flat stroke.
            Assert.InRange(slight, flat - .01f, flat);
            Assert.True(steepTop > .01f);
        }

        [Fact]
        public void FramingFitsTheRailTopsInTheNarrowerFieldOfView()
        {
            // Straight down with the long side up the screen: 1.31 / tan 25° plus the 0.08 rail height.
            Quaternion down = Quaternion.LookRotation(Vector3.down, Vector3.right);
            // 2.889 is 1.31 / 0.4663 (tan 25°) = 2.809, plus 0.08; the last argument 1.1 scales
            // it, and the tolerance is two decimal places.
            Assert.Equal(2.889f * 1.1f, CameraFraming.RequiredDistance(down, Vector3.zero, 50f, 1f, 1.1f), 2);
            // With 0.4 in place of 1, the 0.75 extent over 0.4663 × 0.4 decides: 0.75 / 0.1865 ≈
            // 4.02, plus 0.08 ≈ 4.10.
            Assert.Equal(.75f / (.4663f * .4f) + .08f, CameraFraming.RequiredDistance(down, Vector3.zero, 50f, .4f, 1f), 2);
        }
    }
}
