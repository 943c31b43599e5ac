/*
 * Holds one measurement round as it is exchanged in JSON: its timing, the operator and measurement
 * ids, an inclusion flag and one result per panelist. IsIncluded is generated as an observable
 * property, so toggling it raises a change notification.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace EvoControl.Measurement;

public partial class RoundResult : ObservableObject
{
    [JsonProperty("id")]
    public long? Id { get; set; }

    [ObservableProperty]
    [property: JsonProperty("is_included")]
    private bool _isIncluded;

    /// <summary>
    /// Index of the round.
    /// Starts with 1.
    /// </summary>
    [JsonProperty("number")]
    public int RoundNumber { get; set; }

    [JsonProperty("started_at")]
    public DateTime StartedAt { get; set; }

    [JsonProperty("mi_value")]
    public double MiValue { get; set; }

    [JsonProperty("finished_at")]
    public DateTime FinishedAt { get; set; }

    [JsonProperty("operator")]
    public long? Operator { get; set; }

    [JsonProperty("measurement")]
    public long? Measurement { get; set; }


    /// <summary>
    /// Starts as an empty list rather than null, so a new round can be enumerated without checks.
    /// </summary>
    [JsonProperty("results")]
    public List<SingleResult> Results { get; set; } = [];

    /// <summary>
    /// Serial presentation number.
    /// E.g.: "3 1 7".
    /// </summary>
    [JsonProperty("series")]
    public string Series { get; set; } = string.Empty;
}
