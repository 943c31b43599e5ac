/*
 * Tallies blank-air errors from a space-separated series of steps and a space-separated list of
 * comma-separated reply tuples. Leading blank steps are left out of both the presented-blank count
 * and the hit counts. Results can be added with +, which keeps the left operand's panelist.
 */
using System.Linq;
using EvoControl.Measurement.Standards;
using Olfactometer.Data;

namespace EvoControl.Measurement;

public class BlankErrorOverview
{
    /// <summary>
    /// Only the + operator uses this, filling the counts through its object initializer.
    /// </summary>
    private BlankErrorOverview() {}

    public BlankErrorOverview(string replies, string series)
    {
        try
        {
            var steps = series.Split(TupleSplitCharacter,
                    System.StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            // A series of blanks only has all of them leading.
            var firstNonZeroIndex = steps.FindIndex(step => step.Trim() != "0") is var index and >= 0 ? index : steps.Count;

            var tuples = replies.Trim()
                .Split(TupleSplitCharacter, System.StringSplitOptions.RemoveEmptyEntries);
            
            // Counts blank ("0") steps that received a reply, minus the leading blanks among them.
            // Example: series "0 0 1 0 2" with four replies gives three zeros minus two leading, so 1.
            PresentedBlanks = steps.Take(tuples.Length).Count(p => p=="0") - System.Math.Min(firstNonZeroIndex, tuples.Length);

            // Each reply after the leading blanks becomes a (blank hit, reference hit) pair, and
            // the pairs are summed; with no such replies the seed (0, 0) stands.
            var (blankHits, referenceHits) = tuples.Skip(firstNonZeroIndex).Select(ConvertReplyTuples)
                .Aggregate((0, 0), (tuple, valueTuple) => (tuple.Item1 + valueTuple.Item1, tuple.Item2 + valueTuple.Item2));
            BlankHitCount = blankHits;
            ReferenceHitCount = referenceHits;
        }
        catch (System.Exception e)
        {
            // Failures are only logged. PresentedBlanks is set before the hit counts, so a bad
            // reply tuple leaves it set while both hit counts stay 0.
            MeasurementStandard.Logger.Information("failed to check for blank air errors {EMessage}", e.Message);
        }
    }

    public override string ToString()
    {
        return $"Blank Hits {BlankHitCount}, Reference Hits {ReferenceHitCount}, " +
               $"Presented Blanks {PresentedBlanks}";
    }
    private static readonly char[] TupleSplitCharacter = [' '];
    private static readonly char[] ReplyTupleSplitCharacter = [','];

    internal static (int blankHit, int blankReferenceHit) ConvertReplyTuples(string replyTupleAsString)
    {
        var guiPress = replyTupleAsString.Trim().Split(ReplyTupleSplitCharacter,
                System.StringSplitOptions.RemoveEmptyEntries).Select(x => System.Convert.ToInt32(x))
            .ToList();
        // A first value of 2 is a blank hit and a second value of 1 is a reference hit: "2,1"
        // gives (1, 1), "1,0" gives (0, 0); fewer than two numbers throws.
        return (guiPress[0] == 2 ? 1 : 0, guiPress[1] == 1 ? 1 : 0);
    }

    public static BlankErrorOverview operator +(BlankErrorOverview blankA, BlankErrorOverview blankB)
    {
        // The counts add; the panelist comes from the left operand only.
        return new BlankErrorOverview()
        {
            BlankHitCount = blankA.BlankHitCount + blankB.BlankHitCount,
            ReferenceHitCount = blankA.ReferenceHitCount + blankB.ReferenceHitCount,
            PresentedBlanks = blankA.PresentedBlanks + blankB.PresentedBlanks,
            Panelist = blankA.Panelist
        };
    }

    public int BlankHitCount { get; private set; }
    public int PresentedBlanks { get; private set; }
    public int ReferenceHitCount { get; private set; }
    public PanelistModel Panelist { get; set; }
}
