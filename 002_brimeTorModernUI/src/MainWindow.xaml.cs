/*
 * Main window whose layout is loaded from its XAML by InitializeComponent.
 */
using System.Windows;

namespace brimeTor.Modern.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
