using System.Text.Json;
using TorveTra.Model;

namespace TorveTra.Guides;

/// <summary>The text a guide is saved as, written as a project's style is: equal guides give equal text.</summary>
public static class GuideJson
{
    public static string Write(Guide guide) => JsonSerializer.Serialize(guide, ProjectJson.Options);

    /// <summary>The guide the text holds; text that holds none throws <see cref="JsonException"/>.</summary>
    public static Guide Read(string json)
        => JsonSerializer.Deserialize<Guide>(json, ProjectJson.Options) ?? throw new JsonException("The text holds no guide.");
}
