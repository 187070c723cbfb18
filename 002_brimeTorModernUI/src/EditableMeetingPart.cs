/*
 * Wraps a MeetingPart as an editable object for the UI: the constructor copies a part's fields in,
 * and ToMeetingPart builds a new part back out. The attributed fields get generated properties
 * that raise change notifications; the plain TimeSpan properties and the IsCompleted and IsActive
 * flags raise none. For a completed part, the recorded elapsed time is shown as text. On the way
 * back that text is parsed, so the user can type an absolute time or a "+"/"-" offset from the
 * planned duration. Turning SignalExpiration on also turns SupportsOvertimeSound on.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using brimeTor.Modern.Core.Models;

namespace brimeTor.Modern.UI;

public partial class EditableMeetingPart : ObservableObject
{
    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    [NotNull]
    private string? _title = string.Empty;

    [ObservableProperty]
    private int _durationMinutes;

    [ObservableProperty]
    private bool _downDirection = true;

    [ObservableProperty]
    private bool _supportsOvertimeSound;

    [ObservableProperty]
    private bool _signalExpiration = true;

    [ObservableProperty]
    [NotNull]
    private string? _actualElapsedText = string.Empty;

    public TimeSpan Elapsed { get; set; } = TimeSpan.Zero;
    public TimeSpan ExtraTime { get; set; } = TimeSpan.Zero;
    public TimeSpan RecordedElapsed { get; set; } = TimeSpan.Zero;
    public TimeSpan DelayAdjustment { get; set; } = TimeSpan.Zero;
    public bool IsCompleted { get; set; }
    [ObservableProperty]
    private bool _isSkipped;
    public bool IsActive { get; set; }

    public EditableMeetingPart()
    {
    }

    public EditableMeetingPart(MeetingPart part)
    {
        Index = part.Index;
        Title = part.Title;
        // The cast drops fractional minutes, so a 4.5 minute default becomes 4, and ToMeetingPart
        // writes it back as 4 minutes.
        DurationMinutes = (int)part.DefaultDuration.TotalMinutes;
        DownDirection = part.DownDirection;
        SupportsOvertimeSound = part.SupportsOvertimeSound;
        // SignalExpiration is assigned after SupportsOvertimeSound, so its change handler leaves
        // SupportsOvertimeSound true whenever the source part signals expiration.
        SignalExpiration = part.SignalExpiration;
        Elapsed = part.Elapsed;
        ExtraTime = part.ExtraTime;
        RecordedElapsed = part.RecordedElapsed;
        // Parts that are not completed get empty text, which is harmless because ToMeetingPart
        // parses the text only when IsCompleted is set.
        ActualElapsedText = part.IsCompleted ? FormatDuration(part.RecordedElapsed) : string.Empty;
        DelayAdjustment = part.DelayAdjustment;
        IsCompleted = part.IsCompleted;
        IsSkipped = part.IsSkipped;
        IsActive = part.IsActive;
    }

    /// <summary>
    /// Setting the value to false leaves SupportsOvertimeSound as it was.
    /// </summary>
    partial void OnSignalExpirationChanged(bool value)
    {
        if (value) SupportsOvertimeSound = true;
    }

    private static string FormatDuration(TimeSpan time)
    {
        // TotalMinutes includes hours, so 1h 5m 7s gives "65m 7s", and anything under a minute
        // gives only seconds, such as "7s".
        int minutes = (int)time.TotalMinutes;
        int seconds = time.Seconds;
        return minutes > 0 ? $"{minutes}m {seconds}s" : $"{seconds}s";
    }

    /// <summary>
    /// Returns defaultValue for blank or unparsable text. With a planned 10 minutes, "-2" gives 8
    /// minutes, "+1m 30" gives 11m 30s, and "-15" is clamped to zero.
    /// </summary>
    private static TimeSpan ParseDuration(string text, TimeSpan defaultValue, TimeSpan plannedDuration)
    {
        if (string.IsNullOrWhiteSpace(text)) return defaultValue;

        text = text.Trim().ToLower();
        bool isRelative = false;
        bool isNegative = false;
        if (text.StartsWith("-"))
        {
            isRelative = true;
            isNegative = true;
            text = text.Substring(1).Trim();
        }
        else if (text.StartsWith("+"))
        {
            isRelative = true;
            text = text.Substring(1).Trim();
        }

        TimeSpan absolute = ParseAbsoluteDuration(text);
        // A zero result also means the parse failed, so only these literal zero spellings count as
        // zero; "00:00" or "0h" fall back to the default.
        if (absolute == TimeSpan.Zero && text != "0" && text != "0s" && text != "0m" && text != "0:00")
        {
            return defaultValue;
        }

        if (isRelative)
        {
            if (isNegative)
            {
                TimeSpan res = plannedDuration - absolute;
                return res > TimeSpan.Zero ? res : TimeSpan.Zero;
            }
            return plannedDuration + absolute;
        }

        return absolute;
    }

    private static TimeSpan ParseAbsoluteDuration(string text)
    {
        int h = 0, m = 0, s = 0;

        // Accepts mm:ss or h:mm:ss. Any other shape, or a part that is not a number, falls through
        // to the unit scan below.
        if (text.Contains(':'))
        {
            string[] parts = text.Split(':');
            if (parts.Length == 2)
            {
                if (int.TryParse(parts[0], out int mp) && int.TryParse(parts[1], out int sp))
                {
                    // Fields are not range-checked, so "1:90" gives 2m 30s.
                    return TimeSpan.FromMinutes(mp) + TimeSpan.FromSeconds(sp);
                }
            }
            else if (parts.Length == 3)
            {
                if (int.TryParse(parts[0], out int hp) && int.TryParse(parts[1], out int mp2) && int.TryParse(parts[2], out int sp2))
                {
                    return TimeSpan.FromHours(hp) + TimeSpan.FromMinutes(mp2) + TimeSpan.FromSeconds(sp2);
                }
            }
        }

        try
        {
            string currentNum = "";
            // Digits build a number until h, m or s closes it, and other characters are skipped.
            // So "1 2m" reads as 12 minutes, and a repeated unit overwrites the earlier one.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsDigit(c))
                {
                    currentNum += c;
                }
                else if (c == 'h')
                {
                    if (int.TryParse(currentNum, out int valH)) h = valH;
                    currentNum = "";
                }
                else if (c == 'm')
                {
                    if (int.TryParse(currentNum, out int valM)) m = valM;
                    currentNum = "";
                }
                else if (c == 's')
                {
                    if (int.TryParse(currentNum, out int valS)) s = valS;
                    currentNum = "";
                }
            }

            // A trailing number with no unit counts as minutes, or as seconds once minutes are
            // given, so "90" is 90 minutes, "2h5" is 2h 5m and "1m 30" is 90 seconds.
            if (!string.IsNullOrEmpty(currentNum) && int.TryParse(currentNum, out int defaultVal))
            {
                if (text.Contains('m')) s = defaultVal;
                else m = defaultVal;
            }

            // An all-zero result returns Zero, the same value as a failure.
            if (h > 0 || m > 0 || s > 0)
            {
                return TimeSpan.FromHours(h) + TimeSpan.FromMinutes(m) + TimeSpan.FromSeconds(s);
            }
        }
        catch
        {
        }

        return TimeSpan.Zero;
    }

    public MeetingPart ToMeetingPart()
    {
        // A completed part takes its time from the edited text, falling back to RecordedElapsed;
        // other parts keep RecordedElapsed unchanged.
        TimeSpan actual = IsCompleted
            ? ParseDuration(ActualElapsedText, RecordedElapsed, TimeSpan.FromMinutes(DurationMinutes))
            : RecordedElapsed;

        TimeSpan elapsedValue = IsCompleted ? actual : Elapsed;
        // With a planned 10 minutes and an actual 12m 30s, the extra time becomes 2m 30s;
        // otherwise the existing ExtraTime is kept.
        TimeSpan extraValue = (IsCompleted && actual > TimeSpan.FromMinutes(DurationMinutes))
            ? (actual - TimeSpan.FromMinutes(DurationMinutes))
            : ExtraTime;

        // ActualDuration is set to the same planned minutes as DefaultDuration.
        return new MeetingPart
        {
            Index = Index,
            Title = Title,
            DefaultDuration = TimeSpan.FromMinutes(DurationMinutes),
            ActualDuration = TimeSpan.FromMinutes(DurationMinutes),
            DownDirection = DownDirection,
            SupportsOvertimeSound = SupportsOvertimeSound,
            SignalExpiration = SignalExpiration,
            Elapsed = elapsedValue,
            ExtraTime = extraValue,
            RecordedElapsed = actual,
            DelayAdjustment = DelayAdjustment,
            IsCompleted = IsCompleted,
            IsSkipped = IsSkipped,
            IsActive = IsActive
        };
    }
}
