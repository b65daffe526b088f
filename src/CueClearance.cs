using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// Where the cue meets the cue ball and how steep it must be to pass over the balls and
    /// cushions behind it. World space is (x, height, y) of the table.
    /// </summary>
    public static class CueClearance
    {
        private const float R = PoolSimulation.BallRadius;
        private const float CueRadius = .0065f;
        private const float CueLength = 1.2f;
        // The cushion rises this high from its nose out to the rail's edge; nothing else stands
        // above the cloth.
        private const float CushionTop = .06f;
        private const float CushionWidth = .06f;

        public static Vector3 Direction(Vector2 aim, float elevation)
        {
            Vector2 d = aim.normalized;
            float e = elevation * Mathf.Deg2Rad;
            return new Vector3(d.x * Mathf.Cos(e), -Mathf.Sin(e), d.y * Mathf.Cos(e));
        }

        public static Vector3 Contact(Vector2 cuePosition, Vector2 aim, Vector2 tip)
        {
            Vector2 d = aim.normalized;
            // tip.x is to the right of the aim, tip.y up, both in ball radii.
            Vector3 right = new Vector3(d.y, 0f, -d.x);
            Vector3 back = new Vector3(-d.x, 0f, -d.y);
            return new Vector3(cuePosition.x, R, cuePosition.y)
                + (right * tip.x + Vector3.up * tip.y + back * Mathf.Sqrt(1f - tip.sqrMagnitude)) * R;
        }

        public static bool Solve(PoolSimulation sim, Vector2 aim, Vector2 tip, float requested, out float effective)
        {
            var cue = sim.Cue;
            if (cue != null)
            {
                Vector3 contact = Contact(cue.Position, aim, tip);
                for (float elevation = Mathf.Clamp(requested, 0f, 55f); ; elevation = Mathf.Min(55f, elevation + 1f))
                {
                    Vector3 back = -Direction(aim, elevation);
                    if (BallHit(sim, contact, back) > CueLength && ClearsCushions(contact, back))
                    {
                        effective = elevation;
                        return true;
                    }
                    if (elevation >= 55f) { break; }
                }
            }
            effective = requested;
            return false;
        }

        public static float VisibleLength(PoolSimulation sim, Vector2 aim, Vector2 tip, float elevation, float maxLength)
        {
            var cue = sim.Cue;
            if (cue == null) { return 0f; }
            return Mathf.Min(maxLength, BallHit(sim, Contact(cue.Position, aim, tip), -Direction(aim, elevation)));
        }

        // Distance from the tip back along the cue to the first ball it would touch.
        private static float BallHit(PoolSimulation sim, Vector3 origin, Vector3 back)
        {
            float nearest = float.MaxValue;
            float reach = R + CueRadius;
            foreach (var ball in sim.Balls)
            {
                if (ball.Number == 0 || !ball.InPlay) { continue; }
                Vector3 m = origin - new Vector3(ball.Position.x, R + ball.Height, ball.Position.y);
                float b = Vector3.Dot(m, back);
                float c = m.sqrMagnitude - reach * reach;
                if (c < 0f) { return 0f; }
                float disc = b * b - c;
                if (b > 0f || disc < 0f) { continue; }
                nearest = Mathf.Min(nearest, -b - Mathf.Sqrt(disc));
            }
            return nearest;
        }

        private static bool ClearsCushions(Vector3 origin, Vector3 back)
        {
            for (float s = 0f; s <= CueLength; s += .005f)
            {
                Vector3 p = origin + back * s;
                float x = Mathf.Abs(p.x), y = Mathf.Abs(p.z);
                bool overCushion = x <= 1.12f + CushionWidth && y <= .56f + CushionWidth && (x >= 1.12f || y >= .56f);
                if (overCushion && p.y - CueRadius < CushionTop) { return false; }
            }
            return true;
        }
    }
}
