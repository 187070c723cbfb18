/*
 * Unit tests for the core types. They cover language lookup, saving and loading programs in the
 * repository, picking today's or the next meeting and the most imminent congregation, projecting
 * the meeting's end, and the stopwatch engine's ticks and overtime. The repository test derives
 * from TempDataFolder. The engine tests run in real time, with sleeps and only a lower bound on
 * the tick count.
 */
using System;
using System.Threading;
using brimeTor.Modern.Core;
using brimeTor.Modern.Core.Models;
using brimeTor.Modern.Core.Services;
using Xunit;

namespace brimeTor.Modern.Tests;

public class SupportedLanguagesTests
{
    [Fact]
    public void Lookup_ignores_case_and_names_the_language_in_italian_first()
    {
        var english = SupportedLanguages.FindByLocale("EN");

        Assert.Equal("r1", english?.RIndex);
        Assert.Equal("Inglese — English", english?.DisplayName);
        Assert.Equal("Italiano", SupportedLanguages.FindByLocale("it")?.DisplayName);
    }

    [Fact]
    public void An_unknown_locale_falls_back_to_r6()
    {
        // A locale with no entry gives null from FindByLocale, yet GetRIndex still returns a
        // fallback index for it.
        Assert.Null(SupportedLanguages.FindByLocale("pt-BR"));
        Assert.Equal("r6", SupportedLanguages.GetRIndex("pt-BR"));
    }
}

public class MeetingRepositoryTests : TempDataFolder
{
    [Fact]
    public void A_program_is_saved_found_loaded_and_deleted_under_its_language_and_type()
    {
        var repository = new MeetingRepository();
        var date = new DateTime(2026, 12, 10);
        // The week comes from MeetingRepository's own helper, so the test does not depend on how
        // weeks are numbered.
        int week = MeetingRepository.GetWeekNumber(date);
        var program = new MeetingProgram
        {
            CongregationId = Guid.NewGuid(),
            Date = date,
            Type = MeetingType.Midweek,
            Parts = { new MeetingPart { Title = "Discorso", DefaultDuration = TimeSpan.FromMinutes(10), IsCompleted = true } }
        };

        // Saved with upper-case EN and found below with lower-case en, so the language key ignores
        // case.
        repository.SaveMeetingProgram(program, "EN");

        Assert.True(repository.MeetingProgramExists(program.CongregationId, 2026, week, "en", MeetingType.Midweek));
        // Same congregation, week and language but the other type is a separate key and finds
        // nothing.
        Assert.False(repository.MeetingProgramExists(program.CongregationId, 2026, week, "en", MeetingType.Weekend));
        var loaded = repository.LoadMeetingProgram(program.CongregationId, 2026, week, "en", MeetingType.Midweek);
        Assert.Equal("Discorso", Assert.Single(loaded!.Parts).Title);
        Assert.True(loaded.Parts[0].IsCompleted);

        // After deletion, both the existence check and the load report nothing.
        repository.DeleteMeetingProgram(program.CongregationId, 2026, week, "en", MeetingType.Midweek);
        Assert.False(repository.MeetingProgramExists(program.CongregationId, 2026, week, "en", MeetingType.Midweek));
        Assert.Null(repository.LoadMeetingProgram(program.CongregationId, 2026, week, "en", MeetingType.Midweek));
    }
}

public class MeetingScheduleCalculatorTests
{
    // 13 December 2026 is a Sunday.
    private static readonly DateTime Sunday = new(2026, 12, 13);

    /// <summary>
    /// Builds a congregation whose meetings start on the hour, on the given days and at the given
    /// hours.
    /// </summary>
    private static Congregation Congregation(DayOfWeek midweekDay, int midweekHour, DayOfWeek weekendDay, int weekendHour) => new()
    {
        MidweekMeetingDay = midweekDay,
        MidweekMeetingTime = new TimeOnly(midweekHour, 0),
        WeekendMeetingDay = weekendDay,
        WeekendMeetingTime = new TimeOnly(weekendHour, 0)
    };

    [Fact]
    public void Both_meetings_on_one_day_give_the_earlier()
    {
        // Midweek at 19:00 and weekend at 10:00 on the same Sunday: at 08:00 the earlier, weekend
        // meeting is today's, and the next day has neither.
        var congregation = Congregation(DayOfWeek.Sunday, 19, DayOfWeek.Sunday, 10);

        var today = MeetingScheduleCalculator.GetTodaysMeeting(congregation, Sunday.AddHours(8));

        Assert.Equal((Sunday.AddHours(10), MeetingType.Weekend), today);
        Assert.Null(MeetingScheduleCalculator.GetTodaysMeeting(congregation, Sunday.AddDays(1)));
    }

    [Fact]
    public void The_next_meeting_is_given_only_inside_the_window()
    {
        var congregation = Congregation(DayOfWeek.Thursday, 19, DayOfWeek.Sunday, 10);
        // From Tuesday 10:00 the Thursday 19:00 meeting is 2 days 9 hours away, so it falls inside
        // a 3-day window but outside a 1-day one.
        var tuesday = Sunday.AddDays(2).AddHours(10);

        Assert.Equal((Sunday.AddDays(4).AddHours(19), MeetingType.Midweek),
            MeetingScheduleCalculator.GetNextMeeting(congregation, tuesday, TimeSpan.FromDays(3)));
        Assert.Null(MeetingScheduleCalculator.GetNextMeeting(congregation, tuesday, TimeSpan.FromDays(1)));
    }

