namespace EvoControl.Measurement;

/// <summary>
/// Whether a panelist picked the bag with the sample (forced-choice code 1), another bag (2) or
/// neither.
/// </summary>
public enum BagIdentification
{
    Correct,
    Incorrect,
    Indecisive
}
