/*
 * Pairs a target microstep position with a TMCLCommand, and ToString shows only the target.
 */
using Olfactometer.Networking;

namespace Olfactometer.Motors;

public class MotorQueueItem
{
	public int TargetMicro { get; set; }
	public TMCLCommand Command { get; set; }
		
	public override string ToString()
	{
		return $"[Micro-Step {TargetMicro}]";
	}
}