    [Fact]
    public void The_most_imminent_congregation_is_the_one_whose_next_meeting_comes_first()
    {
        var thursday = Congregation(DayOfWeek.Thursday, 19, DayOfWeek.Sunday, 10);
        var wednesday = Congregation(DayOfWeek.Wednesday, 19, DayOfWeek.Saturday, 17);
        var sundayEvening = Congregation(DayOfWeek.Monday, 19, DayOfWeek.Sunday, 18);

        // At 11:00 this Sunday's 10:00 meeting has passed; 18:00 today comes first.
        Assert.Same(sundayEvening, MeetingScheduleCalculator.PickMostImminentCongregation([thursday, wednesday, sundayEvening], Sunday.AddHours(11)));
        // Without the Sunday-evening congregation, Wednesday 19:00 comes before Thursday 19:00,
        // and the Saturday 17:00 weekend meeting is later still.
        Assert.Same(wednesday, MeetingScheduleCalculator.PickMostImminentCongregation([thursday, wednesday], Sunday.AddHours(11)));
    }
}

public class MeetingProjectionCalculatorTests
{
    private static readonly DateTime Start = new(2026, 12, 10, 19, 0, 0);

    /// <summary>
    /// Builds a part with only its planned length and state flags; RecordedElapsed stays zero.
    /// </summary>
    private static MeetingPart Part(int minutes, bool completed = false, bool active = false, bool skipped = false) => new()
    {
        DefaultDuration = TimeSpan.FromMinutes(minutes),
        IsCompleted = completed,
        IsActive = active,
        IsSkipped = skipped
    };

    [Fact]
    public void A_late_meeting_projects_past_its_target_and_skipped_parts_count_for_neither()
    {
        // The planned total, leaving out the skipped 5 min, is 30 min. At 14 min in, with 8 min
        // left on the active part and 10 min unstarted, the projected end is 32 min, 2 min late,
        // with 18 min remaining.
        MeetingPart[] parts = [Part(10, completed: true), Part(10, active: true), Part(5, skipped: true), Part(10)];

        // The first part ran 12 minutes and the second has run 2 of its 10.
        var projection = MeetingProjectionCalculator.Calculate(parts, Start, Start, TimeSpan.FromMinutes(8), Start.AddMinutes(14));

        Assert.True(projection.HasStarted);
        Assert.Equal(Start.AddMinutes(30), projection.TargetEnd);
        Assert.Equal(Start.AddMinutes(32), projection.ProjectedEnd);
        Assert.Equal(TimeSpan.FromMinutes(2), projection.Deviation);
        Assert.Equal(TimeSpan.FromMinutes(18), projection.RemainingParts);
    }

    [Fact]
    public void Without_a_scheduled_start_the_target_counts_from_the_actual_start_and_can_be_beaten()
    {
        MeetingPart[] parts = [Part(10, completed: true), Part(10, active: true)];

        // With no scheduled start the target counts from the actual start, so it is 20 min; at 12
        // min with 5 left the projected end is 17 min, 3 min early.
        var projection = MeetingProjectionCalculator.Calculate(parts, Start, null, TimeSpan.FromMinutes(5), Start.AddMinutes(12));

        Assert.Equal(Start.AddMinutes(20), projection.TargetEnd);
        Assert.Equal(TimeSpan.FromMinutes(-3), projection.Deviation);
        // With no actual start the projection has not started, whatever the scheduled start.
        Assert.False(MeetingProjectionCalculator.Calculate(parts, null, Start, TimeSpan.Zero, Start).HasStarted);
    }
}

public class StopwatchEngineTests
{
    [Fact]
    public void A_part_run_past_its_duration_ticks_and_ends_in_overtime()
    {
        using var engine = new StopwatchEngine();
        int ticks = 0;
        engine.Ticked += (_, _) => Interlocked.Increment(ref ticks);

        // A 1 s countdown left running 2.3 s must tick at least twice and end in overtime.
        engine.Start("Lettura biblica", TimeSpan.FromSeconds(1), downDirection: true);
        Thread.Sleep(2300);
        engine.Stop();

        Assert.True(ticks >= 2);
        Assert.True(engine.IsOvertime);
        // In overtime, Remaining stays at zero and ExtraTime is the elapsed time beyond the
        // duration.
        Assert.Equal(TimeSpan.Zero, engine.Remaining);
        Assert.Equal(engine.Elapsed - TimeSpan.FromSeconds(1), engine.ExtraTime);
        Assert.Equal("Lettura biblica", engine.TaskDescription);
    }

    [Fact]
    public void Stop_ends_the_ticks_and_keeps_the_elapsed_time()
    {
        using var engine = new StopwatchEngine();
        int ticks = 0;
        engine.Ticked += (_, _) => Interlocked.Increment(ref ticks);
        // A 10 min count-up cannot reach overtime within the test's waits.
        engine.Start("Discorso", TimeSpan.FromMinutes(10), downDirection: false);
        Thread.Sleep(1200);

        engine.Stop();
        int ticksAtStop = ticks;
        TimeSpan elapsedAtStop = engine.Elapsed;
        Thread.Sleep(1200);

        // After Stop, both the tick count and Elapsed must stay frozen through a further 1.2 s
        // wait.
        Assert.Equal(ticksAtStop, ticks);
        Assert.Equal(elapsedAtStop, engine.Elapsed);
        Assert.True(elapsedAtStop >= TimeSpan.FromSeconds(1.2));
        Assert.False(engine.IsOvertime);
    }
}
