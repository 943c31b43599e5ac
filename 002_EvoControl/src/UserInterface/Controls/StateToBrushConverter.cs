/*
 * Turns a motor status into one of four radial-gradient brushes: grey for None, amber for Pending,
 * green for Success and red for Failed. The static constructor builds all four once, so every
 * conversion hands out the same shared instances. Convert reads the value through Convert.ToInt32,
 * which lets either a boxed enum or a plain integer work. It falls back to the grey brush for
 * unknown numbers and for values that fail to convert.
 */
using Olfactometer.Motors;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvoControl.UserInterface.Controls
{
    [ValueConversion(typeof(MotorStatus), typeof(RadialGradientBrush))]
    public class StateToBrushConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are assigned only in the static constructor.
        /// </summary>
        private static RadialGradientBrush _defaultBrush;
        private static RadialGradientBrush _failedBrush;
        private static RadialGradientBrush _verifiedBrush;
        private static RadialGradientBrush _pendingBrush;

        static StateToBrushConverter()
        {
            // All four brushes share one geometry, with the gradient origin and centre in the
            // middle and a radius of half the element, so the colour spreads evenly out to the
            // rim.
            _defaultBrush = new RadialGradientBrush() { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            _failedBrush = new RadialGradientBrush() { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            _verifiedBrush = new RadialGradientBrush() { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            _pendingBrush = new RadialGradientBrush() { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };

            // Each brush gets two stops: a light tint at the centre (offset 0) and a darker shade
            // of the same hue at the edge (offset 1).
            _defaultBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 0,
                Color = Color.FromRgb(0xee, 0xee, 0xee)
            });
            _defaultBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 1,
                Color = Color.FromRgb(0x66, 0x66, 0x66)
            });

            _pendingBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 0,
                Color = Color.FromRgb(0xee, 0xbe, 0x00)
            });
            _pendingBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 1,
                Color = Color.FromRgb(0x66, 0x50, 0x00)
            });

            _verifiedBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 0,
                Color = Color.FromRgb(0x00, 0xee, 0x00)
            });
            _verifiedBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 1,
                Color = Color.FromRgb(0x00, 0x66, 0x00)
            });

            _failedBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 0,
                Color = Color.FromRgb(0xee, 0x00, 0x00)
            });
            _failedBrush.GradientStops.Add(new GradientStop()
            {
                Offset = 1,
                Color = Color.FromRgb(0x66, 0x00, 0x00)
            });
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // For example, a boxed MotorStatus.Pending arrives as its underlying number, is
                // cast back and picks the pending brush. A string such as "abc" throws instead and
                // lands in the catch.
                switch ((MotorStatus)System.Convert.ToInt32(value))
                {
                    case MotorStatus.None:
                        return _defaultBrush;
                    case MotorStatus.Pending:
                        return _pendingBrush;
                    case MotorStatus.Success:
                        return _verifiedBrush;
                    case MotorStatus.Failed:
                        return _failedBrush;
                    // Covers numbers outside the four named statuses.
                    default:
                        return _defaultBrush;
                }
            }
            catch (Exception)
            {
                return _defaultBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always returns None, whatever brush comes back.
            return MotorStatus.None;
        }
    }
}
