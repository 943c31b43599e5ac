/*
 * The two rotation directions, CW and CCW, passed to IStepperMotor.MoveNext.
 */
namespace Olfactometer
{
	public enum MovementDirection
	{
		CW,
		CCW
	}
}
