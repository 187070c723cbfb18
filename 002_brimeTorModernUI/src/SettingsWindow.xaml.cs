/*
 * Settings dialog that works on the StopwatchViewModel set as its DataContext. On load it renders
 * that view model's changelog text as Markdown. Save runs the save command. Cancel, or any close
 * without a true DialogResult, runs the cancel command. Nothing happens when the DataContext is of
 * another type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using brimeTor.Modern.UI.Services;

namespace brimeTor.Modern.UI;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Loaded += SettingsWindow_Loaded;
    }

    private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Popola il Changelog
        if (DataContext is StopwatchViewModel vm)
        {
            ChangelogViewer.Document = MarkdownConverter.ToFlowDocument(vm.ChangelogText);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StopwatchViewModel vm)
        {
            vm.SaveSettingsCommand.Execute(null);
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StopwatchViewModel vm)
        {
            vm.CancelSettingsCommand.Execute(null);
        }
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // DialogResult is still null when the window is closed from the title bar, so that close
        // counts as a cancel; after Save it is true and no cancel runs.
        if (!(DialogResult ?? false) && DataContext is StopwatchViewModel vm)
        {
            vm.CancelSettingsCommand.Execute(null);
        }
    }
}
