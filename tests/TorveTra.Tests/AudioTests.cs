using System.Buffers.Binary;
using System.Text;
using TorveTra.Audio;
using TorveTra.Media.Audio;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Tests;

public class AudioTests
{
    static readonly string s_folder = Directory.CreateTempSubdirectory("audio").FullName;

    // A CAF file of one packet per frame: "desc" with its fields, then "data" after a 4-byte edit count.
    static string Caf(string name, string format, int flags, int channels, int bits, byte[] data, long dataSize = 0)
    {
        var desc = new byte[32];
        BinaryPrimitives.WriteInt64BigEndian(desc, BitConverter.DoubleToInt64Bits(24000));
        Encoding.ASCII.GetBytes(format, desc.AsSpan(8));
        int[] fields = [flags, channels * bits / 8, 1, channels, bits];
        for (int i = 0; i < fields.Length; i++) BinaryPrimitives.WriteInt32BigEndian(desc.AsSpan(12 + 4 * i), fields[i]);
        byte[] Chunk(string id, long size, byte[] body)
        {
            var head = new byte[12];
            Encoding.ASCII.GetBytes(id, head);
            BinaryPrimitives.WriteInt64BigEndian(head.AsSpan(4), size);
            return [.. head, .. body];
        }
        string path = Path.Combine(s_folder, name + ".caf");
        File.WriteAllBytes(path, [.. "caff"u8, 0, 1, 0, 0, .. Chunk("desc", 32, desc), .. Chunk("data", dataSize != 0 ? dataSize : data.Length + 4, [0, 0, 0, 0, .. data])]);
        return path;
    }

    [Fact]
    public void CafFilesAreReadInEveryLayoutTheReaderTakesAndWaveFilesKeepTheirSamples()
    {
        // Each file holds the frames 0.5 and -0.25; the stereo one has them as left and right of one frame.
        var bigInt16 = Caf("b16", "lpcm", 0, 1, 16, [0x40, 0x00, 0xE0, 0x00]);
        var littleInt24 = Caf("l24", "lpcm", 2, 1, 24, [0, 0, 0x40, 0, 0, 0xE0]);
        var littleFloat = Caf("lf32", "lpcm", 3, 1, 32, [.. BitConverter.GetBytes(0.5f), .. BitConverter.GetBytes(-0.25f)]);
        var bigDouble = new byte[16];
        BinaryPrimitives.WriteDoubleBigEndian(bigDouble, 0.5);
        BinaryPrimitives.WriteDoubleBigEndian(bigDouble.AsSpan(8), -0.25);
        foreach (var path in new[] { bigInt16, littleInt24, littleFloat, Caf("bf64", "lpcm", 1, 1, 64, bigDouble, dataSize: -1) })
        {
            var sound = CafFile.Read(path);
            Assert.Equal(24000, sound.SampleRate);
            Assert.Equal([0.5f, -0.25f], sound.Samples);
        }
        Assert.Equal([0.125f], CafFile.Read(Caf("stereo", "lpcm", 0, 2, 16, [0x40, 0x00, 0xE0, 0x00])).Samples);
        Assert.Throws<InvalidDataException>(() => CafFile.Read(Caf("aac", "aac ", 0, 1, 16, [0, 0])));
        Assert.Throws<InvalidDataException>(() => CafFile.Read(Caf("eight", "lpcm", 0, 1, 8, [0, 0])));

        string wave = Path.Combine(s_folder, "cached.wav");
        WaveFile.WriteMonoFloat(wave, [0.5f, -1f, 0.001f], 48000);
        Assert.Equal([0.5f, -1f, 0.001f], WaveFile.ReadMonoFloat(wave));
        Assert.Throws<InvalidDataException>(() => WaveFile.ReadMonoFloat(bigInt16));
        // A people's own sound that is no CAF keeps its rate and its frames.
        WaveFile.WriteMonoFloat(wave, [0.5f, -0.25f], 24000);
        var own = SoundFiles.ReadFirstSecond(wave);
        Assert.Equal(24000, own.SampleRate);
        Assert.Equal([0.5f, -0.25f], own.Samples);
    }

    [Fact]
    public void BuiltInSetsGiveEveryKindVariedSoundsAt48Kilohertz()
    {
        string[] sets = [.. Enum.GetValues<ClickSound>().Select(SoundChoices.Folder), .. Enum.GetValues<TypingSound>().Select(SoundChoices.Folder)];
        foreach (string set in sets)
        {
            var recordings = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Sounds", set), "*.caf").Select(CafFile.Read).ToList();
            Assert.NotEmpty(recordings);
            foreach (var kind in Enum.GetValues<SoundKind>())
            {
                var first = SoundBank.Variation(recordings, kind, 0);
                Assert.NotEmpty(first);
                Assert.Equal(first, SoundBank.Variation(recordings, kind, 0));
                Assert.NotEqual(first, SoundBank.Variation(recordings, kind, 1));
                Assert.InRange(first.Max(Math.Abs), 0.05f, 1f);
            }
            // The space bar sounds deeper, so the same recording plays longer.
            Assert.True(SoundBank.Variation(recordings[..1], SoundKind.Space, 0).Length > SoundBank.Variation(recordings[..1], SoundKind.Key, 0).Length);
        }
        Assert.Throws<ArgumentException>(() => SoundBank.Variation([new MonoSound([0.5f], 0)], SoundKind.Click, 0));
    }

