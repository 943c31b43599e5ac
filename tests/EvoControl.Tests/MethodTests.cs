using EvoControl.Measurement;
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
    public async Task YesNo_marks_each_step_and_screens_out_a_panelist_who_smells_the_blank()
    {
        await using var rig = await MethodRig.Start(MeasurementKey.YesNo, 2, 1000, 0, 300, 100, 30);
        // seat 1 also says yes to the blank at its sample position
        rig.Answer = s => s.AtSample && (s.Seat == 0 ? s.Odour <= 300 : s.Odour is null or <= 100) ? (byte)1 : null;

        var round = await rig.Measure();

        Assert.Equal([1000, 0, 300, 100, 30], rig.Presented.SkipWhile(v => v != 1000).Take(5));
        Assert.Equal(["0,0 0,0 1,0 1,0 1,0", "0,0 2,0 0,0 1,0 1,0"], round!.Results.Select(r => r.Replies));
        Assert.Equal([Math.Sqrt(1000 * 300), Math.Sqrt(300 * 100)], round.Results.Select(r => r.ITE!.Value), new Near());
        // EN 13725 screening: one blank hit of one presented blank puts seat 1 out
        Assert.Equal([true, false], round.Results.Select(r => r.Valid));
        Assert.Equal(1.2, round.Results[1].BlankErrorPercentage);
        Assert.Equal(Math.Sqrt(1000 * 300), rig.Session.ResultsCurrentSample!.MeanITE!.Value, 6);
    }

    /// <summary>at a forced-choice presentation the sample seat gets the odour on its right nose
    /// side (mask 0), the reference seat on its left (mask 1); reply 0 is "sure"</summary>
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
        rig.Prompted = (seat, property) => property == ratingPanel ? (byte)(5 + seat) : null;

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

    private sealed class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        public int GetHashCode(double d) => 0;
    }
}
