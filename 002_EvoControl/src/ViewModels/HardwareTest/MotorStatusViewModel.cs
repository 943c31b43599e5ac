/*
 * Presents one stepper motor as a ring of clickable position bubbles, one for each StepMap entry.
 * It colours those bubbles from the motor's status events. The constructor chooses the motor,
 * label and column from the motor type. It then lays out the bubbles and subscribes, and Dispose
 * unsubscribes. Clicks send a move to the motor and mark the bubble Pending until a status event
 * replaces that state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Properties;
using Olfactometer.Base;
using Olfactometer.Motors;
using Serilog;

namespace EvoControl.ViewModels.HardwareTest;

public sealed partial class MotorStatusViewModel : ObservableObject, IDisposable
{
    private readonly IStepperMotor _stepperMotor;

    public MotorStatusViewModel(Device device, MotorType motorType)
    {
        // Any type other than Dilution1 or Panel falls back to Dilution2, as do Label and
        // Column.
        _stepperMotor = motorType switch
        {
            MotorType.Dilution1 => device.Dilution1,
            MotorType.Panel => device.PanelStepper,
            _ => device.Dilution2
        };

        Label = motorType switch
        {
            MotorType.Dilution1 => Resources.Dilution1Label,
            MotorType.Panel => Resources.PanelSelectLabel,
            _ => Resources.Dilution2Label
        };
        Column = motorType switch
        {
            MotorType.Dilution1 => 1,
            MotorType.Panel => 0,
            _ => 2
        };

        this.Bubbles = CreateBubbles(_stepperMotor);
        _stepperMotor.MotorStatusChanged += OnMotorStatusChanged;
    }

    [ObservableProperty]
    private string label;

    [ObservableProperty]
    private int column;

    [ObservableProperty]
    private List<MotorPositionBubble> bubbles;

    [ObservableProperty]
    private double lastVerified;

    private void OnMotorStatusChanged(object sender, MotorStatusEventArgs eventArgs)
    {
        // Step is used directly as a list position, so events outside the bubble range are
        // ignored.
        if (eventArgs.Step >= 0 && eventArgs.Step < Bubbles.Count)
        {
            Bubbles[eventArgs.Step].State = eventArgs.Status;
            if (eventArgs.Status == MotorStatus.Success)
                LastVerified = Bubbles[eventArgs.Step].DegreePos;
        }
    }

    private static List<MotorPositionBubble> CreateBubbles(IStepperMotor motor)
    {
        var circleCenter = new Point(75, 46);
        var radiusL = 31;
        var bubbleW = 13;
        var bubbleH = 13;

        var stepMap = motor.StepMap;
        var steps = motor.Resolution;
        return stepMap.Select(
            (step, index) =>
            {
                // The fraction of a turn becomes degrees. For example, step 50 at resolution 200
                // gives 90.
                var degreePos = (double)step / steps * 360d;
                // Shifting by -90 puts 0° at the top, because screen Y grows downward. At 0°, cos
                // is 0 and sin is -1, so Position is (75-6.5, 46-31-6.5) = (68.5, 8.5).
                // Subtracting half the bubble size centres the bubble on the circle.
                var posDegreeRad = (degreePos - 90) * (Math.PI / 180);
                return new MotorPositionBubble
                {
                    Position = new Point(
                        Math.Cos(posDegreeRad) * radiusL + circleCenter.X - bubbleW / 2d,
                        Math.Sin(posDegreeRad) * radiusL + circleCenter.Y - bubbleH / 2d
                    ),
                    DegreePos = degreePos,
                    State = MotorStatus.None,
                    Index = motor.InvertFlow ? index == 0 ? 0 : stepMap.Count - index : index
                };
            }).ToList();
    }

    [RelayCommand]
    private void BubbleClicked(MotorPositionBubble bubble)
    {
        // Under InvertFlow, Index mirrors the list position (i to Count-i, with 0 kept), and the
        // mirror undoes itself. For example, with 4 bubbles, position 1 holds Index 3, and
        // Bubbles[3].Index is 1. So oldIndex is always the clicked bubble's own position.
        var oldIndex = Bubbles[bubble.Index].Index;
        _stepperMotor.MoveTo(bubble.Index);
        Bubbles[oldIndex].State = MotorStatus.Pending;
    }

    [RelayCommand]
    private void BubbleClickedRelativeMovement(MotorPositionBubble bubble)
    {
        var oldIndex = Bubbles[bubble.Index].Index;
        _stepperMotor.MoveToRelative(bubble.Index);
        Bubbles[oldIndex].State = MotorStatus.Pending;
    }

    [RelayCommand]
    private void ResetBubbles()
    {
        Bubbles.ForEach(b => b.State = MotorStatus.None);
    }

    public void Dispose()
    {
        _stepperMotor.MotorStatusChanged -= OnMotorStatusChanged;
    }
}
