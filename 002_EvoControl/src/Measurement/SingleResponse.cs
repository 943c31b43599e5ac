using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Olfactometer.Data;
using Newtonsoft.Json;
using Olfactometer.Motors;

namespace EvoControl.Measurement;

/// <summary>
/// Single trigeminal/smell "presentation" that is to take place after the user confirms it.
/// Also encodes rich information about the state of the presentation _and_ the panelists reaction.
/// </summary>
public partial class SingleResponse(MeasurementKey methodKey = MeasurementKey.Unknown) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Self))]
    private ReplyCode _replyCodeSample;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Self))]
    private ReplyCode _replyCodeBlank;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RepliesToSomething))]
    private bool _repliesToSample;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RepliesToSomething))]
    private bool _repliesToBlank;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Self))]
    private int? _intHedonicReply;

    /// <summary>
    /// Backing field for SampleOnMask; assign through the property so RepliesToSample stays in
    /// step.
    /// </summary>
    private NoseMask _sampleOnMask;
    public NoseMask SampleOnMask
    {
        get => _sampleOnMask;
        // RepliesToSample is derived here and becomes true for any mask other than None, so any
        // direct assignment to RepliesToSample is overwritten by the next mask change.
        set
        {
            _sampleOnMask = value;
            RepliesToSample = _sampleOnMask != NoseMask.None;
        }
    }

    /// <summary>
    /// What was the availability of the correct bag for an incorrect reply?
    /// </summary>
    public BagIdentification BagIdentification => ForcedChoiceCode switch
    {
        1 => BagIdentification.Correct,
        2 => BagIdentification.Incorrect,
        _ => BagIdentification.Indecisive
    };

    private int _fcCode = 0;
    public int ForcedChoiceCode
    {
        get => _fcCode;
        // Setting the code also derives ReplyCodeSample: 6, 7 and 8 are hits, 42 is a missed
        // reply, and any other value, 0 included, is a miss. ReplyCodeSample is therefore never
        // None after this setter runs.
        set
        {
            _fcCode = value;
            ReplyCodeSample = _fcCode switch
            {
                6 or 7 or 8 => ReplyCode.SampleHit,
                42 => ReplyCode.MissedReply,
                _ => ReplyCode.SampleMiss
            };
            // Raised by hand because the property has a hand-written setter; Self is raised so
            // bindings on the whole object refresh.
            OnPropertyChanged(nameof(ForcedChoiceCode));
            OnPropertyChanged(nameof(Self));
        }
    }

    [ObservableProperty]
    private int _seatNumber;

    /// <summary>
    /// We use this internally to check if we need to present see something with a sample id (or a blank).
    /// </summary>
    public int PresentationWithSample { get; set; }

    public bool InUse { get; set; } = true;

    public bool RepliesToSomething => RepliesToSample || RepliesToBlank;

    /// <summary>
    /// Follows Dilution, so Dilution must be set before this is read.
    /// </summary>
    public bool BlankSample => Dilution.IsBlank;

    public DilutionSetting Dilution { get; set; }
    public MeasurementKey MethodKey { get; private set; } = methodKey;

    /// <summary>
    /// Exposes the instance itself so a binding on Self re-evaluates whenever a notifying property
    /// raises a change for Self.
    /// </summary>
    [JsonIgnore]
    public SingleResponse Self => this;

    public override string ToString() =>
        $"SingleResponse: SR={ReplyCodeSample}, BR={ReplyCodeBlank}, FC={ForcedChoiceCode}, Int/Hed={IntHedonicReply}, Method={MethodKey}";
}
