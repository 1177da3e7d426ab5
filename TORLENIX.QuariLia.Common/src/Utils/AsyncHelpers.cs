/*
 * Runs an async method to its end from synchronous code and returns its result. The task runs on
 * the thread pool, so a caller on a UI thread does not deadlock; its exception reaches the caller
 * unwrapped.
 */
using System;
using System.Threading.Tasks;

namespace TORLENIX.QuariLia.Common.Utils
{
    public static class AsyncHelpers
    {
        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
