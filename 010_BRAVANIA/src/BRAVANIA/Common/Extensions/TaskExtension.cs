/*
 * Wraps Task.Run so that each started delegate is counted under a caller-given name while it runs.
 * It also offers a blocking run with a timeout that can refuse to start a second copy of a keyed
 * job. The counters live in one static concurrent dictionary, which GetAllTaskCounts copies into a
 * plain snapshot, and timed jobs are counted under "TimedTask_" plus their key.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;

namespace BRAVANIA.Common.Extensions
{
    public static class TaskExtension
    {
        private static readonly ConcurrentDictionary<string, int> _threadCounters = new ConcurrentDictionary<string, int>();
        private static readonly ConcurrentDictionary<string, Task<object>> _runningTimedTasks = new ConcurrentDictionary<string, Task<object>>();

        public static System.Collections.Generic.Dictionary<string, int> GetAllTaskCounts()
        {
            var counts = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var kvp in _threadCounters)
            {
                counts[kvp.Key] = kvp.Value;
            }
            return counts;
        }

        private static void RegisterOpen(string threadName)
        {
            _threadCounters.AddOrUpdate(threadName, 1, (key, oldValue) => oldValue + 1);
        }

        private static void RegisterClose(string threadName)
        {
            // A count never drops below zero, and closing a name that was never opened adds it
            // with zero.
            _threadCounters.AddOrUpdate(threadName, 0, (key, oldValue) => Math.Max(0, oldValue - 1));
        }

        // TASK RUN NO ASINCRONO

        public static Task Run(string threadName, Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    RegisterOpen(threadName);
                    action();
                }
                finally
                {
                    RegisterClose(threadName);
                }
            });
        }

        /// <summary>
        /// The token only stops the delegate from starting and is not checked once it runs; a task
        /// cancelled before it starts never touches the counters.
        /// </summary>
        public static Task Run(string threadName, Action action, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    RegisterOpen(threadName);
                    action();
                }
                finally
                {
                    RegisterClose(threadName);
                }
            }, token);
        }

        // TASK RUN ASINCRONO

        public static Task Run(string threadName, Func<Task> actionAsync)
        {
            // In the async overloads the count stays up until the awaited task finishes, not just
            // until its first await.
            return Task.Run(async () =>
            {
                try
                {
                    RegisterOpen(threadName);
                    await actionAsync();
                }
                finally
                {
                    RegisterClose(threadName);
                }
            });
        }

        public static Task<T> Run<T>(this string threadName, Func<T> action)
        {
            return Task.Run(() =>
            {
                try
                {
                    RegisterOpen(threadName);
                    return action();
                }
                finally
                {
                    RegisterClose(threadName);
                }
            });
        }

        public static Task<T> Run<T>(string threadName, Func<Task<T>> actionAsync)
        {
            return Task.Run(async () =>
            {
                try
                {
                    RegisterOpen(threadName);
                    return await actionAsync();
                }
                finally
                {
                    RegisterClose(threadName);
                }
            });
        }

        // TASK RUN TIMEOUT PERSONALIZADO

        public static object? RunWithTimeout<T>(Func<T> action, int timeoutSeconds, string key = null)
        {
            // The check and the start run under one lock, so two calls with the same key cannot
            // both find no running task and start the job twice.
            Task<object?> task;
            lock (_runningTimedTasks)
            {
                // A keyed call whose earlier task is still running returns null without starting
                // anything.
                if (!string.IsNullOrEmpty(key) && _runningTimedTasks.TryGetValue(key, out var existingTask) && !existingTask.IsCompleted)
                {
                    return null;
                }

                task = Task.Run(() =>
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            RegisterOpen($"TimedTask_{key}");
                        }
                        return (object?)action();
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            RegisterClose($"TimedTask_{key}");
                            _runningTimedTasks.TryRemove(key, out _);
                        }
                    }
                });

                // The task can finish and remove its own key before this line stores it, so the
                // IsCompleted check removes the entry again instead of leaving a finished task
                // registered.
                if (!string.IsNullOrEmpty(key))
                {
                    _runningTimedTasks[key] = task;
                    if (task.IsCompleted)
                        _runningTimedTasks.TryRemove(key, out _);
                }
            }

            try
            {
                // The timeout is in whole seconds, so 5 waits 5000 ms. A timed-out task keeps
                // running and keeps its key until it ends, so calls with that key return null
                // meanwhile. Null also comes back when the action throws or itself returns null.
                if (task.Wait(timeoutSeconds * 1000))
                {
                    return task.Result;
                }
            }
            catch
            {
                // Ignorar AggregateException por cancelaciones o lo que sea
            }
            return null;
        }
    }
}
