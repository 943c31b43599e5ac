/*
 * Resolves the session set-up pages from a container registered like the app's, with a
 * WinoseServer on a free loopback port and an unconnected Device. Device, WinoseStore and
 * SessionViewModel are singletons, so every page resolved here writes into the same session the
 * tests read back through Get. The pages are transient and reached through Func factories. Tests
 * that change the static method definitions or Settings.Default restore them. DisposeAsync
 * restores apply_standard before disposing the container and then the server.
 */
using EvoControl.Measurement.Standards;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.ViewModels;
using EvoControl.ViewModels.DialogModels;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using WinoseStandIn;

namespace EvoControl.Tests;

/// <summary>
/// Session set-up and overview pages, resolved as App registers them, with the LIMS stand-in
/// (started in-process on a free loopback port) where the LIMS would be and an unconnected device.
/// </summary>
[Collection("Settings")]
public sealed class SessionSetupTests : IAsyncLifetime
{
    /// <summary>
    /// Captured at construction and written back in DisposeAsync, because the overview tests set
    /// apply_standard.
    /// </summary>
    private readonly bool _applyStandard = Settings.Default.apply_standard;
    private WinoseServer _server = null!;
    private ServiceProvider _services = null!;

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _server = await WinoseServer.StartAsync(0);
        // Set before the container is built, so the client registered below points at this server.
        Settings.Default["winose_url"] = _server.Url;
        var services = new ServiceCollection();
        services.AddSingleton<Device>();
        services.AddSingleton<WinoseStore>();
        services.AddSingleton<NavigationStore>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<SessionViewModel>();
        services.AddTransient<DilutionSeriesViewModel>();
        services.AddTransient<SessionSettingsViewModel>();
        // Pages that open other pages take a Func, so each call resolves a fresh transient
        // instance.
        services.AddSingleton<Func<SessionSettingsViewModel>>(s => () => s.GetRequiredService<SessionSettingsViewModel>());
        services.AddSingleton<SampleFilterSettings>();
        services.AddTransient<SampleSelectionViewModel>();
        services.AddSingleton<Func<SampleSelectionViewModel>>(s => () => s.GetRequiredService<SampleSelectionViewModel>());
        services.AddTransient<PanelistSelectionViewModel>();
        services.AddSingleton<Func<PanelistSelectionViewModel>>(s => () => s.GetRequiredService<PanelistSelectionViewModel>());
        services.AddSingleton<SessionOverviewViewModel>();
        services.AddWinoseClient();
        _services = services.BuildServiceProvider();
        // The store is a singleton, so setting the password once covers every page that loads from
        // the LIMS.
        Get<WinoseStore>().Password = "winose";
    }

    public async Task DisposeAsync()
    {
        Settings.Default.apply_standard = _applyStandard;
        await _services.DisposeAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public void Session_settings_offer_the_methods_the_device_supports_and_write_the_chosen_one_to_session_and_settings()
    {
        var device = Get<Device>();
        // One mask keeps the two-cup method out of the offered list.
        device.MetaData.MaskCount = 1;
        // Both settings are changed below and restored in finally.
        var (presentationYesNo, singleMask) = (Settings.Default.presentation_yn, Settings.Default.dfc_single_mask);
        try
        {
            var page = Get<SessionSettingsViewModel>();
            // an Evolution with one mask and panel port 2: no two-cup method, no ASTM E679 (port 4), no Korea (port 5)
            Assert.Equal([MeasurementKey.YesNo, MeasurementKey.Intensity, MeasurementKey.HedonicTone, MeasurementKey.TFC,
                MeasurementKey.CustomQuality, MeasurementKey.TriangleBag], page.Methods.Select(m => m.ScriptKey));

            Settings.Default.dfc_single_mask = true;
            // Allowing the dual forced choice on one mask takes effect only when
            // UpdateMethodsCommand rebuilds the list.
            page.UpdateMethodsCommand.Execute(null);
            Assert.Contains(page.Methods, m => m.ScriptKey == MeasurementKey.DualForcedChoice);

            page.SelectedMethod = page.Methods.First(m => m.ScriptKey == MeasurementKey.YesNo);
            // The page's properties go straight into the singleton session and into
            // Settings.Default.presentation_yn.
            page.PresentationTime = 2500;
            var session = Get<SessionViewModel>();
            Assert.Equal((MeasurementKey.YesNo, 2500), (session.SelectedMethod!.ScriptKey, session.PresentationTime));
            Assert.Equal(2500, Settings.Default.presentation_yn);
            Assert.True(page.NavigateToSampleSelectionCommand.CanExecute(null));
        }
        finally
        {
            // The method objects in MeasurementStandard.AvailableMethods are static and shared by
            // all tests. Their presentation time and device configuration are therefore reset
            // here.
            MeasurementStandard.AvailableMethods.First(m => m.ScriptKey == MeasurementKey.YesNo).PresentationTime = presentationYesNo;
            Settings.Default.dfc_single_mask = singleMask;
            MeasurementStandard.AvailableMethods.ForEach(m => m.ReconfigureForDevice(device.MetaData.Variant));
        }
    }

    [Fact]
    public async Task Sample_selection_puts_the_chosen_LIMS_samples_into_the_session()
    {
        var page = Get<SampleSelectionViewModel>();
        await page.LoadSamplesCommand.ExecuteAsync(null);
        // LoadSamplesCommand fills AvailableSamples with the three LIMS samples.
        Assert.Equal([1L, 2L, 3L], page.AvailableSamples.Select(s => s.Id));

        // The search text matches regardless of case and leaves samples 2 and 3.
        page.Filter.SearchText = "biofilter";
        Assert.Equal([2L, 3L], page.AvailableSamples.Select(s => s.Id));
        // The next page stays unreachable until a sample is chosen.
        Assert.False(page.NavigateToPanelSelectionCommand.CanExecute(null));
        // Adding sample 3 moves it out of AvailableSamples and makes it the session's current
        // sample.
        page.AddSampleCommand.Execute(page.AvailableSamples[1]);

        var session = Get<SessionViewModel>();
        Assert.Equal(("Biofilter outlet", 2.0), (session.CurrentSample!.Name, session.CurrentSample.TotalDilution));
        Assert.Equal([2L], page.AvailableSamples.Select(s => s.Id));
        Assert.True(page.NavigateToPanelSelectionCommand.CanExecute(null));
    }

    [Fact]
    public async Task Panelist_selection_seats_LIMS_panelists_and_a_seat_takes_one_panelist()
    {
        var page = Get<PanelistSelectionViewModel>();
        await page.LoadPanelistsCommand.ExecuteAsync(null);
        var panelists = page.AvailablePanelists;

        page.SelectedPanelist = panelists[0];
        // Seat 2 first gets panelists[0]. Assigning panelists[2] to it later displaces
        // panelists[0], clears their Seat and returns them to the available list.
        page.AssignToSeat(2);
        page.SelectedPanelist = panelists[1];
        page.AssignToSeat(0);
        page.SelectedPanelist = panelists[2];
        page.AssignToSeat(2);

        var session = Get<SessionViewModel>();
        Assert.Null(panelists[0].Seat);
        Assert.Equal([panelists[1], panelists[2]], session.Panel);
        Assert.Equal(new Dictionary<int, PanelistModel> { [0] = panelists[1], [2] = panelists[2] }, session.SeatMap);
        // Available now holds the unseated panelists: the displaced panelist 1 and panelist 4, who
        // was never seated.
        Assert.Equal([1L, 4L], page.AvailablePanelists.Select(p => p.Id));

        // Clearing seat 0 drops its panelist from the session panel, and one seated panelist still
        // allows navigation.
        page.ClearSeat(0);
        Assert.Equal([panelists[2]], session.Panel);
        Assert.True(page.NavigateToSessionOverviewCommand.CanExecute(null));
    }

    [Fact]
    public async Task Overview_excludes_a_round_and_a_panelist_and_the_result_is_saved_to_the_LIMS_as_shown()
    {
        Settings.Default.apply_standard = false;
        // Without the standard, no panelist is screened out, so the means below are plain
        // geometric means.
        var session = MeasurementStandardTests.NewSession(Get<Device>(), MeasurementKey.DualForcedChoice, [1600, 400, 100, 25, 6.25], 2);
        var overview = new SessionOverviewViewModel(session, _services);
        // ITEs 200 and 800, then 50 and 200
        session.AddRoundResults(MeasurementStandardTests.Replies(session, [1, 1, 6, 6, 6], [1, 6, 6, 6, 6]), DateTime.Now);
        session.AddRoundResults(MeasurementStandardTests.Replies(session, [1, 1, 1, 6, 6], [1, 1, 6, 6, 6]), DateTime.Now);
        var result = session.ResultsCurrentSample!;
        // The four ITEs 200, 800, 50 and 200 give (200·800·50·200)^(1/4) = 200.
        Assert.Equal(200, result.MeanITE!.Value, 6);

        // The argument is the round number. Dropping round 1 leaves 50 and 200, √(50·200) = 100;
        // dropping panelist 2 then leaves only 50.
        overview.ExcludeRoundCommand.Execute(1);
        Assert.Equal(100, result.MeanITE!.Value, 6);
        overview.ExcludePanelistCommand.Execute(2L);
        Assert.Equal(50, result.MeanITE!.Value, 6);

        var store = Get<WinoseStore>();
        await store.LoadPanelists();
        // Panelists are loaded first so LoadMeasurements can link the saved results to them.
        await store.SaveMeasurement(result);
        var saved = Assert.Single(await store.LoadMeasurements(session.CurrentSample!));
        Assert.Equal(50, saved.MeanITE!.Value, 6);
        // Both exclusions reach the LIMS: round 1 as not included, and panelist 2 in round 2 as
        // manually excluded.
        Assert.Equal([false, true], saved.Rounds.Select(r => r.IsIncluded));
        Assert.Equal([false, true], saved.Rounds[1].Results.Select(r => r.ManuallyExcluded));
    }

    [Fact]
    public void Excluding_a_panelist_during_panel_screening_keeps_the_screening()
    {
        Settings.Default.apply_standard = true;
        // ITEs 100, 100, 100, 100 and 1000: without panelist 1, dZ(1000) = 5.62 would drop panelist 5
        var session = MeasurementStandardTests.NewSession(Get<Device>(), MeasurementKey.DualForcedChoice, [2000, 500, 200, 50, 20], 5);
        session.AddRoundResults(MeasurementStandardTests.Replies(session,
            [1, 1, 1, 6, 6], [1, 1, 1, 6, 6], [1, 1, 1, 6, 6], [1, 1, 1, 6, 6], [1, 6, 6, 6, 6]), DateTime.Now);
        var overview = new SessionOverviewViewModel(session, _services) { IsPanelScreening = true };

        overview.ExcludePanelistCommand.Execute(1L);

        var results = session.ResultsCurrentSample!.Rounds[0].Results;
        // Panelist 5's 1000 stays valid, and the mean covers the remaining four: (100³·1000)^(1/4)
        // ≈ 177.8.
        Assert.True(results[4].Valid);
        Assert.Equal(Math.Pow(100 * 100 * 100 * 1000, 0.25), session.ResultsCurrentSample.MeanITE!.Value, 6);
    }
}

