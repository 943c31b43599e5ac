/*
 * Describes a calibration set as JSON for Newtonsoft.Json: a serial, an optional expiry date with
 * no time part, two mask pressures and a list of SingleCalibration entries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Olfactometer.Data;
using System;
using System.Collections.Generic;


namespace EvoControl.Dialogs.Internal;

/// <summary>
/// Converter to keep date format in format yyyy-MM-dd
/// </summary>
public class CustomDateTimeConverter : IsoDateTimeConverter
{
    /// <summary>
    /// Sets date format to yyyy-MM-dd
    /// </summary>
    public CustomDateTimeConverter()
    {
        // The converter writes with this pattern, so time of day and time zone are dropped on
        // output.
        DateTimeFormat = "yyyy-MM-dd";
    }
}

public class CalibrationSetHelper
{
    [JsonProperty("valid_to"), JsonConverter(typeof(CustomDateTimeConverter))]
    public DateTime? ValidTo { get; set; } = null;

    [JsonProperty("serial")]
    public string? Serial { get; set; } = null;

    [JsonProperty("singleMaskPressure")]
    public double SingleMaskPressure { get; set; }

    [JsonProperty("dualMaskPressure")]
    public double DualMaskPressure { get; set; }

    /// <summary>
    /// Starts empty rather than null, so callers can add entries without a null check.
    /// </summary>
    [JsonProperty("calibration_set")]
    public List<SingleCalibration> CalibrationSet { get; set; } = new List<SingleCalibration>();
}
