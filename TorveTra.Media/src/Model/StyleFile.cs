using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveTra.Model;

/// <summary>
/// A project style as keys and values, as settings carry it: the keys are the ones
/// <see cref="ProjectJson"/> writes, so one key at a time can be read back onto a style.
/// </summary>
public static class StyleFile
{
    /// <summary>What a project holds of its own, which a look never carries (<see cref="Looks.Applying"/>).</summary>
    private static readonly string[] Content =
    [
        nameof(ProjectStyle.Edits), nameof(ProjectStyle.Zooms), nameof(ProjectStyle.Blurs), nameof(ProjectStyle.Texts),
        nameof(ProjectStyle.Captions), nameof(ProjectStyle.Chapters), nameof(ProjectStyle.Callouts),
        nameof(ProjectStyle.CameraMoments), nameof(ProjectStyle.FrameKeyframes), nameof(ProjectStyle.Versions),
        nameof(ProjectStyle.Music), nameof(ProjectStyle.Logo), nameof(ProjectStyle.Wallpaper),
    ];

    /// <summary>"#RRGGBB".</summary>
    public static string Hex(Rgba color) => color.Hex;

    /// <summary>The colour "#RRGGBB" or "#RRGGBBAA" names, or null where the text is no colour.</summary>
    public static Rgba? Color(string text)
    {
        try
        {
            return Rgba.FromHex(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The style's keys and values; a <paramref name="look"/> leaves out the project's own content.</summary>
    public static JsonObject File(ProjectStyle style, bool look)
    {
        var file = JsonNode.Parse(ProjectJson.Write(style))!.AsObject();
        if (look)
            foreach (var name in Content) file.Remove(Key(name));
        return file;
    }

    /// <summary>The style a file holds; what it lacks keeps the defaults.</summary>
    public static ProjectStyle Style(JsonElement file) => ProjectJson.ReadStyle(file.GetRawText()) ?? new ProjectStyle();

    /// <summary>Sets the one setting <paramref name="key"/> names; false where no setting has that key or the value doesn't fit it.</summary>
    public static bool Apply(ProjectStyle style, string key, JsonElement value)
    {
        var property = typeof(ProjectStyle).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.SetMethod is { IsPublic: true } && Key(p.Name) == key);
        if (property is null
            || ProjectJson.ReadStyle(new JsonObject { [key] = JsonNode.Parse(value.GetRawText()) }.ToJsonString()) is not { } read)
            return false;
        property.SetValue(style, property.GetValue(read));
        return true;
    }

    private static string Key(string name) => JsonNamingPolicy.CamelCase.ConvertName(name);
}
