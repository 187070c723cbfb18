// Stand-in for the WPF-UI library (not served by any registry here): it maps that library's XAML
// namespace to a TextBox that is the plain WPF TextBox, and nothing more.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
}
