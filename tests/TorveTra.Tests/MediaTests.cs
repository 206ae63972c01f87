using System.Buffers.Binary;
using System.Text;
using TorveTra.Media.Audio;
using TorveTra.Media.Export;
using TorveTra.Model;

namespace TorveTra.Tests;

public class MediaTests
{
    [Fact]
    public void ChaptersAreWrittenIntoTheMovieAndChunkOffsetsFollowTheMediaData()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        byte[] payload = Encoding.ASCII.GetBytes("sample-bytes");
        byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            var box = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type, box.AsSpan(4));
            body.CopyTo(box, 8);
            return box;
        }
        byte[] Stco(uint offset)
        {
            var body = new byte[12];
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(8), offset);
            return Box("stco", body);
        }
        byte[] Movie(uint offset) => Box("moov", Box("trak", Box("mdia", Box("minf", Box("stbl", Stco(offset))))));
        byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom0000"));
        uint dataAt = (uint)(ftyp.Length + Movie(0).Length + 8);
        File.WriteAllBytes(path, [.. ftyp, .. Movie(dataAt), .. Box("mdat", payload)]);
        try
        {
            Mp4Chapters.Write(path, [(12.5, "Second"), (0, "Intro"), (-1, "Clamped")]);

            Assert.Equal([(0.0, "Clamped"), (0.0, "Intro"), (12.5, "Second")], Mp4Chapters.Read(path));
            var file = File.ReadAllBytes(path);
            int stco = file.AsSpan().IndexOf("stco"u8);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(stco + 12));
            Assert.Equal(payload, file.AsSpan(offset, payload.Length).ToArray());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void StretchingKeepsThePitchAndTheLoudness()
    {
        const double Hz = 440, Rate = 48000;
        var stretcher = new TimeStretcher((frame, destination) =>
        {
            for (int i = 0; i < destination.Length / 2; i++)
                destination[2 * i] = destination[2 * i + 1] = (float)Math.Sin(2 * Math.PI * Hz * (frame + i) / Rate);
        });
        var output = new float[2 * 24000];
        for (int at = 0; at < 24000; at += 1000)
            stretcher.Render(0, 2, at, output.AsSpan(2 * at, 2000));

        var middle = Enumerable.Range(4000, 16000).Select(i => output[2 * i]).ToArray();
        int crossings = middle.Zip(middle.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
        Assert.InRange(crossings / 2 / (middle.Length / Rate), Hz * 0.97, Hz * 1.03);
        Assert.InRange(Math.Sqrt(middle.Average(s => s * s)), 0.6, 0.8);
    }
}
