/*
 * Carries one device state report for an event: a message, an optional exception and a severity,
 * stamped with its UTC creation time.
 */
using System;

namespace Olfactometer
{
	public class DeviceStateEventArgs : EventArgs
	{
		public DeviceStateEventArgs() => TimeStamp = DateTimeOffset.UtcNow;
		public DateTimeOffset TimeStamp { get; }
		public string Message { get; set; }
		public Exception Exception { get; set; }
		public DeviceStateSeverity Severity { get; set; }
		public override string ToString() => Message + " " + Enum.GetName(typeof(DeviceStateSeverity), Severity);
	}
}
