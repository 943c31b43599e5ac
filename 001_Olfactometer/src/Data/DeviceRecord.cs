/*
 * Holds one device's configuration as read from and written to JSON with Newtonsoft.Json: address,
 * serial, outputs, dilutions, motor descriptors, and panel and stage settings. Variant turns the
 * free-text Type into a DeviceVariant value, and ToString gives a one-line label of type, serial
 * and address.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;

namespace Olfactometer.Data;

public class DeviceRecord
{
#region CONSTANTS

public const string EvolutionTypeString = "Evolution";
public const string TO8EvolutionTypeString = "TO8 Evolution";
public const string TO9EvolutionTypeString = "TO9 Evolution";
public const string EvolutionEightSeatTypeString = "Evolution 8-Seat";

#endregion

/// <summary>
/// Excluded from JSON, so it is never written out and always reads back false.
/// </summary>
[JsonIgnore] public bool IsVirtualDevice { get; set; }
public string Address { get; set; }

public string Serial { get; set; } = string.Empty;

public List<Output> Outputs  { get; init; } = [];
public List<DilutionSetting> Dilutions { get; init; } = [];


public int MaskCount { get; set; } = 2;
public string Type { get; set;  } = EvolutionTypeString;

/// <summary>
/// The initializer gives 2 when the JSON omits the value, and the attribute also marks 2 as the
/// default for Newtonsoft's default-value handling.
/// </summary>
[DefaultValue(2)]
public int PanelPortVersion { get; set; } = 2; // there are currently 2, default device to version 2. Device setting descriptor.json will overwrite if present

public int PanelCount { get; set;  } = 6;
public EvoJsonMotorDescriptor Dilution1 { get; set;  }
public EvoJsonMotorDescriptor Dilution2 { get; set;  }
public EvoJsonMotorDescriptor PanelStepper { get; set; }

public int StageDelay { get; set; }
public string? Stage29Valve { get; set; } // output name
public int PWMBlank { get; set; }

    /// <summary>
    /// Compares Type ignoring case under the invariant culture, so "to8 evolution" gives EvoEight.
    /// A null Type or any other text gives Unknown.
    /// </summary>
    public DeviceVariant Variant
	{
		get
		{
			if (Type == null)
				return DeviceVariant.Unknown;
			
			if (Type.Equals(EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
				return DeviceVariant.Evolution;

			if (Type.Equals(TO8EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
				return DeviceVariant.EvoEight;
			
			if (Type.Equals(EvolutionEightSeatTypeString, StringComparison.InvariantCultureIgnoreCase))
				return DeviceVariant.EvolutionEightSeat;
			
			if (Type.Equals(TO9EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
				return DeviceVariant.EvoNine;

			return DeviceVariant.Unknown;
		}
	}

	public bool SafeShutdownEnabled { get; set; }
	
	public override string ToString()
	{
		return $"{Type} ({Serial}, {Address})";
	}
}
