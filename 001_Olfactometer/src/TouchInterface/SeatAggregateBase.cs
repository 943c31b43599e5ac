using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Olfactometer.Base;
using Olfactometer.Motors;
using Serilog;

namespace Olfactometer.TouchInterface;

/// <summary>
/// Base for a set of seats. It fans panel property changes out to the seats and raises seat button
/// events.
/// </summary>
public abstract class SeatAggregateBase : IDeviceStateSupplier
{
    public event EventHandler<SeatButtonPressedEventArgs>? SeatButtonPressed;

    public abstract void DiscoverSeats(string serial, bool wait = false);

    public List<SeatDescriptor> Seats { get; set; } = [];

    public abstract Task Shutdown();

    /// <summary>
    /// Change a panel element attribute. </summary>
    /// 
    /// <param name="objectName">object name to change</param>
    /// <param name="propertyName">element property (e.g. value)</param>
    /// <param name="value">new attribute value</param>
    public void ChangePanelProperty(string objectName, string propertyName, string value)
    {
        foreach (var seat in Seats)
        {
            ChangePanelPropertySingle(objectName, propertyName, value, seat.Seat);
        }
    }

    /// <summary>
    /// Change a panel element attribute in a list of seats. </summary>
    /// 
    /// <param name="seatList">list of seats to which to send command.</param>
    /// <param name="objectName">object name to change</param>
    /// <param name="propertyName">element property (e.g. value)</param>
    /// <param name="value">new attribute value</param>
    public void ChangePanelProperty(List<int> seatList, string objectName, string propertyName, string value)
    {
        // Seat numbers in seatList that are not in Seats are ignored.
        foreach (var seat in Seats.Where(s => seatList.Contains(s.Seat)))
        {
            ChangePanelPropertySingle(objectName, propertyName, value, seat.Seat);
        }
    }

    /// <summary>
    /// Change a panel element attribute in a single seat. </summary>
    /// 
    /// <param name="objectName">object name to change</param>
    /// <param name="propertyName">element property (e.g. value)</param>
    /// <param name="value">new attribute value</param>
    /// <param name="seatNum">seat number at which change is performed</param>
    public abstract void ChangePanelPropertySingle(string objectName, string propertyName, string value, int seatNum);

    public event EventHandler<DeviceStateEventArgs>? DeviceState;

    protected static readonly ILogger Logger = Log.ForContext<SeatAggregateBase>();

    protected void RaiseDeviceEvent(DeviceStateEventArgs e)
    {
        DeviceState?.Invoke(this, e);
    }

    protected void OnSeatButtonPressedEvent(int seat, int code, bool trigger = false)
    {
        SeatButtonPressed?.Invoke(this, new SeatButtonPressedEventArgs
        {
            Seat = seat,
            ButtonCode = code,
            Triggered = trigger
        });
    }

    public void TriggerSeatEvent(int seat, int code)
    {
        // Manually injected codes are marked as not triggered.
        OnSeatButtonPressedEvent(seat, code, trigger: false);
    }

    public void Trigger(int seat, NoseMask mask)
    {
        // The code is (mask value minus 1) shifted left by 2, with the low two bits zero. A mask
        // with integer value 2 gives code 4.
        var maskCode = (int)mask - 1;

        OnSeatButtonPressedEvent(seat, (maskCode << 2) | 0, trigger: true);
    }
}

public class SeatDescriptor
{
    public string Serial { get; init; }

    public IPAddress? Host { get; init; }

    public int Seat { get; init; }

    public override string ToString()
    {
        return $"{Host} ({Seat}, {Serial})";
    }

    /// <summary>
    /// Equality and the hash use only Seat, so descriptors with the same seat number but a
    /// different Host or Serial count as equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        var sd = obj as SeatDescriptor;
        if (sd is null)
            return false;

        return sd.Seat == Seat;
    }

    public override int GetHashCode()
    {
        return Seat;
    }
}

public class SeatButtonPressedEventArgs : EventArgs
{
    public int ButtonCode { get; init; }
    public int Seat { get; init; }

    public bool Triggered { get; init; }

    public override string ToString()
    {
        return $"btn={ButtonCode}, seat={Seat}, triggered={Triggered}";
    }
}
