/*
 * Contract for sources that raise device state events carrying a message and a severity.
 */
using System;

namespace Olfactometer
{
	public interface IDeviceStateSupplier
	{
		event EventHandler<DeviceStateEventArgs> DeviceState;
	}
}
