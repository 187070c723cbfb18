/*
 * Start prompt that can be dragged with the left mouse button. It opens settings as a modal child
 * and returns a true DialogResult only through Avvia_Click.
 */
using System.Windows;
using System.Windows.Input;
using brimeTor.Modern.UI.Services;

namespace brimeTor.Modern.UI;

public partial class StartSelectionWindow : Window
{
    public StartSelectionWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Config_Click(object sender, RoutedEventArgs e)
    {
        // The settings dialog gets the same DataContext, so it reads and saves the same view model
        // as this window.
        new SettingsWindow { Owner = this, DataContext = DataContext }.ShowDialog();
    }

    private void Avvia_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
