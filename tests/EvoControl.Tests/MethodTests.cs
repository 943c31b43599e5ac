using EvoControl.Measurement;
using EvoControl.Measurement.Scripting;
using EvoControl.Measurement.Scripting.Flushing;
using EvoControl.Properties;
using Olfactometer.Data;

namespace EvoControl.Tests;

/// <summary>
/// Each measurement method on the device stand-in (MethodRig): the script presents a short
/// dilution series, the seats answer as assessors with a given odour threshold would, and the
/// round that reaches the session holds their replies and the threshold the method computes.
/// </summary>
[Collection("Device")]
public sealed class MethodTests
{
    [Fact]
    public async Task YesNo_marks_each_step_a_sample_hit_blank_hit_or_miss_and_yields_the_ITEs()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.YesNo, 2, 1000, 0, 300, 100, 30);
        // seat 1 also says yes to the blank at its sample position
        rig.Answer = s => s.AtSample && (s.Seat == 0 ? s.Odour <= 300 : s.Odour is null or <= 100) ? (byte)1 : null;

        var round = await rig.Measure();

        Assert.Equal([1000, 0, 300, 100, 30], rig.Presented.SkipWhile(v => v != 1000).Take(5));
        Assert.Equal(["0,0 0,0 1,0 1,0 1,0", "0,0 2,0 0,0 1,0 1,0"], round!.Results.Select(r => r.Replies));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round.Results.Select(r => r.ITE!.Value), new Near());
        // as the EN 13725 screening reads them: seat 1 said yes to the one blank it was given
        var blanks = new BlankErrorOverview(round.Results[1].Replies, round.Series);
        Assert.Equal((1, 1, 0), (blanks.BlankHitCount, blanks.PresentedBlanks, blanks.ReferenceHitCount));
    }

    /// <summary>at a dual forced-choice presentation the odour reaches the sample seat on its right
    /// nose side (mask 0), the reference seat on its left (mask 1); reply 0 is "sure", 1 "unsure"</summary>
    private static byte? ForcedChoice(Sniff s, double threshold) =>
        s.Odour <= threshold ? (byte)(s.AtSample ? 0 : 1 << 2) : (byte)1;

    [Theory]
    [InlineData(MeasurementKey.DualForcedChoice, null)]
    [InlineData(MeasurementKey.DFCHedonic, "root.state=hedonic")]
    [InlineData(MeasurementKey.DFCIntensity, "root.state=intensity")]
    public async Task Forced_choice_finds_each_panelists_ITE_and_takes_the_rating_after_a_hit(MeasurementKey method, string? ratingPanel)
    {
        await using var rig = await MethodRig.Start(method, 2, 1000, 300, 100, 30);
        double[] thresholds = [300, 100];
        rig.Answer = s => ForcedChoice(s, thresholds[s.Seat]);
        rig.Prompted = (seat, property, _) => property == ratingPanel ? (byte)(5 + seat) : null;

        var round = await rig.Measure();

        Assert.Equal([1000, 300, 100, 30], rig.Presented.SkipWhile(v => v != 1000).Take(4));
        Assert.Equal([false, true, true, true], rig.Codes(0).Select(c => c == 6));
        Assert.Equal([false, false, true, true], rig.Codes(1).Select(c => c == 6));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round!.Results.Select(r => r.ITE!.Value), new Near());
        for (var p = 0; p < 2; p++)
        {
            Assert.All(rig.Analysis.CurrentRound[p].Where(r => r.ForcedChoiceCode == 6),
                r => Assert.Equal(ratingPanel == null ? null : 5 + p, r.IntHedonicReply));
        }
    }

    [Fact]
    public async Task Forced_choice_notes_a_missed_reply_on_the_seat_that_missed_it()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.DualForcedChoice, 2, 1000, 300);
        rig.Answer = s => s.Seat == 0 ? ForcedChoice(s, 1000) : null;

        await rig.Measure();

        Assert.All(rig.Codes(1), code => Assert.Equal(42, code));
        Assert.Contains($"header.text={Resources.MissedReplyNote}", rig.StandIn.Received(1));
        Assert.DoesNotContain($"header.text={Resources.MissedReplyNote}", rig.StandIn.Received(0));
    }

    /// <summary>after the third presentation of a pair the assessor names the presentation it got
    /// the odour at, with the reply kind Kind gives (0 sure, 1 unsure), or says "other" (kind 2) of
    /// the first when it detected none; once it pressed it has nothing more to say</summary>
    private static byte? Choose(Sniff s, Func<double, int?> kind)
    {
        if (s.Presentation != 2 || s.Smelled.Count == 0) return null;
        foreach (var (presentation, odour) in s.Smelled)
        {
            if (presentation >= 0 && kind(odour) is { } k) return (byte)(presentation << 2 | k);
        }
        return 2;
    }

    [Fact]
    public async Task Astm_presents_blank_sample_and_reference_to_each_pair_and_yields_the_ITEs()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.TFC, 2, 1000, 300, 100, 30);
        double[] thresholds = [300, 100];
        rig.Answer = s => Choose(s, odour => odour <= thresholds[s.Seat] ? 0 : null);

        var round = await rig.Measure();

        // each step: the blank, then the sample twice (sample seat, reference seat), in shuffled order
        Assert.Equal([1000, 300, 100, 30], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal([false, true, true, true], rig.Codes(0).Select(c => c == 6));
        Assert.Equal([false, false, true, true], rig.Codes(1).Select(c => c == 6));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round!.Results.Select(r => r.ITE!.Value), new Near());
    }

    [Fact]
    public async Task Astm_E679_runs_step_by_step_and_yields_detection_and_recognition_thresholds()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.Astme679, 2, 1000, 300, 100, 30);
        // seat 0 detects from 300 on and recognises from 100 on, seat 1 does both from 100 on
        double[] detects = [300, 100];
        rig.Answer = s => Choose(s, odour => odour <= 100 ? 0 : odour <= detects[s.Seat] ? 1 : null);

        var round = await rig.Measure();

        Assert.Equal([1000, 300, 100, 30], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal([[false, true, true, true], [false, false, true, true]],
            Enumerable.Range(0, 2).Select(p => rig.Codes(p).Select(c => c is 6 or 8)));
        Assert.Equal([[6, 8, 8], [8, 8]], Enumerable.Range(0, 2).Select(p => rig.Codes(p).Where(c => c > 5)));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round!.Results.Select(r => r.ITE!.Value), new Near());
        Assert.Equal([Math.Sqrt(300 * 100), Math.Sqrt(300 * 100)], round.Results.Select(r => r.RecognitionThreshold!.Value), new Near());
        Assert.Equal(Math.Sqrt(300 * 100), rig.Session.ResultsCurrentSample!.RecognitionThreshold!.Value, 6);
    }

    [Fact]
    public async Task Triangle_bag_runs_step_by_step_and_yields_the_log_boundary_of_each_panelist()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.TriangleBag, 2, 30, 100, 300);
        double[] thresholds = [100, 300];
        rig.Answer = s => Choose(s, odour => odour <= thresholds[s.Seat] ? 0 : null);

        var round = await rig.Measure();

        Assert.Equal([30, 100, 300], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal([[6, 6, 0], [6, 6, 6]], Enumerable.Range(0, 2).Select(p => rig.Codes(p).Select(c => c == 6 ? 6 : 0)));
        // seat 0: last hit 100, first miss 300; seat 1 never missed, so it has no boundary
        Assert.Equal(0.5 * (2 + Math.Log10(300)), round!.Results[0].ITE!.Value, 6);
        Assert.Null(round.Results[1].ITE);
    }

    [Fact]
    public async Task Korea_ES_09301_stops_when_one_panelist_is_left_and_yields_the_thresholds()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.Es09301, 2, 100, 100, 300, 1000);
        // the button is the number of the presentation with the odour; 3 names none of them.
        // Seat 1 misses the second bag.
        var answers = new int[2];
        rig.Answer = s =>
        {
            if (s.Presentation != 2 || s.Smelled.Count == 0) return null;
            var wrong = s.Seat == 1 && answers[1]++ == 1;
            return (byte)(wrong ? 3 : s.Smelled.Where(p => p.Key >= 0 && p.Value <= 300).Select(p => p.Key).DefaultIfEmpty(3).First());
        };

        var round = await rig.Measure();

        // at the second step only seat 0 is right, so the round ends there
        Assert.Equal([[1, 1, 0, 0], [1, 2, 0, 0]], Enumerable.Range(0, 2).Select(p => rig.Codes(p)));
        Assert.DoesNotContain(300, rig.Presented);
        // seat 0: both first bags right, nothing after: the last step; seat 1: right then wrong:
        // between the first step and the next lower dilution of the device (30)
        Assert.Equal([100, Math.Sqrt(100 * 30)], round!.Results.Select(r => r.ITE!.Value), new Near());
        Assert.Equal(Math.Sqrt(100 * Math.Sqrt(100 * 30)), rig.Session.ResultsCurrentSample!.MeanITE!.Value, 6);
    }

    [Theory]
    [InlineData(MeasurementKey.PausedForcedChoice)]
    [InlineData(MeasurementKey.PausedForcedChoiceLowFlow)]
    public async Task Paused_forced_choice_runs_step_by_step_and_yields_the_ITEs(MeasurementKey method)
    {
        await using var rig = await MethodRig.Start(method, 2, 1000, 300, 100, 30);
        double[] thresholds = [300, 100];
        // this script puts the odour on the sample seat's left side (mask 1) and the reference seat's right
        rig.Answer = s => s.Odour <= thresholds[s.Seat] ? (byte)(s.AtSample ? 1 << 2 : 0) : (byte)1;

        var round = await rig.Measure();

        Assert.Equal([1000, 300, 100, 30], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal([false, true, true, true], rig.Codes(0).Select(c => c == 6));
        Assert.Equal([false, false, true, true], rig.Codes(1).Select(c => c == 6));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round!.Results.Select(r => r.ITE!.Value), new Near());
    }

    [Theory]
    [InlineData(MeasurementKey.Intensity)]
    [InlineData(MeasurementKey.HedonicTone)]
    public async Task Classic_rating_takes_one_rating_a_step_from_each_panelist(MeasurementKey method)
    {
        await using var rig = await MethodRig.Start(method, 2, 300, 100);
        rig.Answer = s => s.AtSample && s.Odour is { } odour ? (byte)(odour <= 100 ? 5 + s.Seat : 2) : null;

        var round = await rig.Measure();

        Assert.Equal([300, 100], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal(["2,-1 5,-1", "2,-1 6,-1"], round!.Results.Select(r => r.Replies));
        Assert.All(round.Results, r => Assert.Null(r.ITE));
    }

    [Fact]
    public async Task Custom_quality_runs_step_by_step_and_takes_the_rating_asked_for()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.CustomQuality, 2, 300, 100);
        rig.Prompted = (seat, property, smelled) => property == $"header.text={Resources.PleaseMakeAChoice}"
            ? (byte)(smelled.Values.Last() <= 100 ? 3 + seat : 1)
            : null;

        var round = await rig.Measure();

        Assert.Equal([300, 100], rig.Presented.Where(v => v > 0).Distinct());
        Assert.Equal(["1,-1 3,-1", "1,-1 4,-1"], round!.Results.Select(r => r.Replies));
    }

    [Fact]
    public async Task Cancelling_a_run_stops_the_script_and_leaves_the_device_at_blank()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.DualForcedChoice, 2, 1000, 300, 100, 30);
        var script = rig.Session.SelectedMethod!.CreateScriptInstance(rig.Session, rig.Device, rig.Analysis);
        using var cancel = new CancellationTokenSource();
        var run = script.Run(cancel.Token);
        await MethodRig.Until(() => rig.Presented.Contains(1000));

        cancel.Cancel();

        Assert.True(await run.WaitAsync(TimeSpan.FromSeconds(2)));
        await MethodRig.Until(() => rig.PresentedDilution() == 0 && rig.StandIn.Pwm(3) == 40);
        Assert.DoesNotContain(300, rig.Presented);
    }

    [Fact]
    public async Task The_round_flush_blows_blank_air_through_both_cups_and_closes_the_valves_when_stopped()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.DualForcedChoice, 2, 1000);
        rig.Device.DilutionSystem.SetDilution(rig.Device.DilutionSystem.Dilutions[1]);
        var panelAt = rig.StandIn.Position(2);
        using var stop = new CancellationTokenSource();
        // as AnalysisViewModel.DoFlush sets it up after a round of a two-cup method
        var flush = new FlushingScript { Method = FlushMethod.SmallFlush, Olfactometer = rig.Device, NeedsExtraValve = true }.Run(stop.Token);

        await MethodRig.Until(() => rig.StandIn.Output(0) == 1 && rig.StandIn.Output(1) == 1 && rig.StandIn.Position(2) != panelAt);
        Assert.Equal(0, rig.PresentedDilution());
        stop.Cancel();
        Assert.True(await flush.WaitAsync(TimeSpan.FromSeconds(3)));

        // Run returns once its clean-up has closed them
        Assert.Equal((0, 0, 0), (rig.StandIn.Output(0), rig.StandIn.Output(1), rig.StandIn.Output(2)));
        await MethodRig.Until(() => rig.StandIn.Position(2) % 1200 == 0 && rig.PresentedDilution() == 0);

        // with the total flushing time DoFlush gives it, the flush ends by itself
        Assert.True(await new FlushingScript { Method = FlushMethod.SmallFlush, Olfactometer = rig.Device, TotalFlushingTime = 1000 }
            .Run(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(6)));
    }

    private sealed class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        public int GetHashCode(double d) => 0;
    }
}
