/*
 * Stores, finds, loads and deletes meeting programs. Each is keyed by congregation, year, week
 * number, language code and meeting type, so one week can hold separate programs per language and
 * type.
 */
using System;
using brimeTor.Modern.Core.Models;

namespace brimeTor.Modern.Core.Services;

public interface IMeetingRepository
{
    bool MeetingProgramExists(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type);
    MeetingProgram? LoadMeetingProgram(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type);
    void SaveMeetingProgram(MeetingProgram program, string languageCode);
    void DeleteMeetingProgram(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type);
}
