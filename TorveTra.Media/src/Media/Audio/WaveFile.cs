using System.Buffers.Binary;
using System.Runtime.InteropServices;
using TorveTra.Audio;

namespace TorveTra.Media.Audio;

/// <summary>Mono float32 wave files, written and read directly so the 32-bit depth is kept.</summary>
public static class WaveFile
{
    // Writes to a sibling temporary and swaps it in, so a crash or a full disk midway can never leave a
    // half-written file for the next launch to treat as cached audio.
    public static void WriteMonoFloat(string path, ReadOnlySpan<float> samples, int sampleRate)
    {
        // A fixed 44-byte header; byte counts above int range would overflow here.
        int dataBytes = samples.Length * sizeof(float);
        var file = new byte[44 + dataBytes];
        var span = file.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 3); // IEEE float
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        // Byte rate is rate * 4 for mono float32, e.g. 48000 gives 192000.
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * sizeof(float));
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], sizeof(float));
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 32);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);
        MemoryMarshal.AsBytes(samples).CopyTo(span[44..]);
        string temporary = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllBytes(temporary, file);
        // The move replaces any previous file in one step, so readers see the old or the new file,
        // never a partial one.
        File.Move(temporary, path, overwrite: true);
    }

    // Only chunks this writer produces need to be read back.
    public static float[] ReadMonoFloat(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        // Only the fixed layout WriteMonoFloat produces is accepted; the sample rate is not
        // checked.
        if (file.Length < 44
            || !file.AsSpan(0, 4).SequenceEqual("RIFF"u8)
            || !file.AsSpan(8, 8).SequenceEqual("WAVEfmt "u8)
            || BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(20)) != 3
            || BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(22)) != 1
            || !file.AsSpan(36, 4).SequenceEqual("data"u8))
            throw new InvalidDataException(path);
        // A data size larger than the file is clamped to what is present, for a truncated file.
        int count = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(40)), file.Length - 44);
        // Trailing bytes short of a whole float are dropped.
        return MemoryMarshal.Cast<byte, float>(file.AsSpan(44, count - count % sizeof(float))).ToArray();
    }
}
