/*
 * Parses a CAF file held in memory. It walks the chunks, taking format fields from "desc" and
 * sample bytes from "data". It then requires linear PCM with one frame per packet and 16, 24, 32
 * or 64 bits per sample. Each frame's channels are decoded by Sample and averaged into one mono
 * float. Any other layout throws InvalidDataException carrying the path.
 */
using System.Buffers.Binary;
using TorveTra.Audio;

namespace TorveTra.Media.Audio;

/// <summary>Reads linear PCM from the Core Audio Format: big-endian chunks over plain sample data,
/// which Windows media APIs cannot decode.</summary>
public static class CafFile
{
    public static MonoSound Read(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 8 || file[0] != 'c' || file[1] != 'a' || file[2] != 'f' || file[3] != 'f')
            throw new InvalidDataException(path);

        int at = 8;
        double rate = 0;
        int flags = 0, bytesPerFrame = 0, framesPerPacket = 0, channels = 0;
        int bits = 0;
        bool linearPcm = false;
        ReadOnlySpan<byte> data = default;
        // A chunk whose size overruns the file is legal CAF (-1 means "to the end", and
        // truncated files are the everyday case) and must not discard the whole file.
        while (at + 12 <= file.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(file, at, 4);
            // count is capped by the bytes left after the header, so the int casts below stay
            // inside the array.
            long size = BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(at + 4, 8));
            at += 12;
            long remaining = file.Length - at;
            long count = size < 0 || size > remaining ? remaining : size;
            var body = file.AsSpan(at, (int)count);
            // Fields are big-endian: rate as double bits, format id, flags, then bytes per packet
            // at offset 16, which equals a frame's bytes once framesPerPacket is 1.
            if (id == "desc" && body.Length >= 32)
            {
                rate = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(body));
                linearPcm = System.Text.Encoding.ASCII.GetString(body.Slice(8, 4)) == "lpcm";
                flags = BinaryPrimitives.ReadInt32BigEndian(body.Slice(12));
                bytesPerFrame = BinaryPrimitives.ReadInt32BigEndian(body.Slice(16));
                framesPerPacket = BinaryPrimitives.ReadInt32BigEndian(body.Slice(20));
                channels = BinaryPrimitives.ReadInt32BigEndian(body.Slice(24));
                bits = BinaryPrimitives.ReadInt32BigEndian(body.Slice(28));
            }
            else if (id == "data" && body.Length >= 4)
            {
                data = body[4..]; // the four bytes after the size are an edit count, not sound
            }
            // A later chunk with the same id overwrites what an earlier one set.
            at += (int)count;
        }

        bool supported = linearPcm && rate > 0 && channels >= 1 && framesPerPacket == 1
            && bits is 16 or 24 or 32 or 64;
        if (!supported)
            throw new InvalidDataException(path);
        // Flag bit 1 marks float samples and bit 2 little-endian order.
        bool isFloat = (flags & 1) != 0;
        bool littleEndian = (flags & 2) != 0;

        int bytesPerSample = bits / 8;
        // Keeps the slicing below inside each frame, e.g. stereo 24-bit must declare 3 × 2 = 6
        // bytes per frame.
        if (bytesPerFrame != bytesPerSample * channels)
            throw new InvalidDataException(path);
        // A trailing partial frame is dropped: 13 data bytes at 6 per frame give 2 frames.
        int frames = data.Length / bytesPerFrame;
        var samples = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                var encoded = data.Slice(frame * bytesPerFrame + channel * bytesPerSample, bytesPerSample);
                sum += Sample(encoded, isFloat, littleEndian);
            }
            // Channels 0.5 and -0.1 average to 0.2.
            samples[frame] = sum / channels;
        }
        return new MonoSound(samples, rate);
    }

    /// <summary>
    /// Integer widths are divided by 2^(bits-1), so a 16-bit 16384 becomes 0.5. The 24-bit case
    /// takes its sign from the top byte cast to sbyte.
    /// </summary>
    static float Sample(ReadOnlySpan<byte> bytes, bool isFloat, bool littleEndian) => bytes.Length switch
    {
        2 => (littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(bytes) : BinaryPrimitives.ReadInt16BigEndian(bytes)) / 32768f,
        3 => (littleEndian
                ? bytes[0] | (bytes[1] << 8) | ((sbyte)bytes[2] << 16)
                : bytes[2] | (bytes[1] << 8) | ((sbyte)bytes[0] << 16)) / 8388608f,
        4 => isFloat
            ? (littleEndian ? BinaryPrimitives.ReadSingleLittleEndian(bytes) : BinaryPrimitives.ReadSingleBigEndian(bytes))
            : (littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : BinaryPrimitives.ReadInt32BigEndian(bytes)) / 2147483648f,
        _ => (float)(littleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(bytes) : BinaryPrimitives.ReadDoubleBigEndian(bytes)),
    };
}
