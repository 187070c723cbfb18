/*
 * Holds one congregation's identity and the weekday and clock time of its midweek and weekend
 * meetings, from which meeting schedules are worked out.
 */
using System;

namespace brimeTor.Modern.Core.Models;

public class Congregation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public DayOfWeek MidweekMeetingDay { get; set; }
    public TimeOnly MidweekMeetingTime { get; set; }
    public DayOfWeek WeekendMeetingDay { get; set; }
    public TimeOnly WeekendMeetingTime { get; set; }
}
