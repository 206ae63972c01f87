using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using TorveTra.Audio;
using TorveTra.Media.Captions;
using TorveTra.Model;
using TorveTra.StandIn;
using Whisper.net;

namespace TorveTra.Tests;

public class CaptionsTests
{
    sealed class Reports(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public async Task ModelDownloadsFromTheHostWithProgressAndNothingIsLeftOfAFailedOne()
    {
        var models = Directory.CreateTempSubdirectory().FullName;
        var tiny = SpeechModel.Named("Tiny");
        Environment.SetEnvironmentVariable("TORVETRA_SPEECH_MODELS", null);
        await Assert.ThrowsAsync<HttpRequestException>(() => SpeechModelStore.DownloadAsync(tiny, models));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var hosted = Directory.CreateTempSubdirectory().FullName;
        var bytes = new byte[1 << 20];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(hosted, "ggml-tiny.bin"), bytes);
        using var server = StandInServer.Start(hosted, port);
        Environment.SetEnvironmentVariable("TORVETRA_SPEECH_MODELS", $"http://127.0.0.1:{port}/files");

        var reported = new List<double>();
        await SpeechModelStore.DownloadAsync(tiny, models, progress: new Reports(reported.Add));
        Assert.True(SpeechModelStore.Has(models, tiny));
        Assert.Equal(bytes, File.ReadAllBytes(SpeechModelStore.PathOf(models, tiny)));
        Assert.True(reported.Count > 1 && reported[^1] == 1 && reported.SequenceEqual(reported.Order()));
        SpeechModelStore.Remove(models, tiny);
        Assert.False(SpeechModelStore.Has(models, tiny));

        // Cancelled halfway, missing on the host, or shorter than announced: nothing stays in the folder.
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            SpeechModelStore.DownloadAsync(tiny, models, progress: new Reports(_ => cancel.Cancel()), cancel: cancel.Token));
        await Assert.ThrowsAsync<HttpRequestException>(() => SpeechModelStore.DownloadAsync(SpeechModel.Default, models));
        ModelSource truncated = (_, _) => Task.FromResult<(Stream, long?)>((new MemoryStream(new byte[10]), 20));
        await Assert.ThrowsAsync<InvalidDataException>(() => SpeechModelStore.DownloadAsync(tiny, models, truncated));
        Assert.Empty(Directory.GetFileSystemEntries(models));
    }

    [Fact]
    public void HeardWordsAreFittedToTheSoundAndGroupedIntoLines()
    {
        // Quiet, then sound from 1.0 s to 1.5 s, then quiet.
        var levels = new AudioLevels([.. Enumerable.Range(0, 60).Select(i => i is >= 20 and < 30 ? -20f : -80f)]);
        var fitted = WordTimes.Fitted([new("Hello", 0.6, 1.8), new("there", 2.0, 2.2)], levels);
        Assert.Equal(new CaptionWord("Hello", 0.95, 1.55), fitted[0] with { Start = Math.Round(fitted[0].Start, 2), End = Math.Round(fitted[0].End, 2) });
        Assert.Equal(new CaptionWord("there", 2.0, 2.2), fitted[1]);

        List<CaptionWord> words =
        [
            new("It", 0, 0.2), new("works.", 0.2, 0.5), new("Then", 0.6, 0.8), new("a", 0.8, 0.9), new("pause", 0.9, 1.2),
            new("and", 2.5, 2.7), .. Enumerable.Range(0, 12).Select(i => new CaptionWord("word", 2.7 + i * 0.2, 2.9 + i * 0.2)),
        ];
        var cues = CaptionBuilder.Cues(words);
        Assert.Equal(["It works.", "Then a pause", "and word word word word word word word", "word word word word word"], cues.Select(c => c.Text));
        Assert.Equal((0.6, 1.2), (cues[1].Start, cues[1].End));
        Assert.Equal(cues[1].Words, cues[1].TimedWords());
    }

    [Fact]
    public async Task RecognizerLoadsHereAndRefusesAFileThatIsNoModel()
    {
        Transcriber.EnsureAvailable();
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[4096]);
        await Assert.ThrowsAsync<WhisperModelLoadException>(() => Transcriber.TranscribeAsync(file, [], "en", null, default));
    }
}
