using System.Windows;

namespace ZeroTrace;

public partial class App : Application
{
}
