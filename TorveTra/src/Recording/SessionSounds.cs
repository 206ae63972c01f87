using System.Runtime.InteropServices;

namespace TorveTra.Recording;

/// <summary>
/// The short chimes a session plays as it starts, takes a step and stops: rising, one high note,
/// and falling. They are made in code, as plain sine notes that die away.
/// </summary>
public static class SessionSounds
{
    private const int Rate = 44100;
    private const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;

    private static byte[]? s_start, s_step, s_stop;

    public static void PlayStart() => Play(s_start ??= Notes(660, 880));

    public static void PlayStep() => Play(s_step ??= Notes(1320));

    public static void PlayStop() => Play(s_stop ??= Notes(880, 660));

    /// <summary>Plays without waiting; a sound still playing is cut off.</summary>
    private static void Play(byte[] wave) => PlaySound(wave, 0, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);

    /// <summary>
    /// A 16-bit mono WAV file of the notes (in Hz), 90 ms each. It is made where the collector never
    /// moves it, since Windows goes on reading it after the call that plays it returns.
    /// </summary>
    private static byte[] Notes(params int[] pitches)
    {
        const int each = Rate * 90 / 1000;
        var samples = pitches.Length * each;
        var wave = GC.AllocateArray<byte>(44 + samples * 2, pinned: true);
        using var writer = new BinaryWriter(new MemoryStream(wave));
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        // PCM, one channel, 2 bytes a sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)(i % each) / Rate;
            // A millisecond's rise keeps the note from clicking; then it dies away.
            writer.Write((short)(Math.Sin(2 * Math.PI * pitches[i / each] * t) * Math.Min(1, t * 1000) * Math.Exp(-t * 30) * 8000));
        }
        return wave;
    }

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
    private static extern bool PlaySound(byte[] sound, nint module, uint flags);
}
