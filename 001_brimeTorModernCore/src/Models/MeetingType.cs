/*
 * Tells the midweek meeting apart from the weekend meeting.
 */
namespace brimeTor.Modern.Core.Models;

public enum MeetingType
{
    Midweek,
    Weekend
}
