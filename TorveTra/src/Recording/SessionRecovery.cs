using System.Text.Json;
using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>
/// Sessions that never finished. A session notes itself in its staging folder as it starts and
/// takes the note away once what it recorded is saved; a folder still holding the note at the next
/// start was left by a session the app closed on, and is offered back or removed.
/// </summary>
public static partial class SessionRecovery
{
    /// <summary>The note's file in a staging folder.</summary>
    private const string MarkerFile = "session.json";

    /// <summary>What a session notes about itself as it starts: its mode, when it began and what it recorded.</summary>
    public sealed record Marker(string Mode, DateTime Started, string SourceName);

    /// <summary>
    /// The folders in <paramref name="staging"/> whose session left its note behind, oldest first,
    /// each with what the note says. A folder without one - an export under way - is no session's.
    /// A note that can't be read is logged and passed over.
    /// </summary>
    public static List<(string Folder, Marker Marker)> Left(string staging)
    {
        List<(string Folder, Marker Marker)> left = [];
        foreach (string folder in Directory.EnumerateDirectories(staging))
        {
            string path = Path.Combine(folder, MarkerFile);
            if (!File.Exists(path)) continue;
            try
            {
                if (JsonSerializer.Deserialize<Marker>(File.ReadAllText(path)) is { } marker) left.Add((folder, marker));
            }
            catch (Exception problem) when (problem is JsonException or IOException or UnauthorizedAccessException)
            {
                Log.Write(problem);
            }
        }
        return [.. left.OrderBy(l => l.Marker.Started)];
    }
}
