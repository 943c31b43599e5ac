/*
 * Carries the seat number and button code of a seat button event; SeatAggregateBase.Trigger sets
 * Triggered to true.
 */
namespace Olfactometer
{
    using System;

    public class SeatButtonPressedEventArgs : EventArgs
    {
        public int ButtonCode { get; set; }

        public int Seat { get; set; }

        public bool Triggered { get; set; }

        public override string ToString()
        {
            return $"btn={ButtonCode}, seat={Seat}, triggered={Triggered}";
        }
    }
}
