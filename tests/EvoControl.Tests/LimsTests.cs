/*
 * Runs WinoseStore against a WinoseServer on a free loopback port, with the client registered
 * through AddWinoseClient. InitializeAsync starts the server and points winose_url at it before
 * building the container and resolving the store. Each test then loads data or saves measurements
 * and reads them back. Round builds a round result with one identical SingleResult per panelist.
 * DisposeAsync disposes the container before the server.
 */
using System.Net;
using System.Net.Http;
using EvoControl.Measurement;
using EvoControl.Properties;
using EvoControl.Stores;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Data;
using WinoseStandIn;

namespace EvoControl.Tests;

/// <summary>
/// The LIMS jobs through WinoseStore and its named HttpClient "winose", against the LIMS stand-in
/// started in-process on a free loopback port (a fresh one, with no measurements, per test).
/// In the "Settings" collection, as every test that points winose_url at its own stand-in.
/// </summary>
[Collection("Settings")]
public class LimsTests : IAsyncLifetime
{
    private WinoseServer _server = null!;
    private ServiceProvider _services = null!;
    private WinoseStore _store = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and Url then carries the actual address.
        _server = await WinoseServer.StartAsync(0);
        // Set before the container is built, so the client registered below is created after the
        // URL points at this server.
        Settings.Default["winose_url"] = _server.Url;

