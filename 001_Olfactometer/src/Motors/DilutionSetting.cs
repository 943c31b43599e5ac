/*
 * Holds one dilution setting. M1, M2, ID and the two delay flags are serialized to JSON, while
 * Value, PWMValue, Detail and AsRawString exist only at runtime. Equality and the hash use ID
 * alone, and ID 0 is the blank setting.
 */
using Newtonsoft.Json;

namespace Olfactometer.Motors;

public class DilutionSetting
{
    public int M1 { get; set; }

    public int M2 { get; set; }

    public int ID { get; init; }

    [JsonIgnore] public bool IsBlank => ID == 0;

    public bool DelayFirstStage { get; set; }

    public bool DelaySecondStage { get; set; }

    [JsonIgnore] public double Value { get; set; }

    [JsonIgnore] public int PWMValue { get; set; }

    [JsonIgnore] public string Detail => $"ID={ID} M1={M1} M2={M2} PWM={PWMValue}";

    [JsonIgnore] public string? AsRawString { get; set; }

    public override string ToString()
    {
        if (AsRawString != null)
            return AsRawString;

        // Without a raw string, Value prints with at most one decimal: 2.0 gives "2" and 2.5 gives
        // "2.5".
        return $"{Value:0.#}";
    }

    public override bool Equals(object? obj)
    {
        var ds = obj as DilutionSetting;

        if (ds == null)
            return false;

        return ds.ID == ID;
    }

    public override int GetHashCode()
    {
        return ID;
    }
}
