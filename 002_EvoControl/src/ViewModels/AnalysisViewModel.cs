/*
 * Runs one measurement analysis page. The constructor labels the seats with panel member names,
 * builds an empty response grid with one row per panel member and one cell per series step, and
 * sets up the matrix and pressure gauge views. StartAnalysis then loops over script runs. Each run
 * uses a fresh cancellation source and watches for seat connection loss. After a run it stores the
 * round's responses in the session, flushes, and then either waits and prepares another round or
 * stops and navigates to the session overview. CancelAnalysis shares the token source and
 * KeepResults with that loop, so a cancel from the UI ends the running script and decides whether
 * its partial round is stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement;
using EvoControl.Measurement.Scripting;
using EvoControl.Measurement.Scripting.Flushing;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.ViewModels.DeviceTopView;
using EvoControl.ViewModels.HardwareTest;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.ViewModels;

public sealed partial class AnalysisViewModel : ViewModelBase, IPageViewModel
{
    private readonly IServiceProvider _serviceProvider;

    private readonly Device _device;

    public DeviceTopViewModel TopViewModel { get; }

    public SessionViewModel Session { get; }

    [ObservableProperty] private PressureGaugeViewModel _pressureGaugeView;

    [ObservableProperty] private MatrixViewModel _matrixView;

    [ObservableProperty] private EvoMessageEventArgs _message = new();

    /// <summary>
    /// One inner collection per panel member, indexed by series step. The same instance is handed
    /// to MatrixView as Replies, and PrepareRound clears and refills it in place.
    /// </summary>
    public ObservableCollection<ObservableCollection<SingleResponse>> CurrentRound { get; set; } = [];

    /// <summary>
    /// Created anew for each script run in StartAnalysis and never reset to null, so after the
    /// first run CancelAnalysis treats the page as measuring.
    /// </summary>
    private CancellationTokenSource? TokenSource { get; set; }

    [ObservableProperty] private bool _showPreviousRounds;

    /// <summary>
    /// Set to true before every script run, possibly set to false by CancelAnalysis, and read after
    /// a normal round to decide whether its responses reach the session.
    /// </summary>
    private bool KeepResults { get; set; }

    /// <summary>
    ///     Timestamp that indicates when the analysis process has started.
    /// </summary>
    public DateTime RoundStartedAt { get; set; }

    public AnalysisViewModel(DeviceTopViewModel topViewModel, IServiceProvider serviceProvider, Device device, SessionViewModel session)
    {
        _serviceProvider = serviceProvider;
        _device = device;
        TopViewModel = topViewModel;
        Session = session;
        // The header shows the sample name, with its container in parentheses when ContainedIn is
        // set, or only the noun when there is no current sample.
        if (session.CurrentSample != null)
        {
            if (string.IsNullOrEmpty(session.CurrentSample.ContainedIn))
            {
                Header = $"{Resources.MeasurementNoun} {session.CurrentSample?.Name}";
            }
            else
            {
                Header = $"{Resources.MeasurementNoun} {session.CurrentSample.Name} ({session.CurrentSample.ContainedIn})";
            }
        }
        else
        {
            Header = $"{Resources.MeasurementNoun}";
        }

        // Clears every seat name first, so seats missing from SeatMap show no leftover name.
        TopViewModel.Seats.ForEach(s => s.PanelistName = string.Empty);
        // Add panel names
        foreach (var panelMember in Session.SeatMap)
        {
            TopViewModel.SetPanelistName(panelMember.Key, $"{panelMember.Value}");
        }
        // Fills the grid before the matrix view receives it as Replies.
        PrepareRound();
        TopViewModel.ShowPanelNames = true;
        TopViewModel.ShowNoseMasks = true;
        TopViewModel.EnablePanelAssignment = false;
        MatrixView = new MatrixViewModel
        {
            Replies = CurrentRound,
            Series = Session.Series.Steps.Select(s => s.ToString()).ToList(),
            PanelMemberNames = Session.Panel.Select(p => p.ToString()).ToList()
        };
        PressureGaugeView = _serviceProvider.GetService<PressureGaugeViewModel>()!;
    }

    private Task<bool> DoFlush()
    {
        // The flush_round setting is used both as the script's total time and, read as
        // milliseconds, as the TimeSpan given to StartScriptOperation. The extra valve is
        // requested only for methods with two cups.
        var flushScript = new FlushingScript
        {
            Method = FlushMethod.SmallFlush,
            Olfactometer = _device,
            TotalFlushingTime = Settings.Default.flush_round,
            ReportsProgress = true,
            NeedsExtraValve = Session.SelectedMethod.CupCount == 2
        };
        return StartScriptOperation(flushScript, Resources.FlushingIndicator, TimeSpan.FromMilliseconds(Settings.Default.flush_round), true);
    }

    private void OnEvoMessageEvent(object sender, EvoMessageEventArgs e)
    {
        // Copies the script's latest message into the bound Message property.
        Message = e;
    }

    [RelayCommand]
    private void TogglePreviousRounds()
    {
        ShowPreviousRounds = !ShowPreviousRounds;
    }

    [RelayCommand]
    private async Task StartAnalysis()
    {
        // Step index where the next script run begins. Step-by-step methods move it forward or
        // back between iterations.
        var startStep = 0;
        var mainWindow = _serviceProvider.GetRequiredService<UserInterface.UserInterfaceHost>();

        #region ENV1232 specific code, do not delete!

        // Under the applied standard, a new analysis is refused until 30 s after the last finished
        // measurement. For example, a measurement finished 12 s ago gives a message with 18 s
        // remaining, and the method returns before the gauge starts.
        if (Settings.Default.apply_standard && Session.HasResults && Session.SelectedMethod.IsEN13725Method)
        {
            var span = DateTimeOffset.Now - Session.ResultsCurrentSample.FinishedAt!.Value;
            if (span.TotalSeconds < 30)
            {
                // less than 30s after last analysis measurement - not legal!
                var remainTime = 30 - span.TotalSeconds;
                MessageBox.Show(string.Format(Resources.WaitTimeNotElapsed, remainTime), Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        #endregion

        PressureGaugeView.TryStart();

        // Each iteration is one script run: a whole round, or a single step for methods with
        // custom end-of-round handling.
        while (true)
        {
            IsWorking = false;
            Message = new EvoMessageEventArgs();
            ShowPreviousRounds = false;
            var script = Session.SelectedMethod.CreateScriptInstance(Session, _device, this);
            script.StartStep = startStep;
            script.EvoMessageEvent += OnEvoMessageEvent;
            RoundStartedAt = DateTime.Now;
            TokenSource = new CancellationTokenSource();
            var connectionLostFlag = false;
            var panelPortErrorMessage = "";
            KeepResults = true;
            // The handler records the seat port message and cancels the token so script.Run
            // returns. It is detached right after the run, so it cannot act on later runs.
            EventHandler<DeviceStateEventArgs> connectionLostHandler = (_, e) =>
            {
                connectionLostFlag = true;
                panelPortErrorMessage = e.Message;
                TokenSource.Cancel();
            };
            _device.SeatAggregate.DeviceState += connectionLostHandler;
            await script.Run(TokenSource.Token);
            _device.SeatAggregate.DeviceState -= connectionLostHandler;
            script.EvoMessageEvent -= OnEvoMessageEvent;
            // After a lost connection the round is not stored. The error is shown, the device is
            // flushed, and the loop ends.
            if (connectionLostFlag)
            {
                MessageBox.Show(mainWindow, panelPortErrorMessage, Resources.ErrorNoun, MessageBoxButton.OK, MessageBoxImage.Stop);
                await DoFlush();
                break;
            }

            if (script.CustomEndOfRoundHandling)
            {
                var action = script.HandleStepByStepMethod(mainWindow);
                // ManualCleanUp is passed true only when advancing to the next step.
                script.ManualCleanUp(action == StepByStepMethodAction.NextStep);
                if (action == StepByStepMethodAction.CancelMethod)
                {
                    break;
                }

                if (action == StepByStepMethodAction.FinishRound)
                {
                    Session.AddRoundResults(CurrentRound.Select(t => t.ToList()).ToList(), RoundStartedAt);
                    break;
                }

                if (action == StepByStepMethodAction.RepeatStep)
                {
                    // startStep becomes one below the script's StartStep. For example, StartStep 3
                    // gives 2, and cell 2 of every panel member's row is replaced by an empty
                    // response with the series dilution for step 2 before the loop reruns from
                    // there.
                    startStep = script.StartStep - 1;
                    // only repeat the current step, delete the previous data
                    foreach (var panelMember in CurrentRound)
                    {
                        panelMember[startStep] = new SingleResponse(Session.SelectedMethod.ScriptKey)
                        {
                            Dilution = Session.Series[startStep]
                        };
                    }

                    continue;
                }

                if (action == StepByStepMethodAction.NextStep)
                {
                    startStep = script.StartStep;
                    // -1 or Series.Count means no step is left. With 6 steps, a StartStep of 6
                    // stores the round and ends the loop.
                    if (startStep == -1 || startStep == Session.Series.Count)
                    {
                        // finished round
                        Session.AddRoundResults(CurrentRound.Select(t => t.ToList()).ToList(), RoundStartedAt);
                        break;
                    }

                    continue;
                }

                // Any other action returns at once and skips the gauge stop and the navigation
                // after the loop.
                IsWorking = false;
                return;
            }

            // Normal rounds are stored unless the cancel dialog answered No.
            if (KeepResults)
            {
                Session.AddRoundResults(CurrentRound.Select(t => t.ToList()).ToList(), RoundStartedAt);
            }

            Session.ForceRefreshBindings();
            // Reaching this line requires CustomEndOfRoundHandling to be false, because that
            // branch always leaves the iteration, so previous rounds are shown here.
            ShowPreviousRounds = !script.CustomEndOfRoundHandling;
            await DoFlush();

            if (Session.SelectedMethod.IsForcedChoiceVariant)
            {
                // Any cell holding forced choice code 42 ends the loop when halt_missed_reply_dfc
                // is set.
                if (CurrentRound.Any(cr => cr.Any(sr => sr.ForcedChoiceCode == 42))
                    && Settings.Default.halt_missed_reply_dfc)
                {
                    break;
                }
            }

            if (Settings.Default.auto_next_round)
            {
                // With automatic rounds, the loop stops at a compliant result or at 5 recorded
                // rounds. A null ResultsCurrentSample gives false for both checks, so the loop
                // continues.
                if (Session.ResultsCurrentSample?.CompliantResult ?? false)
                {
                    break;
                }

                if (Session.ResultsCurrentSample?.Rounds.Count >= 5)
                {
                    break;
                }
            }
            else if (!Settings.Default.auto_next_round)
            {
                break;
            }

            // Waits 30000 ms before the next round. A true result from StartScriptOperation ends
            // the loop; otherwise the grid is reset for the next round.
            var waitingScript = new WaitingProgressScript
            {
                Total = 30 * 1000,
                ReportsProgress = true
            };
            if (await StartScriptOperation(waitingScript, Resources.WaitingForNextRound, null, true)) break;
            PrepareRound();
        }

        // Every break lands here: the gauge is stopped and the page returns to the session
        // overview.
        PressureGaugeView.Stop();
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<SessionOverviewViewModel>();
    }

    /// <summary>
    /// Rebuilds the grid. With 4 panel members and 6 series steps it holds 4 rows of 6 responses,
    /// each carrying the method's ScriptKey and that step's dilution.
    /// </summary>
    private void PrepareRound()
    {
        CurrentRound.Clear();
        for (var index = 0; index < Session.Panel.Count; index++)
        {
            CurrentRound.Add([]);
            var last = CurrentRound.Last();
            for (var i = 0; i < Session.Series.Count; i++)
            {
                last.Add(new SingleResponse(Session.SelectedMethod.ScriptKey)
                {
                    Dilution = Session.Series[i]
                });
            }
        }
    }

    [RelayCommand]
    private void CancelAnalysis()
    {
        var mainWindow = _serviceProvider.GetRequiredService<UserInterface.UserInterfaceHost>();
        // A measurement counts as under way while IsWorking is set or once any run has created
        // TokenSource; otherwise the gauge is stopped and the page is left.
        if (IsWorking || TokenSource != null)
        {
            if (Session.SelectedMethod.ScriptKey == MeasurementKey.CustomQuality)
            {
                // For CustomQuality only a yes/no question is asked. KeepResults stays true, so a
                // cancelled round is still stored.
                if (MessageBox.Show(mainWindow, Resources.CancelCurrentMeasurementQuestion, Resources.QuestionNoun, MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    TokenSource.Cancel();
                }
            }
            else
            {
                var result = MessageBox.Show(mainWindow, Resources.KeepResultsAnywayQuestion, Resources.QuestionNoun, MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question, MessageBoxResult.Cancel);
                // Cancel closes the question without stopping anything. Yes keeps the partial
                // round and No discards it once the script returns.
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }

                KeepResults = result == MessageBoxResult.Yes;

                TokenSource.Cancel();
            }
        }
        else
        {
            PressureGaugeView.Stop();
            _serviceProvider.GetRequiredService<NavigationService>().Navigate<SessionOverviewViewModel>();
        }
    }
}
