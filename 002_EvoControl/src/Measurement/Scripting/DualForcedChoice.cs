/*
 * Runs a dual forced-choice measurement. At each dilution step, sample seats expect the sample on
 * the right and reference seats on the primary left, and the panel is moved once per seat pair.
 * TaskMethod drives the motors and the dilution loop, while the two Evaluate overrides turn button
 * presses into forced-choice codes per seat. _missedReplyHint carries each seat's outcome from the
 * end of one reply window to the next presentation. When a quality key is set, a "different"
 * answer switches the seat to an extra rating input, and the seat's next press is stored as that
 * rating.
 */
using System;
using System.Collections.Generic;
using EvoControl.Dialogs;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;


namespace EvoControl.Measurement.Scripting;

internal class DualForcedChoice : MeasurementScriptBase
{
    /// <summary>
    /// Per seat: true when its last reply window closed without a reply, false when one arrived. A
    /// seat not yet in the map has finished no window.
    /// </summary>
    private readonly Dictionary<int, bool> _missedReplyHint = new();
    private MeasurementKey? QualityKey { get; }
    private string ExtraInputMask { get; set; }

    private string StandardMask { get; set; }

    public DualForcedChoice(SessionViewModel session, Device device, AnalysisViewModel analysis, MeasurementKey? qualityKey = null) : base(session, analysis, device)
    {
        Name = "Dual Forced Choice";
        StandardMask = "forcedChoice";
        NeedsExtraValve = true;
        QualityKey = qualityKey;

        if (QualityKey != null)
        {
            // Picks the panel state shown after a "different" answer. Any other key leaves the
            // field as it was.
            ExtraInputMask = QualityKey switch
            {
                MeasurementKey.DFCHedonic => "hedonic",
                MeasurementKey.DFCIntensity => "intensity",
                _ => ExtraInputMask
            };
        }
    }


    protected override bool TaskMethod()
    {
        //at beginning move motors to home
        var mapping = Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.MoveRandom()
            : Olfactometer.PanelSelect.MoveTo(0, false);
        Logger.Information("Starting (randomized: {DefaultRandomizeStart}) at Seat {PanelMotorMapping}",
            Settings.Default.randomize_start, mapping);

        // Steps from NextDilution are one above the series index that BeginAirPhaseFor receives,
        // hence step - 1 below. A negative step ends the loop at the bottom.
        var step = NextDilution(StartStep);
        Pause(500);

        SetAirState(true);

        EvoPrepare(StandardMask, Name);

        // With 6 panels this gives 3 presentations per dilution step, one per motor move.
        var mappingCycles = Olfactometer.PanelCount / 2;

        do
        {
            for (var dirCount = 0; dirCount < mappingCycles; ++dirCount)
            {
                // Every sample or reference seat is put into forced-choice state first. A seat
                // that answered in its previous window gets its header reset from the response
                // note to the script name, while a missed-reply note stays visible.
                mapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference)
                    .ForEach(s =>
                    {
                        Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "state", StandardMask, s);
                        if (_missedReplyHint.ContainsKey(s) && !_missedReplyHint[s])
                        {
                            Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Name, s);
                        }
                    });

                // GetForcedChoiceCode later compares each reply against the nose mask stored here.
                BeginAirPhaseFor(mapping.AllSeatsWithPresentationOfType(PresentationType.Sample),
                    step - 1, resp => { resp.SampleOnMask = NoseMask.Right; });
                BeginAirPhaseFor(mapping.AllSeatsWithPresentationOfType(PresentationType.Reference),
                    step - 1, resp => { resp.SampleOnMask = NoseMask.PrimaryLeft; });

                UpdateBreathingTimeIndicator(mapping);

                Pause(Session.PresentationTime);

                // On the last move of a step, with even odds, the panel jumps to the seat holding
                // the reference in the next clockwise mapping. Otherwise it advances normally.
                if (dirCount == mappingCycles - 1 && Random.Shared.NextDouble() < 0.5)
                {
                    Logger.Information("DFC Switching cups!");
                    var nextSeat = Olfactometer.PanelSelect.PeekNext(MovementDirection.Clockwise).ReferenceAtSeat;
                    mapping = Olfactometer.PanelSelect.MoveTo(nextSeat, false);
                }
                else
                {
                    mapping = MoveToNextSeat();
                }


                // A true result ends the script early, reporting success.
                if (EvalThresholdStatus(true))
                {
                    return true;
                }
            }

            step = NextDilution(step);
        } while (step >= 0);

        // The final presentation gets its full time before every reply window is closed.
        Pause(Session.PresentationTime);
        EndAllReplyWindows();

        return true;
    }

    protected override void EvaluateIncomingReply(SingleResponse responseTab,
        SeatButtonPressedEventArgs seatEvent)
    {
        // The low two bits carry the answer and the next eight bits the panel's mask. For example,
        // button code 6 (binary 110) gives reply 2 and mask 1.
        var reply = seatEvent.ButtonCode & 0b11;
        var mask = (seatEvent.ButtonCode >> 2) & 0xff;
        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Resources.ResponseReceivedNote,
            seatEvent.Seat);
        // With a quality key, a seat that already has a code is answering the extra input. Its raw
        // button code is stored as the rating and the code is kept.
        if (QualityKey.HasValue && responseTab.ForcedChoiceCode != 0)
        {
            responseTab.IntHedonicReply = seatEvent.ButtonCode;
        }
        else
        {
            responseTab.ForcedChoiceCode = GetForcedChoiceCode(responseTab.SampleOnMask, reply, mask);
            // Only code 6 opens the extra input; codes 1 to 5 and -1 finish the reply.
            if (responseTab.ForcedChoiceCode == 6)
            {
                //this signals "different" and counts as reply, thus it needs to trigger the extra configuration dialog
                if (QualityKey.HasValue)
                {
                    Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "state",
                        ExtraInputMask, seatEvent.Seat);
                }
            }
        }
        
    }

    protected override void EvaluateEndOfReplyWindow(SingleResponse responseTab)
    {
        responseTab.SampleOnMask = NoseMask.None;
        // A code of zero means no reply arrived during the window.
        if (responseTab.ForcedChoiceCode == 0)
        {
            responseTab.ForcedChoiceCode = 42; //no reply is marked with a 42
            Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Resources.MissedReplyNote,
                responseTab.SeatNumber);
            _missedReplyHint[responseTab.SeatNumber] = true;
        }
        else
        {
            _missedReplyHint[responseTab.SeatNumber] = false;
        }
    }

    public static int GetForcedChoiceCode(NoseMask sampleMask, int reply, int mask)
    {
        // The reply counts as swapped when the mask disagrees with the sample side: mask 0 with a
        // right-nose sample, or mask 1 with a primary-left one. Example: Right, mask 1, reply 2 is
        // not swapped and gives code 1. A reply of 3 gives -1.
        var swapped = (sampleMask == NoseMask.Right && mask == 0) || (sampleMask == NoseMask.PrimaryLeft && mask == 1);
        return (swapped, reply) switch
        {
            (false, 2) => 1, //correct => state 1
            (true, 2) => 2, //incorrect
            (false, 1) => 3, //missed
            (true, 1) => 4, //missed
            (false, 0) => 5, //indistinguishable
            (true, 0) => 6, // different
            _ => -1
        };
    }
}
