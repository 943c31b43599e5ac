namespace EvoControl.Measurement;

/// <summary>
/// How a panelist answered one presented step. None (also spelt Nothing) is the default of a
/// fresh response: the step was not answered yet.
/// </summary>
public enum ReplyCode
{
    None = 0,
    Nothing = None,
    SampleHit,
    SampleMiss,
    BlankHit,
    MissedReply
}
