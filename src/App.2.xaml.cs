using System.Windows;

namespace Alretix.Updater;

public partial class App : Application
{
}
