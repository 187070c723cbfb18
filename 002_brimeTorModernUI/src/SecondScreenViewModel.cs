/*
 * Feeds a second-screen display from a StopwatchEngine through two paths. Engine Ticked events are
 * moved onto the UI dispatcher and copied into observable texts, flags and progress. A one-second
 * DispatcherTimer refreshes the wall clock, the Italian date and a pre-meeting countdown. The two
 * paths share IsStandby: UpdateState sets it from the engine's MeetingStarted flag, and
 * UpdateCountdown reads it to decide whether the countdown may show. Dispose unsubscribes from the
 * engine and stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using brimeTor.Modern.Core;

namespace brimeTor.Modern.UI;

public partial class SecondScreenViewModel : ObservableObject, IDisposable
{
    private readonly StopwatchEngine _engine;
    private readonly DispatcherTimer _clockTimer;

    [ObservableProperty]
    private bool _isOvertime;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _isCountdownActive;

    [ObservableProperty]
    private bool _isCountdownImminent;

    [ObservableProperty]
    private double _countdownProgress;

    [ObservableProperty]
    private string _taskDescription = string.Empty;

    [ObservableProperty]
    private string _elapsedText = "00:00:00";

    [ObservableProperty]
    private string _remainingText = "00:00:00";

    [ObservableProperty]
    private string _extraTimeText = string.Empty;

    [ObservableProperty]
    private bool _downDirection = true;

    [ObservableProperty]
    private bool _isTimerVisible = true;

    [ObservableProperty]
    private bool _showClock = true;

    [ObservableProperty]
    private string _currentTimeText = "00:00:00";

    [ObservableProperty]
    private string _currentClockText = "00:00";

    [ObservableProperty]
    private string _currentSecondsText = "00";

    [ObservableProperty]
    private bool _isStandby = true;

    [ObservableProperty]
    private string _currentDateText = string.Empty;

    [ObservableProperty]
    private string _countdownText = "00:00";

    /// <summary>
    /// The countdown appears only while the time left is above zero and at most this span; it is
    /// also the denominator of CountdownProgress.
    /// </summary>
    public static readonly TimeSpan CountdownWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Day and month names come from this culture whatever the machine's own culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ItCulture = System.Globalization.CultureInfo.GetCultureInfo("it-IT");

    public SecondScreenViewModel(StopwatchEngine engine)
    {
        _engine = engine;
        _engine.Ticked += Engine_Ticked;

        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += ClockTimer_Tick;
        _clockTimer.Start();
        // Running the handler once fills the clock and date before the first timer tick a second
        // later; the countdown check here still sees the initial IsStandby of true, because
        // UpdateState runs only afterwards.
        ClockTimer_Tick(null, EventArgs.Empty);

        UpdateState();
    }

    private void ClockTimer_Tick(object? sender, EventArgs e)
    {
        var now = DateTime.Now;
        CurrentTimeText = now.ToString("HH:mm:ss");
        CurrentClockText = now.ToString("HH:mm");
        CurrentSecondsText = now.ToString("ss");

        // Gestione data in formato italiano "Dddddd d Mmmmm" (es. Lunedì 9 Febbraio)
        string dateStr = now.ToString("dddd d MMMM", ItCulture);
        // The day name in this format starts lower-case, so only the first character is
        // upper-cased; the length check keeps an empty string from being indexed.
        CurrentDateText = dateStr.Length > 0 ? char.ToUpper(dateStr[0], ItCulture) + dateStr.Substring(1) : dateStr;

        UpdateCountdown(now);
    }

    private void UpdateCountdown(DateTime now)
    {
        var scheduled = _engine.MeetingScheduledStart;
        // The countdown is only considered while the meeting has not started and a start time is
        // set.
        if (IsStandby && scheduled.HasValue)
        {
            var remaining = scheduled.Value - now;
            if (remaining > TimeSpan.Zero && remaining <= CountdownWindow)
            {
                IsCountdownActive = true;
                IsCountdownImminent = remaining <= TimeSpan.FromSeconds(60);
                // The minutes are cast to int, which truncates: 4 min 5.7 s left gives "04:05".
                CountdownText = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
                // Fills from 0 to 1 as the start nears: 60 s left gives 1 - 60/300 = 0.8.
                CountdownProgress = Math.Clamp(1 - remaining.TotalSeconds / CountdownWindow.TotalSeconds, 0, 1);
                return;
            }
        }

        // Reached when there is no start time, the meeting has started, or the start is outside
        // the window or already passed; the imminent flag is cleared on every path that does not
        // return early.
        if (IsCountdownActive)
        {
            IsCountdownActive = false;
            CountdownProgress = 0;
        }
        IsCountdownImminent = false;
    }

    private void Engine_Ticked(object? sender, StopwatchTickEventArgs e)
    {
        // Invoke runs UpdateState synchronously on the application dispatcher, so bound properties
        // change on the UI thread and the raising thread waits until it finishes.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateState();
        });
    }

    public void UpdateState()
    {
        TaskDescription = _engine.TaskDescription;
        DownDirection = _engine.DownDirection;
        ShowClock = _engine.ShowClock;
        IsOvertime = _engine.IsOvertime;
        IsStandby = !_engine.MeetingStarted;
        // Hides the countdown as soon as the meeting starts, instead of waiting up to a second for
        // the next clock tick.
        if (!IsStandby && IsCountdownActive)
        {
            IsCountdownActive = false;
            CountdownProgress = 0;
        }

        // Formattazione stringhe di testo
        ElapsedText = FormatTime(_engine.Elapsed);
        RemainingText = FormatTime(_engine.Remaining);
        ExtraTimeText = _engine.IsOvertime ? "+" + FormatTime(_engine.ExtraTime) : string.Empty;

        // Se la durata è Zero, nascondiamo tutto il timer
        IsTimerVisible = _engine.Duration > TimeSpan.Zero;

        // Aggiorna barra di progresso in percentuale (0-100)
        if (_engine.Duration.TotalSeconds > 0)
        {
            // Percentage of the duration that has passed, capped at 100: 90 s elapsed of a 60 s
            // duration gives 150, shown as 100.
            ProgressValue = Math.Clamp((_engine.Elapsed.TotalSeconds / _engine.Duration.TotalSeconds) * 100, 0, 100);
        }
        else
        {
            ProgressValue = 0;
        }
    }

    /// <summary>
    /// Hours come from TotalHours, so spans over a day keep counting: 25 h 3 min gives "25h 3m 0s".
    /// Under an hour the hours part is left out, as in "0m 7s".
    /// </summary>
    private static string FormatTime(TimeSpan time)
    {
        int h = (int)time.TotalHours;
        int m = time.Minutes;
        int s = time.Seconds;

        if (h > 0)
        {
            return $"{h}h {m}m {s}s";
        }
        else
        {
            return $"{m}m {s}s";
        }
    }

    public void Dispose()
    {
        _engine.Ticked -= Engine_Ticked;
        _clockTimer.Stop();
    }
}
