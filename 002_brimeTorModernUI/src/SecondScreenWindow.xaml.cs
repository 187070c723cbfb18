/*
 * Shows the second-screen view bound to a SecondScreenViewModel and can place itself borderless
 * and maximized on a monitor taken from DisplayMonitors.All.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace brimeTor.Modern.UI;

public partial class SecondScreenWindow : Window
{
    public SecondScreenWindow(SecondScreenViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    public void PositionOnScreen(int screenIndex)
    {
        try
        {
            var screens = DisplayMonitors.All;
            if (screens.Count == 0)
            {
                return;
            }

            if (screenIndex < 0 || screenIndex >= screens.Count)
            {
                // An index out of range falls back to the second monitor when there is more than
                // one, otherwise to the first: index 5 with two monitors gives 1.
                screenIndex = screens.Count > 1 ? 1 : 0;
            }

            var bounds = screens[screenIndex].Bounds;

            // Bounds are divided by this window's DPI scale to get device-independent units: at a
            // scale of 1.5, a width of 1920 becomes 1280.
            var dpi = VisualTreeHelper.GetDpi(this);
            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds.Left / scaleX;
            Top = bounds.Top / scaleY;
            Width = bounds.Width / scaleX;
            Height = bounds.Height / scaleY;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized; // Massimizza sullo schermo
        }
        catch (Exception ex)
        {
            // Any failure is reported in a message box and not rethrown.
            MessageBox.Show("Errore nel posizionamento dello schermo: " + ex.Message);
        }
    }
}
