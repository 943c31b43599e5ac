/*
 * JSON-mapped calibration entry with an id, one value and an optional PWM setting; PWM stays null
 * when the JSON has no pwm field.
 */
namespace Olfactometer
{
    using Newtonsoft.Json;

    public class PerMethodSingleCalibration
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("pwm")]
        public int? PWM { get; set; }

        public override string ToString()
        {
            return $"{nameof(PerMethodSingleCalibration)} Id={ID} Value={Value} PWM={PWM}";
        }
    }
}
