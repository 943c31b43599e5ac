/*
 * JSON-mapped calibration entry with an id, two values and an optional PWM setting per mask;
 * missing pwm fields deserialize as null, and ToString shows only the id and the values.
 */
namespace Olfactometer
{
    using Newtonsoft.Json;

    public class SingleCalibration
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("value1")]
        public double Value1 { get; set; }

        [JsonProperty("value2")]
        public double Value2 { get; set; }

        [JsonProperty("pwmOneMask")]
        public int? PWMOneMask { get; set; }

        [JsonProperty("pwmTwoMask")]
        public int? PWMTwoMask { get; set; }

        public override string ToString()
        {
            return $"{ID} -> {Value1}/{Value2}";
        }
    }
}
