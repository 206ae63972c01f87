using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TorveTra.Model;

/// <summary>
/// The text a project's style is saved as. Equal styles give equal text: properties come in the
/// order the types declare them, and only what can be read back is written (values worked out
/// from others are left out). Enums are written by name. Reading skips what it does not know and
/// keeps the defaults for what a file lacks, so older files open.
/// </summary>
public static partial class ProjectJson
{
    private static readonly JsonSerializerOptions s_options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    foreach (var property in info.Properties.Where(p => p.Set is null).ToList())
                    {
                        info.Properties.Remove(property);
                    }
                },
            },
        },
    };

    /// <summary>The same form for the project's other files.</summary>
    internal static JsonSerializerOptions Options => s_options;

    public static string Write(ProjectStyle style) => JsonSerializer.Serialize(style, s_options);

    /// <summary>The style the text holds, or null where it holds none.</summary>
    public static ProjectStyle? ReadStyle(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<ProjectStyle>(json, s_options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
