using System;
using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    public enum MatchPhase { Aiming, BallInHand, ShotInMotion, Finished, Faulted }
    public enum MatchCommandKind { Shoot, PlaceCue }
    public enum MatchCommandResult { Accepted, InvalidPhase, NotYourTurn, Stale, InvalidPlacement }
    public enum MatchEventKind { BallPocketed, Foul, TurnResolved }

    /// <summary>
    /// One player action. Power is 0..1 and Elevation the requested cue angle in degrees; the
    /// session works out the elevation the cue can really take.
    /// </summary>
    [Serializable]
    public struct MatchCommand
    {
        public MatchCommandKind Kind;
        public Vector2 Direction;
        public Vector2 Tip;
        public float Power;
        public float Elevation;
        public Vector2 CuePosition;
    }

    /// <summary>
    /// Numbered 1, 2, … per session, so a reader can ask for everything after the last one seen.
    /// </summary>
    [Serializable]
    public struct MatchEvent
    {
        public long Number;
        public MatchEventKind Kind;
        public int Player;
        public int Ball;
        public int Pocket;
    }

    [Serializable]
    public struct MatchBallState
    {
        public int Number;
        public Vector2 Position;
        public Vector2 Velocity;
        public float Height;
        public bool InPlay;

        public static MatchBallState[] Capture(PoolSimulation sim)
        {
            var balls = new MatchBallState[sim.Balls.Count];
            for (int i = 0; i < balls.Length; i++)
            {
                var ball = sim.Balls[i];
                balls[i] = new MatchBallState { Number = ball.Number, Position = ball.Position, Velocity = ball.Velocity,
                    Height = ball.Height, InPlay = ball.InPlay };
            }
            return balls;
        }
    }

    /// <summary>
    /// A copy of a session's state. TargetBall and PlayerSeconds are only set in rotation.
    /// </summary>
    [Serializable]
    public sealed class MatchSnapshot
    {
        public long Tick;
        public MatchPhase Phase;
        public int Player;
        public float TurnSeconds;
        public int[] Points = new int[2];
        public int[] Pots = new int[2];
        public bool Break;
        public int Winner = -1;
        public bool Draw;
        public string Message;
        public int LastAward;
        public int LastPots;
        public int LastPocket = -1;
        public int LastScoringBall = -1;
        public MatchBallState[] Balls = new MatchBallState[0];
        public long LastEvent;
        public int TargetBall;
        public float[] PlayerSeconds;
    }

    /// <summary>
    /// A session's events, numbered without gaps. Only the last 256 are kept, so a reader that
    /// fell further behind is told it lost some.
    /// </summary>
    public sealed class MatchEventLog
    {
        private const int Kept = 256;
        private readonly List<MatchEvent> events = new List<MatchEvent>();

        public long LastEvent { get; private set; }

        public void Emit(MatchEventKind kind, int player, int ball = 0, int pocket = 0)
        {
            events.Add(new MatchEvent { Number = ++LastEvent, Kind = kind, Player = player, Ball = ball, Pocket = pocket });
            if (events.Count > Kept) { events.RemoveAt(0); }
        }

        public bool EventsSince(long after, List<MatchEvent> into)
        {
            into.Clear();
            foreach (var evt in events)
            {
                if (evt.Number > after) { into.Add(evt); }
            }
            // One after `after` is lost when the oldest kept one is beyond after + 1.
            return events.Count == 0 || events[0].Number <= after + 1;
        }
    }

    /// <summary>
    /// A match played on this device: the game sends numbered commands per seat, steps it in
    /// 0.01 s ticks and mirrors its snapshots and events.
    /// </summary>
    public interface ILocalMatchSession
    {
        MatchSnapshot Snapshot();
        MatchCommandResult Apply(int seat, long number, MatchCommand command);
        void Step();
        bool EventsSince(long after, List<MatchEvent> into);
        long TickNumber { get; }
    }
}
