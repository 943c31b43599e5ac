/*
 * Writes a PanelistModel as its numeric Id alone and, when reading, rebuilds a PanelistModel that
 * carries only that Id. CanConvert accepts every type, so the converter acts only where a property
 * names it.
 */
using System;
using Newtonsoft.Json;
using Olfactometer.Data;

namespace EvoControl.Measurement;

public class PanelistToIdConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => true;


    public override object? ReadJson(
        JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        try
        {
            // "reader.Value" will return "Long", _not_ a "PanelistModel".
            if (reader.Value != null)
            {
                // A non-integer token fails this unboxing cast and is rethrown as
                // ArgumentException. A null token falls through and returns null.
                return new PanelistModel { Id = (long)reader.Value };
            }
        }
        catch (Exception exp)
        {
            throw new ArgumentException(
                $"failed to infer panelist from token {reader.Value} with type {reader.ValueType}\n{exp}");
        }

        return null;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is PanelistModel model)
        {
            writer.WriteValue(model.Id);
            return;
        }

        writer.WriteNull();
    }
}
