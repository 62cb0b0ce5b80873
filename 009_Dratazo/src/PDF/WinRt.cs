/*
 * Adapts WinRT asynchronous operations and actions to Tasks, so the PDF engine's loading and
 * rendering can be awaited. Each call attaches a Completed handler that records the outcome, then
 * finishes the task from a pool thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Dratazo.PDF
{
    /// <summary>Bridges WinRT async operations to Task.</summary>
    static class WinRt
    {
        public static Task<T> Await<T>(IAsyncOperation<T> op)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            // A status of Error becomes a faulted task, falling back to a generic exception when
            // no error code is given; any other status that is not Completed, such as Canceled,
            // becomes a cancelled task.
            op.Completed = delegate (IAsyncOperation<T> o, AsyncStatus st)
            {
                T result = default(T);
                Exception error = null;
                try
                {
                    // GetResults can itself throw, and the catch turns that into a faulted task
                    // instead of letting it escape the callback.
                    if (st == AsyncStatus.Completed) result = o.GetResults();
                    else if (st == AsyncStatus.Error) error = (Exception)o.ErrorCode ?? new Exception("PDF engine error");
                }
                catch (Exception ex) { error = ex; }
                // The task is completed on a pool thread, not on the completion callback's thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The TrySet calls do not throw if the task is already finished.
                    if (error != null) tcs.TrySetException(error);
                    else if (st == AsyncStatus.Completed) tcs.TrySetResult(result);
                    else tcs.TrySetCanceled();
                });
            };
            return tcs.Task;
        }

        /// <summary>
        /// Same pattern for actions, which have no result; a successful action yields true.
        /// </summary>
        public static Task<bool> Await(IAsyncAction op)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            op.Completed = delegate (IAsyncAction o, AsyncStatus st)
            {
                Exception error = null;
                try
                {
                    if (st == AsyncStatus.Completed) o.GetResults();
                    else if (st == AsyncStatus.Error) error = (Exception)o.ErrorCode ?? new Exception("PDF engine error");
                }
                catch (Exception ex) { error = ex; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    if (error != null) tcs.TrySetException(error);
                    else if (st == AsyncStatus.Completed) tcs.TrySetResult(true);
                    else tcs.TrySetCanceled();
                });
            };
            return tcs.Task;
        }
    }
}
