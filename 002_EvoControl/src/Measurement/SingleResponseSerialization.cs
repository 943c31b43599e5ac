/*
 * Converts SingleResponse sequences to and from a space-separated string of "first,second" integer
 * pairs, where the method key decides what each slot means. Writing stops at the first response
 * that has no reply for its method. Reading turns every pair into a new SingleResponse, and
 * malformed input yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Olfactometer.Data;
using Serilog;

namespace EvoControl.Measurement;

public static class SingleResponseSerialization
{
    /// <summary>
    /// Creates a string from the list of responses.
    /// YesNo: "sr_code,br_code"
    /// EIS: "intensity, -1"
    /// Tfc: "fc_code, h_value"
    /// </summary>
    public static string SerializeToString(
        this IEnumerable<SingleResponse> replyList, MeasurementKey scriptKey)
    {
        // Each pair is appended with a trailing space, which the final Trim removes. For example,
        // two YesNo responses give "1,0 0,1".
        var resultString = "";

        foreach (var single in replyList)
        {
            switch (scriptKey)
            {
                case MeasurementKey.Intensity or MeasurementKey.HedonicTone or MeasurementKey.CustomQuality:
                {
                    // "no valid intensity/hedonic found
                    if (single.IntHedonicReply == null)
                        return resultString.Trim();

                    // These methods have no second value, so -1 fills the slot. The first null
                    // reply ends the whole string, and later responses are dropped.
                    resultString += $"{single.IntHedonicReply},{-1} ";
                    break;
                }
                case MeasurementKey.Es09301:
                {
                    // The ForcedChoiceCode setter always assigns a non-None sample code, so this
                    // check stops only at responses whose code was never set.
                    if (single.ReplyCodeSample == ReplyCode.None)
                        return resultString.Trim();

                    resultString += $"{single.ForcedChoiceCode},-1 ";
                    break;
                }
                case MeasurementKey.DualForcedChoice or MeasurementKey.TFC or MeasurementKey.DFCHedonic
                    or MeasurementKey.DFCIntensity or MeasurementKey.PausedForcedChoice or MeasurementKey.TriangleBag
                    or MeasurementKey.PausedForcedChoiceLowFlow or MeasurementKey.Astme679:
                {
                    // "unknown replycode"
                    if (single.ReplyCodeSample == ReplyCode.None)
                        return resultString.Trim();

                    // A missing intensity or hedonic answer is written as -1, which the reader
                    // treats as absent. For example, code 7 without a hedonic answer gives "7,-1".
                    resultString += $"{single.ForcedChoiceCode},{single.IntHedonicReply ?? -1} ";
                    break;
                }
                case MeasurementKey.YesNo:
                {
                    // The sample slot is 1 for SampleHit, 2 for BlankHit and 0 otherwise. The
                    // blank slot is 1 only for BlankHit.
                    var scriptedSample = single.ReplyCodeSample switch
                    {
                        ReplyCode.SampleHit => 1,
                        ReplyCode.BlankHit => 2,
                        _ => 0
                    };

                    var scriptedBlank = single.ReplyCodeBlank == ReplyCode.BlankHit ? 1 : 0;
                    resultString += $"{scriptedSample},{scriptedBlank} ";
                    break;
                }
                // This is logged once per response, adds nothing, and can leave the result empty.
                default:
                    Log.Warning("Request to serialize unknown method {MeasurementKey}", scriptKey);
                    break;
            }
        }

        return resultString.Trim();
    }


    /// <summary>
    /// Forms an object that unifies both response types.
    /// "5 ... 8 9 ..,2 ...3" -> "&lt;HMValue,SMValue&gt; &lt;HMValue,SMValue&gt;"
    /// </summary>
    public static List<SingleResponse> DeserializeToSingleResponseList(this string serialized, MeasurementKey scriptKey)
    {
        try
        {
            var entries = new List<SingleResponse>();
            var individualValues = serialized.Split(' ')
                .Where(x => x.Trim().Length > 0).Select(x => x.Trim()).ToList();

            foreach (var individualValue in individualValues)
            {
                var splitReply = individualValue.Split(',');
                // Each piece needs at least two comma parts that parse as integers. Otherwise the
                // catch below discards the whole list.
                var hedonicMeasurementValue = Convert.ToInt32(splitReply[0]);
                var smellMeasurementValue = Convert.ToInt32(splitReply[1]);
                var entry = new SingleResponse(scriptKey);

                switch (scriptKey)
                {
                    case MeasurementKey.Intensity or MeasurementKey.HedonicTone or MeasurementKey.CustomQuality:
                        entry.IntHedonicReply = hedonicMeasurementValue;
                        break;

                    case MeasurementKey.DualForcedChoice or MeasurementKey.TFC or MeasurementKey.DFCHedonic
                        or MeasurementKey.DFCIntensity or MeasurementKey.PausedForcedChoice or MeasurementKey.TriangleBag
                        or MeasurementKey.PausedForcedChoiceLowFlow or MeasurementKey.Astme679 or MeasurementKey.Es09301:
                        entry.ForcedChoiceCode = hedonicMeasurementValue;
                        // Negative values, such as the -1 filler, leave IntHedonicReply null.
                        // Setting ForcedChoiceCode also derives ReplyCodeSample; for example, 6
                        // becomes SampleHit.
                        if (smellMeasurementValue >= 0)
                            entry.IntHedonicReply = smellMeasurementValue;
                        break;

                    case MeasurementKey.YesNo:
                        entry.ReplyCodeSample = hedonicMeasurementValue switch
                        {
                            1 => ReplyCode.SampleHit,
                            2 => ReplyCode.BlankHit,
                            _ => ReplyCode.None
                        };
                        // Any nonzero value becomes BlankHit, so the written 1 reads back the
                        // same.
                        entry.ReplyCodeBlank = smellMeasurementValue == 0 ? ReplyCode.None : ReplyCode.BlankHit;
                        break;
                }

                entries.Add(entry);
            }

            return entries;
        }
        catch (Exception exp)
        {
            // Entries parsed before the failure are not returned, only the empty list.
            Log.Error("Failed to deserialize reply string {ExpMessage}", exp.Message);
            return [];
        }
    }
}
