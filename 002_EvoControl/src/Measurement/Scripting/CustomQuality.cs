/*
 * Runs an intensity or hedonic rating round on one dilution step. The panel motor moves air past
 * every seat for a configured number of cycles, optionally after a blank pass and an explainer
 * screen, and then each panelist rates on a configurable scale. TaskMethod picks the step through
 * NextDilution, marks it as expecting replies and maps every seat to it in SeatToStep. The
 * overridden button handler stores each rating under that mapping and calls OnAllRepliesReceived
 * once every panelist has one. ManualCleanUp undoes the per-step flags and detaches the handler,
 * and CleanUpContinuation shuts off air and diluter.
 */
using System.Linq;
using System.Windows;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.TouchInterface;
using EvoControl.Dialogs;
using EvoControl.UserInterface;
using EvoControl.ViewModels;

namespace EvoControl.Measurement.Scripting;

public class CustomQuality : MeasurementScriptBase
{
    /// <summary>
    /// Panel state names for the rating screen and for the optional explanation screen shown before
    /// it.
    /// </summary>
    private const string ConfigurableIntensityMaskKey = "cfgIntensity";
    private const string ExplainerScreenKey = "explain";

    private int _currentStep;
    /// <summary>
    /// Mask shown first: the explainer when a description is enabled, otherwise the rating screen.
    /// </summary>
    private string PanelMask { get; set; }
    private int ScaleStart { get; set; }
    private int ScaleEnd { get; set; }

    public CustomQuality(SessionViewModel session, Device device, AnalysisViewModel analysis) : base(session,
        analysis, device)
    {
        Name = "Custom Intensity/Hedonics";
        CustomEndOfRoundHandling = true;
        NeedsExtraValve = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve;
    }

