using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// The pure rules of rotation: balls 1..9 are played lowest first, and a shot counts the run
    /// of consecutive balls, starting at the target, that it pocketed.
    /// </summary>
    public static class AlternatingRotationRules
    {
        public const int LastBall = 9;
        private static readonly Vector2 FootSpot = new Vector2(0.56f, 0f);

        /// <summary>The target after this one, 0 after ball 9 (none left).</summary>
        public static int Next(int target) => target >= LastBall ? 0 : target + 1;

        /// <summary>The lowest-numbered object ball on the table, 0 when none is left.</summary>
        public static int Target(PoolSimulation sim)
        {
            int target = 0;
            foreach (var ball in sim.Balls)
            {
                if (ball.Number > 0 && ball.InPlay && (target == 0 || ball.Number < target)) { target = ball.Number; }
            }
            return target;
        }

        /// <summary>
        /// The foul of a settled shot, null when it was legal. The scratch is checked first
        /// because it alone decides the kitchen and the scratch penalty.
        /// </summary>
        public static string Foul(PoolSimulation sim, int target, bool cushionAfterContact)
        {
            if (sim.Cue == null || !sim.Cue.InPlay) { return "scratch"; }
            if (sim.FirstContact != target) { return "wrong_first"; }
            // BankPositions covers every object ball that touched a cushion; the session watches
            // for the cue ball's own cushion hits after the contact.
            if (sim.Pocketed.Count == 0 && sim.BankPositions.Count == 0 && !cushionAfterContact) { return "no_rail"; }
            return null;
        }

        /// <summary>
        /// The balls a legal shot counts: target, then each next ball while it was pocketed. Balls
        /// already off the table before the shot (left down after a scratch) do not break the run.
        /// </summary>
        public static List<int> Run(PoolSimulation sim, int target)
        {
            var run = new List<int>();
            for (int number = target; number != 0; number = Next(number))
            {
                if (PocketOf(sim, number) >= 0) { run.Add(number); }
                else if (sim.Balls.Exists(b => b.Number == number && b.InPlay)) { break; }
            }
            return run;
        }

        /// <summary>"bank", "kick" and "skewer" for a shot that counted the given run.</summary>
        public static List<string> Combos(PoolSimulation sim, List<int> run)
        {
            var combos = new List<string>();
            if (run.Count == 0) { return combos; }
            if (run.Exists(n => sim.BankPositions.ContainsKey(n))) { combos.Add("bank"); }
            if (sim.CueRailBeforeContact) { combos.Add("kick"); }
            if (run.Exists(n => run.FindAll(m => PocketOf(sim, m) == PocketOf(sim, n)).Count > 1)) { combos.Add("skewer"); }
            return combos;
        }

        /// <summary>
        /// Puts an object ball back on the foot spot, or on the nearest free point behind it on
        /// the long string; only when that line is full, in front of it.
        /// </summary>
        public static void Respot(PoolSimulation sim, int number)
        {
            var ball = sim.Balls.Find(b => b.Number == number);
            ball.Position = FreeSpot(sim);
            ball.Velocity = Vector2.zero;
            ball.Height = 0f;
            ball.InPlay = true;
        }

        private static Vector2 FreeSpot(PoolSimulation sim)
        {
            for (float x = FootSpot.x; x < 1.12f; x += 0.005f)
            {
                if (Free(sim, new Vector2(x, 0f))) { return new Vector2(x, 0f); }
            }
            for (float x = FootSpot.x; x > -1.12f; x -= 0.005f)
            {
                if (Free(sim, new Vector2(x, 0f))) { return new Vector2(x, 0f); }
            }
            return FootSpot;
        }

        // IsFree leaves the cue ball out, since it is the ball placed there; a respotted object
        // ball must clear it too.
        private static bool Free(PoolSimulation sim, Vector2 point) => sim.IsFree(point, false)
            && !(sim.Cue != null && sim.Cue.InPlay && Vector2.Distance(point, sim.Cue.Position) < 2f * PoolSimulation.BallRadius);

        private static int PocketOf(PoolSimulation sim, int number)
        {
            int index = sim.Pocketed.FindIndex(p => p.Number == number);
            return index < 0 ? -1 : sim.Pocketed[index].Pocket;
        }
    }
}
