/*
 * Evaluates olfactometry measurement rounds in three ways. It checks a dilution series against a
 * chosen method before a run. It turns each panelist's responses in a round into a SingleResult
 * with an individual threshold estimate (ITE). It then recomputes sample-wide values over all
 * rounds. ITEsForRound builds one RoundResult per round and hands each panelist to TryGetITE,
 * HandleTriangleBag or HandleKoreanES09301 depending on the method. UpdateMeasurementWideResults
 * is the recompute step that TogglePanelist and TogglePanelScreening call after changing flags; it
 * rewrites Valid, DeltaZ and BlankErrorPercentage on the stored SingleResult objects in place and
 * sets MeanITE, RecognitionThreshold and CompliantResult on the MeasurementResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using Serilog;
using EvoControl.Utils;
using Olfactometer.Motors;

namespace EvoControl.Measurement.Standards;

public static class MeasurementStandard
{
    /// <summary>
    /// Logger tagged with this class as its source context, shared by all the static methods here.
    /// </summary>
    public static readonly ILogger Logger = Log.ForContext(typeof(MeasurementStandard));
    public const int Identifier = 1;

    /// <summary>
    /// Lookup table for UpdateMeasurementWideResults, which picks the first entry whose ScriptKey
    /// matches the result's UsedMethod; a key not listed here makes that method return without
    /// changing anything. Each entry is built with a different key.
    /// </summary>
    public static List<MethodConfigBase> AvailableMethods { get; } =
    [
        new YesNoMethod(MeasurementKey.YesNo),
        new ForcedChoiceMethod(MeasurementKey.DualForcedChoice),
        new DFCHedonicMethod(MeasurementKey.DFCHedonic),
        new DFCIntensityMethod(MeasurementKey.DFCIntensity),
        new ClassicIntensityMethod(MeasurementKey.Intensity),
        new ClassicHedonicMethod(MeasurementKey.HedonicTone),
        new AstmMethod(MeasurementKey.TFC),
        new CustomQualityMethod(MeasurementKey.CustomQuality),
        new PausedForcedChoiceMethod(MeasurementKey.PausedForcedChoice),
        new PausedForcedChoiceLowFlowMethod(MeasurementKey.PausedForcedChoiceLowFlow),
        new TriangleBagMethod(MeasurementKey.TriangleBag),
        new AstmE679(MeasurementKey.Astme679),
        new KoreaES09301Method(MeasurementKey.Es09301)
    ];

    /// <summary>
    /// Returns null when the series is usable for the method, otherwise a user-facing message. The
    /// checks run in a fixed order and the first failing one wins: blanks in a forced-choice
    /// variant, the CustomQuality shortcut, a missing blank for YesNo, unequal values for the
    /// triangle bag boundary variant, then fewer than three non-blank steps. Example: a YesNo
    /// series of one blank and two samples passes the blank check but fails the length check.
    /// </summary>
    public static string? CheckDilutionSeries(IList<DilutionSetting> dilSeries, MethodConfigBase method)
    {
        // A single blank step anywhere in the series counts; its position does not matter.
        var hasBlanks = dilSeries.FirstOrDefault(x => x.IsBlank) is not null;

        if (method.IsForcedChoiceVariant && hasBlanks)
            return string.Format(Properties.Resources.BlanksInSeriesMessage, method);

        // An all-blank CustomQuality series is not short-circuited and goes on to the length check
        // below, which it fails.
        var checkForActualSample = method.ScriptKey is MeasurementKey.CustomQuality;

        // This method only needs one non-blank step. When it has it, the later checks,
        // including the minimum length, are skipped.
        if (checkForActualSample && dilSeries.Any(x => !x.IsBlank))
            return null;

        if (method.ScriptKey == MeasurementKey.YesNo && !hasBlanks)
            return string.Format(Properties.Resources.MissingBlankPresentation, method);

        // In the boundary variant every step must carry the same dilution value; an empty series
        // also fails here because it has zero distinct values.
        if (method.ScriptKey == MeasurementKey.TriangleBag && Properties.Settings.Default.triangle_bag_boundary_variant
            && dilSeries.Select(d => d.Value).Distinct().Count() != 1)
            return Properties.Resources.TriangularBagBoundarySeries;

        // Blanks do not count toward the minimum of three.
        return dilSeries.Count(x => !x.IsBlank) < 3 ? string.Format(Properties.Resources.MinimalDilutionSeriesLength, 3) : null;
    }

    /// <summary>
    /// Scans responses, which the caller sorts by descending dilution, for a code-8 response after
    /// which no code below 8 appears, and returns the geometric mean of its dilution and that of
    /// the step before it. Example: codes 6, 8, 7, 8, 8 at dilutions 64, 32, 16, 8, 4: the 8 at
    /// position 1 is followed by a 7, so the scan resumes, and the 8 at position 3 qualifies,
    /// giving sqrt(8 * 16) ≈ 11.3. Without an ITE it returns null.
    /// </summary>
    private static double? TryGetRecognitionThreshold(List<SingleResponse> responses, double? ite)
    {
        if (ite is null) return null;
        var index = 0;

        do
        {
            index = responses.FindIndex(index, x => x.ForcedChoiceCode == 8);
            // An 8 in the first position has no earlier step to pair with, and that ends the whole
            // search, just as finding no further 8 does.
            if (index <= 0) return null;

            // Searches from the 8 onward for any code below 8: a 6 or 7, or a miss. If none
            // follows, the step before the 8 and the 8 itself bound the recognition threshold.
            var idxOfLowerCode = responses.FindIndex(index, x => x.ForcedChoiceCode < 8);
            if (idxOfLowerCode < 0)
                // no lower code follows the 8, it is a recognition threhsold
                return Math.Sqrt(responses[index].Dilution!.Value * responses[index - 1].Dilution!.Value);
            // Otherwise the search goes on with the next 8 after this one.
        } while (++index < responses.Count);

        return null;
    }

    /// <summary>
    /// Recomputes the sample-wide results with the given screening flag; with no results for the
    /// current sample there is nothing to recompute.
    /// </summary>
    internal static void TogglePanelScreening(bool isPanelScreening, MeasurementResult? resultsCurrentSample)
    {
        if (resultsCurrentSample is null) return;
        UpdateMeasurementWideResults(resultsCurrentSample, isPanelScreening);
    }

    // calculates ITE for a successive array of responses, given a two-argument and a hit-predicate.
    // looks for [repititions}-many consecutive hits.
    // given a null-starting series returns null
    public static double? TryGetITE(List<SingleResponse> resp, Predicate<SingleResponse> hitPred,
        int successiveHits = 2)
    {
        // we have an issue where this doesn't account for a session with only blanks, but which caused no panelist miss
        // that issue is handled in the SC with a threshold of 2 marking them as unqualified (which doesn't yet exist as a status here)

        var idxLastMiss = resp.FindIndex(x => x.ReplyCodeSample == ReplyCode.SampleMiss);
        var successiveHitCount = 0;
        // Despite its name, idxLastMiss holds the first miss here, and quick mode moves it forward
        // to each later non-hit. Without any miss there is no ITE in either mode.
        if (idxLastMiss < 0) return null;
        // Slow mode only looks at the tail after the final miss: every response there must be a
        // hit, and there must be at least successiveHits of them. Example with dilutions 1000,
        // 500, 250, 125 as miss, hit, miss, hit: the tail holds one hit, so with the default of 2
        // there is no ITE.
        if (!Properties.Settings.Default.use_quick_ite)
        {
            // slow ITE, if there is a series of hits, from the last known marked miss
            var lastMiss = resp.FindLastIndex(x => x.ReplyCodeSample == ReplyCode.SampleMiss);
            // A miss in the last position leaves an empty tail, so no ITE.
            if (lastMiss >= 0 && lastMiss < resp.Count - 1)
            {
                var hitRange = resp.Skip(lastMiss + 1);
                // The ITE is the geometric mean of the miss and the first hit after it, e.g.
                // sqrt(1000 * 500) ≈ 707.1.
                if (hitRange.All(x => hitPred(x)) && hitRange.Count() >= successiveHits)
                    return Math.Sqrt(resp[lastMiss].Dilution!.Value * resp[lastMiss + 1].Dilution!.Value);
            }

            return null;
        }

        // quick ITE, checks if the next [successiveHitCount]-many responses are hits.
        // if the first is not, it starts again, with the second as starting pint
        for (var idx = idxLastMiss + 1; idx < resp.Count; ++idx)
        {
            // Quick mode: any response that fails hitPred, not only a marked miss, restarts the
            // count and becomes the new lower bound. Example: miss 1000, hit 500, miss 250, hit
            // 125, hit 64 counts 1, resets at 250, then counts 2 hits, so the ITE is sqrt(250 *
            // 125) ≈ 176.8.
            if (hitPred(resp[idx]))
            {
                successiveHitCount++;
                if (successiveHitCount >= successiveHits)
                    return Math.Sqrt(resp[idxLastMiss].Dilution!.Value * resp[idxLastMiss + 1].Dilution!.Value);
            }
            else
            {
                successiveHitCount = 0;
                idxLastMiss = idx;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the RoundResult for one round. currentRound holds one response list per panelist,
    /// matched by index to session.Panel, so both must be in the same order and currentRound must
    /// not be longer than the panel. Each panelist gets exactly one SingleResult, and the round is
    /// marked included whatever its contents.
    /// </summary>
    public static RoundResult ITEsForRound(SessionViewModel session, List<List<SingleResponse>> currentRound,
        Device device)
    {
        var result = new RoundResult { Series = EvoExtensions.SerializeToString(session.Series.Steps) };

        // iterate once over the panelists and their responses for the current round
        for (var panIndex = 0; panIndex < currentRound.Count; panIndex++)
        {
            var panelistResult = new SingleResult { Panelist = session.Panel[panIndex] };
            // Steps with no sample reply, no hedonic reply and no blank reply were never answered.
            // They are left out of the stored replies and of what the method-specific handlers
            // see.
            var allPresentedSteps = currentRound[panIndex]
                .Where(steps => !(steps.ReplyCodeSample == ReplyCode.Nothing &&
                                  steps.IntHedonicReply is null && steps.ReplyCodeBlank == ReplyCode.Nothing))
                .ToList();
            panelistResult.Replies = SingleResponseSerialization.SerializeToString(allPresentedSteps,
                session.SelectedMethod.ScriptKey);

            // A single MissedReply invalidates the panelist for this round before any
            // method-specific evaluation.
            if (allPresentedSteps.Any(x => x.ReplyCodeSample is ReplyCode.MissedReply))
            {
                panelistResult.Valid = false;
                panelistResult.ITE = null;
                result.Results.Add(panelistResult);
            }
            else if (session.SelectedMethod.ScriptKey == MeasurementKey.TriangleBag)
            {
                HandleTriangleBag(panelistResult, allPresentedSteps, result);
            }
            else if (session.SelectedMethod.ScriptKey == MeasurementKey.Es09301)
            {
                HandleKoreanES09301(panelistResult, allPresentedSteps, device, result);
            }
            else if (!session.SelectedMethod.IsThresholdEstimator)
            {
                // Methods that do not estimate thresholds keep the replies and are valid without
                // an ITE.
                panelistResult.Valid = true;
                result.Results.Add(panelistResult);
            }
            else
            {
                // The threshold path reads from the full round rather than from allPresentedSteps.
                // It keeps non-blank steps that have a sample reply and orders them from highest
                // to lowest dilution value, which TryGetITE and TryGetRecognitionThreshold expect.
                var sampleSteps = currentRound[panIndex]
                    .Where(steps => steps is { Dilution.IsBlank: false, ReplyCodeSample: not ReplyCode.Nothing })
                    .OrderByDescending(steps => steps.Dilution.Value)
                    .ToList();

                // before we had the EU method, all indecisive and BAC steps were to be ignored, which had their non-ignorance
                // caused problems down the line, as we did not filter out the resulting responses anymore.
                // they are now accounted for in this method.

                var ite = TryGetITE(sampleSteps, x => x.ReplyCodeSample == ReplyCode.SampleHit);
                panelistResult.ITE = ite;
                panelistResult.Valid = ite.HasValue;
                if (session.SelectedMethod.ScriptKey == MeasurementKey.Astme679)
                {
                    // A missing current sample compares as null, not false, so no recognition
                    // threshold is computed then; reference samples are skipped too.
                    if (session.CurrentSample?.IsReference == false)
                        panelistResult.RecognitionThreshold = TryGetRecognitionThreshold(sampleSteps, panelistResult.ITE);
                }

                // A manual exclusion set for this panelist in any earlier round of the sample
                // carries over to the new result and makes it invalid, so excluded panelists stay
                // excluded as rounds are added.
                if (session.ResultsCurrentSample is not null)
                {
                    var roundResults = session
                        .ResultsCurrentSample
                        .Rounds
                        .SelectMany(rounds => rounds.Results, (rounds, singleRes) => new { rounds, singleRes })
                        .Where(b => b.singleRes.Panelist.Id == panelistResult.Panelist.Id)
                        .Select(b => b.singleRes);

                    panelistResult.ManuallyExcluded = roundResults.Any(x => x.ManuallyExcluded);
                    if (panelistResult.ManuallyExcluded) panelistResult.Valid = false;
                }

                result.Results.Add(panelistResult);
            }
        }

        result.IsIncluded = true;

        return result;
    }

    /// <summary>
    /// Judges the first two presented steps. Both incorrect gives no ITE. One correct and one
    /// incorrect gives the geometric mean of step 0 and the next lower non-blank dilution on the
    /// device. Both correct gives the dilution just before the first later error, or the last step
    /// if there is none. Any other pair, such as one involving Indecisive, assigns neither Valid
    /// nor ITE. The result is added in every case.
    /// </summary>
    private static void HandleKoreanES09301(SingleResult panelistResult, List<SingleResponse> allPresentedSteps,
        Device device, RoundResult result)
    {
        // Fewer than two steps cannot be judged.
        if (allPresentedSteps.Count < 2)
        {
            panelistResult.Valid = false;
            panelistResult.ITE = null;
            result.Results.Add(panelistResult);
            return;
        }

        if (allPresentedSteps[0].BagIdentification == BagIdentification.Incorrect &&
            allPresentedSteps[1].BagIdentification == BagIdentification.Incorrect)
        {
            panelistResult.Valid = false;
            panelistResult.ITE = null;
        }
        else if (allPresentedSteps[0].BagIdentification != allPresentedSteps[1].BagIdentification &&
                 allPresentedSteps[0].BagIdentification != BagIdentification.Indecisive &&
                 allPresentedSteps[1].BagIdentification != BagIdentification.Indecisive)
        {
            // grab the next lowest series iteration from the device// match bag identification to correct selection;
            var dilutionStepTaken = device.DilutionSystem.Dilutions
                .Where(v => !v.IsBlank)
                .OrderByDescending(v => v.Value)
                .FirstOrDefault(v => v.Value < allPresentedSteps[0].Dilution!.Value);

            // Example: step 0 at 100 with device dilutions 300, 100, 30 and 10 picks 30, giving
            // sqrt(30 * 100) ≈ 54.8. If step 0 already holds the lowest non-blank value, there is
            // no step below it and the panelist is invalid.
            if (dilutionStepTaken is not null)
            {
                panelistResult.Valid = true;
                panelistResult.ITE = Math.Sqrt(dilutionStepTaken.Value * allPresentedSteps[0].Dilution!.Value);
            }
            else
            {
                panelistResult.Valid = false;
                panelistResult.ITE = null;
            }
        }
        else if (allPresentedSteps[0].BagIdentification == BagIdentification.Correct &&
                 allPresentedSteps[1].BagIdentification == BagIdentification.Correct &&
                 allPresentedSteps.Count >= 2)
        {
            panelistResult.Valid = true;
            // Errors are searched from index 2 on, so an error at index 2 yields step 1's
            // dilution. Example: Correct, Correct, Correct, Incorrect at 100, 50, 25, 12 gives an
            // ITE of 25.
            var firstError = allPresentedSteps.FindIndex(2, step =>
                step.BagIdentification is BagIdentification.Incorrect or BagIdentification.Indecisive);

            if (firstError != -1)
                panelistResult.ITE = allPresentedSteps[firstError - 1].Dilution!.Value;
            else
                panelistResult.ITE = allPresentedSteps.Last().Dilution!.Value;
        }

        result.Results.Add(panelistResult);
    }

    /// <summary>
    /// Outside the boundary variant the ITE is a log10 value. It is the mean of the logs of the hit
    /// with the highest dilution value and the nearest miss above it, which is the log of their
    /// geometric mean. Example: a hit at 100 and a miss at 1000 give 0.5 * (2 + 3) = 2.5.
    /// UpdateTriangularBagMethodGlobal later averages these and multiplies by 10.
    /// </summary>
    private static void HandleTriangleBag(SingleResult panelistResult, List<SingleResponse> allPresentedSteps,
        RoundResult result)
    {
        // In the boundary variant per-panelist values are not used; the sample value comes from
        // the round MI values in UpdateTriangularBagMethodGlobal.
        if (Properties.Settings.Default.triangle_bag_boundary_variant)
        {
            panelistResult.ITE = null;
            panelistResult.Valid = true;
        }
        else
        {
            // With no hit at all, the comparison against a null dilution below is false, so no
            // miss is picked and the result is invalid.
            var lowestCorrectStep = allPresentedSteps
                .Where(step => step.ReplyCodeSample == ReplyCode.SampleHit)
                .OrderByDescending(step => step.Dilution.Value)
                .FirstOrDefault();

            // the miss next to the lowest correct step, on its more dilute side
            var highestIncorrectStep = allPresentedSteps
                .Where(step => step.ReplyCodeSample == ReplyCode.SampleMiss && step.Dilution.Value > lowestCorrectStep?.Dilution.Value)
                .OrderBy(step => step.Dilution.Value)
                .FirstOrDefault();

            // if both are not-null and the correctness goes from incorrect->correct going higher in the series //
            if (lowestCorrectStep is not null && highestIncorrectStep is not null &&
                lowestCorrectStep.Dilution.Value < highestIncorrectStep.Dilution.Value)
            {
                panelistResult.ITE =
                    0.5 * (Math.Log10(lowestCorrectStep.Dilution.Value) +
                           Math.Log10(highestIncorrectStep.Dilution.Value));
                panelistResult.Valid = true;
            }
            else
            {
                panelistResult.ITE = null;
                panelistResult.Valid = false;
            }
        }

        result.Results.Add(panelistResult);
    }

    // team results are not committable in the last round
    // all panelists have to be qualified for their respective test series
    // all panelists in the test series have to have an equal amount of ITE values

    private static bool Z_ITE_Pan(List<SingleResult> iteList)
    {
        // A team result needs at least 8 ITEs, only qualified panelists, at least 4 distinct
        // panelists and the same number of ITEs per panelist. Example: four panelists with two
        // ITEs each pass; the same eight ITEs split 3, 2, 2, 1 fail the evenness check.
        var numOfIteValuesPresented = iteList.Count;
        // there is a valid ITE list
        if (iteList.Count >= 8)
        {
            var perPanelistGroupCount = iteList.GroupBy(x => x.Panelist).ToList();

            // The qualification check runs before the panel-size check, so its log message is the
            // one written when both fail.
            if (iteList.Any(x => !x.Panelist.Qualified))
            {
                Logger.Information("non qualified panelist participated, no team result.");
                return false;
            }

            if (perPanelistGroupCount.Count < 4)
            {
                Logger.Information("Not enough panel member for team result ({Count})", perPanelistGroupCount.Count);
                return false;
            }

            Logger.Information("enough panel member for team results ({Count})", perPanelistGroupCount.Count);

            if (perPanelistGroupCount.Select(x => x.Count()).Distinct().Count() != 1)
            {
                Logger.Information("Uneven ITE distribution, no team ITE");
                return false;
            }

            Logger.Information("Report Team ITE, yay!");
            return true;
        }

        // enough ITE's for a successful team session have not been acquired yet.
        Logger.Information("Not enough ITEs for team result ({ITECount})", numOfIteValuesPresented);
        return false;
    }

    /// <summary>
    /// Flips manual exclusion for one panelist across every round, included or not. If any of their
    /// results is already excluded, all of them are re-included; otherwise all are excluded.
    /// Triangle bag measurements ignore the toggle. The sample-wide values are then recomputed
    /// outside screening mode.
    /// </summary>
    public static void TogglePanelist(MeasurementResult resultsSoFar, long id)
    {
        if (resultsSoFar.UsedMethod == MeasurementKey.TriangleBag) return;
        // find all single results in all rounds that have the affected panel member.

        var affectedResults = resultsSoFar.Rounds.SelectMany(rounds => rounds.Results, (rounds, singleRes) => new { rounds, singleRes })
            .Where(b => b.singleRes.Panelist.Id == id)
            .Select(b => b.singleRes).ToList();

        Logger.Information("Excluding panel member id {Id}, affecting {SingleResultsCount} single results", id,
            affectedResults.Count);
        var anyExcluded = affectedResults.Any(x => x.ManuallyExcluded);
        foreach (var affectedResult in affectedResults)
            affectedResult.ManuallyExcluded = !anyExcluded;

        UpdateMeasurementWideResults(resultsSoFar, false);
    }

    /// <summary>
    /// Sets MeanITE for triangle bag measurements in one of two ways, chosen by the
    /// boundary-variant setting.
    /// </summary>
    private static void UpdateTriangularBagMethodGlobal(MeasurementResult resultsSoFar)
    {
        if (!Properties.Settings.Default.triangle_bag_boundary_variant)
        {
            // Source variant: only valid results with an ITE from included rounds are pooled.
            var resultsFromAllIncludedRounds =
                resultsSoFar.Rounds.Where(round => round.IsIncluded)
                    .SelectMany(round => round.Results.Where(sr => sr.Valid && sr.ITE.HasValue)).ToList();

            // With n included rounds the pool must hold more than 2n results. The n lowest and n
            // highest ITEs are then dropped, and the rest are averaged and multiplied by 10.
            // Example: 3 rounds and 8 ITEs keep the middle 2. With 2n or fewer results, MeanITE is
            // cleared.
            var amountOfValidRounds = resultsSoFar.Rounds.Count(round => round.IsIncluded);

            // follow the ODOR INDEX calculation, ignoring double double amounts of total repetitions // 
            if (resultsFromAllIncludedRounds.Count > amountOfValidRounds * 2)
            {
                var oldResultCount = resultsFromAllIncludedRounds.Count;
                Logger.Information(
                    "Triangle Bag Odor Index from source variant, available results before dropping: {ResultCount}, included rounds: {IncludedRoundCount}",
                    oldResultCount,
                    amountOfValidRounds);

                resultsFromAllIncludedRounds =
                    resultsFromAllIncludedRounds.OrderBy(r => r.ITE).Skip(amountOfValidRounds)
                        .Take(oldResultCount - amountOfValidRounds * 2).ToList();

                resultsSoFar.MeanITE =
                    10 * resultsFromAllIncludedRounds.Where(r => r.ITE.HasValue).Average(r => r.ITE.Value);

                return;
            }

            resultsSoFar.MeanITE = null;
            return;
        }

        // Boundary variant: each included round gets an MI value, the mean score over all
        // deserialized responses of all panelists, where code 4 scores 0.33, code 6 scores 1 and
        // anything else scores 0. Excluded rounds get 0.
        try
        {
            resultsSoFar.MeanITE = null;

            // compute the mean of all test sequences
            foreach (var round in resultsSoFar.Rounds.Where(r => !r.IsIncluded))
                round.MiValue = 0;

            foreach (var round in resultsSoFar.Rounds.Where(round => round.IsIncluded))
            {
                var results = round.Results
                    .SelectMany(singleResult => 
                        SingleResponseSerialization.DeserializeToSingleResponseList(singleResult.Replies, resultsSoFar.UsedMethod)).ToList();

                // A round with no responses keeps whatever MiValue it already had.
                if (results.Count > 0)
                    round.MiValue = results.Select(d =>
                    {
                        return d.ForcedChoiceCode switch
                        {
                            4 => 0.33,
                            6 => 1,
                            _ => 0
                        };
                    }).Sum() / results.Count;
            }

            // Each included round is placed by the first value of its stored series, and the
            // rounds are sorted ascending by that step.
            var flipPoint = resultsSoFar.Rounds.Where(r => r.IsIncluded).Select(r => new { Mi = r.MiValue, Step = SeriesFromString(r.Series).First()})
                .OrderBy(r => r.Step).ToList();

            for (var i = 0; i < flipPoint.Count - 1; i++)
            {
                var currMI = flipPoint[i].Mi;
                var nextMi = flipPoint[i + 1].Mi;

                // The first adjacent pair where MI crosses 0.58 from above (strictly between 0.58
                // and 1) to at most 0.58 is interpolated on a log10 scale. Example: step 100 with
                // MI 0.8 and step 1000 with MI 0.4 give exp = 0.22 / 0.4 * 1 = 0.55 and MeanITE =
                // 100 * 10^0.55 ≈ 354.8. Without such a pair MeanITE stays null.
                if (currMI is < 1 and > 0.58 && nextMi <= 0.58)
                {
                    var exp = (currMI - 0.58) / (currMI - nextMi) * Math.Log10(flipPoint[i + 1].Step / flipPoint[i].Step);
                    resultsSoFar.MeanITE = flipPoint[i].Step * Math.Pow(10, exp);

                    Logger.Information(
                        $"found odor index at indices {i}/{i + 1} with value {resultsSoFar.MeanITE}, " +
                        $" m1 = {currMI}, m2={nextMi}, step_1 = {flipPoint[i].Step}, step_2 = {flipPoint[i + 1].Step}");
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // A failure in deserializing replies or parsing a series ends up here. MeanITE then
            // stays null, while MI values set before the failure are kept.
            Logger.Warning(e, "deserialization failed {Message}", e.Message);
        }
    }

    // series is in the format dSTEP dSTEP dSTEP dSTEP //
    private static List<double> SeriesFromString(string series) =>
        series.Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(dilutionStep => double.Parse(dilutionStep.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)).ToList();

    /// <summary>
    /// Recomputes every sample-wide value from the stored round results and rewrites per-result
    /// flags in place. Korea and triangle bag measurements have their own paths, and other methods
    /// that are not threshold estimators are left untouched. For threshold methods, results are
    /// reset and panelists are dropped for EU and manual exclusion. Non-strict mode then averages
    /// directly, while strict mode adds the YesNo blank check, the delta-Z loop and the team
    /// compliance check.
    /// </summary>
    public static void UpdateMeasurementWideResults(MeasurementResult resultsSoFar, bool isPanelScreening = false)
    {
        if (resultsSoFar is null) return;

        var strictMode = resultsSoFar.UsesStrictMode;

        var method = AvailableMethods.FirstOrDefault(x => x.ScriptKey == resultsSoFar.UsedMethod);
        switch (method)
        {
            case KoreaES09301Method:
                // Korea: validity is re-derived for results in all rounds, but only included
                // rounds feed the geometric mean.
                foreach (var singleResult in resultsSoFar.Rounds.SelectMany(r => r.Results))
                    singleResult.Valid = singleResult?.ITE is not null && singleResult.ManuallyExcluded == false;
                resultsSoFar.MeanITE = GetGeometricMean(resultsSoFar.Rounds.Where(round => round.IsIncluded)
                    .SelectMany(round => round.Results).Where(sr => sr.HasValidValue).Select(sr => sr.ITE!.Value)
                    .ToList());
                return;
            case TriangleBagMethod:
                UpdateTriangularBagMethodGlobal(resultsSoFar);
                return;
        }

        if (method is not { IsThresholdEstimator: true })
            return;

        // These are the results of rounds that are NOT included. They are reset
        // so that leftover screening flags do not persist.
        var excludedRoundResults = resultsSoFar.Rounds.Where(round => !round.IsIncluded).SelectMany(round => round.Results)
            .ToList();

        foreach (var singleResult in excludedRoundResults)
        {
            singleResult.DeltaZ = null;
            singleResult.Valid = singleResult.ITE is not null;
            singleResult.BlankErrorPercentage = 0;
        }

        // general settings for per-sample stuff
        var sampleDidPresentResults = resultsSoFar.Rounds.Where(round => round.IsIncluded).SelectMany(round => round
                .Results)
            .Where(results => results.ITE is not null).ToList();

        // Every included result with an ITE starts valid again, which undoes earlier screening
        // before the exclusions below are reapplied.
        foreach (var singleResult in sampleDidPresentResults)
        {
            singleResult.Valid = true;
            singleResult.DeltaZ = null;
            singleResult.BlankErrorPercentage = 0;
        }

        // excluded by EU if all steps were automatic thresholds. results need to be combined with e.g. panelist and that round, so that for each panelist
        // only the valid results are dropped.
        Logger.Information("Starting out with {Count} ITEs that have a value", sampleDidPresentResults.Count);
        // A panelist whose serialized replies contain the substring "42" in any included round
        // loses all their ITEs for this sample, not only the one from that round.
        var excludedEU = resultsSoFar.Rounds.Where(round => round.IsIncluded)
            .SelectMany(round => round.Results
                , (rounds, singleRes) => new { rounds, singleRes })
            .Where(b => b.singleRes.Replies.Contains("42")).Select(b => b.singleRes.Panelist)
            .ToList();

        foreach (var singleResult in sampleDidPresentResults)
        {
            singleResult.Valid = !excludedEU.Contains(singleResult.Panelist);
            if (singleResult is { Valid: true, ManuallyExcluded: true })
                singleResult.Valid = false;
        }

        sampleDidPresentResults =
            sampleDidPresentResults.Where(x => x.Valid).ToList();

        // Non-strict mode skips blank screening and delta-Z and never reports a compliant result.
        if (!strictMode)
        {
            resultsSoFar.MeanITE = GetGeometricMean(sampleDidPresentResults.Where(x => x.ITE.HasValue).Select(x => x.ITE!.Value)
                .ToList());
            if (resultsSoFar.UsedMethod == MeasurementKey.Astme679 && resultsSoFar.SampleModel is { IsReference: false })
            {
                var rts = sampleDidPresentResults.Where(x => x.Valid && x.RecognitionThreshold is not null)
                    .Select(x => x.RecognitionThreshold!.Value).ToList();
                resultsSoFar.RecognitionThreshold = GetGeometricMean(rts);
            }


            resultsSoFar.CompliantResult = false;
            return;
        }

        // Strict mode starts from fresh blank statistics on each recompute.
        resultsSoFar.BlankAndReferenceStats.Clear();
        var blankStatsByPanelist = new Dictionary<long, BlankErrorOverview>();

        var panelistsWithTooManyReferenceHits = new List<PanelistModel>();

        if (resultsSoFar.UsedMethod == MeasurementKey.YesNo)
        {
            // only take the presented results of the current sample

            foreach (var roundResult in resultsSoFar.Rounds.Where(r => r.IsIncluded))
            {
                // Statistics are summed per panelist Id over all included rounds with
                // BlankErrorOverview's + operator, so each panelist ends up with one overview in
                // BlankAndReferenceStats.
                foreach (var singleResult in roundResult.Results.Where(sr => sr.Valid))
                {
                    var blankErrorOverview =
                        new BlankErrorOverview(singleResult.Replies, roundResult.Series)
                        {
                            Panelist = singleResult.Panelist
                        };

                    // With the reference air setting, more than one reference hit in a single
                    // round disqualifies the panelist.
                    if (Properties.Settings.Default.vdi_reference_air)
                    {
                        if (blankErrorOverview.ReferenceHitCount > 1 && !panelistsWithTooManyReferenceHits.Contains(singleResult.Panelist))
                            panelistsWithTooManyReferenceHits.Add(singleResult.Panelist);
                    }

                    // we want to have an overview of all testing rounds of all panelists, so we must accumulate, even over samples
                    if (!blankStatsByPanelist.TryAdd(singleResult.Panelist.Id, blankErrorOverview))
                        blankStatsByPanelist[singleResult.Panelist.Id] += blankErrorOverview;
                }
            }

            // compute the threshold for blank response errors
            var tooManyBlankHitsByPanelist = blankStatsByPanelist
                .ToDictionary(stats => stats.Key, stats => stats.Value.BlankHitCount / (double)stats.Value.PresentedBlanks > 0.2);

            // A panelist fails when blank hits exceed 20% of presented blanks over all their
            // rounds, e.g. 3 of 10 fails and 2 of 10 passes. The dictionary lookup needs an entry
            // for every remaining panelist, which the loop above creates from the same valid
            // results of included rounds.
            foreach (var iteResult in sampleDidPresentResults)
            {
                if (tooManyBlankHitsByPanelist[iteResult.Panelist.Id])
                {
                    iteResult.Valid = false;
                    iteResult.BlankErrorPercentage = 1.2;
                }
                else if (panelistsWithTooManyReferenceHits.Contains(iteResult.Panelist))
                {
                    iteResult.Valid = false;
                }
                else
                {
                    iteResult.Valid = true;
                }

                iteResult.DeltaZ = null;
            }

            resultsSoFar.BlankAndReferenceStats = blankStatsByPanelist.Values.ToList();
        }

        // Screening mode skips the delta-Z loop, and below it also forces CompliantResult to
        // false.
        if (!isPanelScreening)
            sampleDidPresentResults = ApplyDZ(sampleDidPresentResults.Where(x => x.Valid && x.ITE.HasValue).ToList());

        // Recognition thresholds are averaged only over results that survived the checks above.
        if (resultsSoFar is { UsedMethod: MeasurementKey.Astme679, SampleModel: not null and { IsReference: false } })
        {
            var rts = sampleDidPresentResults.Where(x => x.Valid && x.RecognitionThreshold is not null)
                .Select(x => x.RecognitionThreshold!.Value).ToList();
            resultsSoFar.RecognitionThreshold = GetGeometricMean(rts);
        }

        Logger.Information("{Count} ITEs left after retrospective screening", sampleDidPresentResults.Count);
        // more sophisticated filtering can be done here.
        resultsSoFar.MeanITE =
            GetGeometricMean(sampleDidPresentResults.Where(x => x.HasValidValue).Select(x => x.ITE!.Value).ToList());
        // The team result needs Z_ITE_Pan's conditions to hold on the surviving ITEs and needs
        // screening to be off.
        resultsSoFar.CompliantResult = Z_ITE_Pan(sampleDidPresentResults.Where(x => x.HasValidValue).ToList()) &&
                                       !isPanelScreening;
    }

    /// <summary>
    /// Geometric mean taken as the product of all values raised to 1/n; an empty list gives null.
    /// Example: 100 and 400 give sqrt(40000) = 200.
    /// </summary>
    private static double? GetGeometricMean(List<double> values)
    {
        return values.Count > 0 ? Math.Pow(values.Aggregate((running, next) => running * next), 1.0 / values.Count) : null;
    }

    /// <summary>
    /// Repeatedly removes the panelist with the largest |DeltaZ| above 5, recomputing the geometric
    /// mean on each pass, until all remaining values are within 5 or the list is empty. Removed
    /// panelists have Valid set to false on the shared SingleResult objects, and the returned list
    /// holds only those kept.
    /// </summary>
    private static List<SingleResult> ApplyDZ(List<SingleResult> iteList)
    {
        // Input with any null, invalid or ITE-less entry is returned unchanged and gets no DeltaZ.
        if (!iteList.All(x => x is not null && x.Valid && x.ITE.HasValue))
        {
            Logger.Warning("invalid ITE list passed to delta Z evaluation");
            return iteList;
        }

        bool again;
        do
        {
            var iteListCount = iteList.Count;
            again = false;

            if (iteListCount == 0)
            {
                Logger.Information("dZ evaluation ran out of ITEs, stopping");
                break;
            }

            var Z_ITE = GetGeometricMean(iteList.Select(x => x.ITE!.Value).ToList());

            Logger.Information("Starting dZ Evaluation with {ValidCount} ITEs, Z_ITE is {ZITE}", iteListCount, Z_ITE);

            foreach (var iteEntry in iteList)
            {
                // DeltaZ is ITE divided by the mean at or above the mean, and the negated mean
                // divided by ITE below it, so its magnitude is never below 1. Example: ITEs 100,
                // 100, 100 and 10000 give a mean of about 316.2; the 10000 gets 31.6 and each 100
                // gets -3.16.
                if (iteEntry.ITE!.Value >= Z_ITE)
                    iteEntry.DeltaZ = Z_ITE != null ? iteEntry.ITE!.Value / Z_ITE : null;
                else
                    iteEntry.DeltaZ = Z_ITE != null ? -Z_ITE / iteEntry.ITE!.Value : null;
            }

            // every dZ element must be >= 1 >= -1, so we take the first one which will violate most. no particular reason
            var panelistDzFail = iteList.OrderByDescending(x => Math.Abs(x.DeltaZ!.Value)).First();

            // Only the single worst entry is judged per pass. Removing it removes all of that
            // panelist's entries, and the next pass recomputes the mean without them. In the
            // example the 10000 panelist goes, and the next pass gives 1 for everyone.
            if (Math.Abs(panelistDzFail.DeltaZ!.Value) > 5)
            {
                again = true;
                Logger.Information("exclude {PanelistDzFail} for dz violation {DeltaZ}", panelistDzFail.Panelist,
                    panelistDzFail.DeltaZ.Value);

                foreach (var panelistITE in iteList.Where(x => x.Panelist.Id == panelistDzFail.Panelist.Id))
                    panelistITE.Valid = false;

                iteList = iteList.Where(x => x.Valid).ToList();
            }
        } while (again);

        // all delta z values are fine OR we ran out of ITE's (no result will succeed then)
        return iteList;
    }
}
