/*
 * Runs one dilution step of the Korea ES09301 method per call. For each seat pair, blank, sample
 * and reference are given in shuffled order at the mapping's sample seat, and the panelist presses
 * the position that held the sample. TaskMethod presents the step and advances StartStep for the
 * next call. EvaluateIncomingReply scores each press and raises OnAllRepliesReceived once every
 * panelist has answered or is excluded by an incorrect answer. HandleStepByStepMethod shows a
 * pause dialog, and ShouldContinueStepWise judges the correct answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvoControl.Dialogs;
using EvoControl.Properties;
using EvoControl.UserInterface;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;
using Serilog;

namespace EvoControl.Measurement.Scripting;

public class KoreaES09301 : MeasurementScriptBase
{
    private int _currentStep;
    /// <summary>
    /// Presentation order for one cycle, reshuffled in place at each cycle's start. An item's index
    /// is the sub-step at which it is given.
    /// </summary>
    private readonly List<PresentationType> _presentationList = new();

    public KoreaES09301(SessionViewModel session, AnalysisViewModel analysis, Device device) : base(
        session, analysis, device)
    {
        Name = "Korea ES09301";
        // An extra valve is needed only on the Trio variant.
        NeedsExtraValve = Olfactometer.MetaData.Variant == DeviceVariant.Trio;
        CustomEndOfRoundHandling = true;
        _presentationList.Add(PresentationType.Blank);
        _presentationList.Add(PresentationType.Sample);
        _presentationList.Add(PresentationType.Reference);
    }

    public override StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow)
    {
        // ShowDialog blocks until the user chooses an action. The event is raised beforehand in
        // case every reply arrived before the dialog opened, and reply windows close once it
        // returns.
        var d = new PausedForcedChoiceDialog(this, Olfactometer) { Owner = mainWindow };

        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }

        d.ShowDialog();
        EndAllReplyWindows();
        return d.ActionToTake;
    }


    protected override bool TaskMethod()
    {
        var mapping = Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.GetRandomMapping()
            : Olfactometer.PanelSelect.GetMappingForSeat(0);

        EvoPrepare("koreaes09301", Name);

        //reset the pair focus cup
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

        //set step to the first of this round
        _currentStep = StartStep;
        // _currentStep keeps this step while StartStep moves on for the next call, and an
        // out-of-range start becomes -1. Example: StartStep 2 with 10 steps presents step 2 and
        // leaves StartStep at 3.
        if (StartStep >= 0 && StartStep < Session.Series.Count)
        {
            StartStep += 1;
        }
        else
        {
            StartStep = -1; // catch sequence overrun
        }

        var dilution = Session.Series[_currentStep];
        SetAirState(true);


        Pause(500);
        // Trio always runs two cycles; other variants run one per pair of panels, for example 3
        // with 6 panels.
        var mappingCycles = Olfactometer.MetaData.Variant == DeviceVariant.Trio ? 2 : Olfactometer.PanelCount / 2;
        //first cycle all steps of presentation
        for (var dirCount = 0; dirCount < mappingCycles; ++dirCount)
        {
            PresentationShuffle.Shuffle(_presentationList);
            // These zero-based positions are what panelists must press. Example: the order
            // Reference, Blank, Sample gives sample position 2 and reference position 0.
            var positionOfSamplePresentation = _presentationList.FindIndex(x => x == PresentationType.Sample);
            var positionOfReferencePresentation = _presentationList.FindIndex(x => x == PresentationType.Reference);

            var allSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
            var sampleSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample);
            var referenceSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Reference);

            // Sample seats are scored against the sample's position and reference seats against
            // the reference's. Both reply flags open the seat for answers.
            BeginAirPhaseFor(sampleSeats, _currentStep,
                resp =>
                {
                    resp.PresentationWithSample = positionOfSamplePresentation;
                    resp.RepliesToBlank = resp.RepliesToSample = true;
                });
            BeginAirPhaseFor(referenceSeats, _currentStep,
                resp =>
                {
                    resp.PresentationWithSample = positionOfReferencePresentation;
                    resp.RepliesToBlank = resp.RepliesToSample = true;
                });
            
            var subStep = 0;
            foreach (var presentation in _presentationList)
            {
                // Tells the seat panels which presentation, 0 to 2, is running. It is reset to -1
                // after the cycle.
                Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "koreaes09301", "activePresentation", subStep.ToString());

                if (presentation == PresentationType.Sample)
                {
                    Olfactometer.DilutionSystem.SetDilution(dilution, false);
                    var msg = GetPresentationStatusAsString(Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), false);
                    OnEvoMessageEvent(new EvoMessageEventArgs {Message = $"{msg} ({subStep + 1}/3)"});
                }
                else if (presentation == PresentationType.Blank)
                {
                    // The blank uses the same cup position as the sample, but with the dilution
                    // system at blank.
                    Olfactometer.DilutionSystem.SetToBlank(false);
                    var msg = GetPresentationStatusAsString(Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), true);
                    OnEvoMessageEvent(new EvoMessageEventArgs {Message = $"{msg} ({subStep + 1}/3)"});
                }
                else
                {
                    Olfactometer.DilutionSystem.SetDilution(dilution, false);
                    // The reference gets the step's dilution like the sample, but the reference
                    // cup is moved to the sample seat instead.
                    var msg = GetPresentationStatusAsString(Olfactometer.PanelSelect.MoveReferenceTo(mapping.SampleAtSeat), false);
                    OnEvoMessageEvent(new EvoMessageEventArgs {Message = $"{msg} ({subStep + 1}/3)"});
                }
                
                UpdateBreathingTimeIndicator(mapping);
                // Each presentation is followed by an equal blank flush and 150 ms more, so one
                // cycle lasts three times (2 × presentation time + 150 ms).
                Pause(Session.PresentationTime);
                Olfactometer.DilutionSystem.SetToBlank(true);
                Pause(Session.PresentationTime);
                Pause(150);
                Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

                ++subStep;
            }
            
            

            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "header", "text", Resources.PleaseMakeAChoice);
            
            Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "koreaes09301", "activePresentation", "-1");

            //peek at the next seat mapping instead of switching motors each time
            mapping = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise);
        }
        
        return true;
    }

    private bool HasAllReplies()
    {
        // A panelist counts as done when any step up to and including the current one has an
        // incorrect bag identification, or when the current step has a positive code.
        return Analysis.CurrentRound.All(
            panelistReplies =>
                panelistReplies.Take(_currentStep + 1).Any(reply => reply.BagIdentification == BagIdentification.Incorrect) ||
                panelistReplies[_currentStep].ForcedChoiceCode > 0);
    }

    protected override void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
    {
        var reply = seatEvent.ButtonCode;
        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Resources.ResponseReceivedNote,
            seatEvent.Seat);

        var panelist = PanelistAtSeat(seatEvent.Seat);
        if (panelist != -1)
        {
            // Unlike HasAllReplies, this check looks at every step of the round, not only up to
            // the current one.
            var incorrectResponses = Analysis.CurrentRound[panelist].Any(r => r.BagIdentification == BagIdentification.Incorrect);
            if (incorrectResponses)
            {
                return; //panelist already gave an incorrect response in this round and is thus ignored
            }
        }

        // The code is 1 when the pressed position matches the position stored for the seat,
        // otherwise 2. A later press overwrites an earlier one.
        responseTab.ForcedChoiceCode = reply == responseTab.PresentationWithSample ? 1 : 2;
        Logger.Information("Incoming button is {Reply}, derived code is {ResponseTabForcedChoiceCode}", reply, responseTab.ForcedChoiceCode);

        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }
    }

    protected override void EvaluateEndOfReplyWindow(SingleResponse responseTab)
    {
        // Both reply flags close; the recorded code stays.
        responseTab.RepliesToBlank = responseTab.RepliesToSample = false;
    }

    public override void ManualCleanUp(bool nextStep = false)
    {
        Logger.Information("clearing {SeatToStepName} for Step = {StartStep}", nameof(SeatToStep),
            StartStep - 1);

        foreach (var panelist in Session.Panel.Where(k => k.Seat.HasValue))
        {
            // TaskMethod has already advanced StartStep, so StartStep - 1 points the seats back at
            // the step just presented.
            SeatToStep[panelist.Seat!.Value] = StartStep - 1;
        }

        // The presented step's nose mask and open flag are cleared for every row.
        for (var i = 0; i < Analysis.CurrentRound.Count; i++)
        {
            Analysis.CurrentRound[i][_currentStep].SampleOnMask = NoseMask.None;
            Analysis.CurrentRound[i][_currentStep].RepliesToSample = false;
        }

        // Unsubscribing stops further button presses from reaching this script.
        Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
    }

    protected override bool CleanUpContinuation()
    {
        // Runs after TaskMethod however it ends. Air goes off, the dilution goes to blank and the
        // pair focus is reset before the status message is cleared.
        SetAirState(false);
        Olfactometer.DilutionSystem.SetToBlank(true);
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
        OnEvoMessageEvent("");
        return true;
    }

    public override bool ShouldContinueStepWise(out string message)
    {
        //the first step cannot fall back to zero as previous step anyway
        //therefore we must look at a broader context, so we simply assume we have 60% success in the beginning
        if (_currentStep == 1)
        {
            // in the beginning two steps of the same concentration may be presented,
            // in that case 60% of the replies to both steps need to be correct
            var firstStep = Session.Series.Steps[0].Value;
            // Two leading steps whose values differ by under 1e-5 are judged together. For
            // example, 10 panelists with 7 and 5 correct give 12/20 = 0.6, which passes, while
            // 11/20 fails.
            var secondStep = Session.Series.Steps[1].Value;
            if (Math.Abs(firstStep - secondStep) < 0.00001)
            {
                var aggregated =
                    Analysis.CurrentRound.Count(sr => sr[0].BagIdentification == BagIdentification.Correct) +
                    Analysis.CurrentRound.Count(sr => sr[1].BagIdentification == BagIdentification.Correct);
                var ratio = aggregated / (double)(Analysis.CurrentRound.Count * 2);
                if (ratio < 0.6)

                {
                    message = Resources.AnalysisShouldTerminate;
                    return false;
                }

                Logger.Information("initial double-step response ratio is {Ratio}", ratio);
            }
        }


        // At any step, the run should stop when at most one panelist identified the bag correctly.
        // Otherwise the base class decides.
        if (Analysis.CurrentRound.Count(sr => sr[_currentStep].BagIdentification == BagIdentification.Correct) <= 1)
        {
            message = Resources.AnalysisShouldTerminate;
            return false;
        }

        return base.ShouldContinueStepWise(out message);
    }
}
