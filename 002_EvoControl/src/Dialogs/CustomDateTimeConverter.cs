/*
 * Serializes and parses DateTime values as dates only, in year-month-day form.
 */
using Newtonsoft.Json.Converters;

namespace EvoControl.Dialogs
{
    public class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }


}
