using System.Collections.Concurrent;
using TorveTra.Audio;

namespace TorveTra.Media.Audio;

/// <summary>Built-in click and typing sample sets found in the application folder, one of them chosen for each kind as a cached 48 kHz mono wave file.</summary>
public static class SoundFiles
{
    /// <summary>
    /// Finished variations keyed case-insensitively by source, kind and variant, so a key built
    /// from "Tink" and "tink" shares one entry, matching Windows file names.
    /// </summary>
    static readonly ConcurrentDictionary<string, float[]> s_variations
        = new(StringComparer.OrdinalIgnoreCase);
    static readonly object s_folderLock = new();

    /// <summary>The folder the built-in sets live in.</summary>
    public static string BuiltInFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Sounds");

    /// <summary>The base folder under which cached variations are kept.</summary>
    public static string CacheRoot { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveTra");

    static string CacheFolder
    {
        get
        {
            // Bumping the version suffix here makes every older "Sounds-v*" folder stale, and the
            // getter below deletes them on first use.
            string folder = Path.Combine(CacheRoot, "Sounds-v9");
            lock (s_folderLock)
            {
                // The check and cleanup run under one lock so two threads cannot both delete and
                // recreate the folder at once.
                if (!Directory.Exists(folder))
                {
                    // A different model version produced these files; keeping them would fill the
                    // disk with useless copies over time, so older versions' folders are removed.
                    try
                    {
                        if (Directory.Exists(CacheRoot))
                            foreach (var stale in Directory.EnumerateDirectories(CacheRoot, "Sounds-v*"))
                                Directory.Delete(stale, recursive: true);
                        Directory.CreateDirectory(folder); // both inside the guard: a read-only %LOCALAPPDATA% would throw here
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            // The path is returned even when creating it failed; callers then hit IO errors that
            // they already catch.
            return folder;
        }
    }

    // The recordings inside a set, in file-name order, so the shuffled bag is reproducible.
    public static List<string> Recordings(string set)
    {
        // An unknown or missing set yields an empty list, which Variation turns into an empty
        // sound rather than an error.
        string folder = Path.Combine(BuiltInFolder, set);
        if (!Directory.Exists(folder))
            return [];
        // Numeric order, so a set of more than nine files still keeps 1.caf ahead of 10.caf.
        return Directory.EnumerateFiles(folder, "*.caf")
            .OrderBy(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out int n) ? n : int.MaxValue)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The chosen set's variation, taken from a custom file instead when one is set and the <paramref
    /// name="builtIn"/> override is not given (a preview pins a sound it is testing); empty when a chosen set
    /// holds no recordings at all.</summary>
    public static float[]? Variation(SoundChoice choice, SoundKind kind, int variant,
        string? builtIn = null)
    {
        List<string>? sources = null;
        // Custom keys carry a "custom-" prefix so ForgetCustom can find them without touching
        // built-in sets with the same name.
        string key = "";
        if (builtIn == null)
        {
            var custom = choice.Custom(SoundChoices.Group(kind));
            if (custom != null)
            {
                sources = [custom];
                key = "custom-" + Path.GetFileNameWithoutExtension(custom);
            }
        }
        if (sources == null)
        {
            // An explicit builtIn set wins over both the custom file and the user's chosen set.
            string set = builtIn ?? (kind == SoundKind.Click ? SoundChoices.Folder(choice.Click) : SoundChoices.Folder(choice.Typing));
            sources = Recordings(set);
            key = set;
        }
        if (sources.Count == 0)
            return [];

        // Example: set "Tink", click kind, variant 2 gives a key such as "Tink-<kind name>-2",
        // also used as the wave file name.
        string styleKey = key + "-" + SoundChoices.Name(kind) + "-" + variant;
        if (s_variations.TryGetValue(styleKey, out float[]? cached))
            return cached;

        // The varied audio is baked once into a wave file and read back later.
        string finished = Path.Combine(CacheFolder, styleKey + ".wav");
        float[]? wave = null;
        try
        {
            // A cached file that is unreadable or malformed is treated as absent and rebuilt.
            if (File.Exists(finished))
                wave = WaveFile.ReadMonoFloat(finished);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            wave = null;
        }

        if (wave == null)
        {
            try
            {
                var recordings = new List<MonoSound>();
                foreach (string path in sources)
                    recordings.Add(ReadFirstSecond(path));
                wave = SoundBank.Variation(recordings, kind, variant);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException)
            {
                // Nothing is cached on failure, so a later call retries the sources.
                return [];
            }
            // An empty result is kept in memory but never written, so no empty file sits on disk.
            if (wave.Length > 0)
            {
                try { WaveFile.WriteMonoFloat(finished, wave, 48000); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cached in memory anyway */ }
            }
        }

        // Two threads may build the same key at once; the last write wins and both results are
        // equivalent.
        s_variations[styleKey] = wave;
        return wave;
    }

    /// <summary>Called when a custom file is removed or replaced: its cached mixes are dropped so the
    /// next render builds fresh ones instead of reusing the old audio.</summary>
    public static void ForgetCustom(string file)
    {
        // The trailing "-" keeps "a" from also matching keys of a file named "ab".
        string prefix = "custom-" + Path.GetFileNameWithoutExtension(file) + "-";
        foreach (string key in s_variations.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            s_variations.TryRemove(key, out _);
        try
        {
            string folder = CacheFolder;
            if (Directory.Exists(folder))
                foreach (string baked in Directory.EnumerateFiles(folder, prefix + "*"))
                    File.Delete(baked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether the model prepares a non-empty variation from a file without failing.</summary>
    public static bool IsUsable(string path, SoundGroup group)
    {
        try
        {
            // ArgumentException is caught here as well, since an arbitrary user file may fail in
            // ways the built-in sets do not.
            return SoundBank.Variation(new[] { ReadFirstSecond(path) }, group == SoundGroup.Click ? SoundKind.Click : SoundKind.Key, 0).Length != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
            or ArgumentException)
        {
            return false;
        }
    }

    // Only the first second reaches the model, since a recording's tail is never used.
    public static MonoSound ReadFirstSecond(string path)
    {
        if (string.Equals(Path.GetExtension(path), ".caf", StringComparison.OrdinalIgnoreCase))
        {
            // Apple's own sounds (Tink etc.) exist only as CAF files, which Windows has no decoder for.
            var caf = CafFile.Read(path);
            // One second is SampleRate frames; a shorter file is kept whole.
            int wanted = (int)Math.Min(caf.Samples.Length, caf.SampleRate);
            var clipped = caf;
            // MonoSound is copied before its Samples are replaced, so the reader's own result is
            // the only one changed.
            clipped.Samples = caf.Samples[..wanted];
            return clipped;
        }
        using var reader = new NAudio.Wave.AudioFileReader(path);
        // Reads at most one second of frames at the file's own rate and channel count.
        int channels = reader.WaveFormat.Channels;
        int rate = reader.WaveFormat.SampleRate;
        var buffer = new float[rate * channels];
        int read = reader.Read(buffer) / channels;
        var mono = new float[read];
        for (int i = 0; i < read; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
                sum += buffer[channels * i + c];
            mono[i] = sum / channels;
        }
        return new MonoSound(mono, rate);
    }
}
