/*
 * Implements IGatewayScheduler with System.Threading.Timer, whose callback runs on a thread-pool
 * thread. Disposing the returned handle stops the timer.
 */
using System;
using System.Threading;
using TorraTra.Services.Abstractions;

namespace TorraTra.Services;

/// <summary>
/// Default BCL-backed scheduler.
/// </summary>
public sealed class SystemTimerScheduler : IGatewayScheduler
{
    public ITimerHandle Schedule(Action callback, TimeSpan delay, TimeSpan period)
    {
        // A null callback makes each tick do nothing.
        return new TimerHandle(new Timer(_ => callback?.Invoke(), null, delay, period));
    }

    private sealed class TimerHandle : ITimerHandle
    {
        private readonly Timer timer;
        public TimerHandle(Timer timer) => this.timer = timer;
        public void Dispose() => timer?.Dispose();
    }
}
