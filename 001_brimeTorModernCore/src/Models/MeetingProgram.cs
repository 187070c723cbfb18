/*
 * Groups the ordered parts of one congregation's meeting of a given type on a given date.
 */
using System;
using System.Collections.Generic;

namespace brimeTor.Modern.Core.Models;

public class MeetingProgram
{
    public Guid CongregationId { get; set; }
    public DateTime Date { get; set; }
    public MeetingType Type { get; set; }
    public List<MeetingPart> Parts { get; set; } = new();
}
