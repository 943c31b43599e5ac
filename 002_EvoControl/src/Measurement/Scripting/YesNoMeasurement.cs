using EvoControl.Properties;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.TouchInterface;

namespace EvoControl.Measurement.Scripting;

using static ReplyCode;

/// <summary>
/// Yes/no method over the whole dilution series. At every step each seat gets the sample position
/// once and the reference position once. A press while a seat has the sample marks the step
/// SampleHit (BlankHit when the step is a blank), no press SampleMiss; a press while it has the
/// reference air marks ReplyCodeBlank BlankHit. So every presented step carries a reply code.
/// </summary>
public class YesNoMeasurement : MeasurementScriptBase
{
    private const string MaskName = "yesno";

    public YesNoMeasurement(SessionViewModel session, Device device, AnalysisViewModel analysis)
        : base(session, analysis, device)
    {
        Name = Resources.YesNoMethodName;
    }

    protected override bool TaskMethod()
    {
        var mapping = Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.MoveRandom()
            : Olfactometer.PanelSelect.MoveTo(0, false);
        Logger.Information("Starting (randomized: {DefaultRandomizeStart}) at Seat {PanelMotorMapping}",
            Settings.Default.randomize_start, mapping);

        var step = NextDilution(StartStep);
        Pause(500);

        SetAirState(true);

        EvoPrepare(MaskName, Name);

        // step is one past the index being presented, or -1 once the series is over.
        while (step >= 0)
        {
            // One move per seat: each seat is in the sample position once and in the reference
            // position once.
            for (var move = 0; move < Olfactometer.PanelCount; ++move)
            {
                BeginAirPhaseFor(mapping.AllSeatsWithPresentationOfType(PresentationType.Sample), step - 1,
                    resp => { resp.RepliesToSample = true; resp.RepliesToBlank = false; });
                BeginAirPhaseFor(mapping.AllSeatsWithPresentationOfType(PresentationType.Reference), step - 1,
                    resp => { resp.RepliesToBlank = true; resp.RepliesToSample = false; });

                UpdateBreathingTimeIndicator(mapping);

                Pause(Session.PresentationTime);

                mapping = MoveToNextSeat();
            }

            // The step is over for every seat: unanswered samples become misses before the round
            // status is evaluated.
            EndAllReplyWindows();
            if (EvalThresholdStatus(true))
            {
                return true;
            }

            StopAcceptingReplies = false;
            step = NextDilution(step);
        }

        return true;
    }

    protected override void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
    {
        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Resources.ResponseReceivedNote,
            seatEvent.Seat);

        if (responseTab.RepliesToSample)
        {
            responseTab.ReplyCodeSample = responseTab.BlankSample ? BlankHit : SampleHit;
        }
        else if (responseTab.RepliesToBlank)
        {
            responseTab.ReplyCodeBlank = BlankHit;
        }
    }

    protected override void EvaluateEndOfReplyWindow(SingleResponse responseTab)
    {
        if (responseTab.RepliesToSample && responseTab.ReplyCodeSample == None)
        {
            responseTab.ReplyCodeSample = SampleMiss;
        }

        responseTab.RepliesToSample = responseTab.RepliesToBlank = false;
    }
}
