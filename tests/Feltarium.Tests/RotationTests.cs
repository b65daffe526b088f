/*
 * Exercises AlternatingRotationSession, where a rack opens with an automatic break and the seats
 * alternate under a per-seat clock and a shot clock set by RotationConfig. Most tests call Ready
 * to get past the break, then Shot, which has the session accept a real Shoot command but
 * overwrites the simulated result by hand before the next Step judges it. TryTakeShot then yields
 * the RotationShot record with its counted, respotted and foul fields. Commands carry a per-seat
 * number held in numbers, which Place and Shot advance. Snapshots show phase, seat, target ball,
 * points and clocks after each decision.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Feltarium.Tests
{
    public class RotationTests
    {
        // Command numbers per seat; xunit makes a new instance for each test.
        private readonly long[] numbers = new long[2];

        private static RotationConfig Config(int player, int shot, RotationScratchPenalty scratch) =>
            new RotationConfig { PlayerSeconds = player, ShotSeconds = shot, ScratchPenalty = scratch };

        private static MatchSnapshot Settle(AlternatingRotationSession s)
        {
            // Steps while the balls move, capped at 7000 ticks.
            for (int i = 0; i < 7000 && s.Snapshot().Phase == MatchPhase.ShotInMotion; i++) { s.Step(); }
            return s.Snapshot();
        }

        private static Vector2 Free(AlternatingRotationSession s, bool kitchen)
        {
            var at = Vector2.zero;
            // Tries the origin first, then a 30 × 20 grid: column i / 20 gives x = −1 + 0.06 ×
            // column and row i % 20 gives y = −0.5 + 0.05 × row, so i = 25 is (−0.94, −0.25).
            for (int i = 0; i < 600 && !s.Simulation.IsFree(at, kitchen); i++) { at = new Vector2(i / 20 * .06f - 1f, i % 20 * .05f - .5f); }
            return at;
        }

        private MatchCommandResult Place(AlternatingRotationSession s, Vector2 at)
        {
            int seat = s.Snapshot().Player;
            // The seat's number is advanced before use, so each placement carries a fresh command
            // number.
            return s.Apply(seat, ++numbers[seat], new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = at });
        }

        // Seat 0 to aim after the real break (the cue ball placed if the break dropped it).
        private AlternatingRotationSession Ready(RotationConfig config)
        {
            var s = new AlternatingRotationSession("t", 0, config);
            // The constructor starts the break, and if the break left ball in hand a free kitchen
            // spot is taken.
            if (Settle(s).Phase == MatchPhase.BallInHand) { Place(s, Free(s, true)); }
            return s;
        }

        // A shot whose outcome is written by hand: the cue ball is replaced by a resting one and
        // the first contact and pockets are set before the session's next tick judges the shot.
        private RotationShot Shot(AlternatingRotationSession s, int first, bool scratch, params int[] potted)
        {
            int seat = s.Snapshot().Player;
            Assert.Equal(MatchCommandResult.Accepted, s.Apply(seat, ++numbers[seat],
                new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = Vector2.right }));
            var sim = s.Simulation;
            var cue = sim.Cue;
            // The moving cue ball is swapped for a new Ball at the same spot, marked out of play
            // when the shot is a scratch.
            sim.Balls.Remove(cue);
            sim.Balls.Add(new PoolSimulation.Ball { Number = 0, Position = cue.Position, InPlay = !scratch });
            sim.FirstContact = first;
            foreach (int ball in potted)
            {
                sim.Balls.Find(b => b.Number == ball).InPlay = false;
                // Every hand-potted ball is put in pocket 2.
                sim.Pocketed.Add(new PoolSimulation.PocketedBall { Number = ball, Pocket = 2 });
            }
            // One tick judges the hand-written outcome, and the judged shot must then be available
            // from TryTakeShot.
            s.Step();
            Assert.True(s.TryTakeShot(out var shot));
            return shot;
        }

        [Fact]
        public void TheAutomaticBreakLeavesTheStarterToPlay()
        {
            var s = new AlternatingRotationSession("t", 1, RotationConfig.Default);
            var first = s.Snapshot();
            // The session is created with the break already moving and the Break flag set.
            Assert.Equal(MatchPhase.ShotInMotion, first.Phase);
            Assert.True(first.Break);
            var after = Settle(s);
            Assert.False(after.Break);
            // Once the break settles the starter, seat 1, shoots first at ball 1, and no object
            // ball went down.
            Assert.Equal(1, after.Player);
            Assert.Equal(1, after.TargetBall);
            Assert.All(after.Balls, b => Assert.True(b.InPlay || b.Number == 0));
            Assert.Equal(after.Phase == MatchPhase.BallInHand, s.KitchenPlacement);
            // The automatic break yields no RotationShot.
            Assert.False(s.TryTakeShot(out _));
        }

        [Fact]
        public void ARunCountsOutOfOrderBallsGoBackAndAnEmptyTableEndsTheRack()
        {
            var s = Ready(RotationConfig.Default);
            // The cue ball rests on the foot spot, so ball 4 goes back behind it.
            s.Simulation.Cue.Position = new Vector2(.56f, 0f);
            // Contact on ball 1 with 1, 2 and 4 down: 1 and 2 count in order, while 4 is not next
            // in turn and goes back on the table.
            var shot = Shot(s, 1, false, 1, 2, 4);
            Assert.Null(shot.FoulType);
            Assert.Equal(new[] { 1, 2 }, shot.Counted);
            Assert.Equal(new[] { 4 }, shot.Respotted);
            Assert.Contains("skewer", shot.Combos);
            var snap = s.Snapshot();
            Assert.Equal(MatchPhase.Aiming, snap.Phase);
            // A clean shot still passes the turn: seat 1 now aims at ball 3, and seat 0 has 2
            // points.
            Assert.Equal(1, snap.Player);
            Assert.Equal(3, snap.TargetBall);
            Assert.Equal(new[] { 2, 0 }, snap.Points);
            Assert.True(s.Simulation.Balls.Find(b => b.Number == 4).InPlay);
            // The respotted ball keeps at least a ball diameter from the cue ball.
            Assert.True(Vector2.Distance(s.Simulation.Balls.Find(b => b.Number == 4).Position, s.Simulation.Cue.Position) >= 2f * PoolSimulation.BallRadius);
            var events = new List<MatchEvent>();
            Assert.True(s.EventsSince(0, events));
            Assert.DoesNotContain(events, e => e.Kind == MatchEventKind.Foul);

            // Seat 1 clears 3 through 9 in order, all counted, which empties the table and wins
            // the rack 7–2.
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 9 }, Shot(s, 3, false, 3, 4, 5, 6, 7, 8, 9).Counted);
            snap = s.Snapshot();
            Assert.Equal(MatchPhase.Finished, snap.Phase);
            Assert.Equal(1, snap.Winner);
        }

        [Fact]
        public void EachFoulGivesTheOtherSeatBallInHand()
        {
            // 180 seconds per seat, a 2 second shot clock, and ten seconds off for a scratch, as
            // the 170 below shows.
            var s = Ready(Config(180, 2, RotationScratchPenalty.TenSeconds));
            // Seat 1 may not act while seat 0 is aiming, and seat 0 cannot place during Aiming.
            Assert.Equal(MatchCommandResult.NotYourTurn, s.Apply(1, 1, new MatchCommand { Direction = Vector2.right }));
            Assert.Equal(MatchCommandResult.InvalidPhase, Place(s, Free(s, false)));

            // First contact on ball 3 while ball 1 is the target gives wrong_first: ball 1 goes
            // back, nothing counts, and seat 1 may place anywhere.
            var shot = Shot(s, 3, false, 1);
            Assert.Equal("wrong_first", shot.FoulType);
            Assert.Equal(new[] { 1 }, shot.Respotted);
            Assert.Empty(shot.Counted);
            Assert.Equal(MatchPhase.BallInHand, s.Snapshot().Phase);
            Assert.False(s.KitchenPlacement);
            // Shooting is refused during ball in hand, yet the number it carried is spent, so the
            // same number on a valid placement is Stale.
            Assert.Equal(MatchCommandResult.InvalidPhase, s.Apply(1, ++numbers[1], new MatchCommand { Direction = Vector2.right }));
            Assert.Equal(MatchCommandResult.Stale, s.Apply(1, numbers[1], new MatchCommand
                { Kind = MatchCommandKind.PlaceCue, CuePosition = Free(s, false) }));
            Assert.Equal(MatchCommandResult.Accepted, Place(s, Free(s, false)));

            // Contact on ball 1 with nothing pocketed is judged no_rail, and the table returns to
            // seat 0.
            Assert.Equal("no_rail", Shot(s, 1, false).FoulType);
            Assert.Equal(0, s.Snapshot().Player);
            Place(s, Free(s, false));

            // A scratch with ball 1 potted: ball 1 is respotted, placement is confined to the
            // kitchen, and seat 0's clock drops from 180 to 170.
            shot = Shot(s, 1, true, 1);
            Assert.Equal("scratch", shot.FoulType);
            Assert.Equal(new[] { 1 }, shot.Respotted);
            Assert.True(s.KitchenPlacement);
            Assert.Equal(170f, s.Snapshot().PlayerSeconds[0], 2);
            Assert.Equal(MatchCommandResult.InvalidPlacement, Place(s, new Vector2(0.3f, 0.3f)));
            Assert.Equal(MatchCommandResult.Accepted, Place(s, Free(s, true)));

            // Seat 1 idles 200 ticks after placing, past the 2 second shot clock. The timeout is a
            // foul by seat 1, seat 0 gets ball in hand anywhere, and the shot clock is back at 2.
            for (int i = 0; i < 200; i++) { s.Step(); }
            Assert.True(s.TryTakeShot(out shot));
            Assert.Equal("shot_timeout", shot.FoulType);
            Assert.Equal(1, shot.Shooter);
            var snap = s.Snapshot();
            Assert.Equal(MatchPhase.BallInHand, snap.Phase);
            Assert.Equal(0, snap.Player);
            Assert.False(s.KitchenPlacement);
            Assert.Equal(2f, snap.TurnSeconds, 2);
        }

        [Fact]
        public void NoRespotLeavesScratchedBallsDownOutOfTheRun()
        {
            var s = Ready(Config(180, 30, RotationScratchPenalty.NoRespot));
            // Under NoRespot a scratch with ball 2 potted respots nothing and takes no time off
            // seat 0's clock.
            var shot = Shot(s, 1, true, 2);
            Assert.Empty(shot.Respotted);
            Assert.Equal(180f, s.Snapshot().PlayerSeconds[0], 2);
            Place(s, Free(s, true));
            // Ball 2 is already down, so potting 1 and 3 counts both and the target moves to 4.
            Assert.Equal(new[] { 1, 3 }, Shot(s, 1, false, 1, 3).Counted);
            Assert.Equal(4, s.Snapshot().TargetBall);
        }

        [Fact]
        public void AnEmptyPlayerClockLosesTheRack()
        {
            var s = Ready(Config(1, 0, RotationScratchPenalty.TenSeconds));
            // With a shot clock of 0 the turn clock shown equals the player's own clock.
            Assert.Equal(s.Snapshot().PlayerSeconds[0], s.Snapshot().TurnSeconds);
            // One second on seat 0's clock runs out within 100 idle ticks, and seat 1 wins.
            for (int i = 0; i < 100; i++) { s.Step(); }
            var snap = s.Snapshot();
            Assert.Equal(MatchPhase.Finished, snap.Phase);
            Assert.Equal(1, snap.Winner);
            // A finished session ignores further Steps, so the tick count stays where it was.
            s.Step();
            Assert.Equal(snap.Tick, s.TickNumber);

            // Seat 0 has 8 seconds against a ten-second scratch penalty, and the test expects that
            // scratch alone to finish the rack with seat 1 winning.
            s = Ready(Config(8, 0, RotationScratchPenalty.TenSeconds));
            Shot(s, 1, true);
            Assert.Equal(1, s.Snapshot().Winner);
            Assert.Equal(MatchPhase.Finished, s.Snapshot().Phase);
        }
    }
}
