using TorveTra.Media.Audio;
using Whisper.net;

namespace TorveTra.Media.Captions;

/// <summary>The speech recognizer: whisper.cpp, through Whisper.net and its native runtime.</summary>
public static class Transcriber
{
    /// <summary>The sample rate whisper.cpp listens at, in mono.</summary>
    private const int SampleRate = 16000;

    /// <summary>Throws <see cref="SpeechUnavailableException"/> where the native recognizer does not load here.</summary>
    public static void EnsureAvailable()
    {
        try
        {
            WhisperFactory.GetRuntimeInfo();
        }
        catch (Exception error)
        {
            throw new SpeechUnavailableException(error.Message, error);
        }
    }

    /// <summary>
    /// The words said in the files, mixed, with the model at <paramref name="modelPath"/>, listening
    /// for <paramref name="language"/> (a <see cref="Model.SpeechLanguages"/> code). Each word comes
    /// as its own segment, so each has its own times. Throws <see cref="InvalidDataException"/>
    /// ("no audio") where the files hold no sound.
    /// </summary>
    public static async Task<List<CaptionWord>> TranscribeAsync(string modelPath, IReadOnlyList<string> files, string language,
        IProgress<double>? progress, CancellationToken cancel)
    {
        using var factory = WhisperFactory.FromPath(modelPath);
        await using var processor = factory.CreateBuilder()
            .WithLanguage(language)
            .WithTokenTimestamps()
            .SplitOnWord()
            .WithMaxSegmentLength(1)
            .WithProgressHandler(percent => progress?.Report(percent / 100.0))
            .Build();

        var samples = Voice(files, cancel);
        if (samples.Length == 0)
            throw new InvalidDataException("no audio");

        var words = new List<CaptionWord>();
        await foreach (var segment in processor.ProcessAsync(samples, cancel))
        {
            var text = segment.Text.Trim();
            // Sounds that are not speech come bracketed, as "[BLANK_AUDIO]" or "(music)".
            if (text.Length > 0 && text[0] is not ('[' or '('))
                words.Add(new(text, segment.Start.TotalSeconds, segment.End.TotalSeconds));
        }

        return words;
    }

    /// <summary>The files mixed to mono and taken from the reader's 48 kHz down to 16 kHz, each
    /// sample the mean of the three frames it stands for.</summary>
    private static float[] Voice(IReadOnlyList<string> files, CancellationToken cancel)
    {
        const int frame = AudioFileWriter.Channels * (AudioFileWriter.SampleRate / SampleRate);
        var mixed = new List<float>();
        var block = new float[frame * SampleRate];
        foreach (var path in files)
        {
            using var reader = new AudioFileReader(path);
            var at = 0;
            int read;
            while ((read = reader.Read(block)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                for (var i = 0; i + frame <= read; i += frame, at++)
                {
                    var sample = 0f;
                    for (var j = i; j < i + frame; j++)
                        sample += block[j];
                    if (at < mixed.Count)
                        mixed[at] += sample / frame;
                    else
                        mixed.Add(sample / frame);
                }
            }
        }

        return [.. mixed];
    }
}
