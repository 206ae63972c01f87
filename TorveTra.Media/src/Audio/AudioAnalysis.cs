using System.Text.Json;

namespace TorveTra.Audio;

/// <summary>The measured levels of a take: its sound mixed, and its microphone alone where it has one. Kept
/// in the project's folder, so a project opened again is not measured again.</summary>
public sealed class AudioAnalysis
{
    const string FileName = "audio-levels.json";

    public required AudioLevels Mixed { get; init; }

    public AudioLevels? Microphone { get; init; }

    /// <summary>The analysis saved in the folder; null when none is saved or it cannot be read.</summary>
    public static AudioAnalysis? Load(string folder)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(Path.Combine(folder, FileName)));
            return saved?.Mixed is { } mixed
                ? new() { Mixed = new([.. mixed]), Microphone = saved.Microphone is { } voice ? new([.. voice]) : null }
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Writes the analysis beside a temporary name first, so a reader never finds half a file.</summary>
    public void Save(string folder)
    {
        string path = Path.Combine(folder, FileName), temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Saved(Mixed.Values, Microphone?.Values)));
        File.Move(temporary, path, overwrite: true);
    }

    sealed record Saved(IReadOnlyList<float>? Mixed, IReadOnlyList<float>? Microphone);
}
