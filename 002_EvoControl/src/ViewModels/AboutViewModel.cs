/*
 * Backs the About page by showing the running assembly's version and offering commands to return
 * to the main menu, open the log in Notepad, open URLs or the changelog through the shell, and
 * check for updates. The update check reads a small JSON version record, compares it with the
 * running version, and offers to launch the matching setup executable. IsBusy is raised for the
 * length of that check.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EvoControl.Services;
using EvoControl.UserInterface;

using Serilog;

namespace EvoControl.ViewModels
{
    public partial class AboutViewModel : ViewModelBase, IPageViewModel
    {
        private static readonly ILogger Logger = Log.ForContext<ViewModelBase>();

        private readonly UserInterfaceHost _mainWindow;
        private readonly NavigationService _navigationService;

        public AboutViewModel(UserInterfaceHost mainWindow,
            NavigationService navigationService)
        {
            _mainWindow = mainWindow;
            _navigationService = navigationService;

            Header = Properties.Resources.AboutNoun;
        }

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string? _versionString = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        [RelayCommand]
        private void NavigateBackToMainMenu(object param)
        {
            _navigationService.Navigate<MainMenuViewModel>();
        }

        [RelayCommand]
        private void ShowLogFile()
        {
            Process.Start("notepad", Path.Combine(App.LogFolderPath, App.LogFile));
        }

        [RelayCommand]
        private void NavigateToUrl(string url)
        {
            // With shell execution, the operating system opens the URL with its default handler.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = url
            });
        }

        [RelayCommand]
        private void ShowChangeLog()
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Properties.Settings.Default.changelog_location
            });
        }

        [RelayCommand]
        private async Task CheckForUpdatesAsync()
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Without a local version there is nothing to compare, so the method returns before
            // IsBusy is ever set.
            if (currentVersion == null)
                return;

            // Set before the try block so that the finally block always clears it.
            IsBusy = true;
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // A server slower than five seconds raises an exception, which the catch block
                    // reports.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    Logger.Information("Retrieving update infos at {UpdateLocation}", Properties.Settings.Default.update_meta_location);
                    var remoteVersionDefinition = await httpClient.GetFromJsonAsync<Dictionary<string, int>>(Properties.Settings.Default.update_meta_location);
                    var remoteVersion = new Version(
                        remoteVersionDefinition!.GetValueOrDefault("Major", currentVersion.Major),
                        remoteVersionDefinition.GetValueOrDefault("Minor", currentVersion.Minor),
                        remoteVersionDefinition.GetValueOrDefault("Build", currentVersion.Build));

                    Logger.Information("Available Version is {Available}, current is {Current}", remoteVersion, currentVersion);

                    var versionComparison = remoteVersion.CompareTo(currentVersion);
                    // Plain concatenation, so the base location must already end with its
                    // separator. For example, it yields base + "ToEvoSetup_1.5.2.exe".
                    var location = $"{Properties.Settings.Default.update_base_location}ToEvoSetup_{remoteVersion.Major}.{remoteVersion.Minor}.{remoteVersion.Build}.exe";

                    Logger.Information("update file is expected at {Location}", location);

                    // Only a strictly newer remote version prompts; an equal or older one shows
                    // the up-to-date message.
                    if (versionComparison > 0)
                    {
                        var query = MessageBox.Show(_mainWindow, Properties.Resources.DownloadNewerVersionQuestion, Properties.Resources.AttentionNoun, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);

                        if (query == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                UseShellExecute = true,
                                FileName = location,
                            });
                        }
                    }
                    else
                    {
                        // on the latest version
                        MessageBox.Show(_mainWindow, Properties.Resources.VersionIsMostRecent, Properties.Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a timeout, a non-success HTTP status and
                // malformed JSON. The raw exception message is shown to the user.
                var statusText = "Failed to download update meta information " + ex.Message;

                Logger.Error(ex, "failed to download update meta information");
                MessageBox.Show(_mainWindow, statusText, Properties.Resources.ErrorNoun, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
