/*
 * Manual window, shown modally from MainWindow; its text is laid out in ManualWindow.xaml.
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