    [Fact]
    public void SpeechIsHeardBetweenSilencesAndTheMusicDucksUnderIt()
    {
        // Hiss at -60 dB; speech at -20 dB from 1 s to 2 s and from 3 s to 3.5 s; 4.7 s in all.
        var levels = new AudioLevels([.. Enumerable.Range(0, 94).Select(i => i is >= 20 and < 40 or >= 60 and < 70 ? -20f : -60f)]);

        var heard = levels.Heard(0.25, 0.5);
        Assert.Equal(2, heard.Count);
        Assert.Equal((0.75, 2.25), (Math.Round(heard[0].Start, 6), Math.Round(heard[0].End, 6)));
        Assert.Equal((2.75, 3.75), (Math.Round(heard[1].Start, 6), Math.Round(heard[1].End, 6)));
        Assert.Single(levels.Heard(0.25, 0.6));
        Assert.Empty(new AudioLevels([.. Enumerable.Repeat(AudioLevels.Decibels(0, 2400), 20)]).Heard(0.25, 0.5));

        // The music goes down before the first speech and stays down across the short gap.
        var keys = MusicMixer.Keyframes(4.7, 0.8, heard).Select(k => (Math.Round(k.Time, 6), Math.Round(k.Volume, 6)));
        Assert.Equal([(0, 0.8), (0.45, 0.8), (0.75, 0.2), (3.75, 0.2), (4.55, 0.8)], keys);
        Assert.Equal([(0, 0.8)], MusicMixer.Keyframes(4.7, 0.8, [(5, 6)]));
    }

    [Fact]
    public void AnalysisIsKeptInTheProjectFolderAndWaitsPlayInAboutTwoAndAHalfSeconds()
    {
        string folder = Directory.CreateTempSubdirectory("project").FullName;
        Assert.Null(AudioAnalysis.Load(folder));
        new AudioAnalysis { Mixed = new([-20f, -60.5f]), Microphone = new([-30f]) }.Save(folder);
        var loaded = AudioAnalysis.Load(folder)!;
        Assert.Equal([-20f, -60.5f], loaded.Mixed.Values);
        Assert.Equal([-30f], loaded.Microphone!.Values);
        File.WriteAllText(Directory.GetFiles(folder).Single(), "{");
        Assert.Null(AudioAnalysis.Load(folder));

        Assert.Equal(4, WaitFinder.Speed(10));
        Assert.Equal(2, WaitFinder.Speed(1));
        Assert.Equal(8, WaitFinder.Speed(60));
    }

    [Fact]
    public void MixerPlaysClicksAndKeysWhereTheEditsKeepThemTheMusicDucksAndSpedUpSoundKeepsItsPitch()
    {
        // 0-2 s plays as it is, 2-4 s is cut, 6-8 s plays at 2 and 8-10 s at 4, a fast run without sound.
        var edits = new EditList();
        edits.Remove(2, 4, 10);
        edits.SetSpeed(2, 6, 8, 10);
        edits.SetSpeed(4, 8, 10, 10);
        var map = new EditMap(edits, 10);
        var log = new PointerLog
        {
            Clicks = [.. new[] { 1.0, 3, 5, 7, 9 }.Select(t => new Click(t, 0.5, 0.5, MouseButton.Left))],
            Keys = [new(1.5, KeyKind.Space)],
        };
        // The people's own sound, 10 ms at 0.5, for both clicks and keys.
        string tick = Caf("tick", "lpcm", 3, 1, 32, [.. Enumerable.Repeat(BitConverter.GetBytes(0.5f), 240).SelectMany(b => b)]);
        SoundFiles.CacheRoot = s_folder;
        var effects = new SoundEffects(log, true, true, 0.5, new SoundChoice(CustomClick: tick, CustomTyping: tick));
        using var mixer = new AudioMixer(map, new SoundMix([]) { Effects = effects });
        Assert.True(mixer.HasSound);

        int total = (int)(map.Duration * 48000);
        var mix = new float[total * 2];
        for (int f = 0; f < total; f += 1000)
            mixer.Read(f / 48000.0, mix.AsSpan(f * 2, Math.Min(1000, total - f) * 2));
        var onsets = Enumerable.Range(1, total - 1).Where(i => mix[2 * i] != 0 && mix[2 * i - 2] == 0).Select(i => i / 48000.0);
        Assert.Equal([1.0, 1.5, 3.0, 4.5], onsets);
        Assert.InRange(mix.Max(), 0.2f, 0.3f);
        Assert.True(Enumerable.Range(0, total).All(i => mix[2 * i] == mix[2 * i + 1]));

        // A user's own click of half a second sounds whole across the chunks it spans.
        string held = Caf("held", "lpcm", 3, 1, 32, [.. Enumerable.Repeat(BitConverter.GetBytes(0.5f), 12000).SelectMany(b => b)]);
        using (var one = new AudioMixer(map, new SoundMix([]) { Effects = effects with { Typing = false, Choice = new(CustomClick: held) } }))
        {
            Array.Clear(mix);
            for (int f = 0; f < total; f += 1000)
                one.Read(f / 48000.0, mix.AsSpan(f * 2, Math.Min(1000, total - f) * 2));
        }
        Assert.InRange(Enumerable.Range(48000, 48000).Count(i => mix[2 * i] != 0), 23000, 25000);

        // Speech heard at source 0.5-1.2, in the cut, across the speed change and in the fast run.
        Assert.Equal([(0.5, 1.2), (3.5, 4.5)], MusicMixer.Heard([(0.5, 1.2), (2.5, 3.5), (5.5, 7), (8.5, 9.5)], map)
            .Select(h => (Math.Round(h.Start, 6), Math.Round(h.End, 6))));

        // A 440 Hz tone played at 2 still goes up through zero 440 times a second.
        var stretcher = new TimeStretcher((frame, target) =>
        {
            for (int i = 0; i < target.Length / 2; i++)
                target[2 * i] = target[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (frame + i) / 48000);
        });
        var fast = new float[48000];
        stretcher.Render(0, 2, 0, fast);
        Assert.InRange(Enumerable.Range(1, 23999).Count(i => fast[2 * i - 2] < 0 && fast[2 * i] >= 0), 216, 224);
        Assert.InRange(fast.Max(), 0.4f, 0.6f);
    }

