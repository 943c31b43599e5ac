/*
 * Routed event data naming the seat and nose mask of a click. It is built on a given routed event
 * so it can travel the element tree, and ToString renders both values on one line.
 */
using System.Windows;

using NoseMask = Olfactometer.Motors.NoseMask;

namespace EvoControl.UserInterface.Controls
{
    public class MaskClickedEventArgs : RoutedEventArgs
    {
        public MaskClickedEventArgs(RoutedEvent evt, int seat, NoseMask mask) : base(evt)
        {
            this.Seat = seat;
            this.Mask = mask;
        }

        public int Seat { get; }

        public NoseMask Mask { get; }

        public override string ToString()
        {
            return string.Format("MaskClickEvent --> Seat: {0}, Mask: {1}", Seat, Mask.ToString());
        }
    }
}
