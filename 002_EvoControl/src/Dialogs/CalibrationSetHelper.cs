/*
 * JSON shape of a calibration file: per-dilution calibration entries, an expiry date written
 * through a custom converter, the device serial and two mask pressures. The calibration dialog
 * fills it for export and reads it back on import.
 */
using Newtonsoft.Json;
using Olfactometer.Data;
using System;
using System.Collections.Generic;

namespace EvoControl.Dialogs
{
    public class CalibrationSetHelper
    {
        [JsonProperty("calibration_set")]
        public List<SingleCalibration> CalibrationSet
        { get => _calibrationSet; set => _calibrationSet = value; }

        [JsonProperty("valid_to")]
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? ValidTo { get; set; }

        [JsonProperty("serial")]
        public string Serial { get; set; }

        [JsonProperty("singleMaskPressure")]
        public double SingleMaskPressure { get; set; }

        [JsonProperty("dualMaskPressure")]
        public double DualMaskPressure { get; set; }

        private List<SingleCalibration> _calibrationSet = new List<SingleCalibration>();
    }
}
