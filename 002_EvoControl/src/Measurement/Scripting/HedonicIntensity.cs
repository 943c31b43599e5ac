/*
 * Runs an intensity or hedonic-tone rating measurement. For each step from NextDilution, every
 * seat is put into the rating state and the step is presented for quality_cycles full turns of the
 * panel. The script then polls until every row of the current round has a rating for that step. An
 * optional blank turn precedes each step. SeatToStep, filled in TaskMethod, tells the button
 * handler which step index a press belongs to. The constructor accepts only the Intensity and
 * HedonicTone keys and throws on any other.
 */
using System;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.TouchInterface;


namespace EvoControl.Measurement.Scripting;

public class HedonicIntensity : MeasurementScriptBase
{
    private readonly MeasurementKey MethodKey;
    private readonly string PanelMaskKey;

    public HedonicIntensity(SessionViewModel session, Device device, MeasurementKey key, AnalysisViewModel analysis) :
        base(session, analysis, device)
    {
        MethodKey = key;
        Name = "Intensity/Hedonics";
        if (key == MeasurementKey.Intensity)
        {
            PanelMaskKey = "intensity";
            Name = Resources.IntensityPanelPortHeader;
        }
        else if (key == MeasurementKey.HedonicTone)
        {
            PanelMaskKey = "hedonic";
            Name = Resources.HedonicPanelPortHeader;
        }
        else
        {
            throw new InvalidOperationException($"unsupported type of measurement {key}");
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


        Pause(500);

        SetAirState(true);


        EvoPrepare(PanelMaskKey, Name);

        var panelCount = Olfactometer.PanelCount;
        var step = 0;
        // A setting of zero or below still gives one cycle.
        var cycleCount = Math.Max(1, Settings.Default.quality_cycles);
        do
        {
            // step starts at 0 and then holds the last value from NextDilution. The loop stops
            // once that value reaches the series length.
            if (step >= Session.Series.Count)
            {
                break;
            }

            if (Settings.Default.prepend_blank)
            {
                OnEvoMessageEvent(Resources.BlankCycleHint);
                Olfactometer.DilutionSystem.SetToBlank(false);
                // The blank turn visits every panel once with the dilution set to blank, one
                // presentation time per seat.
                for (var dirCount = 0; dirCount < panelCount; ++dirCount)
                {
                    UpdateBreathingTimeIndicator(mapping);
                    Pause(Session.PresentationTime);

                    mapping = MoveToNextSeat();
                }
            }

            step = NextDilution(step);
            if (step < 0)
            {
                break;
            }

            foreach (var panelist in Session.Panel)
            {
                // Each panelist's seat is pointed at index step - 1, the same index used into
                // their row of the current round.
                SeatToStep[panelist.Seat!.Value] = step - 1;
            }

            Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", PanelMaskKey);
            
            // Rows of CurrentRound are addressed here by the same position as in Session.Panel.
            for (var i = 0; i < Session.Panel.Count; i++)
            {
               Analysis.CurrentRound![i][step - 1].RepliesToSample = true; 
            }
            
            for (var cycle = 0; cycle < cycleCount; ++cycle)
            {
                OnEvoMessageEvent(string.Format(Resources.CycleHint, cycle + 1, cycleCount));
                for (var dirCount = 0; dirCount < panelCount; ++dirCount)
                {
                    UpdateBreathingTimeIndicator(mapping);

                    //for 2 panelists scenario set the dilution even while in mode break
                    if (Olfactometer.MetaData.PanelCount == 2)
                    {
                        Olfactometer.DilutionSystem.SetDilution(Session.Series[step - 1], false);
                    }

                    Pause(Session.PresentationTime);

                    mapping = MoveToNextSeat();
                }
            }

            OnEvoMessageEvent(Resources.WaitingForReplies);

            // Polls every 100 ms. The loop leaves only when all rows have a rating for this step,
            // or when the run token cancels the pause.
            do
            {
                Pause(100);
                var allReplies = true;
                foreach (var replies in Analysis.CurrentRound!)
                {
                    if (replies[step - 1].IntHedonicReply == null)
                    {
                        allReplies = false;
                    }
                }

                if (allReplies)
                {
                    break;
                }
            } while (true);


            // The open-step flag is cleared before the next step, but SeatToStep keeps pointing
            // here until it is overwritten.
            for (var i = 0; i < Session.Panel.Count; i++)
            {
                Analysis.CurrentRound[i][step - 1].RepliesToSample = false;
            }
        } while (step >= 0);

       

        return true;
    }

    protected override void SeatAggregate_SeatButtonPressed(object sender, SeatButtonPressedEventArgs e)
    {
        var panelist = PanelistAtSeat(e.Seat);
        // Presses from seats with no panelist, or from seats that have no step yet, are ignored.
        if (panelist == -1 || !SeatToStep.ContainsKey(e.Seat)) return;
        // A real press stores its button code. A triggered event stores a random rating: 0 to 7
        // for hedonic tone, 0 to 6 for intensity, since Next's upper bound is exclusive.
        if (!e.Triggered)
        {
            Analysis.CurrentRound![panelist][SeatToStep[e.Seat]].IntHedonicReply = e.ButtonCode;
        }
        else
        {
            var rc = MethodKey == MeasurementKey.HedonicTone ? Random.Shared.Next(0, 8) : Random.Shared.Next(0, 7);
            Analysis.CurrentRound![panelist][SeatToStep[e.Seat]].IntHedonicReply = rc;
        }
    }
}
