/*
 * Computes per-panelist thresholds and session results from made-up reply rows. The rows are fed
 * through SessionViewModel.AddRoundResults, and the results are read from ResultsCurrentSample.
 * NewSession builds a session with the method, series, seated panelists and one sample. Replies
 * turns code rows into SingleResponse lists tied to the session's series steps. Round combines the
 * two with the apply_standard setting and a total dilution of 3. The helpers are internal because
 * SessionSetupTests reuses them, and Dispose restores apply_standard, which Round overwrites on
 * every call.
 */
using EvoControl.Measurement;
using EvoControl.Measurement.Standards;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Newtonsoft.Json;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;

namespace EvoControl.Tests;

/// <summary>
/// Round results through SessionViewModel.AddRoundResults and MeasurementStandard, on replies
/// made up here. Each row of codes is one panelist's forced-choice codes along the series (0 = not
/// presented).
/// </summary>
[Collection("Settings")]
public class MeasurementStandardTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class for each test, so this value is captured per test and written
    /// back in Dispose.
    /// </summary>
    private readonly bool _applyStandard = Settings.Default.apply_standard;

    public void Dispose() => Settings.Default.apply_standard = _applyStandard;

    internal static SessionViewModel NewSession(Device device, MeasurementKey key, double[] series, int panelists,
        bool reference = false, double totalDilution = 1)
    {
        // The method comes from the static MeasurementStandard.AvailableMethods list by script
        // key, and First throws if the key is absent.
        var session = new SessionViewModel(device, new DilutionSeriesViewModel(device))
        {
            SelectedMethod = MeasurementStandard.AvailableMethods.First(m => m.ScriptKey == key),
            PresentationTime = 2000
        };
        // Series IDs start at 1, so none uses the blank's ID 0. Panelist p sits at seat p - 1.
        session.Series.FromCollection(series.Select((v, i) => new DilutionSetting { ID = i + 1, Value = v }));
        for (var p = 1; p <= panelists; p++)
            session.Panel.Add(new PanelistModel { Id = p, Seat = p - 1, Qualified = true, LastName = $"P{p}" });
        // Only Cylinder marks a reference sample here: a reference sample gets one, and other
        // samples get none.
        session.Samples.Add(new SampleModel { Id = 5, Name = "S", TotalDilution = totalDilution, Cylinder = reference ? "C" : null });
        return session;
    }

    internal static List<List<SingleResponse>> Replies(SessionViewModel session, params int[][] codes) =>
        codes.Select(row => row.Select((code, step) =>
        {
            // A row shorter than the series produces responses for its first steps only. The step
            // index selects the matching dilution.
            var response = new SingleResponse(session.SelectedMethod!.ScriptKey) { Dilution = session.Series[step] };
            // A zero leaves ForcedChoiceCode at its default instead of storing 0.
            if (code != 0) response.ForcedChoiceCode = code;
            return response;
        }).ToList()).ToList();

    private static MeasurementResult Round(MeasurementKey key, double[] series, bool strict, params int[][] codes)
    {
        Settings.Default.apply_standard = strict;
        var session = NewSession(new Device(), key, series, codes.Length, totalDilution: 3);
        session.AddRoundResults(Replies(session, codes), DateTime.Now.AddMinutes(-1));
        return session.ResultsCurrentSample!;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_panelists_threshold_lies_between_the_last_miss_and_the_hits_below_it(bool quickIte)
    {
        // Both ITE paths must give the same threshold. The finally block sets use_quick_ite back
        // to false whatever happens.
        Settings.Default["use_quick_ite"] = quickIte;
        try
        {
            // misses at 2048, 1024 and 256; hits at 512, 128 and 64
            var result = Round(MeasurementKey.DualForcedChoice, [2048, 1024, 512, 256, 128, 64], false, [1, 1, 6, 1, 6, 6]);

            var single = Assert.Single(result.Rounds.Single().Results);
            // The threshold is the geometric mean of the last miss and the step after it:
            // √(256·128) ≈ 181.02.
            Assert.Equal(Math.Sqrt(256 * 128), single.ITE!.Value, 6);
            Assert.True(single.Valid);
            // Replies writes each step as its code followed by ,-1, in series order.
            Assert.Equal("1,-1 1,-1 6,-1 1,-1 6,-1 6,-1", single.Replies);
        }
        finally
        {
            Settings.Default["use_quick_ite"] = false;
        }
    }

    [Fact]
    public void Without_the_standard_the_odour_concentration_is_the_mean_ITE_times_the_total_dilution()
    {
        // ITEs 200 and 800: geometric mean 400, sample diluted 3 times
        var result = Round(MeasurementKey.DualForcedChoice, [1600, 400, 100, 25], false, [1, 1, 6, 6], [1, 6, 6, 6]);

        // Panelist 1 misses down to 400 and then hits at 100, giving √(400·100) = 200. Panelist 2
        // misses only at 1600, giving √(1600·400) = 800.
        Assert.Equal([200.0, 800.0], result.Rounds[0].Results.Select(r => Math.Round(r.ITE!.Value, 6)));
        Assert.Equal(400, result.MeanITE!.Value, 6);
        Assert.Equal(1200, result.Result!.Value, 6);
        // Without apply_standard, the result is not marked compliant.
        Assert.False(result.CompliantResult);
    }

    [Fact]
    public void EN13725_screening_removes_the_panelist_whose_delta_z_exceeds_5()
    {
        // ITEs 100, 100, 100 and 1000: Z = 177.8 and dZ(1000) = 5.62
        var result = Round(MeasurementKey.DualForcedChoice, [2000, 500, 200, 50, 20], true,
            [1, 1, 1, 6, 6], [1, 1, 1, 6, 6], [1, 1, 1, 6, 6], [1, 6, 6, 6, 6]);

        var results = result.Rounds[0].Results;
        // The fourth row misses only at 2000, so its ITE is √(2000·500) = 1000. The other rows
        // give √(200·50) = 100.
        Assert.Equal(1000, results[3].ITE!.Value, 6);
        Assert.False(results[3].Valid);
        Assert.All(results.Take(3), r => Assert.True(r.Valid));
        // The mean covers the three valid panelists only; multiplied by the total dilution of 3,
        // it gives 300.
        Assert.Equal(100, result.MeanITE!.Value, 6);
        Assert.Equal(300, result.Result!.Value, 6);
        // A strict run stamps the result with the standard's identifier.
        Assert.Equal(MeasurementStandard.Identifier, result.StandardIdentifier);
    }

    [Fact]
    public void A_non_reference_sample_gets_recognition_thresholds_from_the_last_sure_recognition()
    {
        // ASTM E679 codes: 8 = recognised; a code below 8 after an 8 (a miss, or a 6 or 7: detected
        // without recognition) makes a later 8 the threshold
        var result = Round(MeasurementKey.Astme679, [2048, 1024, 512, 256, 128], false, [1, 8, 5, 8, 8], [1, 8, 7, 6, 8]);

        var results = result.Rounds[0].Results;
        // Row one has an 8 at 1024, then a 5, then 8s from 256 on, so its threshold is √(512·256)
        // ≈ 362.0. In row two, the 7 and the 6 push the threshold to the 8 at 128: √(256·128) ≈
        // 181.0.
        Assert.Equal(Math.Sqrt(512 * 256), results[0].RecognitionThreshold!.Value, 6);
        Assert.Equal(Math.Sqrt(256 * 128), results[1].RecognitionThreshold!.Value, 6);
        // The sample's recognition threshold is the geometric mean of the two:
        // (512·256·256·128)^(1/4) = 256.
        Assert.Equal(256, result.RecognitionThreshold!.Value, 6);
    }

    [Fact]
    public void Triangle_bag_thresholds_are_log_means_and_the_odour_index_drops_the_outer_results()
    {
        // per panelist: the last right bag and the wrong one after it, e.g. 100 and 1000 give 2.5
        var result = Round(MeasurementKey.TriangleBag, [10, 100, 1000, 10000], false,
            [6, 6, 1, 0], [6, 6, 6, 1], [6, 1, 0, 0]);

        // Row two turns from right to wrong at 1000 and 10000, giving (3 + 4)/2 = 3.5. Row three
        // turns at 10 and 100, giving (1 + 2)/2 = 1.5. A 0 just ends the row early.
        Assert.Equal([2.5, 3.5, 1.5], result.Rounds[0].Results.Select(r => Math.Round(r.ITE!.Value, 6)));
        // one round: one result dropped at each end, 10 x the remaining mean
        Assert.Equal(25, result.MeanITE!.Value, 6);
    }

    [Fact]
    public void Triangle_bag_threshold_lies_at_the_boundary_next_to_the_lowest_correct_bag()
    {
        // right at 1024 and 2048, wrong beyond; a chance hit at 4096 above a miss; never wrong
        var results = Round(MeasurementKey.TriangleBag, [1024, 2048, 4096, 8192], false,
            [6, 6, 1, 1], [6, 1, 6, 1], [6, 6, 6, 6]).Rounds[0].Results;

        // The boundary follows the last right bag, so the chance hit at 4096 counts. Row two
        // therefore lies between 4096 and 8192, not between 1024 and 2048.
        Assert.Equal(0.5 * (Math.Log10(2048) + Math.Log10(4096)), results[0].ITE!.Value, 6);
        Assert.Equal(0.5 * (Math.Log10(4096) + Math.Log10(8192)), results[1].ITE!.Value, 6);
        // A panelist who is never wrong has no boundary, so the ITE is null and the result is
        // invalid.
        Assert.Equal((null, false), (results[2].ITE, results[2].Valid));
    }

    [Fact]
    public void Korea_ES09301_threshold_is_the_step_before_the_first_wrong_bag_after_two_right_ones()
    {
        // codes 1 = right bag, 2 = wrong bag
        var result = Round(MeasurementKey.Es09301, [10, 30, 100, 300, 1000], false,
            [1, 1, 1, 2, 0], [1, 1, 1, 1, 1], [2, 2, 1, 1, 1], [1]);

        var results = result.Rounds[0].Results;
        // In row one, the first 2 comes at 300 after right answers at 10, 30 and 100, so the ITE
        // is 100. Row two is always right and takes the last step, 1000.
        Assert.Equal(100, results[0].ITE);
        Assert.Equal(1000, results[1].ITE);
        // Row three starts with two wrong bags, and row four stops after one step; both are
        // invalid. The mean is therefore √(100·1000) ≈ 316.2, over rows one and two only.
        Assert.False(results[2].Valid);
        Assert.False(results[3].Valid);
        Assert.Equal(Math.Sqrt(100 * 1000), result.MeanITE!.Value, 6);
    }

    [Theory]
    [InlineData(6, ReplyCode.SampleHit, BagIdentification.Indecisive)]
    [InlineData(42, ReplyCode.MissedReply, BagIdentification.Indecisive)]
    [InlineData(1, ReplyCode.SampleMiss, BagIdentification.Correct)]
    [InlineData(2, ReplyCode.SampleMiss, BagIdentification.Incorrect)]
    public void A_forced_choice_code_gives_the_reply_code_and_bag_identification(int code, ReplyCode reply, BagIdentification bag)
    {
        // No script key is given, so the code alone decides the reply code and the bag
        // identification.
        var response = new SingleResponse { ForcedChoiceCode = code };

        Assert.Equal((reply, bag), (response.ReplyCodeSample, response.BagIdentification));
    }

    [Fact]
    public void A_round_result_is_sent_in_the_LIMS_json_names_and_its_replies_read_back()
    {
        // The 42 is a missed reply, and this single panelist's result is serialised as not valid.
        var result = Round(MeasurementKey.DualForcedChoice, [800, 200, 100, 50], false, [1, 42, 6, 6]);

        var json = JsonConvert.SerializeObject(result);
        // Fields use the LIMS snake_case names, and the method goes out as its number: 2 for
        // DualForcedChoice.
        Assert.Contains("\"used_method\":2", json);
        Assert.Contains("\"series\":\"800 200 100 50 \"", json);
        Assert.Contains("\"panelist\":1", json);
        Assert.Contains("\"replies\":\"1,-1 42,-1 6,-1 6,-1\"", json);
        Assert.Contains("\"valid\":false", json);

        var round = JsonConvert.DeserializeObject<MeasurementResult>(json)!.Rounds.Single();
        Assert.Equal((1, 1L, true), (round.RoundNumber, round.Results[0].Panelist.Id, round.IsIncluded));
        // Replies come back as a plain string, and the method key is needed to rebuild the
        // responses from it.
        var replies = round.Results[0].Replies!.DeserializeToSingleResponseList(MeasurementKey.DualForcedChoice);
        Assert.Equal([ReplyCode.SampleMiss, ReplyCode.MissedReply, ReplyCode.SampleHit, ReplyCode.SampleHit],
            replies.Select(r => r.ReplyCodeSample));
    }
}
