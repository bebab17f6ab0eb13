/*
 * The start window. On load it migrates old settings, shows its texts in the saved language,
 * installs a newer version of the updater when one is offered (then restarts), and otherwise shows
 * the announcements not yet dismissed. Its one button pauses and resumes the update work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Alretix.Updater.Services;
using Resources;

namespace Alretix.Updater;

public partial class MainWindow : Window
{
    private readonly UpdatePauseGate pauseGate = new();
    private readonly LocalizationService localization = new();
    private bool paused;

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        RegistryService.MigrateOldRegistryData();
        var language = RegistryService.LoadLanguage();
        if (!string.IsNullOrEmpty(language))
            localization.LoadLanguage(language);
        Title = localization.GetString("Title");
        PauseButton.Content = localization.GetString("Pause");

        // A successful update restarts the program, and the new one shows the announcements.
        if (!await SelfUpdateAsync())
            await ShowAnnouncementsAsync();
    }

    private async Task<bool> SelfUpdateAsync()
    {
        var updateService = new UpdateService(pauseGate.WaitAsync, status => Dispatcher.Invoke(() => StatusText.Text = status));
        StatusText.Text = localization.GetString("Checking");
        var update = await updateService.CheckForUpdatesAsync(MachineKeyService.ClientVersion);
        if (update == null)
        {
            StatusText.Text = localization.GetString("UpToDate");
            return false;
        }

        try
        {
            StatusText.Text = update.Description;
            // The package goes into the one folder that CleanupDownloadCache keeps clean.
            var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString433(), StringTable.GetString434());
            var packagePath = Path.Combine(cacheFolder, update.FileName ?? Path.GetFileName(new Uri(update.DownloadUrl).LocalPath));
            await updateService.DownloadFileAsync(update.DownloadUrl, packagePath,
                new Progress<UpdateService.DownloadProgressInfo>(progress => UpdateProgress.Value = progress.Percent), update.Version, update.Md5);
            StatusText.Text = localization.GetString("Installing");
            await updateService.ExtractZipAsync(packagePath, AppContext.BaseDirectory, new Progress<int>(percent => UpdateProgress.Value = percent));
            StatusText.Text = localization.GetString("Restarting");
            Process.Start(Environment.ProcessPath!);
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception exception)
        {
            StatusText.Text = localization.GetString("UpdateFailed") + exception.Message;
            return false;
        }
    }

    private async Task ShowAnnouncementsAsync()
    {
        var announcements = await new AnnouncementService().GetRecentAnnouncementsAsync();
        if (announcements.Count == 0 || announcements[0].Id == RegistryService.LoadLastReadAnnouncementGuid())
            return;

        var window = new AnnouncementWindow(announcements) { Owner = this };
        window.ShowDialog();
        if (window.DontShowAgain)
            RegistryService.SaveLastReadAnnouncementGuid(announcements[0].Id);
    }

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        paused = !paused;
        if (paused)
            pauseGate.Pause();
        else
            pauseGate.Resume();
        PauseButton.Content = localization.GetString(paused ? "Resume" : "Pause");
    }
}
