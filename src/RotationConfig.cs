using System;

namespace Feltarium
{
    public enum RotationScratchPenalty { TenSeconds, NoRespot }
    public enum RotationStarterPolicy { Alternate, First, Second, Random }

    /// <summary>
    /// Settings of a rotation match. ShotSeconds 0 means there is no shot clock.
    /// </summary>
    [Serializable]
    public struct RotationConfig
    {
        public int PlayerSeconds;
        public int ShotSeconds;
        public RotationScratchPenalty ScratchPenalty;
        public RotationStarterPolicy StarterPolicy;

        public static RotationConfig Default => new RotationConfig
        {
            PlayerSeconds = 180,
            ShotSeconds = 30,
            ScratchPenalty = RotationScratchPenalty.TenSeconds,
            StarterPolicy = RotationStarterPolicy.Alternate
        };
    }

    /// <summary>
    /// One judged rotation shot. FoulType is null for a legal shot, otherwise "scratch",
    /// "wrong_first", "no_rail" or "shot_timeout".
    /// </summary>
    [Serializable]
    public sealed class RotationShot
    {
        public int Shooter;
        public int TargetBefore;
        public int[] Counted = new int[0];
        public int[] Respotted = new int[0];
        public string[] Combos = new string[0];
        public string FoulType;
    }
}