    protected override bool TaskMethod()
    {
        // Unlike the ASTM scripts, this moves the panel motor at once and uses the mapping that
        // the move returns.
        var mapping = Properties.Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.MoveRandom()
            : Olfactometer.PanelSelect.MoveTo(0);
        ScaleStart = Properties.Settings.Default.custom_quality_scale_start;
        ScaleEnd = Properties.Settings.Default.custom_quality_scale_end;
        var cycles = Properties.Settings.Default.quality_cycles;
        var indicateSample = Properties.Settings.Default.custom_quality_indicate_sample;
        var indicateExplainer = Properties.Settings.Default.custom_quality_show_description;
        var explainerText = Properties.Settings.Default.custom_quality_description_text;
        Logger.Information("Starting (randomized: {DefaultRandomizeStart}) at Seat {PanelMotorMapping}",
            Properties.Settings.Default.randomize_start, mapping);
        Pause(500);
        SetAirState(true);
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "qualityScaleStart", ScaleStart.ToString());
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "qualityScaleEnd", ScaleEnd.ToString());
        // Half steps let the panel offer ratings in 0.5 increments between ScaleStart and
        // ScaleEnd.
        Olfactometer.SeatAggregate.ChangePanelProperty("root",
            "qualityScaleStep", Properties.Settings.Default.custom_quality_halfsteps ? "0.5" : "1");
        PanelMask = indicateExplainer ? ExplainerScreenKey : ConfigurableIntensityMaskKey;
        Logger.Information("Showing initial mask {PanelMask}", PanelMask);
        EvoPrepare(PanelMask, Name);
        if (indicateExplainer)
        {
            // Windows line breaks in the settings text become single newlines before the text is
            // sent to the panels.
            explainerText = explainerText.Replace("\r\n", "\n");
            Olfactometer.SeatAggregate.ChangePanelProperty("explainMessage", "text", explainerText);
        }

        // Each iteration advances one seat, so a pass covers every seat, or four positions on the
        // extra-valve variant.
        var loops = Olfactometer.MetaData.Variant == DeviceVariant.WithExtraValve ? 4 : Olfactometer.PanelCount;
        if (indicateSample && Properties.Settings.Default.prepend_blank)
        {
            Logger.Information("Indicating blank round to panel ports.");
            Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", Properties.Resources.BlankCycleHint);
        }

        // Execute an initial blank cycle, so that panelists will have a blank situation
        if (Properties.Settings.Default.prepend_blank)
        {
            Logger.Information("Running initial blank cycle.");
            OnEvoMessageEvent(Properties.Resources.BlankCycleHint);
            Olfactometer.DilutionSystem.SetToBlank(false);
            // One full pass of blank air, seat by seat, before the step is presented.
            for (var blankIterative = 0; blankIterative < loops; blankIterative++)
            {
                UpdateBreathingTimeIndicator(mapping);
                Pause(Session.PresentationTime);
                mapping = MoveToNextSeat();
            }
        }

        // Determine the next diluter getting the current step or the 0 index. Then reduce it by one
        StartStep = NextDilution(StartStep);
        // E.g. NextDilution returning 3 makes index 2 the current step; ManualCleanUp relies on
        // StartStep - 1 being this index.
        _currentStep = StartStep - 1;
        for (var i = 0; i < Session.Panel.Count; i++)
        {
            // Rows of CurrentRound are addressed by a panelist's position in Session.Panel.
            Analysis.CurrentRound[i][_currentStep].RepliesToSample = true;
        }

        foreach (var panelist in Session.Panel)
        {
            // Lets the button handler find the entry a press belongs to; presses from a seat
            // without a mapping are ignored.
            SeatToStep[(int)panelist.Seat!] = _currentStep;
        }

        for (var cycle = 0; cycle < cycles; cycle++)
        {
            OnEvoMessageEvent(string.Format(Properties.Resources.CycleHint, cycle + 1, cycles));
            for (var currentIteration = 0; currentIteration < loops; currentIteration++)
            {
                // Each iteration updates the breathing indicator for the seats now receiving air
                // before the presentation time runs.
                UpdateBreathingTimeIndicator(mapping);
                // If we want to indicate which panelist gets name the sample vs reference and wait for all
                // pairs to receive air the current pair
                if (indicateSample)
                {
                    // Sample presentation won't be blank here since we disallow blank containing actions
                    var sampleSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Sample);
                    var referenceSeats = mapping.AllSeatsWithPresentationOfType(PresentationType.Reference);
                    // Display "Sample" respectively "Reference" for the current pair of panelists
                    sampleSeats.ForEach(s => 
                        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.SampleAir, s));
                    referenceSeats.ForEach(s => 
                        Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Properties.Resources.Reference, s));
                }

                Pause(Session.PresentationTime);
                mapping = MoveToNextSeat();
            }
        }
        
        // The explainer gives way to the rating screen only after all cycles, so rating starts
        // once the sample has been presented.
        if (indicateExplainer)
        {
            Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", ConfigurableIntensityMaskKey);
        }
        Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", Properties.Resources.PleaseMakeAChoice);
        // Returns at once; the round ends when all ratings are in, or through the step-by-step
        // dialog.
        return true;
    }
    
    // If we don't move on we need to turn off the air and blank the valve
    protected override bool CleanUpContinuation()
    {
        Logger.Information("Running customized cleanup continuation for {Name}", Name);
        SetAirState(false);
        Olfactometer.DilutionSystem.SetToBlank();
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
        OnEvoMessageEvent("");
        return true;
    }

    protected override void SeatAggregate_SeatButtonPressed(object sender, SeatButtonPressedEventArgs e)
    {
        // Presses are dropped when no panelist sits at the seat, when the seat has no step
        // mapping, or once replies are no longer accepted.
        var panelist = PanelistAtSeat(e.Seat);
        if (panelist == -1)
            return;
        if (!SeatToStep.ContainsKey(e.Seat))
            return;

        if (StopAcceptingReplies)
            return;
        lock (ReplyLock)
        {
            if (!e.Triggered)
            {
                // A real press stores the button code as the rating, and a later press replaces
                // it.
                Analysis.CurrentRound[panelist][SeatToStep[e.Seat]].IntHedonicReply = e.ButtonCode;
            }
            else
            {
                // Triggered events get a random rating; Random.Next excludes its upper bound, so a
                // scale from 1 to 9 draws 1 to 8.
                var buttonValue = System.Random.Shared.Next(Properties.Settings.Default.custom_quality_scale_start,
                    Properties.Settings.Default.custom_quality_scale_end);
                Analysis.CurrentRound[panelist][SeatToStep[e.Seat]].IntHedonicReply = buttonValue;
            }
        }

        // Called after the lock is released; HasAllReplies takes the lock again for its own read.
        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }
    }

    /// <summary>
    /// True once every panelist has a rating for the current step; an empty round counts as
    /// complete.
    /// </summary>
    private bool HasAllReplies()
    {
        lock (ReplyLock)
        {
            return Analysis.CurrentRound.All(panelistReplies =>
                panelistReplies[_currentStep].IntHedonicReply != null);
        }
    }

    public override StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow)
    {
        // Checks for a complete round before the modal dialog opens, then returns the action the
        // dialog chose.
        var d = new CustomHedIntMethodDialog(this, Olfactometer)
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

    public override void ManualCleanUp(bool nextStep)
    {
        // Reset state of responses to previous state to let NextDilution() compute the right value
        foreach (var panelist in Session.Panel)
        {
            // Since _currentStep equals StartStep - 1, every seat stays mapped to the step just
            // run.
            SeatToStep[(int)panelist.Seat!] = StartStep - 1;
        }

        // Just to be sure, we need to avoid that continuing the method suddenly starts processing feedback
        Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
        // Reset the RepliesToSample flag on all results.
        for (var i = 0; i < Session.Panel.Count; i++)
        {
            // Clears the flag set in TaskMethod so the step no longer expects replies.
            Analysis.CurrentRound[i][_currentStep].RepliesToSample = false;
        }

        // When not moving on to the next step, the panels go back to the start screen with no air
        // indicator and the method name as header.
        if (!nextStep)
        {
            Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", "start");
            Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
            if (!string.IsNullOrEmpty(Name))
            {
                Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", Name);
            }
        }

        OnEvoMessageEvent("");
    }
}
