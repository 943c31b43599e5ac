/*
 * Runs a forced-choice presentation round for each dilution step of the session, one pair of seats
 * at a time, and scores the panelists' button replies. The constructor sets the presentation list
 * and the repeat count: sample and reference, plus a blank for the triangle form. TaskMethod
 * shuffles that list for each pair and records in each seat's response which presentation is its
 * target, then drives the diluter and panel motor through the list. Button events reach
 * EvaluateIncomingReply, which splits the code into a forced-choice code and can switch the seat
 * to a quality mask. A reply window that closes without an answer is marked by
 * EvaluateEndOfReplyWindow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;
using EvoControl.Dialogs;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.UserInterface;
using EvoControl.ViewModels;

namespace EvoControl.Measurement.Scripting;

public class ASTM : MeasurementScriptBase
{
    /// <summary>
    /// Optional quality rating that follows a correct forced choice; null means no quality mask is
    /// ever shown.
    /// </summary>
    private MeasurementKey? QualityKey { get; }

    public ASTM(SessionViewModel session, Device device, AnalysisViewModel analysis, MeasurementKey? qualityKey = null) : base(session, analysis,
        device)
    {
        QualityKey = qualityKey;
        NeedsExtraValve = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve;
        // For FC tests the panel mask will be changed and text modified via extra dynamic methods
        if (QualityKey != null)
            QualityMask = QualityKey switch
            {
                MeasurementKey.DFCHedonic => "hedonic",
                MeasurementKey.DFCIntensity => "intensity",
                _ => ""
            };

        // Two-alternative methods present only sample and reference, once per pair; every other
        // method runs as the triangle form, which adds a blank and repeats the sequence tfc_repeat
        // times.
        if (session.SelectedMethod is ForcedChoiceMethod || session.SelectedMethod is DFCHedonicMethod or DFCIntensityMethod)
        {
            Repeats = 1;
            Name = Properties.Resources.DualForcedChoiceMethodName;
        }
        else
        {
            Repeats = Properties.Settings.Default.tfc_repeat;
            Name = Properties.Resources.TFCMethodName;
            _presentationList.Add(PresentationType.Blank);
        }

        // Sample and reference come after the optional blank, so the list holds two or three
        // entries; this order is only a start, since TaskMethod shuffles it for every pair.
        _presentationList.Add(PresentationType.Sample);
        _presentationList.Add(PresentationType.Reference);
    }

    private int Repeats { get; }

    /// <summary>
    /// Panel state the seat switches to after a correct choice; null when no quality key was given,
    /// and empty for keys other than the two DFC ones.
    /// </summary>
    private string QualityMask { get; set; }

    /// <summary>
    /// Reshuffled in place for every pair; its length must match the astmCount sent to the panels.
    /// </summary>
    private readonly List<PresentationType> _presentationList = new();

    protected override bool TaskMethod()
    {
        var mapping = Properties.Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.GetRandomMapping()
            : Olfactometer.PanelSelect.GetMappingForSeat(0);

        // Tells the panels how many presentation buttons to show; "2" or "3" matches the list
        // length that the constructor builds for the same method types.
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "astmCount", 
            (Session.SelectedMethod is ForcedChoiceMethod or DFCHedonicMethod or DFCIntensityMethod) 
            ? "2" 
            : "3");
        EvoPrepare("astm", Name);
        SetAirState(true);
        // Two pairs per step on the extra-valve variant, otherwise one pair per two seats, e.g. 8
        // seats give 4 pairs.
        var loops = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve ? 2 : Olfactometer.PanelCount / 2;
        for (var s = 0; s < Session.Series.Count; s++)
        {
            var step = Session.Series[s];
            for (var pairIndex = 0; pairIndex < loops; pairIndex++)
            {
                // Each pair gets its own random order, so the index of the sample differs from
                // pair to pair.
                PresentationShuffle.Shuffle(_presentationList);
                var positionOfSamplePresentation =
                    _presentationList.FindIndex(x => x == PresentationType.Sample);
                var positionOfReferencePresentation =
                    _presentationList.FindIndex(x => x == PresentationType.Reference);
                // All seats of the pair take part: the mask, header and presentation counter go to each of them
                var allSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
                // First all sample air, then all reference air
                var sampleSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample);
                var referenceSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Reference);
                // Sample seats take the sample presentation as their target and reference seats
                // take the reference presentation, so the two sides of a pair are scored against
                // different indices of the same shuffled list.
                BeginAirPhaseFor(sampleSeats, s,
                    resp =>
                    {
                        resp.PresentationWithSample = positionOfSamplePresentation;
                        resp.RepliesToBlank = resp.RepliesToSample = true;
                    });
                BeginAirPhaseFor(referenceSeats, s,
                    resp =>
                    {
                        resp.PresentationWithSample = positionOfReferencePresentation;
                        resp.RepliesToBlank = resp.RepliesToSample = true;
                    });
                Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "header", "text", Name);
                // The same shuffled order is replayed Repeats times; replies are only evaluated
                // after all repeats of the pair.
                for (var repeats = 0; repeats < Repeats; repeats++)
                {
                    Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "root", "state", "astm");
                    var presCounter = 0;
                    foreach (var presentation in _presentationList)
                    {
                        // E.g. the second presentation of the first of three repeats reads
                        // "Presentation 2, Repetition 1/3 - ", followed by the motor status.
                        var status =
                            $"{Properties.Resources.Presentation} {presCounter + 1}, {Properties.Resources.Repetition} {repeats + 1}/{Repeats} - ";
                        // Zero-based index of the running presentation, which the panel uses to
                        // mark the active button.
                        Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "astmMask",
                            "activePresentation", presCounter.ToString());
                        switch (presentation)
                        {
                            case PresentationType.Sample:
                                // Sets the step's dilution without waiting, then moves the panel
                                // so the sample reaches the pair's sample seat; the move result is
                                // formatted into the status line.
                                Olfactometer.DilutionSystem.SetDilution(step, false);
                                Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false);
                                var outSample = GetPresentationStatusAsString(
                                    Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), false);
                                OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outSample });
                                break;
                            // The blank uses the sample motor path with the diluter set to blank,
                            // and is flagged so the status reads as a blank presentation.
                            case PresentationType.Blank:
                                Olfactometer.DilutionSystem.SetToBlank(false);
                                var outBlank = GetPresentationStatusAsString(
                                    Olfactometer.PanelSelect.MoveTo(mapping.SampleAtSeat, false), true);
                                OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outBlank });
                                break;
                            // Every other entry is the reference, which gets the same dilution but
                            // the reference motor move.
                            default:
                                Olfactometer.DilutionSystem.SetDilution(step, false);
                                var outReference =
                                    GetPresentationStatusAsString(
                                        Olfactometer.PanelSelect.MoveReferenceTo(mapping.SampleAtSeat), false);
                                OnEvoMessageEvent(new EvoMessageEventArgs { Message = status + outReference });
                                break;
                        }

                        // A short settle after the move comes before the breathing indicator, then
                        // the presentation time plus a short tail before the pair's air indicator
                        // is cleared.
                        Pause(200);
                        UpdateBreathingTimeIndicator(mapping);

                        Pause(Session.PresentationTime);
                        Pause(150);
                        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
                        
                        // presCounter 1 is the last presentation when there are two and the next
                        // to last when there are three, so on the final repeat the next pair is
                        // warned before this pair ends.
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
                // A true result ends the whole script at once, skipping the remaining pairs and
                // steps as well as the final reply-window handling.
                if(EvalThresholdStatus(true))
                    return true;

                // Rounds are over for this pair. We want to show a waiting header and clear the status mask
                Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "root", "locked", "false");
                Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "astmMask", "activePresentation", "-1");
                Olfactometer.SeatAggregate.ChangePanelProperty(allSeats, "header", "text", Properties.Resources.PleaseMakeAChoice);
                // Only the next pair's mapping is computed here; the physical move happens through
                // MoveTo and MoveReferenceTo during that pair's presentations.
                mapping = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise);
            }
        }
            
        // One more presentation time lets the last replies arrive before every reply window is
        // closed.
        Pause(Session.PresentationTime);
        EndAllReplyWindows();
        return true;
    }

    protected override void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
    {
        // The button code packs the reply in its two lowest bits and the chosen presentation in
        // the next eight bits, e.g. 6 (binary 110) gives status 2 and mask 1.
        var status = seatEvent.ButtonCode & 3;
        var mask = seatEvent.ButtonCode >> 2 & 255;
        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.ResponseReceivedNote, seatEvent.Seat);
        // If we're testing a quality with FC we mustn't overwrite the FC reply
        if (QualityKey != null && responseTab.ForcedChoiceCode != 0)
        {
            // A press after a forced-choice code already exists counts as the quality rating and
            // is stored as the raw button code.
            responseTab.IntHedonicReply = seatEvent.ButtonCode;
        }
        else
        {
            responseTab.ForcedChoiceCode = GetFCCodeForASTM(status, mask, responseTab.PresentationWithSample);
            // If it's a correct reply (code 6, 4 or 2), we want to switch to the quality mask
            if (responseTab.PresentationWithSample == mask)
            {
                // No need to do so if no mask was defined in Ctor
                if (QualityKey != null)
                    Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "state", QualityMask, seatEvent.Seat);
            }
        }
    }

    protected override void EvaluateEndOfReplyWindow(SingleResponse responseTab)
    {
        // Stops further replies from counting for this response.
        responseTab.RepliesToBlank = responseTab.RepliesToSample = false;
        // 42 is the canary FC code to not manipulate. Any user has to visually OK the timeout.
        if (responseTab.ForcedChoiceCode == 0)
            responseTab.ForcedChoiceCode = 42;
    }

    /// <summary>
    /// Right choices give 6, 4 or 2 for reply 0, 1 or any other value, and wrong choices give 5, 3
    /// or 1, so even codes mean correct. E.g. button code 5 gives reply 1 and mask 1; with the
    /// target at index 1 this returns 4.
    /// </summary>
    public static int GetFCCodeForASTM(int reply, int mask, int presentationWithSample)
    {
        if (presentationWithSample == mask)
            return reply switch
            {
                0 => 6,
                1 => 4,
                _ => 2
            };

        // Wrong FC case
        return reply switch
        {
            0 => 5,
            1 => 3,
            _ => 1
        };
    }
}
