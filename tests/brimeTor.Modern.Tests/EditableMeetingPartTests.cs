/*
 * Checks that the actual time typed into a completed row is read back into RecordedElapsed, with
 * ExtraTime as the part beyond the planned five minutes, and that the planned length is left as it
 * was.
 */
using System;
using brimeTor.Modern.Core.Models;
using brimeTor.Modern.UI;
using Xunit;

namespace brimeTor.Modern.Tests;

public class EditableMeetingPartTests
{
    /// <summary>
    /// From the cases: "1:30" reads as minutes and seconds, "+1m" as one minute over the 5 planned,
    /// a negative entry gives zero, and unreadable text keeps the recorded 4 min.
    /// </summary>
    [Theory]
    [InlineData("6m 30s", 390, 90)]
    [InlineData("1:30", 90, 0)]
    [InlineData("+1m", 360, 60)]
    [InlineData("-7m", 0, 0)]
    [InlineData("abc", 240, 0)]
    public void The_typed_actual_time_of_a_completed_part_is_read_back_with_its_overtime(string typed, int actualSeconds, int extraSeconds)
    {
        var row = new EditableMeetingPart(new MeetingPart
        {
            Title = "Discorso",
            DefaultDuration = TimeSpan.FromMinutes(5),
            RecordedElapsed = TimeSpan.FromMinutes(4),
            IsCompleted = true
        });
        Assert.Equal("4m 0s", row.ActualElapsedText);

        row.ActualElapsedText = typed;
        var part = row.ToMeetingPart();

        Assert.Equal(TimeSpan.FromSeconds(actualSeconds), part.RecordedElapsed);
        Assert.Equal(TimeSpan.FromSeconds(extraSeconds), part.ExtraTime);
        Assert.Equal(TimeSpan.FromMinutes(5), part.DefaultDuration);
    }
}
