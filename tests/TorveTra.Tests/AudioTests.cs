using System.Buffers.Binary;
using System.Text;
using TorveTra.Audio;
using TorveTra.Media.Audio;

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
}
