using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.CompilerServices;
using EvoControl.Measurement;
using EvoControl.Measurement.Scripting;
using EvoControl.Measurement.Standards;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Olfactometer.TouchInterface;
using Stubs;

namespace EvoControl.Tests;

/// <summary>what an assessor senses at a steady moment: its seat's place in the pair the panel
/// motor stands at, the odour the open main valve blows to that pair (the dilution value, null for
/// clean air), and the presentation its panel shows; Smelled holds the odour its seat got in the
/// sample place at each presentation since its last press</summary>
internal sealed record Sniff(int Seat, bool AtSample, bool AtReference, double? Odour, int Presentation,
    IReadOnlyDictionary<int, double> Smelled);

/// <summary>
/// A measurement on the device stand-in: the real Device configured on it and set up by
/// InitEvoScript, a session with a short dilution series and one panelist on each seat, and a
/// panel of assessors. Each assessor senses what the stand-in presents at its seat (panel motor,
/// dilution motors, valves, the panel properties its seat got) and presses its seat button as
/// Answer and Prompted tell. Measure runs the method as AnalysisViewModel.StartAnalysis does,
/// without its message boxes and dialogs.
/// </summary>
internal sealed class MethodRig : IAsyncDisposable
{
    private const string Serial = "EVO-M01";
    private const int PanelMicro = 200, DilutionMicro = 200; // microsteps a segment / a step

    /// <summary>dilution ID n sits at motor steps (n, n); ID 0 is the blank</summary>
    private static readonly double[] Calibration = [1000, 300, 100, 30, 10];

    private readonly DeviceStandIn _standIn;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<IStepperMotor, bool> _moving = [];
    private readonly Dictionary<int, SeatView> _seats = [];
    private Task? _panel;

    public Device Device { get; } = new();
    public SessionViewModel Session { get; private set; } = null!;
    public AnalysisViewModel Analysis { get; private set; } = null!;
    public DeviceStandIn StandIn => _standIn;
    public int Seats { get; }

    /// <summary>the dilution values the stand-in's dilution motors stood at, one entry a change</summary>
    public List<double> Presented
    {
        get { lock (_presented) return [.. _presented]; }
    }

    private readonly List<double> _presented = [];

    /// <summary>the button code an assessor presses at a steady moment, if any</summary>
    public Func<Sniff, byte?> Answer { get; set; } = _ => null;

    /// <summary>the button code an assessor presses when its panel gets a property ("object.property=value")</summary>
    public Func<int, string, IReadOnlyDictionary<int, double>, byte?> Prompted { get; set; } = (_, _, _) => null;

    private MethodRig(int seats)
    {
        Seats = seats;
        _standIn = new DeviceStandIn(Enumerable.Repeat(Serial, seats).ToArray()).Start();
    }

    public static async Task<MethodRig> Start(MeasurementKey method, int seats, params double[] series)
    {
        var rig = new MethodRig(seats);
        try
        {
            await rig.Setup(method, series);
        }
        catch
        {
            await rig.DisposeAsync();
            throw;
        }

        return rig;
    }

