/*
 * Configures RepeatingTask.LoopAsync: optional delegates for the prepare, work and cleanup steps,
 * plus logging hooks; any delegate left null is skipped.
 */
#region using directives

using System;
using System.Threading.Tasks;

#endregion

namespace Platform.Tasks
{
    /// <summary>
    /// Defines settings and callback delegates for the RepeatingTask class.
    /// </summary>
    public class RepeatingTaskSettings
    {
        public Action StartedLogger { get; set; }

        public Action StoppedLogger { get; set; }

        public Action<Exception> RestartLogger { get; set; }

        public Action<Exception> ErrorLogger { get; set; }

        public Action RecoveryLogger { get; set; }

        public Func<Task> PrepareTask { get; set; }

        public Func<Task> WorkerTask { get; set; }

        public Func<Task> CleanupTask { get; set; }

        /// <summary>
        /// Wait after a failed pass before retrying; it is not applied after a
        /// TaskRestartException, and cancellation during it ends the loop.
        /// </summary>
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(10);

    }
}
