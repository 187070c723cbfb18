/*
 * Drives a meeting from the UI. It keeps the settings in a JSON file, loads the archived program
 * of the most imminent congregation, and steps through the parts, starting the shared stopwatch
 * engine for each one. Every load, part change and engine tick ends in BroadcastState. That method
 * turns the parts, the engine clock and the projected end into one snapshot for the web server's
 * clients and updates the bound title and clock text. With delay recovery on, the delay gathered
 * by completed parts is taken off the next part. When no part remains, the meeting ends and its
 * program is saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brimeTor.Modern.Core;
using brimeTor.Modern.Core.Models;
using brimeTor.Modern.Core.Services;
using brimeTor.Modern.UI.Services;

namespace brimeTor.Modern.UI;

public partial class StopwatchViewModel : ObservableObject
{
    /// <summary>
    /// Shown as the current title once the meeting has ended; it is also the title the engine gets
    /// for its final zero-length part.
    /// </summary>
    public const string MeetingEndedTitle = "Adunanza terminata!";
    private const string LateColor = "#ef4444";
    private const string EarlyColor = "#10b981";
    private const string OnTimeColor = "#94a3b8";
    /// <summary>
    /// Minutes of deviation that move the on-track marker from the centre to either edge of its
    /// bar.
    /// </summary>
    private const double OnTrackScaleMinutes = 10;

    private static readonly JsonSerializerOptions SettingsJsonOptions = new() { WriteIndented = true };
    private static readonly CultureInfo ItCulture = CultureInfo.GetCultureInfo("it-IT");

    private readonly StopwatchEngine _engine;
    private readonly IMeetingRepository _repository;
    private readonly WebServerService _webServer;
    /// <summary>
    /// Captured when the view model is built, so it must be built on the UI thread for tick
    /// broadcasts to be posted back there; without a context they run on the tick thread itself.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly string _settingsPath;
    /// <summary>
    /// JSON text of the last saved or loaded settings; CancelSettings deserializes it, so it is the
    /// only baseline a cancel can return to.
    /// </summary>
    private string _savedSettings;

    /// <summary>
    /// Fixed by LoadProgram; later changes to SelectedCongregation don't change which congregation
    /// the program is saved under.
    /// </summary>
    private Congregation? _meetingCongregation;
    private DateTime _meetingDate = DateTime.Today;
    private MeetingType _meetingType;
    /// <summary>
    /// Set by StartMeeting; while it is null the projection reports that the meeting has not
    /// started.
    /// </summary>
    private DateTime? _meetingStartTime;
    private bool _meetingEnded;
    /// <summary>
    /// The row the engine is timing; null before the meeting starts and after it ends, which
    /// BroadcastState reads as no part running.
    /// </summary>
    private EditableMeetingPart? _activePart;

    [ObservableProperty]
    private ObservableCollection<Congregation> _congregations = new();

    [ObservableProperty]
    private Congregation? _selectedCongregation;

    [ObservableProperty]
    private string _newCongregationName = string.Empty;

    [ObservableProperty]
    private string _languageCode = "it";

    [ObservableProperty]
    private int _secondScreenIndex = 1;

    [ObservableProperty]
    private bool _showClock = true;

    [ObservableProperty]
    private string _projectionTemplateId = "Slate";

    [ObservableProperty]
    private bool _isDelayRecoveryEnabled;

    [ObservableProperty]
    private ObservableCollection<EditableMeetingPart> _parts = new();

    [ObservableProperty]
    private string _currentPartTitle = string.Empty;

    [ObservableProperty]
    private string _remainingText = "00:00";

    [ObservableProperty]
    private string _saveErrorText = string.Empty;

    public StopwatchViewModel(StopwatchEngine engine, IMeetingRepository repository, WebServerService webServer)
    {
        _engine = engine;
        _repository = repository;
        _webServer = webServer;

        // The settings sit beside the archived meetings, in the same user data folder.
        Directory.CreateDirectory(MeetingRepository.UserDataDir);
        _settingsPath = Path.Combine(MeetingRepository.UserDataDir, "settings.json");
        // Without a file, the field defaults above are serialized, so the cancel below applies
        // default settings; either way it also sets the engine's clock flag.
        _savedSettings = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : JsonSerializer.Serialize(CurrentSettings());
        CancelSettings();

        // Every engine tick leads to a broadcast; see Engine_Ticked.
        _engine.Ticked += Engine_Ticked;
    }

    public string ChangelogText { get; } = ReadChangelog();

    /// <summary>
    /// Pairs each weekday with its Italian name, in enum order starting from Sunday.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<DayOfWeek, string>> Days { get; } =
        Enum.GetValues<DayOfWeek>().Select(d => KeyValuePair.Create(d, ItCulture.DateTimeFormat.GetDayName(d))).ToList();

    /// <summary>
    /// Built only when the settings window reads it, so the monitors are never asked for elsewhere.
    /// </summary>
    public IReadOnlyList<ScreenInfo> Screens =>
        DisplayMonitors.All.Select((s, i) => new ScreenInfo { Index = i, DisplayName = $"Schermo {i + 1} ({s.Bounds.Width}×{s.Bounds.Height})" }).ToList();

    /// <summary>
    /// Built from the machine's host name and the web server's active port.
    /// </summary>
    public string CompanionAddress => $"http://{Dns.GetHostName()}:{_webServer.ActivePort}/chrono";

    /// <summary>
    /// The resource must be embedded under exactly this name; if it isn't,
    /// GetManifestResourceStream returns null and the StreamReader throws while the view model is
    /// being constructed.
    /// </summary>
    private static string ReadChangelog()
    {
        using var stream = typeof(StopwatchViewModel).Assembly.GetManifestResourceStream("CHANGELOG.md")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Shape of settings.json: the property names become the JSON keys, so renaming one stops older
    /// files from supplying that value.
    /// </summary>
    private sealed record SettingsData(
        List<Congregation> Congregations,
        string LanguageCode,
        int SecondScreenIndex,
        bool ShowClock,
        string ProjectionTemplateId,
        bool IsDelayRecoveryEnabled);

    /// <summary>
    /// The list is new, but the Congregation objects in it are the live ones, so edits made to them
    /// directly are serialized too.
    /// </summary>
    private SettingsData CurrentSettings() =>
        new(Congregations.ToList(), LanguageCode, SecondScreenIndex, ShowClock, ProjectionTemplateId, IsDelayRecoveryEnabled);

    [RelayCommand]
    private void SaveSettings()
    {
        // Kept in memory as well as on disk so that a later cancel returns to exactly this state.
        _savedSettings = JsonSerializer.Serialize(CurrentSettings(), SettingsJsonOptions);
        File.WriteAllText(_settingsPath, _savedSettings);
        _engine.ShowClock = ShowClock;
    }

    /// <summary>
    /// Puts back the last saved values, dropping whatever the settings window changed.
    /// </summary>
    [RelayCommand]
    private void CancelSettings()
    {
        var saved = JsonSerializer.Deserialize<SettingsData>(_savedSettings)!;
        // The deserialized congregations are new objects, so the selection below is matched by Id
        // rather than by reference; with no match it falls back to the first congregation, and to
        // null when there are none.
        Congregations = new ObservableCollection<Congregation>(saved.Congregations);
        SelectedCongregation = Congregations.FirstOrDefault(c => c.Id == SelectedCongregation?.Id) ?? Congregations.FirstOrDefault();
        LanguageCode = saved.LanguageCode;
        SecondScreenIndex = saved.SecondScreenIndex;
        ShowClock = saved.ShowClock;
        ProjectionTemplateId = saved.ProjectionTemplateId;
        IsDelayRecoveryEnabled = saved.IsDelayRecoveryEnabled;
        _engine.ShowClock = ShowClock;
    }

    [RelayCommand]
    private void AddCongregation()
    {
        // A blank or whitespace-only name adds nothing; otherwise the name is stored trimmed.
        if (string.IsNullOrWhiteSpace(NewCongregationName)) return;

        var congregation = new Congregation { Name = NewCongregationName.Trim() };
        Congregations.Add(congregation);
        // The new congregation becomes selected and the input clears; nothing reaches disk until
        // SaveSettings.
        SelectedCongregation = congregation;
        NewCongregationName = string.Empty;
    }

    /// <summary>
    /// Picks the most imminent congregation and today's meeting, and loads its archived program;
    /// without one the parts start empty and the operator types them.
    /// </summary>
    public void LoadProgram()
    {
        DateTime now = DateTime.Now;
        // Both calculators get the same instant, so the chosen congregation and its meeting agree.
        _meetingCongregation = MeetingScheduleCalculator.PickMostImminentCongregation(Congregations, now);
        var meeting = MeetingScheduleCalculator.GetTodaysMeeting(_meetingCongregation, now);
        _engine.MeetingScheduledStart = meeting?.time;
        _meetingDate = now.Date;
        // With no meeting today, the scheduled start is cleared and the type defaults to Midweek,
        // so the lookup below searches the midweek archive.
        _meetingType = meeting?.type ?? MeetingType.Midweek;

        // The program is looked up under the current year, its week number, the language code and
        // the meeting type.
        var program = _meetingCongregation == null
            ? null
            : _repository.LoadMeetingProgram(_meetingCongregation.Id, now.Year, MeetingRepository.GetWeekNumber(now), LanguageCode, _meetingType);
        // Each stored part becomes an editable row; with no congregation or no archived program
        // the list starts empty.
        Parts = new ObservableCollection<EditableMeetingPart>(program?.Parts.Select(p => new EditableMeetingPart(p)) ?? []);
        BroadcastState();
    }

    [RelayCommand]
    private void StartMeeting()
    {
        // The meeting's start is the moment this command runs, not the scheduled time; with no
        // parts, StartPartFrom ends the meeting at once.
        _engine.MeetingStarted = true;
        _meetingStartTime = DateTime.Now;
        _meetingEnded = false;
        StartPartFrom(0);
    }

    [RelayCommand]
    private void NextPart()
    {
        // Does nothing before the meeting starts or after it ends.
        if (_activePart == null) return;

        int index = Parts.IndexOf(_activePart);
        // The finished row is rebuilt from a MeetingPart that carries the engine's elapsed and
        // extra time, then put back in its place, so the collection reports a replacement.
        var finished = _activePart.ToMeetingPart();
        finished.RecordedElapsed = _engine.Elapsed;
        finished.ExtraTime = _engine.ExtraTime;
        finished.IsCompleted = true;
        finished.IsActive = false;
        // Cleared before the next start so that, if nothing follows, the end-of-meeting broadcast
        // sees no running part.
        _activePart = null;
        Parts[index] = new EditableMeetingPart(finished);
        // Runs after the replacement, so delay recovery for the next part already counts this
        // part's overrun.
        StartPartFrom(index + 1);
    }

    [RelayCommand]
    private void SaveProgram()
    {
        // Without a congregation picked by LoadProgram there is no key to save under, so nothing
        // is saved.
        if (_meetingCongregation == null) return;

        try
        {
            // Saved under the date and type that LoadProgram fixed, not the current ones.
            _repository.SaveMeetingProgram(new MeetingProgram
            {
                CongregationId = _meetingCongregation.Id,
                Date = _meetingDate,
                Type = _meetingType,
                Parts = Parts.Select(p => p.ToMeetingPart()).ToList()
            }, LanguageCode);
            SaveErrorText = string.Empty;
        }
        catch (Exception ex)
        {
            // A failed save is reported through SaveErrorText instead of being thrown; the next
            // successful save clears it.
            SaveErrorText = "Errore nel salvare il programma: " + ex.Message;
        }
    }

    private void StartPartFrom(int index)
    {
        // Skipped rows are passed over; running past the last row ends the meeting.
        var part = Parts.Skip(index).FirstOrDefault(p => !p.IsSkipped);
        if (part == null)
        {
            EndMeeting();
            return;
        }

        TimeSpan planned = TimeSpan.FromMinutes(part.DurationMinutes);
        if (IsDelayRecoveryEnabled)
        {
            // The delay gathered so far is taken off this part, but never more than all of it.
            TimeSpan recovery = -AccumulatedDelay(Parts.Select(p => p.ToMeetingPart()));
            // Example: a planned 10 min with 3 min gathered gives -3 min and a 7 min timer; 15 min
            // gathered stops at -10 min and a zero-length timer; an early meeting gives a positive
            // value that lengthens the part.
            part.DelayAdjustment = recovery > -planned ? recovery : -planned;
        }

        part.IsActive = true;
        _activePart = part;
        // The timer runs for the planned length plus the adjustment, in the row's direction; with
        // recovery off, whatever DelayAdjustment the row already holds still applies.
        _engine.Start(part.Title, planned + part.DelayAdjustment, part.DownDirection);
        BroadcastState();
    }

    private void EndMeeting()
    {
        _meetingEnded = true;
        // A zero-length part under the closing title leaves the second screen without a timer;
        // Stop's last tick pushes the ended state.
        _engine.Start(MeetingEndedTitle, TimeSpan.Zero, true);
        _engine.Stop();
        // Saves the parts with their final completion flags; without a congregation this does
        // nothing.
        SaveProgram();
    }

    private void Engine_Ticked(object? sender, StopwatchTickEventArgs e)
    {
        // Ticks come on a timer thread; the parts are read on the thread that edits them.
        if (_uiContext == null) BroadcastState();
        else _uiContext.Post(_ => BroadcastState(), null);
    }

    /// <summary>
    /// Sums how far each completed, unskipped part ran over (positive) or under (negative) its
    /// plan; a 5 min part recorded at 0 adds -5 min. Running and not-yet-reached parts add nothing.
    /// </summary>
    private static TimeSpan AccumulatedDelay(IEnumerable<MeetingPart> parts) =>
        TimeSpan.FromTicks(parts.Where(p => p.IsCompleted && !p.IsSkipped).Sum(p => (p.RecordedElapsed - p.DefaultDuration).Ticks));

    private void BroadcastState()
    {
        DateTime now = DateTime.Now;
        // A snapshot of the rows as MeetingParts; every figure below comes from this one list and
        // one value of now.
        var parts = Parts.Select(p => p.ToMeetingPart()).ToList();
        bool isRunning = _activePart != null;
        bool isMeetingActive = _engine.MeetingStarted && !_meetingEnded;
        TimeSpan delay = AccumulatedDelay(parts);
        // Example: 2 min of delay from completed parts plus 30 s of ExtraTime on the running part
        // gives an on-track deviation of +2m 30s.
        TimeSpan onTrack = delay + (isRunning ? _engine.ExtraTime : TimeSpan.Zero);
        var projection = MeetingProjectionCalculator.Calculate(parts, _meetingStartTime, _engine.MeetingScheduledStart, isRunning ? _engine.Remaining : TimeSpan.Zero, now);

        CurrentPartTitle = _meetingEnded ? MeetingEndedTitle : _activePart?.Title ?? string.Empty;
        // In overtime the bound clock shows the extra time with a leading plus instead of the
        // remaining time; 75 s over shows +01:15.
        RemainingText = _engine.IsOvertime ? "+" + FormatClock(_engine.ExtraTime) : FormatClock(_engine.Remaining);

        // Each row becomes an anonymous object whose property names are the keys the web clients
        // read.
        var partsList = parts.Select(p =>
        {
            // Positive means the part ran over. The flags compare whole seconds, so a part within
            // one second of its plan is neither overtime nor saved; 4m 30s run of 5 min gives -30
            // s, isSavedCompleted and -0m 30s.
            TimeSpan difference = p.RecordedElapsed - p.DefaultDuration;
            return new
            {
                title = p.Title,
                isActive = p.IsActive,
                isCompleted = p.IsCompleted,
                isSkipped = p.IsSkipped,
                isOvertimeCompleted = p.IsCompleted && (int)difference.TotalSeconds > 0,
                isSavedCompleted = p.IsCompleted && (int)difference.TotalSeconds < 0,
                plannedDuration = $"{(int)p.DefaultDuration.TotalMinutes} min",
                recordedElapsed = p.IsCompleted ? FormatSpan(p.RecordedElapsed) : string.Empty,
                recordedDifference = p.IsCompleted ? FormatSpan(difference, "+") : string.Empty,
                differenceColor = DeviationColor(difference)
            };
        }).ToList();

        // Before the projection starts the target stays at 100 and the others at 0. Afterwards the
        // bar is scaled to the later of the projected and target ends. Example: start 19:00,
        // target 19:30, projected 19:32, now 19:14 gives a 32 min scale, elapsed 43.75, projected
        // 100, target 93.75. A scale of zero or less leaves all three at 0.
        double elapsedPercent = 0, projectedPercent = 0, targetPercent = 100;
        if (projection.HasStarted)
        {
            DateTime start = projection.StartTime!.Value;
            double total = Math.Max((projection.ProjectedEnd!.Value - start).TotalSeconds, (projection.TargetEnd!.Value - start).TotalSeconds);
            double Percent(DateTime t) => total > 0 ? Math.Clamp((t - start).TotalSeconds / total * 100, 0, 100) : 0;
            elapsedPercent = Percent(now);
            projectedPercent = Percent(projection.ProjectedEnd.Value);
            targetPercent = Percent(projection.TargetEnd.Value);
        }

        // The label and DeviationColor both test whole seconds, so they always agree on late,
        // early or on time.
        int onTrackSeconds = (int)onTrack.TotalSeconds;
        string onTrackState = onTrackSeconds > 0 ? "In ritardo" : onTrackSeconds < 0 ? "In anticipo" : "In orario";

        // Progress is elapsed over duration, so 2 min of 10 gives 20, and a zero-length part gives
        // 0. The on-track marker starts at 50 and moves 50 per OnTrackScaleMinutes: +5 min gives
        // 75, -12 min clamps to 0.
        _webServer.BroadcastState(
            remaining: FormatClock(_engine.Remaining),
            elapsed: FormatClock(_engine.Elapsed),
            isOvertime: _engine.IsOvertime,
            extraTime: "+" + FormatClock(_engine.ExtraTime),
            partTitle: CurrentPartTitle,
            state: _meetingEnded ? "Terminata" : isMeetingActive ? "In corso" : "In attesa",
            plannedDuration: isRunning ? $"{_activePart!.DurationMinutes} min" : string.Empty,
            progressPercent: _engine.Duration > TimeSpan.Zero ? Math.Clamp(_engine.Elapsed / _engine.Duration * 100, 0, 100) : 0,
            partsList: partsList,
            overallAccumulatedDelay: FormatSpan(delay),
            isDelayRecoveryActive: IsDelayRecoveryEnabled,
            isMeetingActive: isMeetingActive,
            onTrackLeftPercent: Math.Clamp(50 + onTrack.TotalMinutes / OnTrackScaleMinutes * 50, 0, 100),
            onTrackDeviationText: $"{FormatSpan(onTrack, "+")} ({onTrackState})",
            onTrackColor: DeviationColor(onTrack),
            isProjectionVisible: isMeetingActive && projection.HasStarted,
            meetingStartTimeText: projection.StartTime?.ToString("HH:mm") ?? string.Empty,
            targetEndText: projection.TargetEnd?.ToString("HH:mm") ?? string.Empty,
            projectedEndText: projection.ProjectedEnd?.ToString("HH:mm") ?? string.Empty,
            overallDeviationText: FormatSpan(projection.Deviation, "+"),
            overallColor: DeviationColor(projection.Deviation),
            projElapsedPercent: elapsedPercent,
            projProjectedPercent: projectedPercent,
            projTargetPercent: targetPercent);
    }

    /// <summary>
    /// Minutes are not wrapped at 60 and seconds come from the Seconds component: 125 s gives
    /// 02:05, 75 min gives 75:00.
    /// </summary>
    private static string FormatClock(TimeSpan time) => $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";

    /// <summary>
    /// Whole seconds as "3m 5s"; a negative span leads with "-", a positive one with plusSign.
    /// </summary>
    private static string FormatSpan(TimeSpan time, string plusSign = "")
    {
        // Fractions are cut toward zero: -65.8 s with "+" gives -1m 5s, and zero gives 0m 0s with
        // no sign.
        int seconds = (int)time.TotalSeconds;
        string sign = seconds < 0 ? "-" : seconds > 0 ? plusSign : string.Empty;
        seconds = Math.Abs(seconds);
        return $"{sign}{seconds / 60}m {seconds % 60}s";
    }

    /// <summary>
    /// Compared in whole seconds, so less than one second either way gets OnTimeColor.
    /// </summary>
    private static string DeviationColor(TimeSpan deviation) =>
        (int)deviation.TotalSeconds switch { > 0 => LateColor, < 0 => EarlyColor, _ => OnTimeColor };
}
