/*
 * Tracks the elapsed time of one part against its planned Duration and tells listeners through
 * Ticked. Start sets the part, resets the monotonic stopwatch and arms the one-second timer; Stop
 * disarms the timer, halts the stopwatch and raises a final tick on the caller's thread.
 * Remaining, ExtraTime and IsOvertime are worked out from Elapsed on each read.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace brimeTor.Modern.Core;

public class StopwatchTickEventArgs : EventArgs
{
}

/// <summary>
/// Times one part at a time. Elapsed comes from a monotonic clock; while a part runs, Ticked is
/// raised once a second on a timer thread, and once more when Stop ends the timing.
/// </summary>
public class StopwatchEngine : IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    private readonly Stopwatch _stopwatch = new();
    private readonly Timer _timer;

    public event EventHandler<StopwatchTickEventArgs>? Ticked;

    public string TaskDescription { get; private set; } = string.Empty;
    public TimeSpan Duration { get; private set; }
    public bool DownDirection { get; private set; } = true;
    public TimeSpan Elapsed => _stopwatch.Elapsed;
    /// <summary>
    /// Clamped at zero, so at least one of Remaining and ExtraTime is zero: Duration 5 min and
    /// Elapsed 6 min give Remaining 0 and ExtraTime 1 min.
    /// </summary>
    public TimeSpan Remaining => Duration > Elapsed ? Duration - Elapsed : TimeSpan.Zero;
    public TimeSpan ExtraTime => Elapsed > Duration ? Elapsed - Duration : TimeSpan.Zero;
    public bool IsOvertime => Duration > TimeSpan.Zero && Elapsed > Duration;
    public bool ShowClock { get; set; } = true;
    public bool MeetingStarted { get; set; }
    public DateTime? MeetingScheduledStart { get; set; }

    public StopwatchEngine()
    {
        // Created unarmed; the IsRunning check drops a timer callback that lands after Stop.
        _timer = new Timer(_ =>
        {
            if (_stopwatch.IsRunning) OnTicked();
        });
    }

    public void Start(string taskDescription, TimeSpan duration, bool downDirection)
    {
        TaskDescription = taskDescription;
        Duration = duration;
        DownDirection = downDirection;
        _stopwatch.Restart();
        _timer.Change(TickInterval, TickInterval);
    }

    public void Stop()
    {
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _stopwatch.Stop();
        OnTicked();
    }

    private void OnTicked() => Ticked?.Invoke(this, new StopwatchTickEventArgs());

    public void Dispose()
    {
        _timer.Dispose();
    }
}
