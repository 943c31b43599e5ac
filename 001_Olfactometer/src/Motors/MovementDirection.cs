/*
 * Rotation senses that IStepperMotor.MoveNext takes to step between panels.
 */
namespace Olfactometer.Motors;
public enum MovementDirection
{
    Clockwise,
    Counterclockwise
}
