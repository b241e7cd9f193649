// Stand-in for MahApps.Metro's MetroWindow: a plain WPF window, so that the program builds and its
// windows open without the MahApps.Metro package, which is not served here.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
