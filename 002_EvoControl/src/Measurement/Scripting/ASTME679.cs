/*
 * Runs one dilution step of an ASTM E679-style test per TaskMethod call, cycling through the pairs
 * of seats with a shuffled blank, sample and reference order and scoring each reply. StartStep
 * picks the step and is then advanced, so repeated runs walk through the series, while
 * ManualCleanUp rewinds the per-seat bookkeeping to the step just run. Replies arrive through
 * EvaluateIncomingReply, which records a recognition code. Both EvaluateIncomingReply and
 * HandleStepByStepMethod signal the end of the round once HasAllReplies finds a code for every
 * panelist. When the method does not continue, CleanUpContinuation resets the air, the diluter and
 * the panel indicator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;
using EvoControl.Dialogs;
using EvoControl.UserInterface;
using EvoControl.ViewModels;

namespace EvoControl.Measurement.Scripting;

public class ASTME679 : MeasurementScriptBase
{
    /// <summary>
    /// Used both as the panel state to enter and as the panel element whose activePresentation is
    /// updated.
    /// </summary>
    private const string MaskName = "astm_e679";

    public ASTME679(SessionViewModel session, Device device, AnalysisViewModel analysis) : base(session,
        analysis, device)
    {
        NeedsExtraValve = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve;
        Repeats = Properties.Settings.Default.tfc_repeat;
        Name = Properties.Resources.AstmE679;
        // Paired with the OnAllRepliesReceived calls in this class, which end the round once every
        // panelist has a code.
        CustomEndOfRoundHandling = true;

        // Always three presentations; unlike the ASTM script, there is no two-presentation form.
        _presentationList.Add(PresentationType.Blank);
        _presentationList.Add(PresentationType.Sample);
        _presentationList.Add(PresentationType.Reference);
    }

    private int Repeats { get; }

    /// <summary>
    /// Index into Session.Series of the step run by the latest TaskMethod call; it is also the
    /// column that HasAllReplies reads and ManualCleanUp clears.
    /// </summary>
    private int _currentStep;

    private readonly List<PresentationType> _presentationList = new();

    protected override bool TaskMethod()
    {
        var mapping = Properties.Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.GetRandomMapping()
            : Olfactometer.PanelSelect.GetMappingForSeat(0);

        // E.g. StartStep 2 runs step 2 here and leaves 3 for the next run; an out-of-range
        // StartStep keeps the previous _currentStep (0 on the first run), so that step is run
        // again.
        if (StartStep >= 0 && StartStep < Session.Series.Count)
        {
            _currentStep = StartStep;
            StartStep++;
        }

        // Leaking information is wrong in ASTM-E679, ref and sample respond.
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "detectionOnly",
            Session.CurrentSample.IsReference ? "true" : "false");
        EvoPrepare(MaskName, Name);
        SetAirState(true);
        // Two pairs on the extra-valve variant, otherwise one pair per two seats; every pair gets
        // the same dilution step.
        var loops = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve ? 2 : Olfactometer.PanelCount / 2;
        var step = Session.Series[_currentStep];
        for (var pairIndex = 0; pairIndex < loops; pairIndex++)
        {
            PresentationShuffle.Shuffle(_presentationList);
            var positionOfSamplePresentation = _presentationList.FindIndex(x => x == PresentationType.Sample);
            var positionOfReferencePresentation = _presentationList.FindIndex(x => x == PresentationType.Reference);
            // All seats of the pair take part: the mask, header and presentation counter go to each of them
            var allSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
            // First all sample air, then all reference air
            var sampleSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample);
            var referenceSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Reference);
            // Each seat is scored against the index of its own presentation type in the shuffled
            // list; only RepliesToSample is set, so blank replies are not enabled.
            BeginAirPhaseFor(sampleSeats, _currentStep, resp =>
            {
                resp.PresentationWithSample = positionOfSamplePresentation;
                resp.RepliesToSample = true;
            });
            BeginAirPhaseFor(referenceSeats, _currentStep, resp =>
            {
                resp.PresentationWithSample = positionOfReferencePresentation;
                resp.RepliesToSample = true;
            });
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "header", "text", Name);
            // Set once per pair, before the repeat loop, not on every repeat.
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "root", "state", MaskName);
            for (var repeats = 0; repeats < Repeats; repeats++)
            {
                var presCounter = 0;
                foreach (var presentation in _presentationList)
                {
                    var status =
                        $"{Properties.Resources.Presentation} {presCounter + 1}, {Properties.Resources.Repetition} {repeats + 1}/{Repeats} - ";
                    // Zero-based index of the running presentation, which the panel uses to mark
                    // the active button.
                    Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, MaskName,
                        "activePresentation", presCounter.ToString());
                    switch (presentation)
                    {
                        case PresentationType.Sample:
                            // Sets the step's dilution without waiting, then moves the panel so
                            // the sample reaches the pair's sample seat; the move result goes into
                            // the status line.
                            Olfactometer.DilutionSystem.SetDilution(step, false);
                            Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false);
                            var outSample = GetPresentationStatusAsString(
                                Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), false);
                            OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outSample });
                            break;
                        case PresentationType.Blank:
                            // The blank takes the sample motor path with the diluter at blank and
                            // is flagged as blank in the status.
                            Olfactometer.DilutionSystem.SetToBlank(false);
                            var outBlank = GetPresentationStatusAsString(
                                Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), true);
                            OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outBlank });
                            break;
                        default:
                            // The reference gets the same dilution but the reference motor move.
                            Olfactometer.DilutionSystem.SetDilution(step, false);
                            var outReference =
                                GetPresentationStatusAsString(
                                    Olfactometer.PanelSelect.MoveReferenceTo(mapping.SampleAtSeat), false);
                            OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outReference });
                            break;
                    }

                    // A short settle comes before the breathing indicator, then the presentation
                    // time plus a short tail before the air indicator is cleared.
                    Pause(200);
                    UpdateBreathingTimeIndicator(mapping);

                    Pause(Session.PresentationTime);
                    Pause(150);
                    Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
                    // An extra gap after the air indicator is cleared, before the get-ready hint
                    // or the next presentation.
                    Pause(150);
                    // With three presentations, index 1 is the next to last, so on the final
                    // repeat the next pair is warned one presentation early.
                    if (presCounter == 1 && repeats == Repeats - 1)
                    {
                        // Get mapping of next pair. Movement direction is arbitrary
                        var nextPairIndices = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise)
                            .AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
                        Olfactometer.SeatAggregate.ChangePanelProperty(nextPairIndices, "header", "text",
                            Properties.Resources.GetReadyHint);
                    }

                    presCounter++;
                }
            }

            // Rounds are over for this pair. We want to show a waiting header and clear the status mask
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "root", "locked", "false");
            // Clears the highlighted presentation so no button stays marked while panelists
            // choose.
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, MaskName, "activePresentation", "-1");
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "header", "text",
                Properties.Resources.PleaseMakeAChoice);
            // Uses the same clockwise direction as the get-ready hint, so the hinted seats are the
            // ones served next.
            mapping = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise);
        }

        // Returns without waiting for replies; the round ends through OnAllRepliesReceived or the
        // step-by-step dialog.
        return true;
    }

    protected override void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
    {
        // The two lowest bits hold the reply and the next eight hold the chosen presentation, e.g.
        // 9 (binary 1001) gives reply 1 and mask 2.
        var status = seatEvent.ButtonCode & 3;
        var mask = seatEvent.ButtonCode >> 2 & 255;
        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.ResponseReceivedNote,
            seatEvent.Seat);
        // Overwritten on every press, so only the latest reply from a seat counts.
        responseTab.ForcedChoiceCode =
            GetASTMRecognizeCode(status, mask, responseTab.PresentationWithSample, Session.CurrentSample.IsReference);

        // Checked after each reply so the round closes as soon as the last panelist answers.
        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }
    }

    /// <summary>
    /// E.g. reply 1 on the target gives 6 for an ordinary sample but 2 for a reference sample,
    /// which only separates reply 0 from the rest. Every result is positive, which HasAllReplies
    /// relies on.
    /// </summary>
    private static int GetASTMRecognizeCode(int reply, int mask, int presentationWithSample, bool isReferenceSample)
    {
        // Reference sample: R is target class. That is, "leaking" blank IS NOT a right answer.
        // Non-ref. sample: S is target class. That is, "leaking" blank IS a right answer.
        if (!isReferenceSample)
        {
            return presentationWithSample == mask ? reply switch
            {
                0 => 8,
                1 => 6,
                _ => 2
            } : reply switch
            {
                0 => 7,
                1 => 5,
                _ => 1
            };
        }

        // Right FC case
        return presentationWithSample == mask ? reply == 0 ? 6 : 2 :
            // Wrong FC case
            reply == 0 ? 5 : 1;
    }

    /// <summary>
    /// Shuts off the air, blanks the diluter, clears the pair indicator and empties the status
    /// message when the method stops.
    /// </summary>
    protected override bool CleanUpContinuation()
    {
        Logger.Information("Running customized cleanup continuation for {Name}", Name);
        SetAirState(false);
        Olfactometer.DilutionSystem.SetToBlank();
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
        OnEvoMessageEvent("");
        return true;
    }

    public override void ManualCleanUp(bool nextStep = false)
    {
        Logger.Information("clearing {SeatToStepName} for Step = {StartStep}", nameof(SeatToStep),
            StartStep - 1);
        foreach (var panelist in Session.Panel)
        {
            // TaskMethod has already advanced StartStep, so when it was in range StartStep - 1 is
            // the step just run.
            SeatToStep[(int)panelist.Seat!] = StartStep - 1;
        }

        // We need to reset the reply window, else panelists could press buttons which aren't enabled anymore
        for (var panelist = 0; panelist < Analysis.CurrentRound.Count; panelist++)
        {
            // Only each panelist's entry for the current step is cleared; other steps keep their
            // mask.
            Analysis.CurrentRound[panelist][_currentStep].SampleOnMask = NoseMask.None;
        }

        // Just to be sure, we need to avoid that continuing the method suddenly starts processing feedback
        Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
    }

    /// <summary>
    /// Checks for a complete round before showing the modal dialog, so replies that all arrived
    /// earlier still end the round; the action chosen in the dialog is returned once it closes.
    /// </summary>
    public override StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow)
    {
        var d = new PausedForcedChoiceDialog(this, Olfactometer)
        {
            Owner = mainWindow
        };
        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }

        d.ShowDialog();
        return d.ActionToTake;
    }

    /// <summary>
    /// True when every panelist's entry for the current step has a positive code; read under
    /// ReplyLock so it does not interleave with reply handling, and an empty round counts as
    /// complete.
    /// </summary>
    private bool HasAllReplies()
    {
        lock (ReplyLock)
        {
            return Analysis.CurrentRound.All(panelistReplies =>
                panelistReplies[_currentStep].ForcedChoiceCode > 0);
        }
    }
}
