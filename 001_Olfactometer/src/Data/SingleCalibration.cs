/*
 * One calibration entry mapped from lowercase JSON keys, with separate values and optional PWMs
 * for single-mask and dual-mask use. DilutionSystem skips a mask when its value is negative.
 */
using Newtonsoft.Json;

namespace Olfactometer.Data;

public class SingleCalibration
{
	[JsonProperty("id")]
	public int Id { get; set; }

	[JsonProperty("value1")]
	public double Value1 { get; set; }

	[JsonProperty("value2")]
	public double Value2 { get; set; }

	[JsonProperty("pwmOneMask")]
	public int? PWMOneMask { get; set; }

	[JsonProperty("pwmTwoMask")]
	public int? PWMTwoMask { get; set; }

	public override string ToString() => $"{Id} -> {Value1}/{Value2}";
}
