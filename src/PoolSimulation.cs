using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// The table's physics in the plane (x, y), metres and seconds. Balls slide until the cloth
    /// has turned their spin into rolling, then roll to a stop; side spin bites on the cushions and
    /// a steep cue makes the cue ball hop. Each shot keeps the records the rules, the feed and the
    /// highlights read.
    /// </summary>
    public sealed class PoolSimulation
    {
        public const float BallRadius = 0.028575f;
        private const float R = BallRadius;
        internal const float Gravity = 9.81f;
        private const float SlideFriction = .2f;
        internal const float RollFriction = .0085f;
        // Angular deceleration of side spin (rad/s²) from the cloth under the ball.
        private const float SpinDecay = 25f;
        private const float BallRestitution = .95f;
        private const float CushionRestitution = .85f;
        private const float CushionFriction = .2f;
        // Share of the roll into a cushion that comes back out as roll away from it; the rest is
        // scrubbed off by the nose, which sits above the ball's centre.
        private const float CushionRoll = .7f;
        private const float Capture = .055f;
        private const float CornerGap = .08f, SideGap = .06f;
        // The tip offset (in radii) is scaled down to the offset it really gives on the ball.
        private const float TipReach = .6f;
        private const float HopStart = 20f;

        public sealed class Ball
        {
            public int Number;
            public Vector2 Position;
            public Vector2 Velocity;
            public float Height;
            public bool InPlay = true;
            // Angular velocity (x, y about the cloth axes, z vertical) and vertical speed; internal
            // only so that Copy, outside this class, can carry them over.
            internal Vector3 Spin;
            internal float Lift;
        }
        public struct PocketedBall
        {
            public int Number;
            public int Pocket;
        }
        public enum ImpactKind { Ball, Cushion, Pocket }
        public struct Impact
        {
            public ImpactKind Kind;
            public float Speed;
            public Vector2 Position;
        }

        public readonly List<Ball> Balls = new List<Ball>();
        public readonly Vector2[] Pockets =
        {
            new Vector2(-1.12f, -.56f), new Vector2(0f, -.575f), new Vector2(1.12f, -.56f),
            new Vector2(-1.12f, .56f), new Vector2(0f, .575f), new Vector2(1.12f, .56f)
        };
        public readonly List<PocketedBall> Pocketed = new List<PocketedBall>();
        public readonly List<Impact> ImpactEvents = new List<Impact>();
        public int FirstContact = -1;
        public bool CueRailBeforeContact, CueTouchedFarRail;
        public readonly Dictionary<int, Vector2> BankPositions = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector2> LastObjectContact = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, int> LastObjectSource = new Dictionary<int, int>();

        // Cushion noses as segments, cut at the pocket mouths. Their ends act as the jaws. The last
        // one is the far (x = +1.12) cushion.
        private static readonly Vector2[] Cushions =
        {
            new Vector2(-1.12f + CornerGap, -.56f), new Vector2(-SideGap, -.56f),
            new Vector2(SideGap, -.56f), new Vector2(1.12f - CornerGap, -.56f),
            new Vector2(-1.12f + CornerGap, .56f), new Vector2(-SideGap, .56f),
            new Vector2(SideGap, .56f), new Vector2(1.12f - CornerGap, .56f),
            new Vector2(-1.12f, -.56f + CornerGap), new Vector2(-1.12f, .56f - CornerGap),
            new Vector2(1.12f, -.56f + CornerGap), new Vector2(1.12f, .56f - CornerGap)
        };

        public Ball Cue
        {
            get
            {
                foreach (var ball in Balls) { if (ball.Number == 0) { return ball; } }
                return null;
            }
        }

        public bool Settled
        {
            get
            {
                foreach (var ball in Balls)
                {
                    if (ball.InPlay && (ball.Velocity.sqrMagnitude > 0f || ball.Height > 0f || ball.Lift != 0f
                        || ball.Spin.x != 0f || ball.Spin.y != 0f)) { return false; }
                }
                return true;
            }
        }

        public void Rack(int count)
        {
            Balls.Clear();
            Balls.Add(new Ball { Number = 0, Position = new Vector2(-.56f, 0f) });
            // Rows grow towards the foot rail; the small gap keeps neighbours from starting overlapped.
            float spacing = 2f * R + .0002f;
            int number = 1;
            for (int row = 0; number <= count; row++)
            {
                for (int i = 0; i <= row && number <= count; i++, number++)
                {
                    Balls.Add(new Ball { Number = number, Position = new Vector2(
                        .56f + row * spacing * .8660254f, (i - row * .5f) * spacing) });
                }
            }
            ResetShot();
        }

        public void ResetShot()
        {
            Pocketed.Clear();
            FirstContact = -1;
            CueRailBeforeContact = CueTouchedFarRail = false;
            BankPositions.Clear(); LastObjectContact.Clear(); LastObjectSource.Clear();
        }

        public PoolSimulation Copy()
        {
            var copy = new PoolSimulation { FirstContact = FirstContact, CueRailBeforeContact = CueRailBeforeContact,
                CueTouchedFarRail = CueTouchedFarRail };
            foreach (var b in Balls)
            {
                copy.Balls.Add(new Ball { Number = b.Number, Position = b.Position, Velocity = b.Velocity,
                    Height = b.Height, InPlay = b.InPlay, Spin = b.Spin, Lift = b.Lift });
            }
            copy.Pocketed.AddRange(Pocketed);
            foreach (var pair in BankPositions) { copy.BankPositions[pair.Key] = pair.Value; }
            foreach (var pair in LastObjectContact) { copy.LastObjectContact[pair.Key] = pair.Value; }
            foreach (var pair in LastObjectSource) { copy.LastObjectSource[pair.Key] = pair.Value; }
            return copy;
        }

        public bool IsFree(Vector2 point, bool kitchen)
        {
            if (Mathf.Abs(point.x) > 1.12f - R || Mathf.Abs(point.y) > .56f - R || kitchen && point.x > -.56f) { return false; }
            foreach (var pocket in Pockets) { if (Vector2.Distance(point, pocket) < Capture + R) { return false; } }
            // The cue ball is the one being placed, so only the others can be in the way.
            foreach (var ball in Balls)
            {
                if (ball.Number != 0 && ball.InPlay && Vector2.Distance(point, ball.Position) < 2f * R) { return false; }
            }
            return true;
        }

        public void Shoot(Vector2 direction, float speed, Vector2 tip, float elevationDegrees)
        {
            ResetShot();
            var cue = Cue;
            if (cue == null) { return; }
            Vector2 d = direction.normalized;
            float elevation = elevationDegrees * Mathf.Deg2Rad;
            float along = speed * Mathf.Cos(elevation);
            Vector2 offset = tip * TipReach;
            cue.Velocity = d * along;
            // A hit b above the centre spins the ball at 5·v·b / (2R²): follow above, draw below.
            // Right of centre spins it anticlockwise seen from above.
            float spin = 2.5f * along / R;
            cue.Spin = new Vector3(-d.y * offset.y * spin, d.x * offset.y * spin, offset.x * spin);
            // Only a steep cue drives the ball into the slate hard enough to hop.
            cue.Lift = speed * Mathf.Max(0f, Mathf.Sin(elevation) - Mathf.Sin(HopStart * Mathf.Deg2Rad));
        }

        public void Step(float dt)
        {
            ImpactEvents.Clear();
            float fastest = 0f;
            foreach (var ball in Balls)
            {
                if (ball.InPlay) { fastest = Mathf.Max(fastest, ball.Velocity.magnitude + Mathf.Abs(ball.Lift)); }
            }
            // No ball moves more than a quarter radius per sub-step, so none tunnels through another.
            int steps = Mathf.Clamp(Mathf.CeilToInt(fastest * dt / (.25f * R)), 1, 100);
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                foreach (var ball in Balls) { if (ball.InPlay) { Move(ball, h); } }
                Collide(h);
                foreach (var ball in Balls) { if (ball.InPlay) { Cushion(ball); Pocket(ball); } }
            }
        }

        public static float ShotSpeed(float power) => .3f + 3.9f * power;
        public static float PowerForShotSpeed(float speed) => Mathf.Clamp01((speed - .3f) / 3.9f);

        private static void Move(Ball ball, float h)
        {
            if (ball.Height > 0f || ball.Lift != 0f)
            {
                // In the air nothing rubs the ball; it lands, bounces lower, and settles on the cloth.
                ball.Position += ball.Velocity * h;
                ball.Height += ball.Lift * h;
                ball.Lift -= Gravity * h;
                if (ball.Height <= 0f)
                {
                    ball.Height = 0f;
                    ball.Lift = ball.Lift < -.5f ? -ball.Lift * .5f : 0f;
                }
                return;
            }
            // Slip of the contact point on the cloth; sliding friction shrinks it at 7/2·μ·g.
            Vector2 slip = ball.Velocity - new Vector2(R * ball.Spin.y, -R * ball.Spin.x);
            float slipSpeed = slip.magnitude;
            if (slipSpeed > 1e-4f)
            {
                Vector2 change = slip * (-Mathf.Min(slipSpeed, 3.5f * SlideFriction * Gravity * h) / (3.5f * slipSpeed));
                ball.Velocity += change;
                ball.Spin.x += 2.5f / R * change.y;
                ball.Spin.y -= 2.5f / R * change.x;
            }
            else
            {
                float speed = ball.Velocity.magnitude;
                float loss = RollFriction * Gravity * h;
                if (speed <= loss)
                {
                    ball.Velocity = Vector2.zero;
                    ball.Spin = Vector3.zero;
                    return;
                }
                ball.Velocity *= (speed - loss) / speed;
                ball.Spin.x = -ball.Velocity.y / R;
                ball.Spin.y = ball.Velocity.x / R;
            }
            ball.Spin.z = Mathf.Sign(ball.Spin.z) * Mathf.Max(0f, Mathf.Abs(ball.Spin.z) - SpinDecay * h);
            ball.Position += ball.Velocity * h;
        }

        private void Collide(float h)
        {
            for (int i = 0; i < Balls.Count; i++)
            {
                var a = Balls[i];
                if (!a.InPlay) { continue; }
                for (int j = i + 1; j < Balls.Count; j++)
                {
                    var b = Balls[j];
                    if (!b.InPlay) { continue; }
                    Vector2 d = b.Position - a.Position;
                    float rise = b.Height - a.Height;
                    float distance = d.magnitude;
                    if (distance < 1e-6f || distance * distance + rise * rise >= 4f * R * R) { continue; }
                    Vector2 n = d / distance;
                    float along = Vector2.Dot(a.Velocity - b.Velocity, n);
                    // The overlap is found up to a sub-step late; the line of centres is taken
                    // back at the moment of touch, or every cut would come out thinner.
                    Vector2 v = b.Velocity - a.Velocity;
                    float closing = Vector2.Dot(d, v), squared = v.sqrMagnitude;
                    float back = along > 0f && squared > 1e-8f ? Mathf.Min(h, (closing + Mathf.Sqrt(Mathf.Max(0f,
                        closing * closing - squared * (distance * distance - 4f * R * R)))) / squared) : 0f;
                    if (back > 0f)
                    {
                        a.Position -= a.Velocity * back; b.Position -= b.Velocity * back;
                        d = b.Position - a.Position; distance = d.magnitude; n = d / distance;
                        along = Vector2.Dot(a.Velocity - b.Velocity, n);
                    }
                    if (along > 0f)
                    {
                        Vector2 impulse = n * (along * (1f + BallRestitution) * .5f);
                        // The one closing faster is the one that struck the other.
                        bool aStruck = Vector2.Dot(a.Velocity, n) < -Vector2.Dot(b.Velocity, n);
                        a.Velocity -= impulse;
                        b.Velocity += impulse;
                        ImpactEvents.Add(new Impact { Kind = ImpactKind.Ball, Speed = along, Position = a.Position + d * .5f });
                        Record(aStruck ? b : a, aStruck ? a : b);
                    }
                    a.Position += a.Velocity * back; b.Position += b.Velocity * back;
                    float overlap = 2f * R - distance;
                    if (overlap > 0f && Mathf.Abs(rise) < R)
                    {
                        a.Position -= n * (overlap * .5f);
                        b.Position += n * (overlap * .5f);
                    }
                }
            }
        }

        private void Record(Ball striker, Ball struck)
        {
            if (struck.Number == 0) { (striker, struck) = (struck, striker); }
            if (striker.Number == 0)
            {
                if (FirstContact < 0) { FirstContact = struck.Number; }
                LastObjectSource.Remove(struck.Number);
            }
            else { LastObjectSource[struck.Number] = striker.Number; }
            LastObjectContact[struck.Number] = struck.Position;
            // A bank counts only if nothing struck the ball after it left the cushion.
            BankPositions.Remove(struck.Number);
        }

        private void Cushion(Ball ball)
        {
            for (int c = 0; c < Cushions.Length; c += 2)
            {
                Vector2 a = Cushions[c], b = Cushions[c + 1];
                Vector2 edge = b - a;
                Vector2 nearest = a + edge * Mathf.Clamp01(Vector2.Dot(ball.Position - a, edge) / edge.sqrMagnitude);
                Vector2 d = ball.Position - nearest;
                float distance = d.magnitude;
                if (distance >= R || distance < 1e-6f) { continue; }
                Vector2 n = d / distance;
                ball.Position = nearest + n * R;
                float normal = Vector2.Dot(ball.Velocity, n);
                if (normal >= 0f) { continue; }
                Vector2 t = new Vector2(-n.y, n.x);
                float tangent = Vector2.Dot(ball.Velocity, t);
                // Side spin grips the nose: friction works on the slip there, within μ of the push.
                float push = -(1f + CushionRestitution) * normal;
                float grip = Mathf.Clamp(-(tangent - R * ball.Spin.z) / 3.5f, -CushionFriction * push, CushionFriction * push);
                ball.Spin.z -= 2.5f / R * grip;
                Vector2 roll = new Vector2(R * ball.Spin.y, -R * ball.Spin.x);
                float rollNormal = Vector2.Dot(roll, n);
                roll -= n * (rollNormal * (1f + CushionRoll));
                ball.Spin.x = -roll.y / R;
                ball.Spin.y = roll.x / R;
                ball.Velocity = n * (-CushionRestitution * normal) + t * (tangent + grip);
                ImpactEvents.Add(new Impact { Kind = ImpactKind.Cushion, Speed = -normal, Position = nearest });
                if (ball.Number != 0) { BankPositions[ball.Number] = ball.Position; continue; }
                if (FirstContact < 0) { CueRailBeforeContact = true; }
                if (c == Cushions.Length - 2) { CueTouchedFarRail = true; }
            }
        }

        private void Pocket(Ball ball)
        {
            for (int p = 0; p < Pockets.Length; p++)
            {
                if (Vector2.Distance(ball.Position, Pockets[p]) >= Capture) { continue; }
                ImpactEvents.Add(new Impact { Kind = ImpactKind.Pocket, Speed = ball.Velocity.magnitude, Position = Pockets[p] });
                ball.InPlay = false;
                ball.Velocity = Vector2.zero;
                ball.Spin = Vector3.zero;
                ball.Height = ball.Lift = 0f;
                Pocketed.Add(new PocketedBall { Number = ball.Number, Pocket = p });
                return;
            }
        }
    }
}
