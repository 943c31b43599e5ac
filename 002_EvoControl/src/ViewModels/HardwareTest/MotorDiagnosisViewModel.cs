/*
 * Mirrors the live status of the panel stepper and both dilution motors into bindable properties,
 * and runs a cancellable load test that keeps them moving. The constructor attaches one shared
 * handler to all three motors' status events, and Dispose detaches that handler from the same
 * three. The handler sorts each event by motor type into a Step, Encoder and MicroStep triple. The
 * load test picks a random dilution and panel move each round, then waits before the next round
 * until cancelled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Properties;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.Motors;
using Serilog;

namespace EvoControl.ViewModels.HardwareTest;

public sealed partial class MotorDiagnosisViewModel : ObservableObject, IDisposable
{
    public MotorDiagnosisViewModel(Device device)
    {
        this.Device = device;
        device.PanelStepper.MotorStatusChanged += OnMotorStatusChanged;
        device.Dilution1.MotorStatusChanged += OnMotorStatusChanged;
        device.Dilution2.MotorStatusChanged += OnMotorStatusChanged;
    }

    private Device Device { get; set; }

    [ObservableProperty]
    private int _panelEncoder;

    [ObservableProperty]
    private int dilution1Position;

    [ObservableProperty]
    private int dilution2Position;
    
    [ObservableProperty]
    private int panelPosition;

    [ObservableProperty]
    private int dilution1MicroStep;

    [ObservableProperty]
    private int dilution2MicroStep;
    
    [ObservableProperty]
    private int panelMicroStep;
    
    [ObservableProperty]
    private int dilution1Encoder;

    [ObservableProperty]
    private int dilution2Encoder;

    [ObservableProperty]
    private bool isLoadTestRunning;

    /// <summary>
    /// Dilution1 and Dilution2 have their own fields, and every other motor type, not only Panel,
    /// updates the panel fields.
    /// </summary>
    private void OnMotorStatusChanged(object sender, MotorStatusEventArgs eventArgs)
    {
        switch (eventArgs.Type)
        {
            case MotorType.Dilution1:
                Dilution1Position = eventArgs.Step;
                Dilution1Encoder = eventArgs.Encoder;
                Dilution1MicroStep = eventArgs.MicroStep;
                break;
            case MotorType.Dilution2:
                Dilution2Position = eventArgs.Step;
                Dilution2Encoder = eventArgs.Encoder;
                Dilution2MicroStep = eventArgs.MicroStep;
                break;
            default:
                PanelPosition = eventArgs.Step;
                PanelEncoder = eventArgs.Encoder;
                PanelMicroStep = eventArgs.MicroStep;
                break;
        }
    }

    /// <summary>
    /// IncludeCancelCommand makes the toolkit generate a matching cancel command that signals this
    /// token, and that token is the only way the loop ends.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task StartLoadTest(CancellationToken token)
    {
        IsLoadTestRunning = true;
        try
        {
            // Set once before the loop, with the same 2500 that each round later waits.
            Device.SeatAggregate.ChangePanelProperty("root", "presentationTime", "2500");

            // The direction carries over between rounds and flips on about 20% of them, so the
            // panel usually runs several moves the same way.
            var panelDirection = MovementDirection.Clockwise;
            while (!token.IsCancellationRequested)
            {
                // switch dilution
                var newDilutionIndex = Random.Shared.Next(Device.DilutionSystem.KnownDilutionSettings.Count);
                // True on about 30% of rounds, because NextDouble is uniform in [0, 1).
                var useFluidicSwitches = Random.Shared.NextDouble() > 0.7;
                Device.DilutionSystem.SetDilution(Device.DilutionSystem.KnownDilutionSettings[newDilutionIndex], useFluidicSwitches);

                // switch move direction
                if (Random.Shared.NextDouble() > 0.8)
                    panelDirection = panelDirection == MovementDirection.Clockwise ? MovementDirection.Counterclockwise : MovementDirection.Clockwise;

                // move panel
                var movedPanel = Random.Shared.NextDouble() > 0.3
                    ? Device.PanelSelect.MoveBy(panelDirection)
                    : Device.PanelSelect.MoveRandom();

                // show yesno for all presentation seats
                var presentationSeats = movedPanel.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference);
                // Only seats on the moved panel with a Sample or Reference presentation get yesno.
                // About 70% of moves step in the current direction, and the rest jump to a random
                // position.
                Device.SeatAggregate.ChangePanelProperty(presentationSeats, "root", "state", "yesno");
                
                // wait for motor movement
                await Task.Delay(2500, token);
            }
        }
        catch (TaskCanceledException)
        {
            // ignore
        }
        finally
        {
            // Runs on cancellation and on any other exception, so the flag cannot stay set after
            // the loop exits.
            IsLoadTestRunning = false;
        }
    }

    public void Dispose()
    {
        Device.PanelStepper.MotorStatusChanged -= OnMotorStatusChanged;
        Device.Dilution1.MotorStatusChanged -= OnMotorStatusChanged;
        Device.Dilution2.MotorStatusChanged -= OnMotorStatusChanged;
    }
}
