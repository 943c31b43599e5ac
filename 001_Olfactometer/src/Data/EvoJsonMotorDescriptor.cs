/*
 * Describes one stepper motor by name, wiring number, microstep resolution and step count, and
 * ToString shows the name.
 */
using Olfactometer.Motors;
using Olfactometer.Networking;

namespace Olfactometer.Data;

public class EvoJsonMotorDescriptor
{
	public string? Name { get; set; }
	public int Wired { get; set; }
	public int Resolution { get; set; }
	public int Steps { get; set; }

	public override string? ToString() => Name;
}
