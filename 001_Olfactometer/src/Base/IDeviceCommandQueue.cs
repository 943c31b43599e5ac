using System;

namespace Olfactometer.Base
{
    /// <summary>
    /// Base queue for device interface
    /// </summary>
    public interface IDeviceCommandQueue
    {
        /// <summary>
        /// Actor feedback event.
        /// </summary>
        event EventHandler<ActorFeedbackEventArgs> ActorFeedback;

        /// <summary>
        /// device state change event.
        /// </summary>
        event EventHandler<DeviceStateEventArgs> DeviceState;
    }
}
