/*
 * Immutable snapshot of a motor's type, step, microstep, encoder and status. Note that the
 * constructor takes status before microsteps.
 */
namespace Olfactometer.Motors;

public class MotorStatusEventArgs : EventArgs
{
	public readonly MotorType Type;
	public readonly int Step;
	public readonly int MicroStep;
	public readonly int Encoder;
	public readonly MotorStatus Status;

	public MotorStatusEventArgs(MotorType type, int step, MotorStatus status, int microSteps, int encoder)
	{
		Type = type;
		Step = step;
		MicroStep = microSteps;
		Encoder = encoder;
		Status = status;
	}
}
