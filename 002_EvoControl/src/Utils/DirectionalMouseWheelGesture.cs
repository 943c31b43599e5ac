/*
 * A mouse gesture that matches wheel input only when the wheel turns in a set direction, so up and
 * down scrolls can carry different bindings. A successful match also marks the event handled.
 */
using System.Windows.Input;

namespace EvoControl.Utils
{
    public class DirectionalMouseWheelGesture : MouseGesture
    {
        public DirectionalMouseWheelGesture(ModifierKeys keys, MouseWheelDirection direction) : base(MouseAction.WheelClick, keys) => Direction = direction;

        public MouseWheelDirection Direction { get; set; }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            var mouseWheelEventArgs = inputEventArgs as MouseWheelEventArgs;
            if (mouseWheelEventArgs == null) return false;
            if (!base.Matches(targetElement, inputEventArgs)) return false;
            // A zero delta matches neither direction, so it is rejected.
            if (!(Direction == MouseWheelDirection.Up && mouseWheelEventArgs.Delta > 0 || Direction == MouseWheelDirection.Down && mouseWheelEventArgs.Delta < 0)) return false;
            inputEventArgs.Handled = true;
            return true;
        }
    }
}