    private async Task Setup(MeasurementKey method, double[] series)
    {
        await Device.ConfigureEvo(new DeviceRecord
        {
            Address = "127.0.0.1",
            Serial = Serial,
            PanelCount = Seats,
            Dilution1 = new() { Name = "Dilution1", Wired = 0, Resolution = 8 * DilutionMicro, Steps = 8 },
            Dilution2 = new() { Name = "Dilution2", Wired = 1, Resolution = 8 * DilutionMicro, Steps = 8 },
            PanelStepper = new() { Name = "Panel", Wired = 2, Resolution = 6 * PanelMicro, Steps = 6 },
            Outputs =
            [
                new Output { Name = "MainValve", Wired = 0 },
                new Output { Name = "ExtraValve", Wired = 1 },
                new Output { Name = "FlushValve", Wired = 2 },
                new Output { Name = "PWM", Wired = 3 },
            ],
            Dilutions = Enumerable.Range(0, Calibration.Length + 1).Select(id => new DilutionSetting { ID = id, M1 = id, M2 = id }).ToList(),
            PWMBlank = 40,
        }, bindTarget: IPAddress.Loopback);
        Device.DilutionSystem.FromRealData(Enumerable.Range(1, Calibration.Length).ToDictionary(id => id,
            id => new SingleCalibration { Id = id, Value1 = Calibration[id - 1], Value2 = Calibration[id - 1], PWMOneMask = 100 + id }));
        foreach (var motor in new[] { Device.Dilution1, Device.Dilution2, Device.PanelStepper })
        {
            _moving[motor] = false;
            motor.MotorStatusChanged += (_, e) => { lock (_moving) _moving[motor] = e.Status == MotorStatus.Pending; };
        }

        await new InitEvoScript { Olfactometer = Device }.Run(CancellationToken.None);
        // The script sends its panel properties about 700 ms after the discovery; a seat connected
        // later than that (a busy machine) has none. The frames in flight land before the panel sits.
        await Until(() => Device.SeatAggregate.Seats.Count == Seats);
        await Task.Delay(300);

        var steps = new DilutionSeriesViewModel(Device);
        steps.FromCollection(series.Select(v => Device.DilutionSystem.Dilutions.First(d => d.Value == v)));
        Session = new SessionViewModel(Device, steps)
        {
            SelectedMethod = MeasurementStandard.AvailableMethods.First(m => m.ScriptKey == method),
            PresentationTime = 500,
        };
        Session.Samples.Add(new SampleModel { Id = 7, Name = "n-butanol" });
        for (var seat = 0; seat < Seats; seat++)
        {
            Session.Panel.Add(new PanelistModel { Id = 100 + seat, Seat = seat, Qualified = true });
        }

        // AnalysisViewModel's constructor builds the device top view, whose WPF types do not load
        // here; the scripts use only its CurrentRound, laid out as its PrepareRound does.
        Analysis = (AnalysisViewModel)RuntimeHelpers.GetUninitializedObject(typeof(AnalysisViewModel));
        Analysis.CurrentRound = new(Session.Panel.Select(_ => new ObservableCollection<SingleResponse>(
            Session.Series.Steps.Select(step => new SingleResponse(method) { Dilution = step }))));

        for (var seat = 0; seat < Seats; seat++)
        {
            _seats[seat] = new SeatView { Seen = _standIn.Received(seat).Count };
        }
        _panel = Task.Run(SitPanel);
    }

