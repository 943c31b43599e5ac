/*
 * Picks the fill brush for one seat's panel from three bound values: a PanelMotorMapping, the seat
 * number and a mode string. Modes S and L paint the sample seats green and the reference seats
 * blue, and they count the further seat lists too. Mode R swaps those two colours and looks only
 * at the main seats. Any other seat, an invalid mapping or an unknown mode gets the grey
 * breath-out brush, and any exception yields a transparent brush.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;
using log4net;

namespace EvoControl.UserInterface.Controls
{
    public class PanelConverter : IMultiValueConverter
    {
        /// <summary>
        /// These three brushes are shared by every binding. Each fades from its own colour at the
        /// bottom to the same light grey at the top.
        /// </summary>
        private static readonly LinearGradientBrush SampleBrush = new LinearGradientBrush(Color.FromRgb(0, 200, 0), Color.FromRgb(216, 216, 216), new Point(0, 1), new Point(0, 0));
        private static readonly LinearGradientBrush ReferenceBrush = new LinearGradientBrush(Color.FromRgb(49, 100, 137), Color.FromRgb(216, 216, 216), new Point(0, 1), new Point(0, 0));
        private static readonly LinearGradientBrush BreathOutBrush = new LinearGradientBrush(Color.FromRgb(168, 168, 168), Color.FromRgb(216, 216, 216), new Point(0, 1), new Point(0, 0));

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Olfactometer.Motors.PanelMotorMapping motorMap = values[0] as Olfactometer.Motors.PanelMotorMapping;
                int seat = System.Convert.ToInt32(values[1]);
                String mode = System.Convert.ToString(values[2]);

                //In the case of SRS, the wet wire is in use
                if (motorMap.Valid && (mode == "S" || mode == "L"))
                {
                    // Sample is tested first, so a seat that matches both sample and reference is
                    // painted green; for example, SampleAtSeat 2 and ReferenceAtSeat 2 paint seat
                    // 2 with the sample brush.
                    if (motorMap.SampleAtSeat == seat || (motorMap.FurtherSampleSeats != null && motorMap.FurtherSampleSeats.Contains(seat)))
                    {
                        return SampleBrush;
                    }
                    else if (motorMap.ReferenceAtSeat == seat || (motorMap.FurtherReferenceSeats != null && motorMap.FurtherReferenceSeats.Contains(seat)))
                    {
                        return ReferenceBrush;
                    }
                    else return BreathOutBrush;
                }
                //In the case of STS, the dry wire is in use
                else if (motorMap.Valid && mode == "R")
                {
                    // The further seat lists are not consulted in this mode.
                    if (motorMap.SampleAtSeat == seat)
                    {
                        return ReferenceBrush;
                    }
                    else if (motorMap.ReferenceAtSeat == seat)
                    {
                        return SampleBrush;
                    }
                    else return BreathOutBrush;
                }
                else
                {
                    return BreathOutBrush;
                }
            }
            catch (Exception)
            {
                // Reached when the first value is null or not a mapping, when fewer than three
                // values arrive, or when the seat cannot become an integer.
                return new SolidColorBrush(Colors.Transparent);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("ConvertBack not support for PanelConverter");
        }
    }

}
