namespace TelvoVex
{
    internal static class RollAnimation
    {
        /// <summary>
        /// Row 13's eight frames at 0.19 s each, so a roll takes 1.52 s; after that the result is
        /// 8 or more, past the row, which ends the action.
        /// </summary>
        internal static int FrameAt(double age) { return (int)(age / 0.19); }
    }

    internal static class SittingAnimation
    {
        /// <summary>
        /// Row 14: frames 0 to 2 sit down and 4 and 5 get up, 0.2 s each; frame 3, the relaxed
        /// pose, holds for 12 s between them. From 13 s on the result is 6, past the row, which
        /// ends the sit.
        /// </summary>
        internal static int FrameAt(double age)
        {
            if (age < 0.6) return (int)(age / 0.2);
            if (age < 12.6) return 3;
            return System.Math.Min(6, 4 + (int)((age - 12.6) / 0.2));
        }
    }
}
