using System.Buffers.Binary;
using System.Text;
using TorveTra.Media.Export;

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
}
