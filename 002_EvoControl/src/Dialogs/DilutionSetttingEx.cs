using Newtonsoft.Json.Converters;
using Olfactometer.Motors;

namespace EvoControl.Dialogs
{
    public class DilutionSettingWithPWM
    {
        /// <summary>
        /// Both values start at -1 until assigned.
        /// </summary>
        public double Value1 { get; set; } = -1;

        public double Value2 { get; set; } = -1;

        public DilutionSetting DilutionSetting { get; set; }

        public int PWMOneMask { get; set; }

        public int PWMTwoMask { get; set; }
    }


    public class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter()
        {
            // Dates are written as year-month-day only, so any time of day is dropped.
            DateTimeFormat = "yyyy-MM-dd";
        }
    }


}