    [Fact]
    public void PausesWaitsAndFillerWordsAreFoundInATrackWithSilencesAndCutWithTheirWords()
    {
        // 20 s of hiss at -70 dB with a -20 dB tone at 0-2, 3.5-5, 12-14 and 14.5-16 s, measured in 50 ms steps.
        var random = new Random(1);
        var track = Enumerable.Range(0, 960_000).Select(i => i / 48000.0 is var t && (t < 2 || t is >= 3.5 and < 5 or >= 12 and < 14 or >= 14.5 and < 16)
            ? 0.1414214 * Math.Sin(2 * Math.PI * 440 * t) : (random.NextDouble() * 2 - 1) * 0.000547723).ToArray();
        var levels = new AudioLevels([.. track.Chunk(2400).Select(step => AudioLevels.Decibels(step.Sum(v => v * v), step.Length))]);
        var voice = VoiceSettings.Make(reduceNoise: true, enhance: false, levels);
        Assert.Equal((-70, -20), (Math.Round(voice.NoiseFloor), Math.Round(voice.SpeechLevel)));
        Assert.True(voice.IsActive);

        // A click at 8 s, the pointer resting at 13.1 s and moving at 13.2 s; 9-11 s is already cut.
        var log = new PointerLog
        {
            Clicks = [new(8, 0.5, 0.5, MouseButton.Left)],
            Samples = [new(13, 0.5, 0.5), new(13.1, 0.5, 0.5), new(13.2, 0.6, 0.5)],
        };
        var edits = new EditList();
        edits.Remove(9, 11, 20);
        static IEnumerable<(double, double)> Rounded(IEnumerable<(double Start, double End)> spans) =>
            spans.Select(s => (Math.Round(s.Start, 6), Math.Round(s.End, 6)));

        Assert.Equal([(2.1, 3.4), (5.1, 7.5), (11, 11.9), (16.1, 20)], Rounded(PauseFinder.Pauses(log, levels, edits, 20)));
        Assert.Equal([(16.1, 20)], Rounded(WaitFinder.Waits(log, levels, edits, 20)));
        Assert.Equal([(0, 7.5), (13.7, 20)], Rounded(WaitFinder.Waits(log, null, edits, 20)));

        // With captions the words say where the speech is, and "um" is a filler word in English alone.
        var style = new ProjectStyle
        {
            Edits = edits,
            Captions =
            [
                new() { Start = 0, End = 2, Text = "So um we", Words = [new("So", 0, 0.5), new("um", 0.7, 1.2), new("we", 1.3, 2)] },
                new() { Start = 3.5, End = 5, Text = "start now", Words = [new("start", 3.5, 4.2), new("now", 4.4, 5)] },
            ],
        };
        var words = SpeechTrimFinder.Words(style.Captions);
        var trims = SpeechTrimFinder.Find(words, "en", 0.8, edits, 20, SpeechTrimFinder.Busy(log));
        Assert.Equal([(0.7, 1.2, "um"), (2.1, 3.4, null), (5.1, 7.5, null), (11, 12.7, null), (13.7, 20, null)],
            trims.Select(t => (Math.Round(t.Start, 6), Math.Round(t.End, 6), t.Text)));
        Assert.DoesNotContain(SpeechTrimFinder.Find(words, "de", 0.8, edits, 20, []), t => !t.IsPause);

        var second = style.Captions[1];
        CutFollower.Apply(style, trims, 20);
        Assert.Equal(["So we", "start now"], style.Captions.Select(c => c.Text));
        Assert.Same(second, style.Captions[1]);
        Assert.Equal(5.8, new EditMap(style.Edits, 20).Duration, 6);
    }
}