/// <summary>
/// The dilution series editor's random blanks.
/// </summary>
public sealed class SeriesEditorTests
{
    [Fact]
    public void Random_blanks_keep_the_first_and_last_step_and_never_sit_next_to_each_other()
    {
        var blank = new DilutionSetting { ID = 0 };
        // Steps 1 to 6 carry 2048 down to 64, halving at each step.
        var steps = Enumerable.Range(1, 6).Select(id => new DilutionSetting { ID = id, Value = 1 << (12 - id) }).ToList();

        // Up to two blanks are requested, and placed reports how many were inserted. The input
        // list keeps its six steps.
        var series = SeriesEditorViewModel.InsertRandomBlanksLimit(steps, blank, 2, out var placed);

        Assert.Equal(2, placed);
        Assert.Equal(6, steps.Count);
        Assert.Equal(steps, series.Where(s => !s.IsBlank));
        Assert.False(series[0].IsBlank || series[^1].IsBlank);
        // Pairs each entry with the next one to check that no two blanks are adjacent.
        Assert.DoesNotContain(series.Zip(series.Skip(1)), pair => pair.First.IsBlank && pair.Second.IsBlank);

        // three steps have room for one blank only
        SeriesEditorViewModel.InsertRandomBlanksLimit(steps.Take(3).ToList(), blank, 2, out placed);
        Assert.Equal(1, placed);
    }
}