    public static async Task Until(Func<bool> condition, int ms = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>the dilution value the dilution motors of the stand-in stand at (0 for the blank), null between steps</summary>
    public double? PresentedDilution()
    {
        // the dilution wheels turn the other way round (InvertFlow), the short way past the end
        int Step(int wire) => ((-_standIn.Position(wire) / DilutionMicro) % 8 + 8) % 8;
        var (m1, m2) = (Step(0), Step(1));
        return Device.DilutionSystem.Dilutions.FirstOrDefault(d => d.M1 == m1 && d.M2 == m2)?.Value;
    }

    private bool ValveOpen(string name) =>
        Device.Outputs.GetOutputByName(name, out var wire) && _standIn.Output(wire) == 1;

    /// <summary>what the panel knows of one seat: the properties its panel got so far, the state it
    /// saw at the last look and the last one it judged, and what it smelled since its last press</summary>
    private sealed class SeatView
    {
        public int Seen;
        public string Looked = "", Judged = "";
        public Dictionary<int, double> Smelled = [];
    }

    /// <summary>every 20 ms: a seat of the pair in front of the panel motor senses what is
    /// presented there once the motors stood still and its panel showed the same presentation at
    /// two looks in a row; every new property a seat's panel got is a prompt</summary>
    private async Task SitPanel()
    {
        var mappings = Enumerable.Range(0, Seats).Select(s => Device.PanelSelect.GetMappingForSeat(s)!).ToList();
        var last = "";
        while (!_stop.IsCancellationRequested)
        {
            await Task.Delay(20);
            var received = Enumerable.Range(0, Seats).Select(_standIn.Received).ToList();
            bool moving;
            lock (_moving) moving = _moving.Values.Any(m => m);
            var segment = ((_standIn.Position(2) / PanelMicro) % 6 + 6) % 6;
            var mapping = mappings.FirstOrDefault(m => m.MotorPosition == segment);
            var dilution = PresentedDilution();
            var mainValve = ValveOpen("MainValve");
            var look = moving || mapping == null || dilution == null ? "" : $"{segment} {dilution} {mainValve}";
            lock (_presented)
            {
                if (look != "" && look == last && _presented.LastOrDefault(-1) != dilution)
                {
                    _presented.Add(dilution!.Value);
                }
            }
            last = look;

            for (var seat = 0; seat < Seats; seat++)
            {
                var view = _seats[seat];
                foreach (var property in received[seat].Skip(view.Seen))
                {
                    Press(seat, Prompted(seat, property, view.Smelled));
                }
                view.Seen = received[seat].Count;

                var presentation = received[seat].LastOrDefault(p => p.Contains(".activePresentation=")) is { } active
                    ? int.Parse(active[(active.IndexOf('=') + 1)..])
                    : -1;
                var atSample = mapping?.SampleAtSeat == seat;
                var atReference = mapping?.ReferenceAtSeat == seat;
                var state = look == "" || !(atSample || atReference) ? "" : $"{look} {presentation}";
                var steady = state != "" && state == view.Looked && state != view.Judged;
                view.Looked = state;
                if (!steady)
                {
                    continue;
                }

                view.Judged = state;
                double? odour = dilution > 0 && mainValve ? dilution : null;
                if (odour is { } v && atSample)
                {
                    view.Smelled[presentation] = v;
                }

                        Press(seat, Answer(new Sniff(seat, atSample, atReference, odour, presentation, view.Smelled)));
            }
        }
    }

    private void Press(int seat, byte? code)
    {
        if (code is not { } c) return;
        _seats[seat].Smelled = [];
        _standIn.Press(seat, c);
    }

    /// <summary>
    /// The measurement loop of AnalysisViewModel.StartAnalysis for one round: the script of the
    /// selected method runs from StartStep; a step-by-step method then asks Decide (what its dialog
    /// returns) and goes on with the step its script names; the round reaches the session.
    /// </summary>
    public async Task<RoundResult?> Measure(Func<MeasurementScriptBase, Task<StepByStepMethodAction>>? decide = null)
    {
        decide ??= FollowTheDialog;
        var startStep = 0;
        while (true)
        {
            var script = Session.SelectedMethod!.CreateScriptInstance(Session, Device, Analysis);
            script.StartStep = startStep;
            var allReplies = new TaskCompletionSource();
            script.AllRepliesReceived += (_, _) => allReplies.TrySetResult();
            _allReplies = allReplies.Task;
            await script.Run(_stop.Token);

            if (script.CustomEndOfRoundHandling)
            {
                var action = await decide(script);
                script.ManualCleanUp(action == StepByStepMethodAction.NextStep);
                if (action == StepByStepMethodAction.CancelMethod) return null;
                if (action == StepByStepMethodAction.NextStep)
                {
                    startStep = script.StartStep;
                    if (startStep != -1 && startStep != Session.Series.Count) continue;
                }
            }

            Session.AddRoundResults(Analysis.CurrentRound.Select(t => t.ToList()).ToList(), DateTime.Now);
            return Session.ResultsCurrentSample!.Rounds.Last();
        }
    }

    private Task _allReplies = Task.CompletedTask;

    /// <summary>what a user does with the decision dialog: waits until every panelist replied,
    /// then goes on to the next step unless the script says the method should end</summary>
    public async Task<StepByStepMethodAction> FollowTheDialog(MeasurementScriptBase script)
    {
        await _allReplies.WaitAsync(TimeSpan.FromSeconds(5));
        return script.ShouldContinueStepWise(out _) ? StepByStepMethodAction.NextStep : StepByStepMethodAction.FinishRound;
    }

    /// <summary>the reply codes of a panelist's row, step by step</summary>
    public int[] Codes(int panelist) => Analysis.CurrentRound[panelist].Select(r => r.ForcedChoiceCode).ToArray();

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try
        {
            if (_panel != null) await _panel;
        }
        finally
        {
            Device.Disconnect();
            _standIn.Dispose();
        }
    }
}

