/*
 * Computes meeting times from a congregation's configured midweek and weekend day and time,
 * without keeping any state. GetTodaysMeeting looks only at today's date. GetNextMeeting looks
 * ahead through NextOccurrenceOnOrAfter, so its result falls within the next seven days.
 * PickMostImminentCongregation runs GetNextMeeting with no window over each congregation and keeps
 * the earliest.
 */
using System;
using System.Collections.Generic;
using brimeTor.Modern.Core.Models;

namespace brimeTor.Modern.Core.Services;

public static class MeetingScheduleCalculator
{
    public static (DateTime time, MeetingType type)? GetTodaysMeeting(Congregation? congregation, DateTime now)
    {
        if (congregation == null)
        {
            return null;
        }

        var todays = new List<(DateTime time, MeetingType type)>();
        // Both meeting days can be set to the same weekday, and in that case both meetings are
        // added.
        if (now.DayOfWeek == congregation.MidweekMeetingDay)
        {
            // Today's meeting is returned even if its time has already passed.
            todays.Add((now.Date + congregation.MidweekMeetingTime.ToTimeSpan(), MeetingType.Midweek));
        }

        if (now.DayOfWeek == congregation.WeekendMeetingDay)
        {
            todays.Add((now.Date + congregation.WeekendMeetingTime.ToTimeSpan(), MeetingType.Weekend));
        }

        if (todays.Count == 0)
        {
            return null;
        }

        // When both meetings fall today, the earlier one wins.
        todays.Sort((a, b) => a.time.CompareTo(b.time));
        return todays[0];
    }

    public static (DateTime time, MeetingType type)? GetNextMeeting(Congregation? congregation, DateTime now, TimeSpan window)
    {
        if (congregation == null)
        {
            return null;
        }

        DateTime midweekAt = NextOccurrenceOnOrAfter(now, congregation.MidweekMeetingDay, congregation.MidweekMeetingTime);
        // The midweek meeting wins a tie, because the comparison below uses <=.
        DateTime weekendAt = NextOccurrenceOnOrAfter(now, congregation.WeekendMeetingDay, congregation.WeekendMeetingTime);

        (DateTime time, MeetingType type) nextMeeting = midweekAt <= weekendAt
            ? (midweekAt, MeetingType.Midweek)
            : (weekendAt, MeetingType.Weekend);

        // A zero or negative window turns the limit off. Example: with a 2-hour window and the
        // next meeting 3 hours away, the result is null.
        if (window > TimeSpan.Zero && (nextMeeting.time - now) > window)
        {
            return null;
        }

        return nextMeeting;
    }

    public static Congregation? PickMostImminentCongregation(IEnumerable<Congregation>? congregations, DateTime now)
    {
        if (congregations == null)
        {
            return null;
        }

        Congregation? best = null;
        DateTime? bestTime = null;
        foreach (var congregation in congregations)
        {
            // With a zero window, every congregation gets a time.
            var next = GetNextMeeting(congregation, now, TimeSpan.Zero);
            if (next == null)
            {
                continue;
            }

            // The strict < keeps the first congregation in the list when two times tie.
            if (bestTime == null || next.Value.time < bestTime.Value)
            {
                bestTime = next.Value.time;
                best = congregation;
            }
        }

        return best;
    }

    private static DateTime NextOccurrenceOnOrAfter(DateTime now, DayOfWeek day, TimeOnly time)
    {
        // Example: for Sunday (0) when now is Wednesday (3), (0 - 3 + 7) % 7 = 4 days ahead.
        // Adding 7 keeps the value non-negative before the modulo.
        int daysAhead = ((int)day - (int)now.DayOfWeek + 7) % 7;
        DateTime at = now.Date.AddDays(daysAhead) + time.ToTimeSpan();
        // If the meeting day is today and its time has passed, the next week's meeting is used. A
        // meeting exactly at now still counts.
        if (at < now)
        {
            at = at.AddDays(7);
        }

        return at;
    }
}
