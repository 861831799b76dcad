/*
 * Manual window, shown modally from MainWindow; its text is laid out in ManualWindow.xaml.
 */
using System.Windows;

namespace ZeroTrace;

public partial class ManualWindow : Window
{
    public ManualWindow()
    {
        InitializeComponent();
    }
}
