using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Shared.Util
{
    public static class TaskUtils
    {
        private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMilliseconds(200);
        private const int MaxRetryCount = 5;

        // Runs the action and retries it on failure until it succeeds or the retry count is used up.
        public static async Task<T> Try<T>(Func<T> action, CancellationToken cancellationToken, TimeSpan? retryInterval = null, int maxRetryCount = MaxRetryCount)
        {
            if (retryInterval == null)
                retryInterval = DefaultRetryInterval;

            if (maxRetryCount < 0)
                throw new NotSupportedException($"maxRetryCount ({maxRetryCount}) is negative. No action will be tried.");

            var exceptions = new List<Exception>();
            int retry = 0;
            while (retry < maxRetryCount)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
                // The delay runs after every failure, the last one included, so five failures with
                // the defaults take about 1 second before the throw.
                await Task.Delay((int) retryInterval.Value.TotalMilliseconds, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                retry++;
            }
            throw new AggregateException(exceptions);
        }

        /// <summary>
        /// Exceptions never reach the caller; without an errorHandler they are silently dropped.
        /// </summary>
        public static void FireAndForget(Func<Task> task, Action<Exception> errorHandler = null, bool longRunning = false)
        {
            async Task ExecuteAsync()
            {
                try
                {
                    await task();
                }
                // Keeping one catch scope per exception type will be more readable than to have 3 exceptions caught in a single handle.
                // Incompatible delegate types prevents to have this code in a separate method so have to have versions for each type.
                catch (AggregateException ae)
                {
                    // Flattens each inner exception into its own handler call and marks all of
                    // them handled.
                    ae.Handle(ex => { errorHandler?.Invoke(ex); return true; } );
                }
                catch (Exception ex)
                {
                    errorHandler?.Invoke(ex);
                }
            }

            // StartNew on an async delegate returns a nested task that is discarded; LongRunning
            // only affects the part that runs before the first await.
            Task.Factory.StartNew(ExecuteAsync, CancellationToken.None,
                longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None, TaskScheduler.Default);
        }

        public static void FireAndForget(Action action, Action<Exception> errorHandler = null, bool longRunning = false)
        {
            FireAndForget(() => Task.Run(action), errorHandler, longRunning);
        }
    }
}
