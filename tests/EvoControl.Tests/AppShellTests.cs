using System.Net;
using EvoControl.Discovery;
using EvoControl.Measurement.Standards;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Base;
using Olfactometer.Data;
using Stubs;
using WinoseStandIn;

namespace EvoControl.Tests;

/// <summary>
/// The tests on the device stand-in's fixed ports (50020-50022, 54321). They never run beside
/// another test (nor does any test of this project: Settings is one for the whole process).
/// </summary>
[CollectionDefinition("Device", DisableParallelization = true)]
public sealed class DeviceCollection;

/// <summary>
/// The main menu against the device stand-in and the LIMS stand-in, with the services registered as
/// App registers them.
/// </summary>
[Collection("Device")]
public sealed class AppShellTests : IAsyncLifetime
{
    /// <summary>
    /// Two seats with the same serial, so both belong to the device the tests connect.
    /// </summary>
    private readonly DeviceStandIn _standIn = new DeviceStandIn("EVO-0001", "EVO-0001").Start();
    private WinoseServer _lims = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _lims = await WinoseServer.StartAsync(0);
        Settings.Default["winose_url"] = _lims.Url;

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // Device and WinoseStore are singletons, so the menu and the test's assertions see the
        // same objects.
        services.AddSingleton<Device>();
        services.AddSingleton<WinoseStore>();
        services.AddSingleton<NavigationStore>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<VirtualSeatService>();
        // Transient, so each Menu call gets its own discovery and its own menu.
        services.AddTransient<EvoDiscover>();
        services.AddTransient<MainMenuViewModel>();
        services.AddSingleton<SessionViewModel>();
        services.AddTransient<DilutionSeriesViewModel>();
        services.AddTransient<SessionSettingsViewModel>();
        services.AddWinoseClient();
        _services = services.BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        _services.GetRequiredService<VirtualSeatService>().Deactivate();
        _services.GetRequiredService<Device>().Disconnect();
        await _services.DisposeAsync();
        await _lims.DisposeAsync();
        _standIn.Dispose();
    }

    private MainMenuViewModel Menu(string password)
    {
        var menu = _services.GetRequiredService<MainMenuViewModel>();
        // The descriptor file is looked up in the test output folder.
        menu.Discover.DescriptorFile = Path.Combine(AppContext.BaseDirectory, "descriptor.json");
        menu.Password = password;
        return menu;
    }

    private static Task Until(Func<bool> condition) => MethodRig.Until(condition);

    [Fact]
    public async Task The_main_menu_finds_connects_and_disconnects_the_device_with_its_LIMS_calibration()
    {
        var menu = Menu("winose");
        var device = _services.GetRequiredService<Device>();
        var found = new TaskCompletionSource();
        // Subscribed before the search starts, so a quick answer is not missed. TrySetResult
        // ignores any later results.
        menu.Discover.DevicesFound += (_, _) => found.TrySetResult();

        menu.SearchForDevicesCommand.Execute(null);
        // WaitAsync throws a TimeoutException when nothing is found within 5 seconds.
        await found.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // found on the panel bus, its record from the stand-in's descriptor
        var record = Assert.Single(menu.Discover.DiscoveredDevices);
        Assert.Same(record, menu.SelectedDevice);
        Assert.Equal(("EVO-0001", "127.0.0.1", 9), (record.Serial, record.Address, record.Dilutions.Count));

        await menu.ConnectCommand.ExecuteAsync(null);

        // The menu's message is the failure text, so a failed connect shows why it failed.
        Assert.True(menu.IsConnected, menu.Message.Message);
        Assert.True(device.Status);
        var lims = _services.GetRequiredService<WinoseStore>();
        Assert.Equal((4, 3, "EVO-0001"), (lims.Panelists.Count, lims.Samples.Count, device.ModelData.Serial));
        // the single-mask set of the LIMS calibration: blank and IDs 1..8, ID 1 at 32768 with PWM 45
        Assert.Equal(Enumerable.Range(0, 9), device.DilutionSystem.Dilutions.Select(d => d.ID));
        Assert.Equal((32768.0, 45), (device.DilutionSystem.Dilutions[1].Value, device.DilutionSystem.Dilutions[1].PWMValue));
        Assert.True(device.DilutionSystem.HasSetForMethod("3bag"));
        // InitEvoScript: both seats discovered and told the device size
        await Until(() => device.SeatAggregate.Seats.Count == 2);
        // Seat 1, the second of the two, also received the device size 6.
        await Until(() => _standIn.Received(1).Contains("root.deviceSize=6"));
        Assert.True(menu.NavigateToSessionSettingsCommand.CanExecute(null));
        // the virtual seats listen while the device is connected
        var virtualSeats = _services.GetRequiredService<VirtualSeatService>();
        // Activate is the last step of Connect, so the test waits until the service reports that
        // it is running.
        await Until(() => virtualSeats.IsRunning);

        menu.DisconnectCommand.Execute(null);

        // Disconnect changes the device, the virtual seats and the command states at once; only
        // the closing of the board connection is awaited.
        Assert.False(device.Status);
        Assert.False(virtualSeats.IsRunning);
        Assert.False(menu.NavigateToHardwareTestCommand.CanExecute(null));
        await Until(() => _standIn.BoardClients == 0);
    }

    [Fact]
    public async Task The_session_settings_page_offers_every_method_and_switches_the_device_to_its_dilution_set()
    {
        var menu = Menu("winose");
        var found = new TaskCompletionSource();
        menu.Discover.DevicesFound += (_, _) => found.TrySetResult();
        menu.SearchForDevicesCommand.Execute(null);
        await found.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await menu.ConnectCommand.ExecuteAsync(null);
        var dilutions = _services.GetRequiredService<Device>().DilutionSystem;
        // Id2 below reads the value and PWM of dilution 2 in the active set. Single throws if the
        // set lacks it or holds it twice.
        var page = _services.GetRequiredService<SessionSettingsViewModel>();
        (double, int) Id2() => dilutions.Dilutions.Where(d => d.ID == 2).Select(d => (d.Value, d.PWMValue)).Single();

        // The page lists every method the measurement standard knows, in the same order.
        Assert.Equal(MeasurementStandard.AvailableMethods, page.Methods);
        page.SelectedMethod = page.Methods.First(m => m.ScriptKey == MeasurementKey.YesNo);
        // Yes/no uses the single-mask values of dilution 2.
        Assert.Equal((16384.0, 50), Id2());
        // two cups: the dual-mask set (value2, pwmTwoMask)
        page.SelectedMethod = page.Methods.First(m => m.ScriptKey == MeasurementKey.DualForcedChoice);
        Assert.Equal((8192.0, 70), Id2());
        // "use single mask" ticked after choosing it: the check box reconfigures the methods, the set follows
        var singleMask = Settings.Default.dfc_single_mask;
        try
        {
            Settings.Default.dfc_single_mask = true;
            page.UpdateMethodsCommand.Execute(null);
            Assert.Equal((16384.0, 50), Id2());
        }
        finally
        {
            Settings.Default.dfc_single_mask = singleMask;
            page.UpdateMethodsCommand.Execute(null);
        }
        page.SelectedMethod = page.Methods.First(m => m.ScriptKey == MeasurementKey.TriangleBag);
        // The triangle bag method has its own five-entry set, blank included.
        Assert.Equal([0, 1, 2, 3, 4], dilutions.Dilutions.Select(d => d.ID));
        Assert.Equal((30.0, 20), Id2());
    }

    [Fact]
    public async Task A_wrong_LIMS_password_stops_the_connect_before_the_device()
    {
        var menu = Menu("wrong");
        // Set directly, without discovery, because the connect should stop before the device is
        // reached.
        menu.SelectedDevice = new DeviceRecord { Serial = "EVO-0001", Address = "127.0.0.1" };

        await menu.ConnectCommand.ExecuteAsync(null);

        Assert.Equal((Resources.LIMSPWWrong, true), (menu.Message.Message, menu.Message.IsError));
        Assert.False(menu.IsConnected);
        // No board connection was ever opened.
        Assert.Equal(0, _standIn.BoardClients);
    }
}
