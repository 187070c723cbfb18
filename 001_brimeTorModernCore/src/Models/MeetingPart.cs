/*
 * Holds one part of a meeting program: its planned length, the time it actually ran and any
 * overtime, the delay adjustment, and the flags that mark it active, completed or skipped while
 * the meeting runs.
 */
using System;

namespace brimeTor.Modern.Core.Models;

public class MeetingPart
{
    public int Index { get; set; }
    public string Title { get; set; } = string.Empty;
    public TimeSpan DefaultDuration { get; set; }
    public TimeSpan ActualDuration { get; set; }
    public bool DownDirection { get; set; } = true;
    public bool SupportsOvertimeSound { get; set; }
    public bool SignalExpiration { get; set; } = true;
    public TimeSpan Elapsed { get; set; }
    public TimeSpan ExtraTime { get; set; }
    public TimeSpan RecordedElapsed { get; set; }
    public TimeSpan DelayAdjustment { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsSkipped { get; set; }
    public bool IsActive { get; set; }
}
