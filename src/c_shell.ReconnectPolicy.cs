/*
 * Supplies reconnect limits. NormalizeMaxAttempts turns values below 1 into 5 and caps values at
 * 20, and GetDelaySeconds makes the wait grow with each attempt.
 */
namespace c_shell
{
    public static class ReconnectPolicy
    {
        private static readonly int[] DelaySequenceSeconds = new int[] { 2, 5, 10, 30, 60 };

        public static int NormalizeMaxAttempts(int value)
        {
            if (value < 1) return 5;
            if (value > 20) return 20;
            return value;
        }

        /// <summary>
        /// Attempt 1 waits 2 seconds and attempt 3 waits 10. Attempt 7 runs past the table and
        /// stays at the last value, 60, and zero or negative attempts get the first delay.
        /// </summary>
        public static int GetDelaySeconds(int attemptNumber)
        {
            if (attemptNumber <= 0) return DelaySequenceSeconds[0];
            int index = attemptNumber - 1;
            if (index >= DelaySequenceSeconds.Length) index = DelaySequenceSeconds.Length - 1;
            return DelaySequenceSeconds[index];
        }
    }
}
