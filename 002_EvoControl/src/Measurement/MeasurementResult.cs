using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvoControl.Properties;
using Newtonsoft.Json;
using Olfactometer.Data;

namespace EvoControl.Measurement;

/// <summary>
/// Reflects the parts of a database which specify the results of a measurement.
/// </summary>
public partial class MeasurementResult : ObservableObject
{
    /// <summary>
    /// Ordinal identity in a database.
    /// </summary>
    [JsonProperty("id")]
    public long? Id { get; set; }

    /// <summary>
    /// Actual result.
    /// IMPORTANT: Value will already be multiplied with the dilution.
    /// </summary>
    [JsonProperty("result")]
    public double? Result => MeanITE * SampleModel.TotalDilution;


    /// <summary>
    /// Optional annotations on the method level.
    /// </summary>
    [ObservableProperty]
    [property: JsonProperty("comments")]
    private string _comments = string.Empty;

    /// <summary>
    /// The minimum certainty with which responses must be given to be considered recognizable.
    /// </summary>
    [property: JsonProperty("recognition_threshold")]
    [ObservableProperty]
    private double? _recognitionThreshold;

    /// <summary>
    /// Mean ITE across panelists before dilution; setting it raises change notices for Result and
    /// ValuePPB, which both derive from it.
    /// </summary>
    [property: JsonProperty("analysis_result")]
    [NotifyPropertyChangedFor(nameof(ValuePPB), nameof(Result))]
    [ObservableProperty]
    private double? _meanITE;

    /// <summary>
    /// Result of the measurement independent of sample dilution.
    /// </summary>
    [JsonIgnore]
    public string? ValuePPB => Result is { } result && SampleModel.Concentration is {} concentration
        ? $"{(concentration / result) * 1000.0:0.00} ppb"
        : null;

    /// <summary>
    /// Measurement method used.
    /// </summary>
    [JsonProperty("used_method")]
    public MeasurementKey UsedMethod { get; set; }

    /// <summary>
    /// True only when StandardIdentifier is positive; zero or a negative value means no standard
    /// applies.
    /// </summary>
    [JsonIgnore]
    public bool UsesStrictMode => StandardIdentifier > 0;

    /// <summary>
    /// Taken from the first round in list order, so Rounds must be kept in start order; null when
    /// there are no rounds.
    /// </summary>
    [JsonIgnore]
    public DateTime? StartedAt => Rounds.FirstOrDefault()?.StartedAt;

    /// <summary>
    /// Taken from the last round in list order; null when Rounds is empty.
    /// </summary>
    [JsonProperty("finished_at")]
    public DateTime? FinishedAt => Rounds.LastOrDefault()?.FinishedAt;

    [JsonProperty("standard_identifier")]
    public int StandardIdentifier { get; set; }

    [property: JsonProperty("compliant_result")]
    [ObservableProperty]
    private bool _compliantResult = false;

    /// <summary>
    /// Serialized as is; the unit is not fixed here.
    /// </summary>
    [JsonProperty("presentation_time")]
    public int PresentationTime { get; set; }

    /// <summary>
    /// Identifier of the associated sample.
    /// </summary>
    [JsonProperty("sample")]
    public long Sample { get; set; }

    [JsonProperty("temperature")]
    public double? Temperature { get; set; }

    [JsonProperty("humidity")]
    public int? Humidity { get; set; }

    [JsonProperty("co2_level")]
    public int? Co2 { get; set; }

    [JsonProperty("olfactometer")]
    public long? Olfactometer { get; init; }

    [JsonProperty("calibration")]
    public long? Calibration { get; init; }

    /// <summary>
    /// Read from the application settings at serialization time, not stored with the measurement,
    /// so it reflects the current setting.
    /// </summary>
    [JsonProperty("temperature_unit")]
    public string TemperatureUnit => Settings.Default.temperature_unit;

    public override string ToString() => $"Measurement, Result {Result}, Sample: {SampleModel}";

    /// <summary>
    /// YesNo responses use a different reply code layout when serialized; see
    /// SingleResponseSerialization.
    /// </summary>
    [JsonIgnore]
    public bool IsYesNo => UsedMethod == MeasurementKey.YesNo;

    /// <summary>
    /// Container to collect the misses/hits across all rounds.
    /// </summary>
    [JsonIgnore]
    public List<BlankErrorOverview> BlankAndReferenceStats { get; set; } = [];

    /// <summary>
    /// Init-only, so it can be set only when the object is created or deserialized.
    /// </summary>
    [JsonProperty("extra_options")]
    public string ExtraOptions { get; init; } = string.Empty;

    [JsonProperty("rounds")]
    public List<RoundResult> Rounds { get; set; } = [];

    /// <summary>
    /// Ignored in JSON but read by Result and ValuePPB; with the default model those depend on its
    /// TotalDilution and Concentration. Changing it raises no change notice for them.
    /// </summary>
    [JsonIgnore]
    public SampleModel SampleModel { get; set; } = new();

    [JsonProperty("location")]
    public string Location { get; set; } = string.Empty;
}
