/*
 * Carries a meeting's timing state; nothing here computes values, so Deviation and the remaining
 * totals are whatever the producer sets.
 */
using System;

namespace brimeTor.Modern.Core.Models;

public class MeetingProjection
{
    public bool HasStarted { get; set; }
    /// <summary>
    /// These times stay null until set.
    /// </summary>
    public DateTime? StartTime { get; set; }
    public DateTime? TargetEnd { get; set; }
    public DateTime? ProjectedEnd { get; set; }
    public TimeSpan Deviation { get; set; }
    public TimeSpan RemainingParts { get; set; }
    public TimeSpan RemainingSongs { get; set; }
    public int RemainingSongCount { get; set; }
}