        var services = new ServiceCollection();
        services.AddSingleton<WinoseStore>();
        services.AddWinoseClient();
        _services = services.BuildServiceProvider();
        _store = _services.GetRequiredService<WinoseStore>();
        // This is the password the server accepts; the last test overwrites it to provoke a 401.
        _store.Password = "winose";
    }

    public async Task DisposeAsync()
    {
        // The container goes first, releasing the store and its HTTP client before the server they
        // talk to stops.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Round n gets minute n in its start and finish times, and every panelist in it gets an ITE of
    /// 362 × n, so round 2 carries 724. The series string keeps its trailing space.
    /// </summary>
    private static RoundResult Round(int number, params long[] panelists) => new()
    {
        RoundNumber = number,
        IsIncluded = true,
        StartedAt = new DateTime(2026, 3, 2, 9, number, 0),
        FinishedAt = new DateTime(2026, 3, 2, 9, number, 50),
        Series = "2048 1024 512 256 ",
        Results = panelists.Select(p => new SingleResult { Panelist = new PanelistModel { Id = p }, ITE = 362.0 * number, Replies = "1,0 1,0 2,0 2,0" }).ToList()
    };

    [Fact]
    public async Task LoadPanelists_reads_the_panelists()
    {
        var panelists = await _store.LoadPanelists();

        // LoadPanelists returns the list and also keeps that same instance in Panelists.
        Assert.Same(panelists, _store.Panelists);
        Assert.Equal([1L, 2L, 3L, 4L], panelists.Select(p => p.Id));
        Assert.Equal(("Anna", "Berger", "AB", true), (panelists[0].FirstName, panelists[0].LastName, panelists[0].ShortHand, panelists[0].Qualified));
        Assert.False(panelists[2].Qualified);
    }

    [Fact]
    public async Task LoadSamples_reads_the_samples()
    {
        var samples = await _store.LoadSamples();

        Assert.Same(samples, _store.Samples);
        Assert.Equal([1L, 2L, 3L], samples.Select(s => s.Id));
        Assert.True(samples[0].IsReference);
        Assert.Equal((60000.0, "Cylinder 17"), (samples[0].Concentration, samples[0].ContainedIn));
        Assert.False(samples[2].IsReference);
        Assert.Equal(("Biofilter outlet", "Nalophan bag", 2.0), (samples[2].Name, samples[2].ContainedIn, samples[2].TotalDilution));
    }

    [Fact]
    public async Task LoadDevices_reads_the_devices_and_their_calibration()
    {
        var device = Assert.Single(await _store.LoadDevices());

        Assert.Equal("EVO-0001", device.Serial);
        Assert.Equal((1.2, 2.4), (device.Calibration.SingleMaskPressure, device.Calibration.DualMaskPressure));
        Assert.True(device.Calibration.ValidTo > new DateTime(2030, 1, 1));
        // ParseCalibration keys the single calibrations by ID, 1 to 8. The keys are sorted because
        // the test does not rely on the dictionary's order.
        var calibration = device.ParseCalibration();
        Assert.Equal(Enumerable.Range(1, 8), calibration.Keys.Order());
        Assert.Equal((32768.0, 16384.0, 45), (calibration[1].Value1, calibration[1].Value2, calibration[1].PWMOneMask));
        // ParseExtraCalibration returns a nullable result; this device carries a 3bag per-method
        // set of four values.
        Assert.Equal([10.0, 30.0, 100.0, 300.0], device.ParseExtraCalibration()!["3bag"].Select(c => c.Value));
    }

    [Fact]
    public async Task SaveMeasurement_posts_a_new_one_then_puts_it_and_posts_its_new_rounds()
    {
        var sample = (await _store.LoadSamples())[1];
        // Panelists are loaded so the store knows panelists 1 and 2 when LoadMeasurements links
        // results to them.
        await _store.LoadPanelists();
        await _store.SaveMeasurement(new MeasurementResult
        {
            Sample = sample.Id, UsedMethod = MeasurementKey.DualForcedChoice, PresentationTime = 2200, Olfactometer = 1,
            Calibration = 1, StandardIdentifier = 1, MeanITE = 362.0, Rounds = [Round(1, 1, 2)]
        });

        // The first save has no Id, so the measurement is created and comes back with Ids on
        // itself and its round.
        var saved = Assert.Single(await _store.LoadMeasurements(sample));
        Assert.NotNull(saved.Id);
        Assert.Equal((MeasurementKey.DualForcedChoice, 2200, 1L, 362.0), (saved.UsedMethod, saved.PresentationTime, saved.Olfactometer, saved.MeanITE));
        Assert.NotNull(Assert.Single(saved.Rounds).Id);

        // The same object is saved again, now with an Id and one new round. Its Rounds list still
        // holds two entries afterwards, not a duplicate.
        saved.Rounds.Add(Round(2, 1, 2));
        saved.Rounds[0].IsIncluded = false;
        saved.MeanITE = 724.0;
        await _store.SaveMeasurement(saved);
        Assert.Equal(2, saved.Rounds.Count);

        var resaved = Assert.Single(await _store.LoadMeasurements(sample));
        Assert.Equal((saved.Id, 724.0), (resaved.Id, resaved.MeanITE));
        Assert.Equal([1, 2], resaved.Rounds.Select(r => r.RoundNumber));
        Assert.Equal([false, true], resaved.Rounds.Select(r => r.IsIncluded));
        // Every round points back to the measurement and holds both panelists. The two round Ids
        // are distinct, so round 1 was updated rather than posted again.
        Assert.All(resaved.Rounds, r => Assert.Equal((saved.Id, 2), (r.Measurement, r.Results.Count)));
        Assert.Equal(2, resaved.Rounds.Select(r => r.Id).Distinct().Count());
        Assert.Equal(724.0, resaved.Rounds[1].Results[0].ITE);
    }

    [Fact]
    public async Task LoadMeasurements_links_known_panelists_and_drops_measurements_with_unknown_ones()
    {
        var sample = (await _store.LoadSamples())[2];
        var panelists = await _store.LoadPanelists();
        await _store.SaveMeasurement(new MeasurementResult { Sample = sample.Id, Comments = "known", Rounds = [Round(1, 2, 4)] });
        await _store.SaveMeasurement(new MeasurementResult { Sample = sample.Id, Comments = "unknown", Rounds = [Round(1, 2, 99)] });
        // Sample 1 differs from the loaded sample 3, so LoadMeasurements must filter it out.
        // Panelist 99 is not among the loaded panelists.
        await _store.SaveMeasurement(new MeasurementResult { Sample = 1, Comments = "other sample", Rounds = [Round(1, 2)] });

        var loaded = Assert.Single(await _store.LoadMeasurements(sample));

        Assert.Equal("known", loaded.Comments);
        // Loaded results are linked to the instances the store already holds: the sample and
        // panelists 2 and 4.
        Assert.Same(sample, loaded.SampleModel);
        Assert.Same(panelists[1], loaded.Rounds[0].Results[0].Panelist);
        Assert.Same(panelists[3], loaded.Rounds[0].Results[1].Panelist);
        Assert.Equal("1,0 1,0 2,0 2,0", loaded.Rounds[0].Results[1].Replies);
    }

    [Fact]
    public async Task A_wrong_password_fails_with_401_and_a_failed_save_keeps_the_new_rounds()
    {
        _store.Password = "wrong";

        // The 401 surfaces as an HttpRequestException with StatusCode set, not as an empty result.
        var load = await Assert.ThrowsAsync<HttpRequestException>(() => _store.LoadPanelists());
        Assert.Equal(HttpStatusCode.Unauthorized, load.StatusCode);

        // Id 1 and round 1's Id make this an update with one saved round and one new round. After
        // the failure, both rounds are still in the list, in order.
        var result = new MeasurementResult { Id = 1, Sample = 2, Rounds = [Round(1, 1), Round(2, 1)] };
        result.Rounds[0].Id = 1;
        var save = await Assert.ThrowsAsync<HttpRequestException>(() => _store.SaveMeasurement(result));
        Assert.Equal(HttpStatusCode.Unauthorized, save.StatusCode);
        Assert.Equal([1, 2], result.Rounds.Select(r => r.RoundNumber));
    }
}
