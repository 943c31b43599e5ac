/*
 * Presents one step of a dual forced-choice measurement, then waits for replies. It selects the
 * next dilution, turns the air on and rotates the panel once per seat pair. For each panelist it
 * records which mask carried the sample and which step each seat answers. Button presses are
 * decoded into a forced-choice code for that step, and AllRepliesReceived fires once every
 * panelist has one. HandleStepByStepMethod shows a dialog that returns the next action, and
 * ManualCleanUp resets the step and detaches the handler.
 */
using EvoControl.Dialogs;
using EvoControl.Measurement.Standards;
using EvoControl.Properties;
using EvoControl.UserInterface;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;

namespace EvoControl.Measurement.Scripting;

public class PausedForcedChoice : MeasurementScriptBase
{
    /// <summary>
    /// This is the step shown in this call; StartStep already points past it once TaskMethod has
    /// run.
    /// </summary>
    private int _currentStep;

    private string MaskName { get; set; }

    public PausedForcedChoice(SessionViewModel session, Device device, bool extraValve, AnalysisViewModel analysis)
        : base(session, analysis, device)
    {
        Name = "Dual Forced Choice";
        MaskName = "forcedChoice";
        NeedsExtraValve = extraValve;
        CustomEndOfRoundHandling = true;
    }

    protected override bool TaskMethod()
    {
        // The coin flip matters only when randomize_start is off. It decides whether the sample or
        // the reference is moved to seat 0.
        bool leftOrRightSampleStart = Random.Shared.NextDouble() < 0.5;

        var mapping = Settings.Default.randomize_start
            ? Olfactometer.PanelSelect.MoveRandom()
            : (leftOrRightSampleStart ? Olfactometer.PanelSelect.MoveTo(0, false) : Olfactometer.PanelSelect.MoveReferenceTo(0));

        _currentStep = StartStep;
        // Advances StartStep, which becomes -1 once the series is exhausted.
        StartStep = NextDilution(StartStep);
        EvoPrepare(MaskName, Name);
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");

        Pause(500);
        SetAirState(true);

        // Each pass presents one sample/reference pair, then rotates by one. With 8 panels that is
        // 4 presentations of PresentationTime each.
        for (int i = 0; i < Olfactometer.PanelCount / 2; i++)
        {
            Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "state", MaskName, mapping.SampleAtSeat);
            Olfactometer.SeatAggregate.ChangePanelPropertySingle("root", "state", MaskName, mapping.ReferenceAtSeat);

            int pidSample = PanelistAtSeat(mapping.SampleAtSeat);
            int pidReference = PanelistAtSeat(mapping.ReferenceAtSeat);

            UpdateBreathingTimeIndicator(mapping);

            // The sample seat's panelist smells the sample on the PrimaryLeft mask and the
            // reference seat's panelist on the Right mask. GetForcedChoiceCode later compares
            // presses against this.
            if (pidSample != -1)
            {
                Analysis.CurrentRound[pidSample][_currentStep].SampleOnMask = NoseMask.PrimaryLeft;
            }

            if (pidReference != -1)
            {
                Analysis.CurrentRound[pidReference][_currentStep].SampleOnMask = NoseMask.Right;
            }

            // Both seats of the pair answer for the current step.
            SeatToStep[mapping.ReferenceAtSeat] = SeatToStep[mapping.SampleAtSeat] = _currentStep;

            Pause(Session.PresentationTime);
            mapping = MoveToNextSeat();
        }

        // The air is left on here; CleanUpContinuation turns it off.
        Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", Resources.PleaseMakeAChoice);

        return true;
    }

    /// <summary>
    /// Replaces the base cleanup entirely, so the seat handler stays subscribed until
    /// ManualCleanUp.
    /// </summary>
    protected override bool CleanUpContinuation()
    {
        SetAirState(false);
        Olfactometer.DilutionSystem.SetToBlank(absolute: true);
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
        OnEvoMessageEvent("");
        return true;
    }

    public override void ManualCleanUp(bool nextStep = false)
    {
        // StartStep - 1 is the step just presented, because TaskMethod advanced StartStep.
        Logger.Information("clearing {SeatToStepName} for Step = {StartStep}", nameof(SeatToStep), StartStep - 1);

        foreach (var panelist in Session.Panel)
        {
            // Assumes every panelist has a seat; a null seat throws here.
            SeatToStep[panelist.Seat!.Value] = StartStep - 1;
        }

        for (int pid = 0; pid < Analysis.CurrentRound.Count; pid++)
        {
            Analysis.CurrentRound[pid][_currentStep].SampleOnMask = NoseMask.None;
        }

        Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
    }

    protected override void SeatAggregate_SeatButtonPressed(object? sender, SeatButtonPressedEventArgs e)
    {
        int panelistId = PanelistAtSeat(e.Seat);

        if (panelistId == -1 || !SeatToStep.ContainsKey(e.Seat) || StopAcceptingReplies)
        {
            Logger.Warning($"Invalid seat event {e}, {nameof(PanelistAtSeat)} = {panelistId}, {nameof(SeatToStep)} {nameof(Dictionary<int, int>.ContainsKey)} = {SeatToStep.ContainsKey(e.Seat)}{nameof(StopAcceptingReplies)} = {StopAcceptingReplies}");
            return;
        }

        lock (ReplyLock)
        {
            // The low 2 bits carry the left button event and the next 8 bits the right. ButtonCode
            // 0b0110 gives left 2 and right 1.
            int leftButtonEvent = e.ButtonCode & 0b11;
            int rightButtonEvent = (e.ButtonCode >> 2) & 0b11111111;

            var response = Analysis.CurrentRound[panelistId][SeatToStep[e.Seat]];

            response.ForcedChoiceCode = DualForcedChoice.GetForcedChoiceCode(response.SampleOnMask, leftButtonEvent, rightButtonEvent);
            Olfactometer.SeatAggregate.ChangePanelPropertySingle("header", "text", Resources.ResponseReceivedNote, e.Seat);
        }

        // Checked after the lock is released, since HasAllReplies takes it again.
        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }
    }

    public override StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow)
    {
        var dlg = new PausedForcedChoiceDialog(this, Olfactometer) { Owner = mainWindow };

        // Checked before the dialog opens, so replies that were already complete still raise the
        // event.
        if (HasAllReplies())
        {
            OnAllRepliesReceived();
        }

        dlg.ShowDialog();

        return dlg.ActionToTake;
    }


    /// <summary>
    /// A ForcedChoiceCode above 0 counts as answered. The check covers only the current step, for
    /// every panelist in the round.
    /// </summary>
    private bool HasAllReplies()
    {
        lock (ReplyLock)
        {
            return Analysis.CurrentRound.All(panelistReplies => panelistReplies[_currentStep].ForcedChoiceCode > 0);
        }
    }
}
