/*
 * Holds one calibration record read through Newtonsoft.Json, keeping the per-entry calibrations as
 * a raw JSON string in JsonData. Calibration_Data parses that string again on each call and
 * returns a lookup keyed by each entry's Id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Olfactometer.Data
{
	public class CalibrationSet: ModelBase
	{

		public override string WebAPISuffix => "";

		[JsonProperty("json_data")] 
		public string JsonData { get; set; }

		[JsonProperty("valid_to")]
		public DateTime ValidTo { get; set; }

		[JsonProperty("single_mask_pressure")]
		public double SingleMaskPressure { get; set; } = -1.0;

		[JsonProperty("dual_mask_pressure")]
		public double DualMaskPressure { get; set; } = -1.0;

		[JsonProperty("extra_sets")]
		public string ExtraSets { get; set; }

		/// <summary>
		/// computed property for <see cref="JsonData"/>
		/// </summary>
		public Dictionary<int, SingleCalibration> Calibration_Data()
		{
			var calibrations = new Dictionary<int, SingleCalibration>();
			foreach(var item in JsonConvert.DeserializeObject<List<SingleCalibration>>(JsonData))
			{
				// Indexer assignment, so if two entries share an Id the later one wins instead of
				// throwing.
				calibrations[item.Id] = item;
			}

			return calibrations;
		}


		public static new string SingleItemURL(int primaryKey)
		{
			return $"/rst/calibrations/{primaryKey}/";

		}

	}

}
