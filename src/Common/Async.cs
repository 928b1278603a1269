using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lantedor.IntrusionExtensions.Common.Async
{
    /// <summary>
    /// An event handler whose work the raiser can await.
    /// </summary>
    public delegate Task AsyncEventHandler<in T>(object sender, T e);

    /// <summary>
    /// Helpers for asynchronous events and tasks that nobody awaits.
    /// </summary>
    public static class AsyncExtensions
    {
        /// <summary>
        /// Calls every subscriber and completes when all of them have.
        /// </summary>
        public static Task InvokeAsync<T>(this AsyncEventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
            {
                return Task.CompletedTask;
            }

            return Task.WhenAll(handler.GetInvocationList().Cast<AsyncEventHandler<T>>().Select(h => h(sender, e)));
        }

        /// <summary>
        /// Lets the task run on its own; a fault is handed to <paramref name="onError"/> and not thrown.
        /// </summary>
        public static void FireAndForget(this Task task, Action<Exception> onError)
        {
            task.ContinueWith(t => onError?.Invoke(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
