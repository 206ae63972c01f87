using System.Text.Json;
using System.Text.Json.Nodes;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Foundation;

/// <summary>The looks the people saved, kept in looks.json beside the settings.</summary>
public sealed class LookLibrary
{
    private static LookLibrary? s_shared;
    private readonly string _file;
    private List<Look> _looks = [];

    public LookLibrary(string file)
    {
        _file = file;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            _looks = [.. document.RootElement.EnumerateArray().Select(entry => new Look
            {
                Id = entry.GetProperty("id").GetGuid(),
                Name = entry.GetProperty("name").GetString() ?? "",
                Style = StyleFile.Style(entry.GetProperty("style")),
            })];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // None saved yet, or none readable: the library starts empty.
        }
    }

    public static LookLibrary Shared => s_shared ??= new LookLibrary(Path.Combine(Preferences.Folder, "looks.json"));

    /// <summary>Raised after the saved looks change.</summary>
    public event Action? Changed;

    public IEnumerable<Look> Saved => _looks;

    /// <summary>Puts <paramref name="looks"/> in place of the saved ones; false where they are the same already.</summary>
    public bool Replace(List<Look> looks)
    {
        var text = Text(looks);
        if (text == Text(_looks)) return false;
        _looks = [.. looks];
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            ProjectStore.WriteAtomically(_file, text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write(error);
        }
        Changed?.Invoke();
        return true;
    }

    private static string Text(IEnumerable<Look> looks) => new JsonArray([.. looks.Select(look => (JsonNode?)new JsonObject
    {
        ["id"] = look.Id.ToString(),
        ["name"] = look.Name,
        ["style"] = StyleFile.File(look.Style, true),
    })]).ToJsonString();
}
