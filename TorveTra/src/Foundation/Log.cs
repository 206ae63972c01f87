using System.Globalization;
using System.IO;

namespace TorveTra.Foundation;

/// <summary>
/// The app's log: one line per note, each after the local time it was written, in a text file in
/// the app's local data folder. Writing never throws; a note that cannot be written is lost.
/// </summary>
public static class Log
{
    private static readonly object s_gate = new();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveTra", "log.txt");

    /// <summary>Notes a failure with its type, message and stack.</summary>
    public static void Write(Exception error) => Write(error.ToString());

    public static void Write(string text)
    {
        string line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)
            + "  " + text + Environment.NewLine;
        // Notes come from the UI thread and from background work alike, so one writes at a time.
        lock (s_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                // A full or locked disk must not turn a note about one failure into another.
            }
        }
    }
}
