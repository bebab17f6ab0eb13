/*
 * Sets the startup window from a relative URI that StringTable supplies.
 */
using System;
using System.Windows;
using Resources;

namespace Alretix.Updater;

public partial class App : Application
{
    public App()
    {
        StartupUri = new Uri(StringTable.GetString152(), UriKind.Relative);
    }
}
