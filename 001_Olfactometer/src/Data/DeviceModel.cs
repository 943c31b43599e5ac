/*
 * Describes a device by name and serial, together with its attached CalibrationSet. It turns that
 * set's JSON strings into calibration lookups, and the two parsers report problems differently.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Olfactometer.Data
{
	public class DeviceModel: ModelBase
	{
		public override string WebAPISuffix => "/rst/deviceswithcalib/";

		public string Name { get; set; }

		[JsonProperty("serial_no")]
		public string Serial { get; set; }

		public CalibrationSet Calibration { get; set; }

		public Dictionary<int, SingleCalibration> ParseCalibration()
		{
			// A device without a calibration set is an error here, unlike ParseExtraCalibration,
			// which returns null.
			if (Calibration == null)
			{
				throw new InvalidOperationException("no calibrations present for device " + Serial);
			}

			var calib = Calibration.Calibration_Data();
			if (calib == null)
			{
				throw new InvalidOperationException("Failed to parse calibration data for {0}");
			}

			return calib;
		}


		public Dictionary<string, IEnumerable<PerMethodSingleCalibration>> ParseExtraCalibration()
		{
			// A null Calibration, null text and empty text all yield null, the same result as
			// malformed JSON below, so callers must null-check rather than catch.
			if(string.IsNullOrEmpty(Calibration?.ExtraSets))
			{
				return null;
			}

			try
			{
				return JsonConvert.DeserializeObject<Dictionary<string, IEnumerable<PerMethodSingleCalibration>>>(Calibration.ExtraSets);

			}
			catch(Exception)
			{
				return null;
			}
		}

		public override string ToString()
		{
			return $"{Name} {Serial}";
		}
	}

}
