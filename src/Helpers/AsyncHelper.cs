/*
 * Runs an async delegate to completion from synchronous code by starting it on the default
 * thread-pool scheduler and blocking until the unwrapped task finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Aldalix.AutoConnect.Episerver11.Helpers
{
    public static class AsyncHelper
    {
        private static readonly TaskFactory _myTaskFactory = new
          TaskFactory(CancellationToken.None,
              TaskCreationOptions.None,
              TaskContinuationOptions.None,
              TaskScheduler.Default);

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // Running on TaskScheduler.Default keeps the delegate's awaits off the caller's
            // synchronization context, and GetResult rethrows the task's own exception rather than
            // an AggregateException.
            return _myTaskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            _myTaskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }
    }
}
