/*
 * Base for a set of seats that reports panel button presses and device state as events and pushes
 * property changes to seat panels. Both ChangePanelProperty overloads loop over Seats and pass
 * each seat number to the abstract ChangePanelPropertySingle. Trigger and TriggerSeatEvent raise
 * SeatButtonPressed from software, and only Trigger marks the event as triggered.
 */
namespace Olfactometer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using log4net;

    public abstract class SeatAggregateBase : IDeviceStateSupplier
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(SeatAggregateBase).Name);

        protected SeatAggregateBase()
        {
        }

        public event EventHandler<SeatButtonPressedEventArgs> SeatButtonPressed;

        public event EventHandler<DeviceStateEventArgs> DeviceState;


        public List<SeatDescriptor> Seats { get; set; } = new List<SeatDescriptor>();

        public abstract void DiscoverSeats(string serial, bool wait = false);

        public abstract Task Shutdown();

        protected void OnSeatButtonPressedEvent(int seat, int code, bool trigger = false)
        {
            SeatButtonPressed?.Invoke(
                this,
                new SeatButtonPressedEventArgs { Seat = seat, ButtonCode = code, Triggered = trigger });
        }

        protected void RaiseDeviceEvent(DeviceStateEventArgs e)
        {
            DeviceState?.Invoke(this, e);
        }

        public void TriggerSeatEvent(int seat, int code)
        {
            OnSeatButtonPressedEvent(seat, code);
        }

        public void ChangePanelProperty(
            string objectName,
            string propertyName,
            string value)
        {
            foreach (SeatDescriptor descriptor in Seats)
            {
                ChangePanelPropertySingle(objectName, propertyName, value, descriptor.Seat);
            }
        }

        public void ChangePanelProperty(
            List<int> seatList,
            string objectName,
            string propertyName,
            string value)
        {
            // Seats missing from seatList are skipped, and numbers in seatList with no matching
            // descriptor do nothing; a repeated number still sends once per matching descriptor.
            foreach (SeatDescriptor descriptor in Seats.Where(s => seatList.Contains(s.Seat)))
            {
                ChangePanelPropertySingle(objectName, propertyName, value, descriptor.Seat);
            }
        }

        public abstract void ChangePanelPropertySingle(
            string objectName,
            string propertyName,
            string value,
            int seatNum);

        public void Trigger(int seat, NoseMask mask)
        {
            // The mask value minus one is shifted into bits 2 and up, and the low two bits are
            // left zero; for example, a mask value of 2 gives 1 << 2 = 4.
            int maskCode = (int)mask - 1;
            OnSeatButtonPressedEvent(seat, (maskCode << 2) | 0x00, true);
        }
    }
}
