using System;
using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// A rotation match on one device. The break is automatic, then the seats alternate shot by
    /// shot; each seat has a player clock and, when configured, every turn a shot clock.
    /// </summary>
    public sealed class AlternatingRotationSession : ILocalMatchSession
    {
        private const float TickSeconds = 0.01f;
        // A shot still moving after 60 s (6000 ticks) means the simulation is stuck.
        private const int MaxShotTicks = 6000;
        private const float BreakSpeed = 3.8f;
        private const int ScratchTicks = 1000;
        public readonly string Id;
        internal readonly PoolSimulation Simulation = new PoolSimulation();
        private readonly RotationConfig config;
        private readonly MatchEventLog events = new MatchEventLog();
        private readonly Queue<RotationShot> shots = new Queue<RotationShot>();
        private readonly long[] lastNumbers = new long[2];
        // Clocks are counted in whole ticks, so a limit of N s runs out after exactly N·100.
        private readonly int[] clockTicks = new int[2];
        private readonly int[] points = new int[2];
        private MatchPhase phase = MatchPhase.ShotInMotion;
        private int player, winner = -1, shotLeft, shotTicks, reported, target;
        private bool breakShot = true, draw, cushionAfterContact;
        private string message = "Автоматическое разбитие";

        public long TickNumber { get; private set; }
        /// <summary>Ball in hand after a scratch is placed behind the head string.</summary>
        public bool KitchenPlacement { get; private set; }

        public AlternatingRotationSession(string id, int breaker, RotationConfig config)
        {
            Id = id;
            this.config = config;
            player = breaker;
            clockTicks[0] = clockTicks[1] = config.PlayerSeconds * 100;
            shotLeft = config.ShotSeconds * 100;
            Simulation.Rack(AlternatingRotationRules.LastBall);
            // Nobody aims the break: the cue ball on the head spot is sent at the apex with a
            // slight random angle, so racks open differently.
            float angle = UnityEngine.Random.Range(-1f, 1f) * Mathf.Deg2Rad;
            Simulation.Shoot(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), BreakSpeed, Vector2.zero, 0f);
        }

        public bool TryTakeShot(out RotationShot shot)
        {
            shot = shots.Count > 0 ? shots.Dequeue() : null;
            return shot != null;
        }

        public MatchCommandResult Apply(int seat, long number, MatchCommand command)
        {
            if (seat != player) { return MatchCommandResult.NotYourTurn; }
            if (number <= lastNumbers[seat]) { return MatchCommandResult.Stale; }
            // A refused command still uses up its number, so a replay of it stays stale.
            lastNumbers[seat] = number;
            if (command.Kind == MatchCommandKind.Shoot)
            {
                if (phase != MatchPhase.Aiming) { return MatchCommandResult.InvalidPhase; }
                target = AlternatingRotationRules.Target(Simulation);
                CueClearance.Solve(Simulation, command.Direction, command.Tip, command.Elevation, out float effective);
                Simulation.Shoot(command.Direction, PoolSimulation.ShotSpeed(command.Power), command.Tip, effective);
                phase = MatchPhase.ShotInMotion;
                shotTicks = reported = 0;
                cushionAfterContact = false;
                return MatchCommandResult.Accepted;
            }
            if (phase != MatchPhase.BallInHand) { return MatchCommandResult.InvalidPhase; }
            if (!Simulation.IsFree(command.CuePosition, KitchenPlacement)) { return MatchCommandResult.InvalidPlacement; }
            Simulation.Cue.Position = command.CuePosition;
            Simulation.Cue.InPlay = true;
            KitchenPlacement = false;
            phase = MatchPhase.Aiming;
            return MatchCommandResult.Accepted;
        }

        public void Step()
        {
            if (phase == MatchPhase.Finished || phase == MatchPhase.Faulted) { return; }
            TickNumber++;
            if (phase != MatchPhase.ShotInMotion)
            {
                // Both clocks run while the seat to act thinks; the player clock decides the rack.
                if (--clockTicks[player] <= 0) { LoseOnClock(player); }
                else if (config.ShotSeconds > 0 && --shotLeft <= 0) { TimeOut(); }
                return;
            }
            bool contact = Simulation.FirstContact >= 0;
            Simulation.Step(TickSeconds);
            // Before the contact only the cue ball moves, so a cushion hit in the step of the
            // contact is only known to come after it when the cue ball had no rail before.
            if (Simulation.FirstContact >= 0 && (contact || !Simulation.CueRailBeforeContact)
                && Simulation.ImpactEvents.Exists(i => i.Kind == PoolSimulation.ImpactKind.Cushion))
            {
                cushionAfterContact = true;
            }
            for (; reported < Simulation.Pocketed.Count; reported++)
            {
                var pocketed = Simulation.Pocketed[reported];
                events.Emit(MatchEventKind.BallPocketed, player, pocketed.Number, pocketed.Pocket);
            }
            if (!Simulation.Settled)
            {
                if (++shotTicks >= MaxShotTicks) { phase = MatchPhase.Faulted; message = "Удар не остановился"; }
                return;
            }
            if (breakShot) { EndBreak(); }
            else { Resolve(); }
        }

        /// <summary>
        /// The neutral break scores nothing: every ball it pocketed goes back and the breaker
        /// plays the first shot.
        /// </summary>
        private void EndBreak()
        {
            breakShot = false;
            var dropped = new List<int>();
            foreach (var pocketed in Simulation.Pocketed)
            {
                if (pocketed.Number != 0) { dropped.Add(pocketed.Number); }
            }
            Respot(dropped);
            bool scratched = !Simulation.Cue.InPlay;
            events.Emit(MatchEventKind.TurnResolved, player);
            message = "Первый удар";
            BeginTurn(player, scratched, scratched);
        }

        private void Resolve()
        {
            int shooter = player;
            string foul = AlternatingRotationRules.Foul(Simulation, target, cushionAfterContact);
            var counted = foul == null ? AlternatingRotationRules.Run(Simulation, target) : new List<int>();
            var respotted = new List<int>();
            // Under NoRespot a scratch leaves what it pocketed down, counting for nobody.
            if (foul != "scratch" || config.ScratchPenalty != RotationScratchPenalty.NoRespot)
            {
                foreach (var pocketed in Simulation.Pocketed)
                {
                    if (pocketed.Number != 0 && !counted.Contains(pocketed.Number)) { respotted.Add(pocketed.Number); }
                }
            }
            Respot(respotted);
            points[shooter] += counted.Count;
            shots.Enqueue(new RotationShot
            {
                Shooter = shooter,
                TargetBefore = target,
                Counted = counted.ToArray(),
                Respotted = respotted.ToArray(),
                Combos = foul == null ? AlternatingRotationRules.Combos(Simulation, counted).ToArray() : new string[0],
                FoulType = foul
            });
            if (foul != null) { events.Emit(MatchEventKind.Foul, shooter); }
            events.Emit(MatchEventKind.TurnResolved, shooter);
            message = foul == "scratch" ? "Фол: биток в лузе" : foul == "wrong_first" ? "Фол: неверная цель"
                : foul == "no_rail" ? "Фол: не было борта" : counted.Count > 0 ? "Засчитано: " + counted.Count : "Промах";
            if (foul == "scratch" && config.ScratchPenalty == RotationScratchPenalty.TenSeconds)
            {
                clockTicks[shooter] = Math.Max(0, clockTicks[shooter] - ScratchTicks);
                if (clockTicks[shooter] == 0) { LoseOnClock(shooter); return; }
            }
            if (AlternatingRotationRules.Target(Simulation) == 0)
            {
                phase = MatchPhase.Finished;
                draw = points[0] == points[1];
                winner = draw ? -1 : points[0] > points[1] ? 0 : 1;
                message = draw ? "Стол пуст · ничья" : "Стол пуст · больше очков у игрока " + (winner + 1);
                return;
            }
            BeginTurn(1 - shooter, foul != null, foul == "scratch");
        }

        private void TimeOut()
        {
            int late = player;
            shots.Enqueue(new RotationShot
            {
                Shooter = late,
                TargetBefore = AlternatingRotationRules.Target(Simulation),
                FoulType = "shot_timeout"
            });
            events.Emit(MatchEventKind.Foul, late);
            events.Emit(MatchEventKind.TurnResolved, late);
            message = "Время на удар вышло";
            BeginTurn(1 - late, true, false);
        }

        private void LoseOnClock(int seat)
        {
            phase = MatchPhase.Finished;
            winner = 1 - seat;
            message = "Время игрока " + (seat + 1) + " вышло";
        }

        private void BeginTurn(int seat, bool inHand, bool kitchen)
        {
            player = seat;
            phase = inHand ? MatchPhase.BallInHand : MatchPhase.Aiming;
            KitchenPlacement = kitchen;
            shotLeft = config.ShotSeconds * 100;
        }

        // Lowest number first, so the lowest ball gets the foot spot.
        private void Respot(List<int> numbers)
        {
            numbers.Sort();
            foreach (int number in numbers) { AlternatingRotationRules.Respot(Simulation, number); }
        }

        public bool EventsSince(long after, List<MatchEvent> into) => events.EventsSince(after, into);

        public MatchSnapshot Snapshot()
        {
            return new MatchSnapshot { Tick = TickNumber, Phase = phase, Player = player,
                TurnSeconds = (config.ShotSeconds > 0 ? shotLeft : clockTicks[player]) * TickSeconds,
                Points = (int[])points.Clone(), Pots = (int[])points.Clone(), Break = breakShot, Winner = winner,
                Draw = draw, Message = message, Balls = MatchBallState.Capture(Simulation), LastEvent = events.LastEvent,
                TargetBall = AlternatingRotationRules.Target(Simulation),
                PlayerSeconds = new[] { clockTicks[0] * TickSeconds, clockTicks[1] * TickSeconds } };
        }
    }
}
