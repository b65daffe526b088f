/*
 * Exercises the two-seat scoring rules and the networked match session. CompetitiveRules is driven
 * either by a real simulated shot or by a hand-built settled table from After. Every shot goes
 * through BeginShot and then Resolve, after which the per-seat Points and Pots arrays and the
 * Last* fields are checked. MatchSession is stepped tick by tick and fed numbered commands per
 * seat. The tests check how Apply refuses commands, how a turn timeout hands the table over, and
 * how EventsSince reports events after a given number, including when older ones were dropped.
 */
using System.Collections.Generic;
using Feltarium;
using UnityEngine;
using Xunit;

namespace Feltarium.Tests
{
    public class MatchTests
    {
        // A settled table after a shot: balls 0..count on the cloth, `down` pocketed (ball n in pocket n).
        private static PoolSimulation After(int count, int firstContact, params int[] down)
        {
            var sim = new PoolSimulation();
            // Balls are added in number order, so Balls[n] below is ball n; for count 3 they sit
            // at x = −0.8, −0.6, −0.4 and −0.2 on the centre line, clear of one another.
            for (int n = 0; n <= count; n++)
            {
                sim.Balls.Add(new PoolSimulation.Ball { Number = n, Position = new Vector2(-0.8f + 0.2f * n, 0f) });
            }
            // No physics runs here, so the first contact is written directly and the rules judge
            // only these recorded fields.
            sim.FirstContact = firstContact;
            foreach (int n in down)
            {
                sim.Balls[n].InPlay = false;
                sim.Pocketed.Add(new PoolSimulation.PocketedBall { Number = n, Pocket = n });
            }
            return sim;
        }

        private static void Play(CompetitiveRules rules, PoolSimulation sim)
        {
            // Same bracket as the real shot in the first test: BeginShot before the balls move,
            // Resolve once they have settled.
            rules.BeginShot(sim);
            rules.Resolve(sim);
        }

        [Fact]
        public void LegalPotScoresForShooterAndPassesTurn()
        {
            // A 45° cut of ball 1 into pocket 6; ball 2 keeps the rack going.
            var sim = new PoolSimulation();
            sim.Balls.Add(new PoolSimulation.Ball { Number = 0, Position = new Vector2(0.4675f, 0.3075f) });
            sim.Balls.Add(new PoolSimulation.Ball { Number = 1, Position = new Vector2(0.9079f, 0.3479f) });
            sim.Balls.Add(new PoolSimulation.Ball { Number = 2, Position = new Vector2(-0.8f, -0.3f) });
            var rules = new CompetitiveRules();
            rules.Restart(0);
            rules.BeginShot(sim);
            sim.Shoot(Vector2.right, PoolSimulation.ShotSpeed(0.25f), Vector2.zero, 0f);
            // At most 6000 steps of 0.01, which is 60 simulated seconds, to let the balls come to
            // rest before the rules judge the table.
            for (int i = 0; i < 6000 && !sim.Settled; i++) { sim.Step(0.01f); }
            rules.Resolve(sim);

            // Index 0 is the shooting seat: one point and one pot for ball 1 dropping in pocket 5,
            // and the turn still passes to seat 1.
            Assert.Equal(new[] { 1, 0 }, rules.Points);
            Assert.Equal(new[] { 1, 0 }, rules.Pots);
            Assert.Equal((1, 1, 1, 5), (rules.LastAward, rules.LastPots, rules.LastScoringBall, rules.LastPocket));
            Assert.Equal(1, rules.Player);
            Assert.False(rules.BallInHand || rules.Break || rules.Finished);
        }

        [Fact]
        public void FoulsScoreNothingAndHighlightsAddBonus()
        {
            var rules = new CompetitiveRules();
            rules.Restart(0);
            // Scratch on the break: ball 1 stays down for nobody, ball in hand anywhere.
            Play(rules, After(3, 3, 0, 1));
            // The break flag is cleared even though the break was a foul.
            Assert.Equal((1, true, false), (rules.Player, rules.BallInHand, rules.Break));
            Assert.Equal(new[] { 0, 0 }, rules.Points);
            Assert.Equal(new[] { 0, 0 }, rules.Pots);
            // −1 marks that no ball scored on this shot.
            Assert.Equal(-1, rules.LastScoringBall);

            // PlacedCue clears ball in hand, and the next shot is seat 1's.
            rules.PlacedCue();
            Assert.False(rules.BallInHand);
            // A double: two points, one for the highlight.
            Play(rules, After(3, 1, 1, 2));
            // Seat 1 goes from 0 to 3, matching LastAward 3, while Pots counts only the two balls;
            // LastScoringBall and LastPocket report ball 2 in pocket 2, the later of the two
            // entries After adds.
            Assert.Equal(new[] { 0, 3 }, rules.Points);
            Assert.Equal(new[] { 0, 2 }, rules.Pots);
            Assert.Equal((3, 2, 2, 2), (rules.LastAward, rules.LastPots, rules.LastScoringBall, rules.LastPocket));
            Assert.Equal((0, false), (rules.Player, rules.BallInHand));

            // No contact at all.
            Play(rules, After(3, -1));
            // With FirstContact −1 the shot is a foul: seat 1 takes ball in hand and no score
            // changes.
            Assert.Equal((1, true), (rules.Player, rules.BallInHand));
            Assert.Equal(new[] { 0, 3 }, rules.Points);
        }

