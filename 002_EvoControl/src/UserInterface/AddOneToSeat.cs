/*
 * Converts a zero-based seat index into the one-based number shown in the UI and back again, so
 * seat 0 shows as 1; null passes through unchanged both ways.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvoControl.UserInterface
{
    [ValueConversion(typeof(int), typeof(int))]
    public class AddOneToSeat : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast accepts only a boxed int or null; any other type throws here.
            int? n = (int?)value;
            return n == null ? null : n + 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int? n = (int?)value;
            return n == null ? null : n - 1;
        }
    }
}
