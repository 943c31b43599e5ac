/*
 * Sets up the application in two stages: the constructor configures Serilog, reads command-line
 * settings and registers all services in one dependency injection container. OnStartup then
 * upgrades saved user settings, applies an optional culture and opens the host window on the main
 * menu. View models with a Func factory can be created on demand. Any unhandled exception shows a
 * crash dialog and then ends the process.
 */
using EvoControl.Discovery;
using EvoControl.Dialogs;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.UserInterface;
using EvoControl.ViewModels;
using EvoControl.ViewModels.DialogModels;
using EvoControl.ViewModels.HardwareTest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Olfactometer.Base;
using Serilog;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;

namespace EvoControl;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The folder name under LocalApplicationData that holds both the rolling log files and the
    /// result backup.
    /// </summary>
    public const string AppFolderName = "TO Evolution";
    public const string LogFile = "applog.txt";
    private const string ResultBackupFileName = "backup.json";

    /// <summary>
    /// Built once in the constructor and used by OnStartup; every singleton below lives as long as
    /// this provider.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public static string LogFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

    public static string ResultBackupFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, ResultBackupFileName);

    public App()
    {
        var services = new ServiceCollection();

        var logpath = Path.Combine(LogFolderPath, LogFile);
        
        // Info-level logging, except HttpClient categories which only log warnings and above. The
        // file sink rolls at 5 MB and keeps 5 files, so at most about 25 MB of logs stay on disk.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(logpath, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{SourceContext}] [{Level:u3}] {Message}{NewLine}{Exception}",
                  fileSizeLimitBytes: 5 * 1024 * 1024, retainedFileCountLimit: 5, rollOnFileSizeLimit: true)
            .WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{SourceContext}] [{Level:u3}] {Message}{NewLine}{Exception}")
            .Enrich.FromLogContext()
            .CreateLogger();

        // Element 0 of GetCommandLineArgs is the executable path, so [1..] passes only real
        // arguments. With no arguments it is an empty array, and the configuration is simply
        // empty.
        var Configuration = new ConfigurationBuilder()
            .AddCommandLine(Environment.GetCommandLineArgs()[1..])
            .Build();
        services.AddSingleton<IConfiguration>(Configuration);

        // Removing the default providers sends ILogger output only to the Serilog logger built
        // above.
        services.AddLogging(logging =>
        {
            logging.ClearProviders();
            logging.AddSerilog();
        });
        // Services
        services.AddSingleton<Device>();
        services.AddSingleton<VirtualSeatService>();

        // Stores
        services.AddSingleton<WinoseStore>();
        services.AddSingleton<NavigationStore>();

        // Discover
        services.AddTransient<EvoDiscover>();

        // ViewModels
        services.AddSingleton<SessionViewModel>();
        services.AddTransient<DilutionSeriesViewModel>();
        services.AddTransient<HardwareTestViewModel>();
        // Each Func factory resolves from the provider on every call. For transient view models
        // such as this one, each call gives a new instance. For MainViewModel and
        // SessionOverviewViewModel, which are singletons, it gives the same instance every time.
        services.AddSingleton<Func<HardwareTestViewModel>>(s => () => s.GetRequiredService<HardwareTestViewModel>());
        services.AddTransient<MainMenuViewModel>();
        services.AddSingleton<Func<MainMenuViewModel>>(s => () => s.GetRequiredService<MainMenuViewModel>());
        services.AddTransient<SessionSettingsViewModel>();
        services.AddSingleton<Func<SessionSettingsViewModel>>(s => () => s.GetRequiredService<SessionSettingsViewModel>());
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<SampleFilterSettings>();
        services.AddSingleton<Func<MainViewModel>>(s => () => s.GetRequiredService<MainViewModel>());
        services.AddTransient<PanelistSelectionViewModel>();
        services.AddSingleton<Func<PanelistSelectionViewModel>>(s => () => s.GetRequiredService<PanelistSelectionViewModel>());
        services.AddSingleton<SessionOverviewViewModel>();
        services.AddSingleton<Func<SessionOverviewViewModel>>(s => () => s.GetRequiredService<SessionOverviewViewModel>());
        services.AddTransient<SampleSelectionViewModel>();
        services.AddSingleton<Func<SampleSelectionViewModel>>(s => () => s.GetRequiredService<SampleSelectionViewModel>());
        services.AddTransient<AboutViewModel>();
        services.AddSingleton<Func<AboutViewModel>>(s => () => s.GetRequiredService<AboutViewModel>());
        services.AddTransient<AnalysisViewModel>();
        services.AddSingleton<Func<AnalysisViewModel>>(s => () => s.GetRequiredService<AnalysisViewModel>());

        //Views ViewModels
        services.AddTransient<ViewModels.DeviceTopView.DeviceTopViewModel>();
        services.AddTransient<ViewModels.DeviceTopView.SingleSeatViewModel>();
        services.AddTransient<ViewModels.DeviceTopView.BreathCanvasViewModel>();

        // Windows
        services.AddTransient<FlushDialogViewModel>();
        services.AddTransient <MotorDiagnosisViewModel>();
        services.AddTransient<PressureGaugeViewModel>();
        services.AddTransient<PowerOutputsViewModel>();
        services.AddTransient <CalibrationToolViewModel>();
        services.AddTransient<SeriesEditorViewModel>();

        // UI Services
        services.AddSingleton<NavigationService>();

        // This delegate runs each time a "winose" client is created, so it reads the current
        // WinoseStore values then. Later changes to the user name, password or URL only affect
        // clients created afterwards.
        services.AddHttpClient("winose", (serviceProvider, client) =>
        {
            var winose = serviceProvider.GetRequiredService<WinoseStore>();
            // Basic authentication header value: the UTF-8 bytes of "user:password" encoded as
            // Base64.
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(winose.UserName + ":" + winose.Password));

            // Requests that take longer than 10 seconds are cancelled by HttpClient with an
            // exception instead of blocking the caller.
            client.Timeout = TimeSpan.FromSeconds(10);
            client.BaseAddress = new Uri(winose.BaseURL);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        });

        // Add the main window
        services.AddSingleton<UserInterfaceHost>(s => new UserInterfaceHost()
        {
            Session = s.GetRequiredService<SessionViewModel>(),
            Olfactometer = s.GetRequiredService<Device>(),
            DataContext = s.GetRequiredService<MainViewModel>()
        });

        _serviceProvider = services.BuildServiceProvider();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        // While this flag is set, Upgrade copies the user settings from a previous application
        // version. Clearing and saving the flag makes that copy happen only once.
        if (EvoControl.Properties.Settings.Default.upgrade_settings)
        {
            EvoControl.Properties.Settings.Default.Upgrade();
            EvoControl.Properties.Settings.Default.upgrade_settings = false;
            EvoControl.Properties.Settings.Default.Save();
        }

        // An empty default means no Language argument, and the system culture stays in effect.
        // With an argument such as "--Language=de-DE", that culture is used instead.
        var configured = _serviceProvider.GetService<IConfiguration>().GetValue("Language", string.Empty);
        if (!string.IsNullOrEmpty(configured))
        {
            try
            {
                var culture = new CultureInfo(configured);
                // The current thread and the defaults for threads created later are both set, so
                // formatting and resource lookup match everywhere.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch (CultureNotFoundException)
            {
                // Invalid language code - keep the system culture.
            }
        }

        // Navigation happens before Show, so the window opens with the main menu already in place.
        // Resolving UserInterfaceHost here creates the window with its session, device and
        // MainViewModel.
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<MainMenuViewModel>();
        _serviceProvider.GetRequiredService<UserInterfaceHost>().Show();

        // Runs the base startup logic after the window exists, which raises the Startup event.
        base.OnStartup(e);
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may not be an Exception, in which case a null is passed to the dialog.
        // The event may come on any thread; the dialog is shown on the UI thread.
        Dispatcher.Invoke(() => new CrashDialog(e.ExceptionObject as Exception).ShowDialog());
        // Dispatcher.Invoke blocks until the modal dialog closes. The process then ends with exit
        // code -1.
        Environment.Exit(-1);
    }
}
