namespace RaldaLia
{
    /// <summary>
    /// Per-tick "every Nth frame" multiplexer.
    ///
    /// _frame: total frames since script start (monotonic).
    ///
    /// Use Every(n, offset) to run systems at 1/n the tick rate, with
    /// offsets so different systems don't all fire on the same frame.
    /// </summary>
    internal static class OtbTickPhase
    {
        /// <summary>
        /// Can overflow after about 2^31 frames. After that the modulo in Every can go negative,
        /// and 0 is still matched only on exact multiples.
        /// </summary>
        private static int _frame = 0;

        /// <summary>
        /// Increment the frame counter. Called once per OnTickInner.
        /// </summary>
        public static void NextFrame()
        {
            _frame++;
        }

        /// <summary>
        /// True this frame if (frame + offset) mod n == 0. Use to fan
        /// out systems that should run at 1/n the tick rate without
        /// colliding at identical cycles. offset shifts the cycle
        /// start so different systems don't all fire on the same frame.
        /// </summary>
        public static bool Every(int n, int offset = 0)
        {
            // n of 1 or less, including 0 and negatives, means "every frame", which also avoids
            // dividing by zero.
            if (n <= 1) return true;
            // Example: n=4, offset=1 fires on frames 3, 7, 11… A different offset with the same n
            // never fires on the same frame.
            int v = (_frame + offset) % n;
            return v == 0;
        }

        /// <summary>
        /// Frame counter for diagnostic logging and HUD debug.
        /// </summary>
        public static int FrameCount
        {
            get { return _frame; }
        }
    }
}
