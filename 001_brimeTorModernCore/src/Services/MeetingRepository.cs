/*
 * Stores each meeting program as an indented JSON file under the user's local application data
 * folder, with one file per congregation, year, week number, language code and meeting type.
 * GetFilePath turns those keys into a file name, and every public method goes through it.
 * SaveMeetingProgram works out the week from the program's date with GetWeekNumber, so a caller of
 * Load, Exists or Delete must pass a week number computed the same way to reach the same file.
 * Load and Delete log errors and carry on, while Save logs and rethrows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using brimeTor.Modern.Core.Models;

namespace brimeTor.Modern.Core.Services;

public class MeetingRepository : IMeetingRepository
{
    private readonly string _meetingsDir;

    /// <summary>
    /// Resolved again on each read; the constructor appends a "meetings" subfolder to it.
    /// </summary>
    public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brimeTor-Modern");

    public MeetingRepository()
    {
        _meetingsDir = Path.Combine(UserDataDir, "meetings");
        // CreateDirectory does nothing when the folder already exists, and having it here lets
        // later saves write without checking for the folder.
        Directory.CreateDirectory(_meetingsDir);
    }

    private string GetFilePath(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type)
    {
        // Example: year 2024, week 7, language "IT", type Midweek gives
        // "<guid>_2024_7_it_midweek.json". Lowercasing makes the language and type parts match
        // whatever their case.
        string fileName = $"{congregationId}_{year}_{weekNumber}_{languageCode.ToLowerInvariant()}_{type.ToString().ToLowerInvariant()}.json";
        return Path.Combine(_meetingsDir, fileName);
    }

    public bool MeetingProgramExists(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type)
    {
        return File.Exists(GetFilePath(congregationId, year, weekNumber, languageCode, type));
    }

    public MeetingProgram? LoadMeetingProgram(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type)
    {
        string path = GetFilePath(congregationId, year, weekNumber, languageCode, type);
        if (!File.Exists(path)) return null;

        try
        {
            string json = File.ReadAllText(path);
            // Deserialize returns null if the file contains the JSON literal null.
            return JsonSerializer.Deserialize<MeetingProgram>(json);
        }
        catch (Exception ex)
        {
            // A file that can't be read or parsed is reported and then treated as missing.
            Console.WriteLine("Errore nel caricamento del programma archiviato: " + ex.Message);
            return null;
        }
    }

    public void SaveMeetingProgram(MeetingProgram program, string languageCode)
    {
        // The week key is derived here and never stored apart from the date.
        int weekNumber = GetWeekNumber(program.Date);
        string path = GetFilePath(program.CongregationId, program.Date.Year, weekNumber, languageCode, program.Type);

        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(program, options);
            // WriteAllText replaces any file already saved under the same key.
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            // Failures are logged and passed on, so callers can tell a failed save from a
            // successful one.
            Console.WriteLine("Errore nel salvare il programma: " + ex.Message);
            throw;
        }
    }

    public void DeleteMeetingProgram(Guid congregationId, int year, int weekNumber, string languageCode, MeetingType type)
    {
        string path = GetFilePath(congregationId, year, weekNumber, languageCode, type);
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            // Delete errors are only logged, so the caller can't tell whether the file is gone.
            Console.WriteLine("Errore nell'eliminare il programma archiviato: " + ex.Message);
        }
    }

    public static int GetWeekNumber(DateTime date)
    {
        Calendar cal = CultureInfo.CurrentCulture.Calendar;
        // Weeks start on Monday, and week 1 is the first week with at least four days in the new
        // year, counted on the current culture's calendar.
        return cal.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
    }
}
