/*
 * Thrown inside a LoopTask cycle to run cleanup and start a new cycle at once, skipping the retry
 * delay.
 */
using System;

namespace Platform.Threading
{
    public class TaskRestartException : Exception
    {
        public TaskRestartException()
        {
        }

        public TaskRestartException(string reason) : base(reason)
        {
        }
    }
}
