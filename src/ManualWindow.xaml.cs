/*
 * Manual window with an empty layout, shown modally from MainWindow.
 */
using System.Windows;
using System.Windows.Markup;

namespace ZeroTrace;

public partial class ManualWindow : Window
{
    public ManualWindow()
    {
        InitializeComponent();
    }
}
