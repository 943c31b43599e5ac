using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvoControl.UserInterface
{
    /// <summary>
    /// Shows the breathing-time indicator only for the Evolution (standard four-seat) variant with panel port version
    /// 3 or higher.
    /// </summary>
    public class ShowBreathingTimeIndicatorChoice : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // expected arguments in order
            // Olfactometer.Data.DeviceVariant DeviceVariant
            // int PanelPortVersion
            try
            {
                // A wrong count, wrong types or any exception all give Hidden, so the indicator
                // never appears on doubtful data.
                if (values.Length == 2) // check number of arguments
                {
                    if (values[0] is Olfactometer.Data.DeviceVariant)
                    {
                        var deviceVariant = (Olfactometer.Data.DeviceVariant)values[0];

                        if (values[1] is int)
                        {
                            int panelPortVersion = (int)values[1];
                            // For example, Evolution with version 2 stays hidden, and with
                            // version 3 it is visible.
                            return (deviceVariant == Olfactometer.Data.DeviceVariant.Evolution && panelPortVersion >= 3) ? Visibility.Visible : Visibility.Hidden;
                        }
                    }
                }
                return Visibility.Hidden;
            }
            catch
            {
                return Visibility.Hidden;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
