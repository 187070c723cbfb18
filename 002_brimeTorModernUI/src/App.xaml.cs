/*
 * Starts the application around one shared stopwatch engine, web server and view model. The start
 * dialog edits the view model first. Only if the dialog is confirmed does the program load, the
 * web server start and the main and second-screen windows open. The saved projection template
 * colours the second screen. On exit the second-screen view model, the engine and the server are
 * released in that order.
 */
using System.Linq;
using System.Windows;
using brimeTor.Modern.Core;
using brimeTor.Modern.Core.Services;
using brimeTor.Modern.UI.Services;

namespace brimeTor.Modern.UI;

public partial class App : Application
{
    private readonly StopwatchEngine _engine = new();
    private readonly WebServerService _webServer = new();
    private SecondScreenViewModel? _secondScreenViewModel;

    /// <summary>
    /// The app shuts down only on request until the main window opens, because the start dialog
    /// closes before it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var viewModel = new StopwatchViewModel(_engine, new MeetingRepository(), _webServer);

        // ShowDialog returns true only when the dialog sets a true result; any other close ends
        // the app before the program, server or windows start.
        if (new StartSelectionWindow { DataContext = viewModel }.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        viewModel.LoadProgram();
        await _webServer.StartAsync();

        MainWindow = new MainWindow { DataContext = viewModel };
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();

        _secondScreenViewModel = new SecondScreenViewModel(_engine);
        var skins = ProjectionTemplateOption.BuildCatalog();
        // An unknown saved template id falls back to the first skin, so the catalog must not be
        // empty.
        var skin = skins.FirstOrDefault(s => s.Id == viewModel.ProjectionTemplateId) ?? skins[0];
        var secondScreen = new SecondScreenWindow(_secondScreenViewModel)
        {
            Background = skin.PreviewBackground,
            Foreground = skin.PreviewText
        };
        secondScreen.Show();
        secondScreen.PositionOnScreen(viewModel.SecondScreenIndex);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _secondScreenViewModel?.Dispose();
        _engine.Dispose();
        // OnExit cannot await, so the server stop is waited on synchronously before the base exit
        // runs.
        _webServer.StopAsync().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
