/*
 * Drives the start page from the device search to a connected device. SearchForDevices starts
 * discovery on BindTarget, and the discovery events fill Message and pick the first found device
 * as SelectedDevice. Connect then runs in a fixed order: LIMS login and lookup of the device
 * record, the calibration expiry check, the network set-up of the device, loading the calibration,
 * the init script and finally the virtual seats. Any failure stops it with an error Message.
 * IsConnected mirrors the shared Device's Status and raises no change notice of its own, so every
 * change of connection goes through OnConnectionChanged to refresh the bindings and the commands
 * that depend on it.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Discovery;
using EvoControl.Measurement.Scripting;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.UserInterface;
using EvoControl.ViewModels.HardwareTest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.ViewModels;

/// <summary>
/// The start page: finds the device on the chosen network interface, logs in to the LIMS, connects
/// the device with its calibration from the LIMS and leads on to the session, the hardware test and
/// about.
/// </summary>
public sealed partial class MainMenuViewModel : ViewModelBase, IPageViewModel
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<MainMenuViewModel>();

    /// <summary>
    /// a calibration that ends within this many days is warned about
    /// </summary>
    private const int CalibrationWarningDays = 30;

    private readonly Device _device;
    private readonly WinoseStore _winoseStore;
    private readonly NavigationService _navigationService;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly VirtualSeatService _virtualSeatService;

    public MainMenuViewModel(Device device, WinoseStore winoseStore, EvoDiscover discover, NavigationService navigationService,
        IConfiguration configuration, IServiceProvider serviceProvider, VirtualSeatService virtualSeatService)
    {
        _device = device;
        _winoseStore = winoseStore;
        _navigationService = navigationService;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _virtualSeatService = virtualSeatService;
        Discover = discover;
        // Discovery reports its progress and errors through the same Message the page shows while
        // connecting.
        Discover.EvoMessageEvent += (_, e) => Message = e;
        // Each result picks the first device found, or null when the list is empty; the generated
        // setter then re-evaluates ConnectCommand through NotifyCanExecuteChangedFor.
        Discover.DevicesFound += (_, _) => SelectedDevice = Discover.DiscoveredDevices.FirstOrDefault();
        Header = Resources.MainMenuHeader;
    }

    public EvoDiscover Discover { get; }

    /// <summary>
    /// the IPv4 addresses of this computer's network interfaces
    /// </summary>
    public List<IPAddress> NetworkAddresses { get; } = NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
        .ToList();

    /// <summary>
    /// the interface the device and its seats are searched on
    /// </summary>
    [ObservableProperty] private IPAddress _bindTarget = IPAddress.Loopback;

    /// <summary>
    /// Changing the selection refreshes whether Connect can run, since CanConnect reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private DeviceRecord? _selectedDevice;

    /// <summary>
    /// Handed both to ConfigureEvo and to the init script.
    /// </summary>
    [ObservableProperty] private bool _ignoreSerial;

    /// <summary>
    /// On by default; it is only passed to ConfigureEvo.
    /// </summary>
    [ObservableProperty] private bool _useEncoder = true;

    [ObservableProperty] private EvoMessageEventArgs _message = new();

    public string UserName => _winoseStore.UserName;

    /// <summary>
    /// the LIMS password, set by the view's password box
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Reads the shared Device on every get, so bindings only see a change when OnConnectionChanged
    /// raises it.
    /// </summary>
    public bool IsConnected => _device.Status;

    /// <summary>
    /// Connect needs a chosen device and stays disabled while one is connected.
    /// </summary>
    private bool CanConnect => SelectedDevice != null && !IsConnected;

    [RelayCommand]
    private void SearchForDevices()
    {
        // Found devices arrive later through the DevicesFound handler set up in the constructor.
        Discover.StartDiscover(BindTarget);
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task Connect()
    {
        // IsWorking stays set across every await below, and the finally block clears it on every
        // exit, including exceptions that escape.
        IsWorking = true;
        try
        {
            // The LIMS is asked first, so a wrong password or an unknown serial ends the connect
            // before any contact with the device.
            var model = await LoginToLims(SelectedDevice!.Serial);
            if (model == null)
                return;

            // The warning shows when ValidTo falls before 30 days from now, an already past date
            // included: with ValidTo 20 days ahead it shows, with 40 days it does not. It only
            // informs, and after OK the connect goes on. The configuration key ignoreExpiration,
            // false when absent, turns the check off.
            if (!_configuration.GetValue("ignoreExpiration", false) && model.Calibration.ValidTo < DateTime.Now.AddDays(CalibrationWarningDays))
                WarnCalibrationExpiry(model.Calibration.ValidTo);

            Message = new EvoMessageEventArgs { Message = Resources.ConnectingToDevice };
            try
            {
                // Sets up the link to the chosen device. DisablePressureGauge is false when the
                // configuration lacks it.
                await _device.ConfigureEvo(SelectedDevice, UseEncoder, _configuration.GetValue("DisablePressureGauge", false), BindTarget, IgnoreSerial);
                // The model data and calibration are loaded only once ConfigureEvo has returned
                // without an exception.
                _device.ModelData = model;
                _device.DilutionSystem.FromRealData(model.ParseCalibration(), model.ParseExtraCalibration());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "failed to configure device {Device}", SelectedDevice);
                // The device is disconnected before the error is reported, so a failed set-up does
                // not leave it connected.
                _device.Disconnect();
                // Socket errors get the network text and every other exception gets the general
                // initialisation text; both carry ex.Message.
                Message = new EvoMessageEventArgs { Message = string.Format(ex is SocketException ? Resources.DeviceNetworkError : Resources.DeviceInitError, ex.Message), IsError = true };
                return;
            }

            // The init script is awaited to its end, with progress shown under the connecting
            // text, before Status is checked.
            await StartScriptOperation(new InitEvoScript { Olfactometer = _device, IgnoreSerial = IgnoreSerial, Name = nameof(InitEvoScript), ReportsProgress = true },
                Resources.ConnectingToDevice, null, false);
            // Status is the outcome of the whole set-up. If it is false after the script, the
            // device is disconnected and the error names the selected device instead of an
            // exception message.
            if (!_device.Status)
            {
                _device.Disconnect();
                Message = new EvoMessageEventArgs { Message = string.Format(Resources.DeviceInitError, SelectedDevice), IsError = true };
                return;
            }

            // virtual seats press buttons over UDP once the seats are known
            _virtualSeatService.Activate();
            Message = new EvoMessageEventArgs { Message = SelectedDevice.ToString(), IsSuccess = true };
        }
        finally
        {
            IsWorking = false;
            // Runs on every exit, so the Connect, Disconnect and navigation buttons match the
            // device state even after a failure.
            OnConnectionChanged();
        }
    }

    /// <summary>
    /// Logs in with the password given and loads the panelists, samples and devices.
    /// </summary>
    /// <returns>the LIMS record of the device with this serial, or null when there is none or the login failed</returns>
    private async Task<DeviceModel?> LoginToLims(string serial)
    {
        Message = new EvoMessageEventArgs { Message = Resources.ConnectingToLIMS };
        // The store takes the password from the page on each attempt, so a corrected password is
        // used the next time.
        _winoseStore.Password = Password;
        // Only HttpRequestException and TaskCanceledException are caught below. Any other
        // exception escapes to Connect, whose finally block still resets the page.
        try
        {
            // The three lists load one after another; the first failure skips the remaining loads.
            await _winoseStore.LoadPanelists();
            await _winoseStore.LoadSamples();
            await _winoseStore.LoadDevices();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Error(ex, "LIMS login failed");
            // A 401 response means the password was refused. Any other HTTP failure or
            // cancellation shows the general LIMS error with the exception text.
            Message = new EvoMessageEventArgs
            {
                Message = ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } ? Resources.LIMSPWWrong : string.Format(Resources.LIMSAccessError, ex.Message),
                IsError = true
            };
            return null;
        }

        // Exact, case-sensitive string comparison of the serial; if the LIMS lists a serial twice,
        // the first match wins.
        var model = _winoseStore.Devices.FirstOrDefault(d => d.Serial == serial);
        if (model == null)
            Message = new EvoMessageEventArgs { Message = string.Format(Resources.NoDeviceFoundInLIMS, serial), IsError = true };
        return model;
    }

    private void WarnCalibrationExpiry(DateTime validTo)
    {
        // The owner window is resolved from the service provider, so UserInterfaceHost must be
        // registered whenever a calibration is close to its end.
        MessageBox.Show(_serviceProvider.GetRequiredService<UserInterfaceHost>(), string.Format(Resources.CalibrationAboutToExpire, validTo),
            Resources.WarningNoun, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void Disconnect()
    {
        // The virtual seats stop before the device they press buttons on is disconnected.
        _virtualSeatService.Deactivate();
        _device.Disconnect();
        // An empty message clears any earlier status text.
        Message = new EvoMessageEventArgs();
        OnConnectionChanged();
    }

    private void OnConnectionChanged()
    {
        // IsConnected has no backing field, so its change, and every command whose CanExecute
        // reads it, is signalled by hand here.
        OnPropertyChanged(nameof(IsConnected));
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        NavigateToSessionSettingsCommand.NotifyCanExecuteChanged();
        NavigateToHardwareTestCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void NavigateToSessionSettings()
    {
        _navigationService.Navigate<SessionSettingsViewModel>();
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void NavigateToHardwareTest()
    {
        _navigationService.Navigate<HardwareTestViewModel>();
    }

    /// <summary>
    /// About is always reachable, whether a device is connected or not.
    /// </summary>
    [RelayCommand]
    private void NavigateToAbout()
    {
        _navigationService.Navigate<AboutViewModel>();
    }
}
