using NWaveFormat = NAudio.Wave.WaveFormat;

namespace TorveTra.Media.Audio;

/// <summary>Changes speed without shifting pitch: overlapping Hann-windowed pieces of the source are
/// added half a window apart, each placed near its nominal position where it best matches the
/// continuation of the previous piece.</summary>
public sealed class TimeStretcher
{
    public const int FrameLength = 1536;
    /// <summary>
    /// The hop is half the window, which is when Hann windows sum to one.
    /// </summary>
    public const int Hop = FrameLength / 2;
    const int Overlap = FrameLength - Hop;
    /// <summary>
    /// Search range either side of the nominal position: 1536 * 5 / 16 = 480 frames.
    /// </summary>
    public const int Tolerance = FrameLength * 5 / 16;

    public delegate void SourceReader(long frame, Span<float> destination);

    // A Hann window held by neighbours at opposite phases sums to one at every intermediate sample.
    static readonly float[] Window = Enumerable.Range(0, FrameLength)
        .Select(j => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * j / FrameLength))).ToArray();

    readonly SourceReader _read;
    double _speed;
    long _piece, _previous;
    bool _hasPrevious;
    long _outputStart;

    // A block of the source around the current piece is cached, with a mono copy for the comparison.
    long _bufferStart, _bufferEnd;
    long _sourceStart = long.MinValue, _next = -1;
    float[] _sum = new float[FrameLength * 8], _source = new float[FrameLength * 16],
        _mono = new float[FrameLength * 8];

    public TimeStretcher(SourceReader read) => _read = read;

    public void Render(long sourceStart, double speed, long offset, Span<float> destination)
    {
        int frames = destination.Length / 2;
        if (frames == 0) return;
        // Any jump in position, speed or source restarts the overlap-add; only contiguous calls
        // continue the current state.
        if (sourceStart != _sourceStart || speed != _speed || offset != _next)
            Restart(sourceStart, speed, offset);

        long needed = offset + frames;
        while (_piece * Hop < needed) AddPiece();

        _sum.AsSpan((int)(offset - _outputStart) * 2, frames * 2).CopyTo(destination);
        int consumed = (int)(needed - _outputStart), lastEnd = (int)((_piece + 1) * Hop - needed);
        // The pending tail of the last piece is moved to the front, and everything after it is
        // zeroed for the next call.
        Array.Copy(_sum, consumed * 2, _sum, 0, Math.Max(lastEnd, 0) * 2);
        Array.Clear(_sum, Math.Max(lastEnd, 0) * 2, _sum.Length - Math.Max(lastEnd, 0) * 2);
        _outputStart = needed;
        _next = needed;
    }

    void Restart(long sourceStart, double speed, long offset)
    {
        _sourceStart = sourceStart;
        _speed = speed;
        // Restarts at the hop boundary at or before the offset; Render copies from the exact
        // offset inside it.
        _piece = offset / Hop;
        _outputStart = _piece * Hop;
        _hasPrevious = false;
        Array.Clear(_sum);
        _next = offset;
    }

    void AddPiece()
    {
        long nominal = _sourceStart + (long)Math.Round(_piece * Hop * _speed);
        long start = nominal;
        if (_hasPrevious)
        {
            long template = _previous + Hop;
            // Placements never search before source frame 0; no upper bound is imposed.
            long lowest = Math.Max(nominal - Tolerance, 0), highest = nominal + Tolerance;
            // The template and every candidate placement have to be cached before they can be compared.
            Fill(Math.Min(template, lowest), Math.Max(template + Hop, highest + FrameLength));
            start = BestMatch(template, nominal, lowest, highest);
        }
        Fill(start, start + FrameLength);

        bool first = !_hasPrevious;
        int destination = (int)(_piece * Hop - _outputStart);
        EnsureSum(destination + FrameLength);
        int at = (int)(start - _bufferStart);
        for (int i = 0; i < FrameLength; i++)
        {
            // The first piece after a restart has no predecessor, so its leading half is
            // unwindowed to avoid a fade-in.
            float weight = first && i < Hop ? 1 : Window[i];
            _sum[2 * (destination + i)] += _source[2 * (at + i)] * weight;
            _sum[2 * (destination + i) + 1] += _source[2 * (at + i) + 1] * weight;
        }
        _previous = start;
        _hasPrevious = true;
        _piece++;
    }

    // The placement whose mono re-read correlates best with where the previous piece would have continued,
    // searched coarsely first and then refined around the best coarse match.
    long BestMatch(long template, long nominal, long lowest, long highest)
    {
        var mono = _mono;

        double Score(long candidate, int stride)
        {
            // Offsets into the cache; Fill has guaranteed both ranges are loaded.
            int a = (int)(template - _bufferStart), b = (int)(candidate - _bufferStart);
            // The tiny energy floor prevents division by zero on silence.
            double sum = 0, energy = 1e-9;
            for (int i = 0; i < Hop; i += stride)
            {
                float partner = mono[b + i];
                sum += mono[a + i] * partner;
                energy += partner * partner;
            }
            return sum / Math.Sqrt(energy);
        }

        // The nominal spot, clamped into range, is the default, so a tie keeps it.
        long best = Math.Clamp(nominal, lowest, highest);
        double bestScore = Score(best, 4);
        for (long candidate = lowest; candidate <= highest; candidate += 4)
        {
            double score = Score(candidate, 4);
            if (score > bestScore) { bestScore = score; best = candidate; }
        }
        long around = best;
        bestScore = Score(best, 1);
        // The fine pass checks ±3 around the best coarse hit, since the coarse step is 4.
        for (long candidate = Math.Max(around - 3, lowest); candidate <= Math.Min(around + 3, highest); candidate++)
        {
            double score = Score(candidate, 1);
            if (score > bestScore) { bestScore = score; best = candidate; }
        }
        return best;
    }

    // Extends the cached block to cover the range, reading only what is missing and keeping a mono
    // copy beside the interleaved stereo.
    void Fill(long start, long end)
    {
        // A jump outside the cache discards it entirely rather than reading a gap.
        if (start < _bufferStart || start > _bufferEnd)
            _bufferStart = _bufferEnd = start;
        else if (start - _bufferStart > FrameLength * 2)
        {
            int drop = (int)(start - _bufferStart), keep = (int)(_bufferEnd - start);
            Array.Copy(_source, drop * 2, _source, 0, keep * 2);
            Array.Copy(_mono, drop, _mono, 0, keep);
            _bufferStart = start;
        }
        if (end <= _bufferEnd) return;

        int required = (int)(end - _bufferStart);
        if (_mono.Length < required)
        {
            int capacity = Math.Max(required, _mono.Length * 2);
            // Both buffers grow together so the mono copy always holds half the stereo length.
            Array.Resize(ref _mono, capacity);
            Array.Resize(ref _source, capacity * 2);
        }
        int at = (int)(_bufferEnd - _bufferStart), frames = (int)(end - _bufferEnd);
        var tail = _source.AsSpan(at * 2, frames * 2);
        _read(_bufferEnd, tail);
        for (int i = 0; i < frames; i++)
            _mono[at + i] = tail[2 * i] + tail[2 * i + 1];
        _bufferEnd = end;
    }

    void EnsureSum(int frames)
    {
        if (_sum.Length >= frames * 2) return;
        Array.Resize(ref _sum, Math.Max(frames * 2, _sum.Length * 2));
    }
}