        [Fact]
        public void LastBallEndsRackWithWinnerOrDraw()
        {
            var rules = new CompetitiveRules();
            rules.Restart(0);
            // One object ball on the table: potting it finishes the rack with seat 0 winning 1–0,
            // Player stays 0 and no ball in hand is given.
            Play(rules, After(1, 1, 1));
            Assert.True(rules.Finished);
            Assert.Equal((0, false, 0, false), (rules.Winner, rules.Draw, rules.Player, rules.BallInHand));

            rules.Restart(0);
            // Points is a writable array, so seeding seat 1 with 1 makes the final score 1–1,
            // which is reported as a draw with Winner −1.
            rules.Points[1] = 1;
            Play(rules, After(1, 1, 1));
            Assert.True(rules.Finished);
            Assert.Equal((-1, true), (rules.Winner, rules.Draw));
        }

        [Fact]
        public void SessionRefusesBadCommandsTimesOutAndPlaysBreak()
        {
            // The test reads this session as timing a turn out after five Steps, with 0.05 seconds
            // on the turn clock.
            var session = new MatchSession("s", 0, 5, 0.05f);
            var shoot = new MatchCommand { Kind = MatchCommandKind.Shoot, Power = 1f };
            var events = new List<MatchEvent>();
            // Seat 0 starts, so seat 1 is refused.
            Assert.Equal(MatchCommandResult.NotYourTurn, session.Apply(1, 1, shoot));
            Assert.Equal(MatchCommandResult.InvalidPhase, session.Apply(0, 1, new MatchCommand { Kind = MatchCommandKind.PlaceCue }));
            // Seat 0 already spent command number 1 on the refused PlaceCue, so reusing it is
            // Stale even for a valid shot.
            Assert.Equal(MatchCommandResult.Stale, session.Apply(0, 1, shoot));

            // Timed out before the break: seat 1 places in the kitchen and breaks.
            for (int i = 0; i < 4; i++) { session.Step(); }
            Assert.Equal(0, session.Snapshot().Player);
            session.Step();
            var snap = session.Snapshot();
            // Tick 5 hands the table to seat 1 with ball in hand and the break still pending; two
            // events were raised, both credited to seat 0, so LastEvent is 2.
            Assert.Equal((5L, 1, MatchPhase.BallInHand, true, 2L), (snap.Tick, snap.Player, snap.Phase, snap.Break, snap.LastEvent));
            Assert.Equal(0.05f, snap.TurnSeconds, 4);
            Assert.True(session.EventsSince(0, events));
            Assert.Equal(new[] { (MatchEventKind.Foul, 0), (MatchEventKind.TurnResolved, 0) },
                events.ConvertAll(e => (e.Kind, e.Player)));

            // During ball in hand only PlaceCue is taken.
            Assert.Equal(MatchCommandResult.InvalidPhase, session.Apply(1, 1, shoot));
            var place = new MatchCommand { Kind = MatchCommandKind.PlaceCue, CuePosition = new Vector2(0.3f, 0.3f) };
            // On the break the cue ball has to go in the kitchen: (0.3, 0.3) is refused and (−0.8,
            // 0.3) is accepted.
            Assert.Equal(MatchCommandResult.InvalidPlacement, session.Apply(1, 2, place));
            place.CuePosition = new Vector2(-0.8f, 0.3f);
            Assert.Equal(MatchCommandResult.Accepted, session.Apply(1, 3, place));
            Assert.Equal(MatchPhase.Aiming, session.Snapshot().Phase);

            // The same Shoot command is reused with a new direction and seat 1's next number, 4.
            shoot.Direction = new Vector2(1.36f, -0.3f).normalized;
            Assert.Equal(MatchCommandResult.Accepted, session.Apply(1, 4, shoot));
            // Up to 7000 ticks while the balls move; afterwards the turn is back with seat 0 and
            // the break is over.
            for (int i = 0; i < 7000 && session.Snapshot().Phase == MatchPhase.ShotInMotion; i++) { session.Step(); }
            snap = session.Snapshot();
            Assert.Equal((0, false), (snap.Player, snap.Break));
            // Only events numbered after 2 are fetched, and the last of them is the TurnResolved
            // for seat 1's break.
            session.EventsSince(2, events);
            Assert.Equal((MatchEventKind.TurnResolved, 1), (events[^1].Kind, events[^1].Player));
        }

        [Fact]
        public void EventsSinceReportsLostBacklog()
        {
            // Every tick times out: two events a tick, 260 in all, the first 4 dropped.
            var session = new MatchSession("s", 0, 5, 0.01f);
            for (int i = 0; i < 130; i++) { session.Step(); }
            var events = new List<MatchEvent>();
            // Asking from 3 needs event 4, which was dropped, so the call returns false but still
            // fills in the 256 it kept.
            Assert.False(session.EventsSince(3, events));
            Assert.Equal(256, events.Count);
            // From 4 nothing is missing: the list runs from 5 to 260 and the call returns true.
            Assert.True(session.EventsSince(4, events));
            Assert.Equal((5L, 260L), (events[0].Number, events[^1].Number));
            // Asking from the newest number returns true with an empty list.
            Assert.True(session.EventsSince(260, events));
            Assert.Empty(events);
        }
    }
}
