using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// Chooses the bot's shot and, with ball in hand, where it puts the cue ball. Pots are aimed by
    /// the ghost ball: the cue ball is sent to the point two radii behind the object ball on the
    /// line from the pocket.
    /// </summary>
    public static class BotShotPlanner
    {
        private const float Radius = PoolSimulation.BallRadius;
        private const float Diameter = 2f * Radius;
        // Deceleration of a rolling ball on PoolSimulation's cloth (m/s²).
        private const float Rolling = PoolSimulation.RollFriction * PoolSimulation.Gravity;

        public static bool TryPlan(PoolSimulation sim, CompetitiveRules rules, BotDifficulty difficulty,
            out BotShotPlan plan)
        {
            List<PoolSimulation.Ball> targets = Targets(sim, rules, 0);
            if (!Choose(sim, targets, difficulty, out plan)) { return false; }
            // The break goes full into the nearest ball, the apex of the rack; the game sets its
            // speed.
            if (rules.Break) { plan = Safe(sim, sim.Cue.Position, targets); }
            return true;
        }

        public static bool TryPlanRotation(PoolSimulation sim, int target, BotDifficulty difficulty,
            out BotShotPlan plan) => Choose(sim, Targets(sim, null, target), difficulty, out plan);

        public static bool TryPlaceCue(PoolSimulation sim, CompetitiveRules rules, out Vector2 position) =>
            Place(sim, Targets(sim, rules, 0), rules.Break, BotDifficulty.Strong, out position);

        public static bool TryPlaceRotationCue(PoolSimulation sim, int target, bool kitchen,
            BotDifficulty difficulty, out Vector2 position) =>
            Place(sim, Targets(sim, null, target), kitchen, difficulty, out position);

        /// <summary>
        /// The balls the bot may play: the eligible ones in classic, only the target in rotation
        /// (rules null).
        /// </summary>
        private static List<PoolSimulation.Ball> Targets(PoolSimulation sim, CompetitiveRules rules, int target)
        {
            var targets = new List<PoolSimulation.Ball>();
            foreach (PoolSimulation.Ball ball in sim.Balls)
            {
                if (rules != null ? rules.Eligible(ball.Number, sim) : ball.InPlay && ball.Number == target)
                {
                    targets.Add(ball);
                }
            }
            return targets;
        }

        private static bool Choose(PoolSimulation sim, List<PoolSimulation.Ball> targets,
            BotDifficulty difficulty, out BotShotPlan plan)
        {
            plan = default;
            if (sim.Cue == null || !sim.Cue.InPlay || targets.Count == 0) { return false; }
            List<BotShotPlan> plans = Plans(sim, sim.Cue.Position, targets);
            plan = plans.Count > 0 ? Pick(plans, plans.Count, difficulty) : Safe(sim, sim.Cue.Position, targets);
            return true;
        }

        /// <summary>
        /// Every makeable pot from <paramref name="cue"/>, best score first.
        /// </summary>
        private static List<BotShotPlan> Plans(PoolSimulation sim, Vector2 cue, List<PoolSimulation.Ball> targets)
        {
            var plans = new List<BotShotPlan>();
            foreach (PoolSimulation.Ball ball in targets)
            {
                for (int pocket = 0; pocket < sim.Pockets.Length; pocket++)
                {
                    // The ball is sent a little inside the mouth rather than at the pocket's
                    // centre, so that it passes clear of the near jaw.
                    Vector2 mouth = sim.Pockets[pocket];
                    bool side = pocket % 3 == 1;
                    mouth -= new Vector2(side ? 0f : Mathf.Sign(mouth.x) * .025f,
                        Mathf.Sign(mouth.y) * (side ? .035f : .025f));
                    Vector2 run = mouth - ball.Position;
                    Vector2 ghost = ball.Position - run.normalized * Diameter;
                    Vector2 path = ghost - cue;
                    float cut = Vector2.Dot(path.normalized, run.normalized);
                    // Cuts past about 70° are too thin to make, and the ghost ball has to fit on
                    // the cloth.
                    if (cut < .34f || Mathf.Abs(ghost.x) > 1.12f - Radius || Mathf.Abs(ghost.y) > .56f - Radius
                        || !Clear(sim, cue, ghost, ball.Number) || !Clear(sim, ball.Position, mouth, ball.Number))
                    {
                        continue;
                    }
                    plans.Add(new BotShotPlan
                    {
                        Ball = ball.Number,
                        Pocket = pocket,
                        Direction = path.normalized,
                        Strength = Speed(path.magnitude, run.magnitude, cut),
                        Score = cut * cut / (1f + path.magnitude + run.magnitude)
                    });
                }
            }
            plans.Sort((a, b) => b.Score.CompareTo(a.Score));
            return plans;
        }

        /// <summary>
        /// A full hit on the nearest ball the cue ball can reach (the nearest of all when none is
        /// reachable), hard enough to carry it the table's length, so that a ball meets a cushion.
        /// </summary>
        private static BotShotPlan Safe(PoolSimulation sim, Vector2 cue, List<PoolSimulation.Ball> targets)
        {
            var plan = new BotShotPlan { Pocket = -1 };
            float nearest = float.MaxValue;
            foreach (PoolSimulation.Ball ball in targets)
            {
                Vector2 path = ball.Position - cue;
                // The path ends at the ghost ball so that balls touching the target (a rack) do
                // not count as blocking it.
                float rank = path.magnitude
                    + (Clear(sim, cue, ball.Position - path.normalized * Diameter, ball.Number) ? 0f : 100f);
                if (rank >= nearest) { continue; }
                nearest = rank;
                plan.Ball = ball.Number;
                plan.Direction = path.normalized;
                plan.Strength = Speed(path.magnitude, 2f, 1f);
            }
            return plan;
        }

        /// <summary>
        /// True when no other ball in play (the cue ball aside) lies within two radii of the
        /// segment from a to b.
        /// </summary>
        private static bool Clear(PoolSimulation sim, Vector2 a, Vector2 b, int skip)
        {
            Vector2 ab = b - a;
            foreach (PoolSimulation.Ball ball in sim.Balls)
            {
                if (!ball.InPlay || ball.Number == 0 || ball.Number == skip) { continue; }
                float t = Mathf.Clamp01(Vector2.Dot(ball.Position - a, ab) / Mathf.Max(Vector2.Dot(ab, ab), 1e-6f));
                if (Vector2.Distance(ball.Position, a + ab * t) < Diameter) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Cue speed that rolls the object ball <paramref name="ballRun"/> metres after a cue-ball
        /// run of <paramref name="cueRun"/>. A struck ball slides until it rolls at 5/7 of its
        /// speed, the object ball takes the cue ball's speed times the cut's cosine (less a little
        /// for restitution), and the cloth slows a rolling ball by Rolling. The margin makes up
        /// for the cue ball's sliding and the pocket's mouth.
        /// </summary>
        private static float Speed(float cueRun, float ballRun, float cut)
        {
            float contact = 1.4f * Mathf.Sqrt(2f * Rolling * (ballRun + .2f)) / (.95f * cut);
            return 1.15f * 1.4f * Mathf.Sqrt(contact * contact + 2f * Rolling * cueRun);
        }

        /// <summary>
        /// Searches a grid of free spots and ranks each by the best plan from it (spots with none
        /// last); the level then picks among them as it picks a plan.
        /// </summary>
        private static bool Place(PoolSimulation sim, List<PoolSimulation.Ball> targets, bool kitchen,
            BotDifficulty difficulty, out Vector2 position)
        {
            var spots = new List<(float Score, Vector2 Point)>();
            int makeable = 0;
            for (int i = -15; i <= 15; i++)
            {
                for (int j = -7; j <= 7; j++)
                {
                    Vector2 point = new Vector2(i * .07f, j * .07f);
                    if (!sim.IsFree(point, kitchen)) { continue; }
                    List<BotShotPlan> plans = Plans(sim, point, targets);
                    if (plans.Count > 0) { makeable++; }
                    spots.Add((plans.Count > 0 ? plans[0].Score : 0f, point));
                }
            }
            position = Vector2.zero;
            if (spots.Count == 0) { return false; }
            spots.Sort((a, b) => b.Score.CompareTo(a.Score));
            position = Pick(spots, makeable, difficulty).Point;
            return true;
        }

        /// <summary>
        /// Strong takes the best, Regular one of the best three, Beginner any makeable one.
        /// </summary>
        private static T Pick<T>(List<T> best, int makeable, BotDifficulty difficulty) =>
            best[Random.Range(0, Mathf.Max(1, difficulty == BotDifficulty.Strong ? 1
                : difficulty == BotDifficulty.Regular ? Mathf.Min(3, makeable) : makeable))];
    }
}
