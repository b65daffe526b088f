using System;

namespace Feltarium
{
    /// <summary>
    /// Classic rules: seats alternate after every shot, every object ball pocketed on a legal
    /// shot scores a point plus one per shot highlight, and a foul hands the other seat ball in
    /// hand. Bot play calls it directly; local matches mirror a session's snapshot into it.
    /// </summary>
    public sealed class CompetitiveRules
    {
        public int Player;
        public readonly int[] Points = new int[2];
        public readonly int[] Pots = new int[2];
        public bool Break, BallInHand, Finished, Draw;
        public int Winner = -1;
        public string Message;
        public int LastAward, LastPots, LastPocket = -1, LastScoringBall = -1;
        private int shooter;

        public void Restart(int first)
        {
            Player = first;
            Points[0] = Points[1] = Pots[0] = Pots[1] = 0;
            Break = true;
            BallInHand = Finished = Draw = false;
            Winner = -1;
            Message = "Разбой";
            ClearLast();
        }

        public void BeginShot(PoolSimulation sim)
        {
            // The shooter is kept here because Resolve runs after the balls stop, when nothing in
            // the simulation says who struck.
            shooter = Player;
            ClearLast();
        }

        public void Resolve(PoolSimulation sim)
        {
            bool scratch = sim.Cue == null || !sim.Cue.InPlay;
            bool foul = scratch || sim.FirstContact < 0;
            Break = false;
            if (foul)
            {
                // Object balls pocketed on a foul stay down and count for nobody.
                Message = scratch ? "Фол: биток потерян" : "Фол: нет касания шара";
            }
            else
            {
                foreach (var pocketed in sim.Pocketed)
                {
                    if (pocketed.Number == 0) { continue; }
                    LastPots++;
                    LastScoringBall = pocketed.Number;
                    LastPocket = pocketed.Pocket;
                }
                if (LastPots > 0)
                {
                    LastAward = LastPots;
                    foreach (var kind in ShotHighlights.Collect(sim))
                    {
                        if (kind != ShotHighlightKind.None) { LastAward++; }
                    }
                }
                Points[shooter] += LastAward;
                Pots[shooter] += LastPots;
                Message = LastPots > 0 ? "Забито: " + LastPots + ", +" + LastAward + " очк." : "Промах";
            }
            Player = shooter;
            foreach (var ball in sim.Balls)
            {
                if (Eligible(ball.Number, sim))
                {
                    Player = 1 - shooter;
                    BallInHand = foul;
                    return;
                }
            }
            // The table is empty of object balls, so the rack ends with the shooter still to
            // play (the game reads the shooter from Player once Finished).
            Finished = true;
            BallInHand = false;
            Winner = Points[0] > Points[1] ? 0 : Points[1] > Points[0] ? 1 : -1;
            Draw = Winner < 0;
            Message = "Партия окончена, счёт " + Points[0] + ":" + Points[1];
        }

        public void TimeOut()
        {
            // Break is left as it is: before the break shot the other seat places in the kitchen
            // and breaks.
            Player = 1 - Player;
            BallInHand = true;
            Message = "Время вышло";
        }

        public void PlacedCue()
        {
            BallInHand = false;
        }

        public bool Eligible(int number, PoolSimulation sim)
        {
            return number != 0 && sim.Balls.Exists(b => b.Number == number && b.InPlay);
        }

        public void ApplySnapshot(MatchSnapshot s)
        {
            Player = s.Player;
            Array.Copy(s.Points, Points, 2);
            Array.Copy(s.Pots, Pots, 2);
            Break = s.Break;
            BallInHand = s.Phase == MatchPhase.BallInHand;
            Finished = s.Phase == MatchPhase.Finished || s.Phase == MatchPhase.Faulted;
            Winner = s.Winner;
            Draw = s.Draw;
            Message = s.Message;
            LastAward = s.LastAward;
            LastPots = s.LastPots;
            LastPocket = s.LastPocket;
            LastScoringBall = s.LastScoringBall;
        }

        private void ClearLast()
        {
            LastAward = LastPots = 0;
            LastPocket = LastScoringBall = -1;
        }
    }
}
