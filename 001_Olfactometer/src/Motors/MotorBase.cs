/*
 * Holds shared state and unit conversion for a stepper motor configured by an
 * EvoJsonMotorDescriptor. Subclasses implement MoveTo and update step, microstep and encoder
 * positions through setters that raise PropertyChanged. They report moves through
 * MotorStatusChanged and CommandEvent. WiredTo, Name, Segments and Resolution read the descriptor
 * on each access, so Descriptor must be assigned before any of them is used.
 */
using System.ComponentModel;
using Olfactometer.Base;
using Olfactometer.Data;
using Serilog;

namespace Olfactometer.Motors;

public abstract class MotorBase : IActor, INotifyPropertyChanged
{
	protected static readonly ILogger Logger = Log.ForContext<MotorBase>();
	
	/// <summary>
	/// Narrows Wired to a byte, so values above 255 wrap around.
	/// </summary>
	public byte WiredTo => (byte)Descriptor!.Wired;
	public string Name => Descriptor!.Name;
	public int Segments => Descriptor!.Steps;
	
	public int Resolution => Descriptor!.Resolution;

	public MotorType Type { get; set; }
	public EvoJsonMotorDescriptor Descriptor { get; set; }

	public event EventHandler<MotorStatusEventArgs>? MotorStatusChanged;
	public event PropertyChangedEventHandler? PropertyChanged;
	
	protected readonly Queue<MotorQueueItem> TargetQueue = new();
	protected readonly object Lock = new();
	
	private int _positionMicroSteps;
	private int _positionSteps;
	public int PositionSteps
	{
		get => _positionSteps;
		protected set
		{
			_positionSteps = value;
			OnPropertyChanged(nameof(PositionSteps));
		}
	}
	
	private int _encoderPosition;
	public int EncoderPosition
	{
		get => _encoderPosition;
		set
		{
			_encoderPosition = value;
			OnPropertyChanged(nameof(EncoderPosition));
		}
	}

	protected int CurrentTargetMicrosteps { get; set; }
	
	public int PositionMicroSteps
	{
		get => _positionMicroSteps;
		protected set
		{
			_positionMicroSteps = value;
			OnPropertyChanged(nameof(PositionMicroSteps));
		}
	}

	/// <summary>
	/// Accurately returns the assumed position in steps.
	/// </summary>
	/// <returns>the position as step</returns>
	public int StepModulo => ((PositionSteps % Segments) + Segments) % Segments;
	
	public abstract void MoveTo(int moveToStep);
	public override string ToString() =>
		$"{Enum.GetName(typeof(MotorType), Type)} Absolute Step {PositionSteps} Resolution: {Resolution}, Segments {Segments}";

	/// <summary>
	/// Scales by microsteps per step and truncates toward zero. Example: Resolution 51200 and
	/// Segments 200 give 256 per step, so step 3 becomes 768.
	/// </summary>
	protected int MicroFromStep(int step) => (int) ((double) Resolution / Segments * step);
	
	/// <summary>
	/// Inverse of MicroFromStep, with halves rounded away from zero. With 256 microsteps per step,
	/// microstep 128 gives 1 and -128 gives -1.
	/// </summary>
	protected int StepFromPosition(int microstep) =>
		(int) (Math.Round(microstep * (double)Segments / Resolution, MidpointRounding.AwayFromZero));

	protected virtual void OnMotorStatusChanged(MotorStatusEventArgs e)
	{
		MotorStatusChanged?.Invoke(this, e);
	}

	protected void OnPropertyChanged(string propName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
	}
	
	protected void OnCommandEvent(CommandEventArgs e)
	{
		CommandEvent?.Invoke(this, e);
	}

	public event EventHandler<CommandEventArgs>? CommandEvent;
}
