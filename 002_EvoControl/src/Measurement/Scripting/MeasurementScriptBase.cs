/*
 * Provides the shared machinery for olfactometer measurement scripts: it switches the air valves,
 * steps through the session's dilution series, rotates the panel presentation and collects each
 * panelist's button replies per seat. BeginAirPhaseFor opens a reply window per seat in ReplyMap.
 * The seat-button handler passes presses into EvaluateIncomingReply, and EndAllReplyWindows closes
 * the windows; all three work under ReplyLock. Subclasses override the virtual hooks to evaluate
 * replies and the end of each window. EvalThresholdStatus uses EvalRunningRoundStatus to decide
 * from the current round whether every panelist has reached a threshold. The constructor
 * subscribes to seat presses and CleanUpContinuation unsubscribes.
 */
using EvoControl.Measurement.Standards;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.UserInterface;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;

namespace EvoControl.Measurement.Scripting;

using System.Windows;
using static ReplyCode;

public abstract class MeasurementScriptBase : DeviceScript
{
    protected enum TwoSeatHandling
    {
        Normal,
        JustMovePanel,
        DoNothing,
    }

    /// <summary>
    /// Holds the open reply windows, keyed by seat number. Each value is the response record of the
    /// panelist at that seat for the current step. Read and written only under ReplyLock.
    /// </summary>
    protected Dictionary<int, SingleResponse> ReplyMap { get; } = [];

    /// <summary>
    /// Serialises the seat-button handler against the methods that open, close and evaluate reply
    /// windows.
    /// </summary>
    protected readonly object ReplyLock = new();

    public Dictionary<int, int> SeatToStep { get; set; } = [];

    protected MeasurementScriptBase(SessionViewModel session, AnalysisViewModel analysis, Device device)
    {
        Olfactometer = device;
        Session = session;
        Analysis = analysis;
        // Evaluated once here. A randomized series makes EvalRunningRoundStatus return false every
        // time.
        IsRandomizedSeries = Session.Series.IsRandomizedSeries();
        // The base CleanUpContinuation removes this subscription, so an override that replaces it
        // must unsubscribe some other way.
        Olfactometer.SeatAggregate.SeatButtonPressed += SeatAggregate_SeatButtonPressed;
    }

    private bool IsRandomizedSeries { get; set; }

    public bool NeedsExtraValve { get; set; }

    public bool CustomEndOfRoundHandling { get; set; }

    public bool StopAcceptingReplies { get; set; }

    protected SessionViewModel Session { get; }

    public AnalysisViewModel Analysis { get; }

    public int StartStep { get; set; }

    /// <summary>
    /// Drives the main valve, and the extra valve only when NeedsExtraValve is set. A valve whose
    /// output name is not found is skipped silently.
    /// </summary>
    protected void SetAirState(bool newState)
    {
        if (Olfactometer.Outputs.GetOutputByName("MainValve", out int mainValveIndex))
        {
            Olfactometer.Outputs.SetOutput(mainValveIndex, newState);
        }

        if (NeedsExtraValve && Olfactometer.Outputs.GetOutputByName("ExtraValve", out int extraValveIndex))
        {
            Olfactometer.Outputs.SetOutput(extraValveIndex, newState);
        }
    }

    /// <summary>
    /// Applies the setting at requestIndex and returns the next index, or -1 when out of range.
    /// With 3 settings, index 2 selects the last one and returns 3, while index 3 logs and returns
    /// -1 without touching the dilution system.
    /// </summary>
    protected int NextDilution(int requestIndex)
    {
        if (requestIndex >= 0 && requestIndex < Session.Series.Count)
        {
            var currentSetting = Session.Series[requestIndex];
            Logger.Information("Selected dilution {Value}", currentSetting.Value);
            Olfactometer.DilutionSystem.SetDilution(currentSetting, absolute: true);
        }
        else
        {
            Logger.Information("no more dilutions available");
            return -1;
        }

        return requestIndex + 1;
    }

    /// <summary>
    /// Uses the same bounds as NextDilution but only looks, giving null instead of -1.
    /// </summary>
    protected DilutionSetting? PeekNextDilution(int requestedIndex)
    {
        return requestedIndex >= 0 && requestedIndex < Session.Series.Count
            ? Session.Series[requestedIndex]
            : null;
    }

    /// <summary>
    /// The returned index into Session.Panel is also the row into Analysis.CurrentRound. It is -1
    /// when nobody sits at the seat.
    /// </summary>
    protected int PanelistAtSeat(int seat) => Session.Panel.ToList().FindIndex(x => x.Seat == seat);

    protected PanelMotorMapping MoveToNextSeat()
    {
        var pmm = Olfactometer.PanelSelect.MoveBy(MovementDirection.Clockwise);

        Logger.Debug("moving presentation by relative 1 to {PanelMotorMapping}", pmm);

        return pmm;
    }

