/*
 * Integration tests for the view model on a per-test data folder. Saved settings survive a cancel
 * and reach a new view model, and a congregation added by name is saved with it. They also read
 * the changelog resource and load today's archived program. One test follows a whole meeting
 * through the web socket feed to its saved program, and another checks that delay recovery
 * shortens the following part.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using brimeTor.Modern.Core;
using brimeTor.Modern.Core.Models;
using brimeTor.Modern.Core.Services;
using brimeTor.Modern.UI;
using brimeTor.Modern.UI.Services;
using Xunit;

namespace brimeTor.Modern.Tests;

/// <summary>
/// Drives the view model as App joins it: a real engine, a MeetingRepository and a
/// WebServerService, all on the test's own data folder.
/// </summary>
public sealed class StopwatchViewModelTests : TempDataFolder
{
    /// <summary>
    /// One engine is shared by every view model a test builds, so its ShowClock flag shows what the
    /// last save or cancel applied.
    /// </summary>
    private readonly StopwatchEngine _engine = new();
    private readonly MeetingRepository _repository;
    private readonly WebServerService _webServer = new();

    public StopwatchViewModelTests()
    {
        _repository = new MeetingRepository();
    }

    /// <summary>
    /// Only the engine is disposed here; the web server is stopped by the test that starts it.
    /// </summary>
    public override void Dispose()
    {
        _engine.Dispose();
        base.Dispose();
    }

    private StopwatchViewModel NewViewModel() => new(_engine, _repository, _webServer);

    /// <summary>
    /// Adds a congregation whose midweek meeting is today at 19:00 and whose weekend day is three
    /// days later, so today's meeting is always the midweek one, and saves it so new view models
    /// see it.
    /// </summary>
    private static Congregation AddCongregationMeetingToday(StopwatchViewModel vm)
    {
        vm.NewCongregationName = "Roma Centro";
        vm.AddCongregationCommand.Execute(null);
        var congregation = vm.SelectedCongregation!;
        congregation.MidweekMeetingDay = DateTime.Today.DayOfWeek;
        congregation.MidweekMeetingTime = new TimeOnly(19, 0);
        congregation.WeekendMeetingDay = DateTime.Today.AddDays(3).DayOfWeek;
        vm.SaveSettingsCommand.Execute(null);
        return congregation;
    }

    [Fact]
    public void Cancelled_edits_give_way_to_the_saved_settings_also_in_a_new_view_model()
    {
        var vm = NewViewModel();
        vm.LanguageCode = "en";
        vm.ShowClock = false;
        vm.ProjectionTemplateId = "Onyx";
        vm.SecondScreenIndex = 0;
        vm.IsDelayRecoveryEnabled = true;
        vm.SaveSettingsCommand.Execute(null);

        // Unsaved edits; the cancel must put the saved values back and leave the engine's clock
        // flag as saved.
        vm.LanguageCode = "fr";
        vm.ShowClock = true;
        vm.ProjectionTemplateId = "Sepia";
        vm.CancelSettingsCommand.Execute(null);

        Assert.Equal(("en", false, "Onyx"), (vm.LanguageCode, vm.ShowClock, vm.ProjectionTemplateId));
        Assert.False(_engine.ShowClock);
        // A fresh view model reads settings.json from the shared data folder, so all five saved
        // values must reappear.
        var reopened = NewViewModel();
        Assert.Equal(("en", false, "Onyx", 0, true),
            (reopened.LanguageCode, reopened.ShowClock, reopened.ProjectionTemplateId, reopened.SecondScreenIndex, reopened.IsDelayRecoveryEnabled));
    }

    [Fact]
    public void A_congregation_added_by_name_is_selected_and_saved_and_an_empty_name_adds_none()
    {
        var vm = NewViewModel();
        // A whitespace-only name must add nothing.
        vm.NewCongregationName = "  ";
        vm.AddCongregationCommand.Execute(null);
        Assert.Empty(vm.Congregations);

        var congregation = AddCongregationMeetingToday(vm);

        Assert.Same(congregation, Assert.Single(vm.Congregations));
        // The congregation read back from disk keeps its Id, name and meeting day.
        var saved = Assert.Single(NewViewModel().Congregations);
        Assert.Equal((congregation.Id, "Roma Centro", DateTime.Today.DayOfWeek), (saved.Id, saved.Name, saved.MidweekMeetingDay));
    }

    [Fact]
    public void The_changelog_is_read_from_the_resource()
    {
        // Depends on the embedded changelog containing this word.
        Assert.Contains("Novità", NewViewModel().ChangelogText);
    }

    [Fact]
    public void LoadProgram_loads_todays_archived_program_of_the_most_imminent_congregation()
    {
        var vm = NewViewModel();
        var congregation = AddCongregationMeetingToday(vm);
        // Archived under today's date, the midweek type and language "it", which match the default
        // language code and today's meeting from the helper.
        _repository.SaveMeetingProgram(new MeetingProgram
        {
            CongregationId = congregation.Id,
            Date = DateTime.Today,
            Type = MeetingType.Midweek,
            Parts =
            {
                new MeetingPart { Title = "Cantico", DefaultDuration = TimeSpan.FromMinutes(5), RecordedElapsed = TimeSpan.FromSeconds(290), IsCompleted = true },
                new MeetingPart { Title = "Discorso", DefaultDuration = TimeSpan.FromMinutes(10) }
            }
        }, "it");

        vm.LoadProgram();
        // Today's 19:00 midweek start is handed to the engine as the scheduled start.
        Assert.Equal(DateTime.Today.AddHours(19), _engine.MeetingScheduledStart);
        Assert.Equal(["Cantico", "Discorso"], vm.Parts.Select(p => p.Title));
        // 290 s recorded shows as 4m 50s in the row.
        Assert.Equal("4m 50s", vm.Parts[0].ActualElapsedText);
    }

    [Fact]
    public async Task A_meeting_runs_to_its_end_on_the_web_page_and_is_saved()
    {
        var vm = NewViewModel();
        var congregation = AddCongregationMeetingToday(vm);
        // No program is archived here, so LoadProgram leaves the parts empty and the test adds
        // three, the middle one skipped.
        vm.LoadProgram();
        vm.Parts.Add(new EditableMeetingPart { Title = "Cantico", DurationMinutes = 5 });
        vm.Parts.Add(new EditableMeetingPart { Title = "Lettura", DurationMinutes = 4, IsSkipped = true });
        vm.Parts.Add(new EditableMeetingPart { Title = "Discorso", DurationMinutes = 10 });
        await _webServer.StartAsync();
        using var socket = new ClientWebSocket();
        // Connects to the server's /ws endpoint on its active port; each pushed message is one
        // JSON state.
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_webServer.ActivePort}/ws"), CancellationToken.None);

        vm.StartMeetingCommand.Execute(null);
        // Ticks push many states, so states are read until the wanted title appears.
        var first = await ReceiveUntil(socket, "Cantico");
        Assert.True(first.GetProperty("isMeetingActive").GetBoolean());
        Assert.True(first.GetProperty("partsList")[0].GetProperty("isActive").GetBoolean());
        Assert.Equal("5 min", first.GetProperty("plannedDuration").GetString());

        vm.NextPartCommand.Execute(null);
        var second = await ReceiveUntil(socket, "Discorso");
        var finished = second.GetProperty("partsList")[0];
        // The first part ends almost at once, so it records 0m 0s against 5 min: -5m 0s, counted
        // as saved. The accumulated delay of -5m 0s gives EarlyColor.
        Assert.Equal(("0m 0s", "-5m 0s", true), (finished.GetProperty("recordedElapsed").GetString(),
            finished.GetProperty("recordedDifference").GetString(), finished.GetProperty("isSavedCompleted").GetBoolean()));
        Assert.True(second.GetProperty("partsList")[1].GetProperty("isSkipped").GetBoolean());
        Assert.Equal("-5m 0s", second.GetProperty("overallAccumulatedDelay").GetString());
        Assert.Equal("#10b981", second.GetProperty("onTrackColor").GetString());

        // The skipped part is passed over, so ending the second part ends the meeting and saves
        // the program.
        vm.NextPartCommand.Execute(null);
        var end = await ReceiveUntil(socket, StopwatchViewModel.MeetingEndedTitle);
        Assert.False(end.GetProperty("isMeetingActive").GetBoolean());

        var saved = _repository.LoadMeetingProgram(congregation.Id, DateTime.Today.Year, MeetingRepository.GetWeekNumber(DateTime.Today), "it", MeetingType.Midweek);
        // Both parts that ran are completed; the skipped one is not, and it is still marked
        // skipped.
        Assert.Equal([true, false, true], saved!.Parts.Select(p => p.IsCompleted));
        Assert.True(saved.Parts[1].IsSkipped);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await _webServer.StopAsync();
    }

    [Fact]
    public void Delay_recovery_shortens_the_next_part_by_the_delay_so_far()
    {
        var vm = NewViewModel();
        vm.IsDelayRecoveryEnabled = true;
        // The zero-minute first part overruns by about 1.1 s; the test expects exactly 1 s taken
        // off the 10 min part.
        vm.Parts.Add(new EditableMeetingPart { Title = "Annunci", DurationMinutes = 0 });
        vm.Parts.Add(new EditableMeetingPart { Title = "Discorso", DurationMinutes = 10 });

        vm.StartMeetingCommand.Execute(null);
        Thread.Sleep(1100);
        vm.NextPartCommand.Execute(null);

        Assert.Equal(TimeSpan.FromSeconds(-1), vm.Parts[1].DelayAdjustment);
        // The engine's duration is the planned 10 min plus that adjustment.
        Assert.Equal(TimeSpan.FromMinutes(10) - TimeSpan.FromSeconds(1), _engine.Duration);
    }

    /// <summary>
    /// Reads pushed states until one shows the given part title.
    /// </summary>
    private static async Task<JsonElement> ReceiveUntil(ClientWebSocket socket, string partTitle)
    {
        // The 10 s limit covers all messages together; once it passes, the pending receive is
        // cancelled and throws, so a title that never appears fails the test instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[16 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            // A message larger than the buffer arrives in several pieces; they are joined until
            // EndOfMessage.
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var state = JsonDocument.Parse(message.ToArray()).RootElement;
            // States without a partTitle property, or with another title, are skipped.
            if (state.TryGetProperty("partTitle", out var title) && title.GetString() == partTitle) return state;
        }
    }
}
