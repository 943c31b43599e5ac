/*
 * Maps a MotorStatus value to one of four shared radial gradient brushes for use in WPF bindings.
 * Each brush is created once per type with the same centered geometry, and the static constructor
 * then gives each one a bright center stop and a darker edge stop. Convert picks the brush by
 * status and falls back to the neutral default brush for anything else, while ConvertBack does not
 * recover a status.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Olfactometer.Motors;

namespace EvoControl.UserInterface.Controls.MotorStatusPanel
{
    [ValueConversion(typeof(MotorStatus), typeof(RadialGradientBrush))]
    public class MotorStatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Origin and center at the middle with radii of 0.5 make the gradient fill the element's
        /// bounds, since the brush maps coordinates relative to the bounding box by default.
        /// </summary>
        private static readonly RadialGradientBrush DefaultBrush = new RadialGradientBrush()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };

        private static readonly RadialGradientBrush FailedBrush = new RadialGradientBrush()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };

        private static readonly RadialGradientBrush VerifiedBrush = new RadialGradientBrush()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };

        private static readonly RadialGradientBrush PendingBrush = new RadialGradientBrush()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };

        /// <summary>
        /// Static field initializers run before this body, so every brush exists when its stops are
        /// added; offset 0.0 sets the center color and 1.0 the edge color.
        /// </summary>
        static MotorStatusToBrushConverter()
        {
            DefaultBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0xEE, 0xEE, 0xEE),
                Offset = 0.0,
            });
            DefaultBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0x66, 0x66, 0x66),
                Offset = 1.0,
            });

            PendingBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0xEE, 0xBE, 0x00),
                Offset = 0.0,
            });
            PendingBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0x66, 0x50, 0x00),
                Offset = 1.0,
            });

            VerifiedBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0x00, 0xEE, 0x00),
                Offset = 0.0,
            });
            VerifiedBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0x00, 0x66, 0x00),
                Offset = 1.0,
            });

            FailedBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0xEE, 0x00, 0x00),
                Offset = 0.0,
            });
            FailedBrush.GradientStops.Add(new GradientStop()
            {
                Color = Color.FromRgb(0x66, 0x00, 0x00),
                Offset = 1.0,
            });
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MotorStatus status;
            // A null or non-MotorStatus value fails this test, so the control shows the default
            // brush rather than throwing.
            if (value is MotorStatus)
            {
                status = (MotorStatus)value;
            }
            else return DefaultBrush;

            // For example, MotorStatus.Pending returns PendingBrush; the same instance is returned
            // on every call and shared by all bound controls.
            switch (status)
            {
                case MotorStatus.None: return DefaultBrush;
                case MotorStatus.Pending: return PendingBrush;
                case MotorStatus.Success: return VerifiedBrush;
                case MotorStatus.Failed: return FailedBrush;

                // Values outside the four named members, such as an undefined integer cast to
                // MotorStatus, also get the default brush.
                default: return DefaultBrush;
            }
        }
        /// <summary>
        /// Always reports None, since a brush cannot be mapped back to a status; two-way
        /// bindings would reset the status.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return MotorStatus.None;
        }
    }
}