    /// <summary>
    /// These properties are sent to every seat; TaskMethod implementations call this before
    /// presenting.
    /// </summary>
    protected void EvoPrepare(string maskName, string headerText)
    {
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", maskName);
        Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", headerText);
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "presentationTime", Session.PresentationTime.ToString());
    }

    /// <summary>
    /// Resets all panels to the start mask, clears the air indicator and restores the header only
    /// when Name is set. It then blanks the dilution between two pauses.
    /// </summary>
    protected override bool CleanUpContinuation()
    {
        Logger.Information("Running clean for {Name}", Name);

        Olfactometer.SeatAggregate.SeatButtonPressed -= SeatAggregate_SeatButtonPressed;
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", "start");
        Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", "-1");
        if (!string.IsNullOrEmpty(Name))
        {
            Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", Name);
        }
        Pause(500, true);
        Olfactometer.DilutionSystem.SetToBlank(absolute: true);
        Pause(500, true);
        OnEvoMessageEvent("");

        return true;
    }

    protected void UpdateBreathingTimeIndicator(PanelMotorMapping panelMapping)
    {
        // In this style each seat receiving sample or reference air is sent its own number and
        // every other seat gets -1. Otherwise all seats share one seat-pair value.
        if (Settings.Default.indicator_evo8_style)
        {
            var zeroBasedSeatsWithAir = panelMapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);

            zeroBasedSeatsWithAir.ForEach(s => Olfactometer.SeatAggregate.ChangePanelPropertySingle("topview", "airOnPair", s.ToString(), s));

            foreach (var i in Olfactometer.SeatAggregate.Seats.Where(s => !zeroBasedSeatsWithAir.Contains(s.Seat)).Select(s => s.Seat))
            {
                Olfactometer.SeatAggregate.ChangePanelPropertySingle("topview", "airOnPair", "-1", i);
            }
        }
        else
        {
            Olfactometer.SeatAggregate.ChangePanelProperty("topview", "airOnPair", panelMapping.ZeroBasedSeatPair.ToString());
        }
    }

    /// <summary>
    /// Returns true only when the round is complete, and then sets StopAcceptingReplies to the
    /// argument. With fully_present_thresholds it always returns false, so the whole series is
    /// presented. Otherwise an error-flagged message is sent: the dilution-too-low warning when
    /// some panelist hit every sample, else an empty message.
    /// </summary>
    protected bool EvalThresholdStatus(bool stopAcceptingReplies = true)
    {
        if (Settings.Default.fully_present_thresholds) // ignore round status
        {
            return false;
        }

        bool startAllReplied;
        lock (ReplyLock)
        {
            if (EvalRunningRoundStatus(out startAllReplied))
            {
                StopAcceptingReplies = stopAcceptingReplies;
                return true;
            }
        }

        OnEvoMessageEvent(new EvoMessageEventArgs { IsError = true, Message = startAllReplied ? Resources.DilutionTooLowWarning : string.Empty });

        return false;
    }

    protected virtual void SeatAggregate_SeatButtonPressed(object? sender, SeatButtonPressedEventArgs e)
    {
        int panelistId = PanelistAtSeat(e.Seat);
        // This is a fast rejection before the lock is taken.
        if (StopAcceptingReplies || panelistId == -1)
        {
            return;
        }
        lock (ReplyLock)
        {
            // Checked again under the lock, so a press racing with EndAllReplyWindows is not
            // recorded after its window was evaluated.
            if (StopAcceptingReplies || !ReplyMap.TryGetValue(e.Seat, out var responseTab))
            {
                return;
            }

            EvaluateIncomingReply(responseTab, e);
        }
    }

    /// <summary>
    /// The base version only logs a warning; any subclass that opens reply windows needs to
    /// override it.
    /// </summary>
    protected virtual void EvaluateIncomingReply(SingleResponse responseTab, SeatButtonPressedEventArgs seatEvent)
    {
        Logger.Warning("calling empty base class method for EvaluateIncomingReply");
    }

    public virtual StepByStepMethodAction HandleStepByStepMethod(UserInterfaceHost mainWindow) => StepByStepMethodAction.Nothing;


    public virtual void ManualCleanUp(bool nextStep = false)
    {
    }

    /// <summary>
    /// For each panelist, a missed reply either makes the method return true at once
    /// (halt_missed_reply_dfc) or counts that panelist as done. Otherwise, non-blank steps with a
    /// nonzero reply code are sorted by descending dilution value and a threshold (ITE) is sought
    /// among sample hits. The result is true only if every panelist is done; an empty round also
    /// gives true.
    /// </summary>
    public bool EvalRunningRoundStatus(out bool hasStartReplies)
    {
        hasStartReplies = false;

        // no evaluation for randomized series
        if (IsRandomizedSeries)
        {
            return false;
        }

        var allRoundResults = new List<bool>();

        bool fcQualityMethod = Session.SelectedMethod.ScriptKey is MeasurementKey.DFCHedonic or MeasurementKey.DFCIntensity;

        for (int pid = 0; pid < Analysis.CurrentRound.Count; pid++)
        {
            if (Analysis.CurrentRound[pid].Any(x => x.ReplyCodeSample == MissedReply))
            {
                if (Settings.Default.halt_missed_reply_dfc)
                {
                    return true;
                }
                allRoundResults.Add(true);
                continue;
            }

            var replies = Analysis.CurrentRound[pid].Where(steps => !steps.Dilution.IsBlank && steps.ReplyCodeSample != 0)
                .OrderByDescending(steps => steps.Dilution.Value).ToList();

            if (fcQualityMethod)
            {
                var ite = MeasurementStandard.TryGetITE(replies, x => x.ReplyCodeSample == ReplyCode.SampleHit);
                 // With fc_quality_consec 2, the two replies with the lowest dilution values must
                 // both be SampleHit with a hedonic value. With fewer than 2 replies the count
                 // cannot reach 2, so the panelist is not done.
                 var lastStepsHit = replies.OrderBy(s => s.Dilution.Value)
                                     .Take(Settings.Default.fc_quality_consec)
                                     .Count(reply => reply.ReplyCodeSample == ReplyCode.SampleHit && reply.IntHedonicReply.HasValue) >= Settings.Default.fc_quality_consec;
                allRoundResults.Add(ite is not null && lastStepsHit);
            }
            else
            {
                var ite = MeasurementStandard.TryGetITE(replies, x => x.ReplyCodeSample == ReplyCode.SampleHit);
                allRoundResults.Add(ite is not null);
            }
            // Once any panelist's replies are all sample hits, this stays true for the rest of the
            // loop.
            if (!hasStartReplies)
            {
                hasStartReplies = replies.Count > 0 && replies.All(x => x.ReplyCodeSample == ReplyCode.SampleHit);
            }
        }

        return allRoundResults.All(x => x);
    }

    public event EventHandler? AllRepliesReceived;

    /// <summary>
    /// Raised with null event arguments.
    /// </summary>
    protected void OnAllRepliesReceived() => AllRepliesReceived?.Invoke(this, null);

    /// <summary>
    /// Seats without a panelist are skipped. A window still open for a seat is evaluated by
    /// EndReplyWindow before being replaced. The new record is stamped with its seat and passed to
    /// the callback while the lock is still held.
    /// </summary>
    protected void BeginAirPhaseFor(IEnumerable<int> seats, int step, Action<SingleResponse> response)
    {
        foreach (int seat in seats)
        {
            int pid = PanelistAtSeat(seat);

            if (pid == -1)
            {
                continue;
            }

            var reply = Analysis.CurrentRound[pid][step];

            lock (ReplyLock)
            {
                if (ReplyMap.ContainsKey(seat))
                {
                    EndReplyWindow(seat);
                }
                ReplyMap[seat] = reply;
                reply.SeatNumber = seat;

                response(reply);
            }
        }
    }

    protected virtual void EvaluateEndOfReplyWindow(SingleResponse responseTab)
    {
    }

    /// <summary>
    /// The flag is set before the lock is taken so presses are already refused while waiting.
    /// Entries remain in ReplyMap after evaluation.
    /// </summary>
    protected void EndAllReplyWindows()
    {
        StopAcceptingReplies = true;
        lock (ReplyLock)
        {
            foreach (var seat in ReplyMap.Keys)
            {
                EndReplyWindow(seat);
            }
        }
    }

    /// <summary>
    /// The caller must already hold ReplyLock. A seat with no window is ignored.
    /// </summary>
    private void EndReplyWindow(int seat)
    {
        if (!ReplyMap.TryGetValue(seat, out var responseTab))
        {
            return;
        }

        EvaluateEndOfReplyWindow(responseTab);
    }

    protected static string GetPresentationStatusAsString(PanelMotorMapping mapping, bool blankSample)
    {
        // Seats are zero-based and shown one-based here. Sample 0 and reference 1 give "SampleAir:
        // 1 BlankAir: 2". With blankSample, every seat goes under the blank label as "1,2".
        var sampleSeats = new List<int>() { mapping.SampleAtSeat + 1 };
        if (mapping.FurtherSampleSeats?.Count > 0)
        {
            sampleSeats.AddRange(mapping.FurtherSampleSeats.Select(ss => ss + 1));
        }
        var referenceSeats = new List<int> { mapping.ReferenceAtSeat + 1 };
        if (mapping.FurtherReferenceSeats?.Count > 0)
        {
            referenceSeats.AddRange(mapping.FurtherReferenceSeats.Select(bs => bs + 1));
        }

        if (blankSample)
        {
            sampleSeats.AddRange(referenceSeats);
            return $"{Resources.BlankAir}: {string.Join(",", sampleSeats)}";
        }

        return $"{Resources.SampleAir}: {string.Join(",", sampleSeats)} {Resources.BlankAir}: {string.Join(",", referenceSeats)}";
    }

    /// <summary>
    /// By default stepping continues with no message.
    /// </summary>
    public virtual bool ShouldContinueStepWise(out string message)
    {
        message = string.Empty;
        return true;
    }
}
