/*
 * Converts between a list of integers and comma-separated text for WPF bindings, for example [0,
 * 2, 5] and "0,2,5". Any failure yields an empty string or an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace EvoControl.Dialogs
{
    [ValueConversion(typeof(List<Int32>), typeof(String))]
    public class OutputToTextConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var src = value as List<int>;
                return string.Join(",", src.Select(x => x.ToString().Trim()));
            }
            catch(Exception)
            {
                return "";
            }
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // One unparsable entry, such as "1,x", turns the whole result into an empty list
                // rather than a partial one.
                return (value as string).Split(',').Select(x => System.Convert.ToInt32(x.Trim())).ToList();
            }
            catch(Exception)
            {
                return new List<int>();
            }
        }
    }
}
