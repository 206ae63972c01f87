using System.Text.Json;
using TorveTra.Recording;

namespace TorveTra.Tests;

public class StartTests
{
    /// <summary>
    /// A session the app closed on leaves its marker, written as SessionController writes it; the next
    /// start finds those folders, oldest first, and passes over an export's folder and a marker cut short.
    /// </summary>
    [Fact]
    public void LeftSessionsAreFoundByTheirMarkers()
    {
        string staging = Directory.CreateTempSubdirectory().FullName;
        try
        {
            void Folder(string name, string? marker)
            {
                Directory.CreateDirectory(Path.Combine(staging, name));
                if (marker is not null) File.WriteAllText(Path.Combine(staging, name, "session.json"), marker);
            }
            var late = new SessionRecovery.Marker("Guide", new DateTime(2024, 5, 2, 9, 30, 0), "Notepad - notes.txt");
            var early = late with { Mode = "Video", Started = late.Started.AddDays(-1), SourceName = "Display 1" };
            Folder("a", JsonSerializer.Serialize(late));
            Folder("b", JsonSerializer.Serialize(early));
            Folder("export", null);
            Folder("cut", "{\"Mode\":\"Vid");

            var left = SessionRecovery.Left(staging);

            Assert.Equal([(Path.Combine(staging, "b"), early), (Path.Combine(staging, "a"), late)], left);
        }
        finally { Directory.Delete(staging, true); }
    }
}
