/*
 * Adds or replaces a chpl chapter list inside an MP4's movie box, and reads it back. Write scans
 * only the top-level box headers and loads just the moov box into memory. It rebuilds moov with a
 * udta that holds the new chpl, shifts the stco/co64 chunk offsets when media data follows the
 * movie box, and streams a new file before swapping it in. Read walks moov, then udta, then chpl
 * with the same box parser and decodes the entries. Both directions rely on the Atom layout
 * produced by TopLevel and Children.
 */
namespace TorveTra.Media.Export;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Writes and reads named jump points in an MP4 <c>moov/udta/chpl</c> chapter atom ŌĆö the de
/// facto chapter dialect understood by QuickTime Player, mpv, VLC and ffmpeg.
///
/// Adding <c>udta</c> grows the movie box, which shifts the media data behind it; every chunk
/// offset in the sample tables has to move by the same amount, so the file is rebuilt: the top-level
/// boxes are copied through untouched and only the <c>moov</c> box is rewritten.
/// </summary>
public static class Mp4Chapters
{
    /// <summary><c>chpl</c> stores a single byte count per title.</summary>
    public const int Limit = 255;

    /// <summary>
    /// An empty list returns at once and leaves the file untouched; sorting and the 255-entry cap
    /// are handled in Chpl.
    /// </summary>
    public static void Write(string path, IReadOnlyList<(double StartSeconds, string Title)> chapters)
    {
        if (chapters.Count == 0) return;

        // The rebuilt file goes to a sibling path and replaces the original only after the input
        // stream has been closed at the end of the using block.
        var output = path + ".chapters";
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var topLevel = TopLevel(input);
            var movie = topLevel.FirstOrDefault(atom => atom.Type is "moov");
            // FirstOrDefault over a struct list yields a default Atom, whose Type is null, when
            // there is no moov.
            if (movie.Type is null)
                throw new InvalidDataException("No movie box in the MP4.");

            var movieBytes = ReadRange(input, movie.Start, movie.Size);
            var grown = MovieWithChapters(movieBytes, Chpl(chapters));
            // delta is how far everything after the old moov moves; for example, a 1,000-byte moov
            // rebuilt as 1,120 bytes gives 120.
            long delta = grown.Length - movie.Size;

            // Offsets need moving only when an mdat lies behind the movie box; media data placed
            // before it keeps its position in the new file.
            if (delta != 0 && topLevel.Any(atom => atom.Type is "mdat" && atom.Start > movie.Start))
                MoveChunkOffsets(grown, delta, from: movie.End);

            using var rebuilt = new FileStream(output, FileMode.Create, FileAccess.Write);
            // The new moov sits at the old start, so bytes before it copy unchanged and bytes
            // after it land delta further on.
            CopyRange(input, rebuilt, 0, movie.Start);
            rebuilt.Write(grown);
            CopyRange(input, rebuilt, movie.End, input.Length - movie.End);
        }
        File.Move(output, path, overwrite: true);
    }

    public static List<(double StartSeconds, string Title)> Read(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var movie = TopLevel(input).FirstOrDefault(atom => atom.Type is "moov");
        if (movie.Type is null) return [];

        var data = ReadRange(input, movie.Start, movie.Size);
        // Children of moov begin after its eight-byte header; only the first udta and its first
        // chpl are examined, and a missing box at any level gives an empty list.
        var udta = Children(data, 8, data.Length).FirstOrDefault(atom => atom.Type is "udta");
        if (udta.Type is null) return [];

        var chpl = Children(data, udta.Body, udta.End).FirstOrDefault(atom => atom.Type is "chpl");
        if (chpl.Type is null) return [];

        var result = new List<(double, string)>();
        int cursor = (int)chpl.Body;
        int version = data[cursor];
        // Skips the version byte and three flag bytes, plus four more when the version is above
        // zero, as Chpl writes with version 1; the next byte is the entry count.
        cursor += 4 + (version > 0 ? 4 : 0);
        int count = data[cursor++];
        for (int chapter = 0; chapter < count; chapter++)
        {
            // Each entry is an 8-byte big-endian start in 100 ns units, a length byte and that
            // many UTF-8 bytes; 905,000,000 reads back as 90.5 s.
            long hundredNanoseconds = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(cursor, 8));
            var title = Encoding.UTF8.GetString(data, cursor + 9, data[cursor + 8]);
            result.Add((hundredNanoseconds / 1e7, title));
            cursor += 9 + data[cursor + 8];
        }
        return result;
    }

    // chpl: version, flags, one byte, hundred-nanosecond start, title length, title.
    private static byte[] Chpl(IReadOnlyList<(double StartSeconds, string Title)> chapters)
    {
        var content = new MemoryStream();
        Span<byte> u64 = stackalloc byte[8];
        // Version 1, three zero flag bytes and four zero bytes: the header that Read skips before
        // the count.
        content.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });

        // The count is a single byte, so at most 255 entries are kept, and sorting before Take
        // keeps the earliest starts.
        int count = Math.Min(chapters.Count, Limit);
        content.WriteByte((byte)count);
        foreach (var chapter in chapters.OrderBy(c => c.StartSeconds).Take(count))
        {
            // Negative starts clamp to zero and seconds become 100 ns ticks rounded to the nearest
            // tick, so 1.25 s gives 12,500,000.
            BinaryPrimitives.WriteInt64BigEndian(u64, (long)Math.Round(Math.Max(chapter.StartSeconds, 0) * 10_000_000));
            content.Write(u64);
            // Titles are cut to 255 bytes so that their length fits the single byte written before
            // them.
            var title = Truncated(chapter.Title, Limit);
            content.WriteByte((byte)title.Length);
            content.Write(title);
        }

        return Box("chpl", content.ToArray());
    }

    /// <summary>UTF-8 cut at a character boundary rather than in the middle of a sequence.</summary>
    private static byte[] Truncated(string text, int limit)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= limit) return bytes;
        // If the byte at the cut is a UTF-8 continuation byte (10xxxxxx), the cut steps back to
        // the first byte of that character, dropping the whole character; because bytes.Length
        // exceeds limit, bytes[limit] always exists.
        int cut = limit;
        while (cut > 0 && (bytes[cut] & 0xC0) is 0x80) cut--;
        return bytes[..cut];
    }

    private static byte[] MovieWithChapters(byte[] moov, byte[] chpl)
    {
        // The array holds exactly one moov box, so the first entry at offset 0 is moov itself,
        // which gives the body range to walk.
        var movie = Children(moov, 0, moov.Length)[0];
        var output = new MemoryStream();
        bool found = false;
        foreach (var child in Children(moov, movie.Body, movie.End))
        {
            // Every other child is copied byte for byte and keeps its original order.
            if (child.Type is not "udta")
            {
                output.Write(moov, (int)child.Start, (int)child.Size);
                continue;
            }

            // Children keep their bytes verbatim; an existing chpl is replaced.
            var inside = new MemoryStream();
            foreach (var part in Children(moov, child.Body, child.End).Where(p => p.Type is not "chpl"))
                inside.Write(moov, (int)part.Start, (int)part.Size);
            inside.Write(chpl);
            output.Write(Box("udta", inside.ToArray()));
            found = true;
        }
        // With no existing udta, a new one holding only the chpl is appended as moov's last child.
        if (!found) output.Write(Box("udta", chpl));
        // Box always writes an 8-byte header, even when the input moov used the 64-bit size form.
        return Box("moov", output.ToArray());
    }

    /// <summary>
    /// Every chunk offset in <c>co64</c>/<c>stco</c> that pointed past <paramref name="from"/>
    /// moves by <paramref name="delta"/>; offsets below it do not.
    /// </summary>
    private static void MoveChunkOffsets(byte[] moov, long delta, long from)
    {
        var movie = Children(moov, 0, moov.Length)[0];
        // Only the trak/mdia/minf/stbl path is searched, and offsets are patched in place inside
        // the rebuilt moov array.
        foreach (var track in Children(moov, movie.Body, movie.End).Where(b => b.Type is "trak"))
            foreach (var media in Children(moov, track.Body, track.End).Where(b => b.Type is "mdia"))
                foreach (var info in Children(moov, media.Body, media.End).Where(b => b.Type is "minf"))
                    foreach (var table in Children(moov, info.Body, info.End).Where(b => b.Type is "stbl"))
                        foreach (var chunks in Children(moov, table.Body, table.End).Where(b => b.Type is "stco" or "co64"))
                        {
                            bool wide = chunks.Type is "co64";
                            var body = moov.AsSpan((int)chunks.Body, (int)(chunks.End - chunks.Body));
                            // The first four body bytes are version and flags, then comes the
                            // entry count, then the offsets: 4 bytes each for stco and 8 for co64.
                            uint count = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                            for (int index = 0; index < count; index++)
                            {
                                var field = body.Slice(8 + index * (wide ? 8 : 4), wide ? 8 : 4);
                                long value = wide
                                    ? BinaryPrimitives.ReadInt64BigEndian(field)
                                    : BinaryPrimitives.ReadUInt32BigEndian(field);
                                // Example: if moov spans 32 to 1,032 and grows by 100, an offset
                                // of 1,040 becomes 1,140 while an offset of 20, before moov,
                                // stays; a stco offset pushed past uint range throws through
                                // checked.
                                if (value < from) continue;
                                if (wide) BinaryPrimitives.WriteInt64BigEndian(field, value + delta);
                                else BinaryPrimitives.WriteUInt32BigEndian(field, checked((uint)(value + delta)));
                            }
                        }
    }

    private static byte[] Box(string type, byte[] body)
    {
        var result = new byte[8 + body.Length];
        // The stored size includes the 8-byte header; a box beyond uint range throws
        // OverflowException.
        BinaryPrimitives.WriteUInt32BigEndian(result, checked((uint)result.Length));
        Encoding.ASCII.GetBytes(type, result.AsSpan(4, 4));
        body.CopyTo(result, 8);
        return result;
    }

    /// <summary>
    /// Start and Size cover the whole box, header included; Body is the absolute offset where the
    /// payload begins, after an 8- or 16-byte header.
    /// </summary>
    private readonly record struct Atom(long Start, long Size, long Body, string Type)
    {
        public long End => Start + Size;
    }

    /// <summary>
    /// Only headers are read and each box is skipped by seeking, so mdat is never loaded into
    /// memory.
    /// </summary>
    private static List<Atom> TopLevel(FileStream input)
    {
        var result = new List<Atom>();
        Span<byte> header = stackalloc byte[16];
        long position = 0, length = input.Length;
        while (position + 8 <= length)
        {
            input.Position = position;
            input.ReadExactly(header[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            string type = Encoding.ASCII.GetString(header.Slice(4, 4));
            long body = 8;
            // Size 1 means a 64-bit size follows the type; size 0 means the box runs to the end of
            // the file.
            if (size == 1)
            {
                input.ReadExactly(header.Slice(8, 8));
                size = BinaryPrimitives.ReadInt64BigEndian(header[8..]);
                body = 16;
            }
            else if (size == 0) size = length - position;

            // A size smaller than its own header, or one that reaches past the end, stops parsing
            // with InvalidDataException; since every accepted size is at least 8, position always
            // advances.
            if (size < body || position + size > length)
                throw new InvalidDataException($"A broken '{type}' box in the MP4.");
            result.Add(new Atom(position, size, position + body, type));
            position += size;
        }
        return result;
    }

    /// <summary>
    /// Applies the same rules as TopLevel to an in-memory range: size 0 reaches end rather than the
    /// end of the file, and all positions are offsets into data.
    /// </summary>
    private static List<Atom> Children(byte[] data, long start, long end)
    {
        var result = new List<Atom>();
        long position = start;
        while (position + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)position, 4));
            string type = Encoding.ASCII.GetString(data, (int)position + 4, 4);
            long body = 8;
            if (size == 1)
            {
                size = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan((int)position + 8, 8));
                body = 16;
            }
            else if (size == 0) size = end - position;

            if (size < body || position + size > end)
                throw new InvalidDataException($"A broken '{type}' box in the MP4.");
            result.Add(new Atom(position, size, position + body, type));
            position += size;
        }
        return result;
    }

    private static byte[] ReadRange(FileStream input, long start, long length)
    {
        // checked throws OverflowException for a box beyond int range instead of allocating a
        // wrongly sized array.
        var bytes = new byte[checked((int)length)];
        input.Position = start;
        input.ReadExactly(bytes);
        return bytes;
    }

    private static void CopyRange(FileStream input, System.IO.Stream output, long start, long length)
    {
        input.Position = start;
        // Copies in 1 MiB pieces so mdat is streamed instead of held in memory; input that runs
        // out early throws EndOfStreamException.
        var buffer = new byte[1 << 20];
        while (length > 0)
        {
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (read <= 0) throw new EndOfStreamException();
            output.Write(buffer, 0, read);
            length -= read;
        }
    }
}
