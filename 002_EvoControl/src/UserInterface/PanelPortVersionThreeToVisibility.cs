/*
 * One-way converter that shows an element only when the bound panel port version is an int of 3 or
 * more; null, other types and lower versions all hide it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvoControl.UserInterface
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class PanelPortVersionThreeToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int)
            {
                int version = (int)value;
                if (version >= 3)
                    return Visibility.Visible;
            }
            // Hidden, unlike Collapsed, keeps the element's layout space, so version 2 leaves a
            // blank gap.
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must be one-way, since no version can be derived from a visibility.
            throw new NotSupportedException();
        }
    }
}
