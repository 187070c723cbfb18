using System;
using System.Collections.Generic;
using System.Linq;
using brimeTor.Modern.Core.Models;

namespace brimeTor.Modern.Core.Services;

public static class MeetingProjectionCalculator
{
    /// <summary>
    /// The target end is the scheduled start (the actual start when there is none) plus the plan of
    /// every part that is not skipped; the projected end is now plus what is left of the active
    /// part plus the plan of the parts still to come. Before the start nothing is projected.
    /// </summary>
    public static MeetingProjection Calculate(IEnumerable<MeetingPart> parts, DateTime? startTime, DateTime? scheduledStart, TimeSpan activeRemaining, DateTime now)
    {
        if (startTime == null)
        {
            return new MeetingProjection();
        }

        var planned = parts.Where(p => !p.IsSkipped).ToList();
        TimeSpan remaining = activeRemaining + Sum(planned.Where(p => !p.IsCompleted && !p.IsActive));
        DateTime targetEnd = (scheduledStart ?? startTime.Value) + Sum(planned);
        DateTime projectedEnd = now + remaining;

        return new MeetingProjection
        {
            HasStarted = true,
            StartTime = startTime,
            TargetEnd = targetEnd,
            ProjectedEnd = projectedEnd,
            Deviation = projectedEnd - targetEnd,
            RemainingParts = remaining
        };
    }

    private static TimeSpan Sum(IEnumerable<MeetingPart> parts) => TimeSpan.FromTicks(parts.Sum(p => p.DefaultDuration.Ticks));
}
