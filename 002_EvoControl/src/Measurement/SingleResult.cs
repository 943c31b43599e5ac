using Newtonsoft.Json;
using Olfactometer.Data;

namespace EvoControl.Measurement;

public class SingleResult
{
    [JsonProperty("id")]
    public long? Id { get; set; }

    [JsonConverter(typeof(PanelistToIdConverter))]
    [JsonProperty("panelist")]
    public PanelistModel Panelist { get; set; } = new PanelistModel();

    /// <summary>
    /// Reads through Panelist, which defaults to an empty model.
    /// </summary>
    [JsonIgnore]
    public long PanelistId => Panelist.Id;

    /// <summary>
    /// Can be null if the panelist has reacted to neither sample nor blank.
    /// </summary>
    [JsonProperty("ite")]
    public double? ITE { get; set; }

    /// <summary>
    /// Threshold along the ITE axis where a meta certainty is established that a stimulus was recognized or not.
    /// </summary>
    [JsonProperty("recognition_threshold")]
    public double? RecognitionThreshold { get; set; }

    [JsonProperty("delta_z")]
    public double? DeltaZ { get; set; }

    /// <summary>
    /// Combined with ITE in HasValidValue.
    /// </summary>
    [JsonProperty("valid")]
    public bool Valid { get; set; } = true;

    [JsonProperty("blank_error_percentage")]
    public double BlankErrorPercentage { get; set; }

    [JsonProperty("replies")]
    public string? Replies { get; set; } // Only here for compliance

    [JsonProperty("manually_excluded")]
    public bool ManuallyExcluded { get; set; }

    public override string ToString() =>
        $"{Panelist} -> {ITE ?? -1}, dz = {DeltaZ}, blank = {BlankErrorPercentage}";

    /// <summary>
    /// A result counts only when it has an ITE and is marked valid; ManuallyExcluded is not
    /// considered here.
    /// </summary>
    [JsonIgnore]
    public bool HasValidValue => ITE != null && Valid;
}
