using System.Collections.Generic;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Networking;
using Serilog;

namespace Olfactometer.Motors;

/// <summary>
/// A wheel or panel motor that sends its commands and reports its state through the device queue.
/// </summary>
public interface IStepperMotor : IActor, IDeviceStateSupplier
{
    /// <summary>
    /// query the actual absolute position of the nose for instance
    /// </summary>
    public int PositionSteps { get; }

    /// <summary>
    /// flag if the position of the device is supposed to be checked against the encoder
    /// </summary>
    public bool EnableEncoder { get; set; }
    /// <summary>
    /// Position in microsteps, the unit the step maps use.
    /// </summary>
    public int PositionMicroSteps { get; }
    
    /// <summary>
    /// allow to identify the motor, E.g. to indicate this is the primary dilution wheel
    /// </summary>
    public MotorType Type { get; set; }
    
    /// <summary>
    /// to understand how many macro steps make up a full rotation
    /// </summary>
    public int Resolution { get; }
    /// <summary>
    /// The number of steps required to traverse the entire wheel
    /// </summary>
    public int StepModulo { get; }
    
    /// <summary>
    /// map the micro steps to points of interest on the dilution wheel, sorted from lowest to highest
    /// </summary>
    public List<int> StepMap { get; set; }
    
    /// <summary>
    /// horizontal flip of the motor direction
    /// </summary>
    public bool InvertFlow { get; }

    /// <summary>
    /// Target is absolute in the same units as the step map.
    /// </summary>
    public void MoveTo(int step);
    /// <summary>
    /// Moves by an offset from the current position instead of to an absolute one.
    /// </summary>
    public void MoveToRelative(int step);
    /// <summary>
    /// Picks the next mapping in the given direction starting from the given panel index.
    /// </summary>
    public PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex);
    
    /// <summary>
    /// get the current position of the motor and tell the micro controller that this is the actual reference. as such, set the micro-controller to that position as well.
    /// </summary>
    public void SyncToHardware();

    /// <summary>
    /// indicate if a move is in progress, completed, etc.
    /// </summary>
    public event EventHandler<MotorStatusEventArgs> MotorStatusChanged;
}
