using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// A classic match on one device. It owns the table and the rules; the game only sends
    /// numbered commands, steps it in 0.01 s ticks and mirrors its snapshots and events.
    /// </summary>
    public sealed class MatchSession : ILocalMatchSession
    {
        private const float TickSeconds = 0.01f;
        // A shot still moving after 60 s (6000 ticks) means the simulation is stuck.
        private const int MaxShotTicks = 6000;
        public readonly string Id;
        private readonly PoolSimulation sim = new PoolSimulation();
        private readonly CompetitiveRules rules = new CompetitiveRules();
        private readonly MatchEventLog events = new MatchEventLog();
        private readonly long[] lastNumbers = new long[2];
        // The clock is counted in whole ticks, so a limit of N s times out after exactly N·100.
        private readonly int turnTicks;
        private int turnLeft;
        private int shotTicks;
        private int shooter;
        private bool moving, faulted;

        public long TickNumber { get; private set; }

        public MatchSession(string id, int breaker, int ballCount, float turnSeconds)
        {
            Id = id;
            sim.Rack(ballCount);
            rules.Restart(breaker);
            turnTicks = turnLeft = Mathf.RoundToInt(turnSeconds / TickSeconds);
        }

        private MatchPhase Phase => faulted ? MatchPhase.Faulted
            : rules.Finished ? MatchPhase.Finished
            : moving ? MatchPhase.ShotInMotion
            : rules.BallInHand ? MatchPhase.BallInHand : MatchPhase.Aiming;

        public MatchCommandResult Apply(int seat, long number, MatchCommand command)
        {
            if (seat != rules.Player) { return MatchCommandResult.NotYourTurn; }
            if (number <= lastNumbers[seat]) { return MatchCommandResult.Stale; }
            // A refused command still uses up its number, so a replay of it stays stale.
            lastNumbers[seat] = number;
            var phase = Phase;
            if (command.Kind == MatchCommandKind.Shoot)
            {
                if (phase != MatchPhase.Aiming || !sim.Cue.InPlay) { return MatchCommandResult.InvalidPhase; }
                rules.BeginShot(sim);
                shooter = seat;
                // The game sends the requested elevation; the cue is raised here as far as the
                // balls around the cue ball force it.
                CueClearance.Solve(sim, command.Direction, command.Tip, command.Elevation, out float effective);
                sim.Shoot(command.Direction, PoolSimulation.ShotSpeed(command.Power), command.Tip, effective);
                moving = true;
                shotTicks = 0;
                return MatchCommandResult.Accepted;
            }
            if (phase != MatchPhase.BallInHand) { return MatchCommandResult.InvalidPhase; }
            if (!sim.IsFree(command.CuePosition, rules.Break)) { return MatchCommandResult.InvalidPlacement; }
            sim.Cue.Position = command.CuePosition;
            sim.Cue.InPlay = true;
            rules.PlacedCue();
            return MatchCommandResult.Accepted;
        }

        public void Step()
        {
            if (faulted || rules.Finished) { return; }
            TickNumber++;
            if (!moving)
            {
                if (--turnLeft > 0) { return; }
                int late = rules.Player;
                rules.TimeOut();
                events.Emit(MatchEventKind.Foul, late);
                events.Emit(MatchEventKind.TurnResolved, late);
                turnLeft = turnTicks;
                return;
            }
            int seen = sim.Pocketed.Count;
            sim.Step(TickSeconds);
            for (int i = seen; i < sim.Pocketed.Count; i++)
            {
                events.Emit(MatchEventKind.BallPocketed, shooter, sim.Pocketed[i].Number, sim.Pocketed[i].Pocket);
            }
            if (!sim.Settled)
            {
                faulted = ++shotTicks >= MaxShotTicks;
                return;
            }
            moving = false;
            rules.Resolve(sim);
            if (rules.BallInHand) { events.Emit(MatchEventKind.Foul, shooter); }
            events.Emit(MatchEventKind.TurnResolved, shooter);
            turnLeft = turnTicks;
        }

        public bool EventsSince(long after, List<MatchEvent> into) => events.EventsSince(after, into);

        public MatchSnapshot Snapshot()
        {
            return new MatchSnapshot { Tick = TickNumber, Phase = Phase, Player = rules.Player,
                TurnSeconds = turnLeft * TickSeconds, Points = (int[])rules.Points.Clone(), Pots = (int[])rules.Pots.Clone(),
                Break = rules.Break, Winner = rules.Winner, Draw = rules.Draw, Message = rules.Message,
                LastAward = rules.LastAward, LastPots = rules.LastPots, LastPocket = rules.LastPocket,
                LastScoringBall = rules.LastScoringBall, Balls = MatchBallState.Capture(sim), LastEvent = events.LastEvent };
        }
    }
}
