using UnityEngine;

namespace Feltarium
{
    public enum BotDifficulty { Beginner, Regular, Strong }

    /// <summary>
    /// A planned bot shot. Pocket is −1 for the break; Strength 0 lets the caller derive the speed
    /// from Score.
    /// </summary>
    public struct BotShotPlan
    {
        public int Ball;
        public int Pocket;
        public Vector2 Direction;
        public float Strength;
        public float Score;
    }
}
