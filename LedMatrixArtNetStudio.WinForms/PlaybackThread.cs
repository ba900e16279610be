/*
 * Runs an async playback routine on its own above-normal-priority background thread, with a
 * private synchronization context so that every await inside the routine resumes on that same
 * thread. Posted continuations go into a blocking queue that the thread drains until the routine's
 * task finishes, and the returned task reports the routine's outcome.
 */
using System.Collections.Concurrent;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>A dedicated high-priority thread, not dependent on UI/.NET scheduling.</summary>
internal static class PlaybackThread
{
    private sealed class Context : SynchronizationContext
    {
        /// <summary>
        /// Shared by every copy, since CreateCopy returns this, so all posts reach the one pumping
        /// thread.
        /// </summary>
        public readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> Queue = new();
        public override void Post(SendOrPostCallback callback, object? state) => Queue.Add((callback, state));
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class ContextQueue : IDisposable
    {
        public Context Context { get; } = new();
        public void Dispose() => Context.Queue.Dispose();
    }

    public static Task Start(Func<Task> action)
    {
        // RunContinuationsAsynchronously keeps callers awaiting the returned task from running
        // their continuations on the clock thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            using var ownedQueue = new ContextQueue();
            var context = ownedQueue.Context;
            try
            {
                SynchronizationContext.SetSynchronizationContext(context);
                var task = action();
                // Completing the queue when the task ends, whether it succeeds or fails, is what
                // lets the foreach below exit.
                task.ContinueWith(_ => context.Queue.CompleteAdding(), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                foreach (var item in context.Queue.GetConsumingEnumerable()) item.Callback(item.State);
                // Rethrows the routine's exception, if any, so the catch puts it on the returned
                // task.
                task.GetAwaiter().GetResult();
                completion.TrySetResult();
            }
            catch (Exception ex) { completion.TrySetException(ex); }
            finally { SynchronizationContext.SetSynchronizationContext(null); }
        })
        { IsBackground = true, Name = "LED Studio render clock", Priority = ThreadPriority.AboveNormal };
        thread.Start();
        return completion.Task;
    }
}
