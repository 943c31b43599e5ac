/*
 * Shared string keys for device outputs, so that callers use one spelling for each output name.
 */
namespace Olfactometer
{
	public static class StandardOutputNames
	{
		public const string MainValve = "MainValve";
		public const string ExtraValve = "ExtraValve";
		public const string FlushValve = "FlushValve";
		public const string Heating = "Heating";
		public const string PWM = "PWM";
		public const string Pressure = "Pressure";
	}
}
