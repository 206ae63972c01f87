using System.Text.Json;
using System.Text.Json.Serialization;
using TorveTra.Animation;

namespace TorveTra.Foundation;

// Converts the capture animation to and from its id string.
internal sealed class CaptureAnimationJson : JsonConverter<CaptureAnimation>
{
    /// <summary>
    /// Non-string tokens and unknown ids both read as None instead of failing the whole settings
    /// file.
    /// </summary>
    public override CaptureAnimation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String && CaptureMotion.FromId(reader.GetString()) is { } motion)
        {
            return motion;
        }
        // Skipping consumes an object or array value, so the reader is left at the next property.
        reader.Skip();
        return CaptureAnimation.None;
    }

    public override void Write(Utf8JsonWriter writer, CaptureAnimation value, JsonSerializerOptions options) =>
        writer.WriteStringValue(CaptureMotion.Id(value));
}
