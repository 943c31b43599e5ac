/*
 * Declares how components publish device state messages with a severity, and how actors raise
 * commands.
 */
namespace Olfactometer.Base;
public interface IDeviceStateSupplier
{
    event EventHandler<DeviceStateEventArgs> DeviceState;
}
public class DeviceStateEventArgs : EventArgs
{
    public string Message { get; set; }
    public Exception Exception { get; set; }
    /// <summary>
    /// Stamped in UTC when the arguments are created, not when the event is raised.
    /// </summary>
    public DateTimeOffset TimeStamp { get;  } = DateTimeOffset.UtcNow;
    public DeviceStateSeverity Severity { get; set; }

    public override string ToString()
    {
        return Message + " " + Enum.GetName(typeof(DeviceStateSeverity), Severity);
    }
}

public enum DeviceStateSeverity
{
    Informative,
    Warning,
    Fatal
}

public interface IActor
{
    event EventHandler<CommandEventArgs> CommandEvent;
}
