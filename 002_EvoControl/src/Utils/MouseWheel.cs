/*
 * A XAML markup extension that builds a directional wheel gesture from its Keys and Direction,
 * with Direction defaulting to scrolling down.
 */
using System;
using System.Windows.Input;
using System.Windows.Markup;

namespace EvoControl.Utils
{
    public class MouseWheel : MarkupExtension
    {
        public MouseWheelDirection Direction { get; set; } = MouseWheelDirection.Down;

        public ModifierKeys Keys { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => new DirectionalMouseWheelGesture(Keys, Direction);
    }
}
