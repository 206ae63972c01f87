namespace TorveTra.Media.Tracking;

using TorveTra.Model;

/// <summary>
/// Matches the picture inside a rectangle from frame to frame: normalised cross
/// correlation over an image pyramid, seeded by the previous position and motion,
/// refined to sub-pixel by a parabola. A target lost nearby is searched for over the
/// whole frame.
/// </summary>
public sealed class AreaTracker : ITargetTracker {

    /// <summary>Correlation in [-1, 1] a nearby match must reach to be followed.</summary>
    public const double Accept = 0.55;

    /// <summary>Correlation a whole-frame search must reach to pick a lost target back up.</summary>
    public const double Refind = 0.75;

    /// <summary>Correlation a match must reach before the running template learns from it.</summary>
    public const double Refresh = 0.85;

    /// <summary>Largest template side at the base level; a bigger target moves the base level up.</summary>
    const int LargestTemplate = 96;

    /// <summary>A template this small stops being an appearance and becomes a handful of noisy pixels.</summary>
    const int SmallestTemplate = 6;

    const int MostLevels = 3;

    // The pyramid level the target is tracked at, decided by the size of the target alone.
    int _base;

    // How many pyramid levels, from the base up, the search uses.
    int _levels;
    /// <summary>
    /// Top-left of the template at the base level. The fraction the shift drops is kept in the
    /// offsets.
    /// </summary>
    double _x, _y;

    // Smoothed motion per frame, at the base level.
    double _vx, _vy;
    RectD _box;

    // Full-scale offset of the box from the base-level position.
    double _offsetX, _offsetY;
    // A target too small or too plain to track; the box stays where it was put.
    bool _flat;

    // Set when the nearby search fails; cleared by a whole-frame refind.
    bool _lost;
    /// <summary>
    /// Index i holds the cut at level _base + i. The original is never blended, and the current one
    /// learns from strong matches.
    /// </summary>
    Template[] _original = Array.Empty<Template>();
    Template[] _current = Array.Empty<Template>();
    public double Every => 0;

    /// <summary>
    /// The correlation of the last match, or of the last whole-frame search while lost.
    /// </summary>
    public double LastScore { get; private set; }

    /// <summary>
    /// Takes the box in full-scale pixels, resets motion and the lost state, and cuts both template
    /// stacks from this frame.
    /// </summary>
    public void Start(GreyFrame frame, RectD box) {

        _box = box;
        _lost = false;
        _vx = _vy = 0;

        var clipped = box.Intersect(new RectD(0, 0, frame.Width, frame.Height));
        // Measured after clipping, so a box mostly off the frame counts as flat and is never
        // searched for.
        _flat = clipped.Width < 4 || clipped.Height < 4;
        if (_flat) {
            return;
        }

        var x0 = (int) Math.Round(clipped.X);
        var y0 = (int) Math.Round(clipped.Y);
        var w0 = Math.Max((int) Math.Round(clipped.Width), 4);
        var h0 = Math.Max((int) Math.Round(clipped.Height), 4);

        _base = 0;
        // Halve until the longer side fits: a 300 px side gives 150, then 75, so the base is level
        // 2.
        while (Math.Max(w0, h0) >> _base > LargestTemplate) {
            _base++;
        }

        _levels = 1;
        // Shift binds looser than +, so this is the shorter side at level _base + _levels, and
        // each added level must keep it at 6 px or more. A 200x100 box has base 2 and keeps 3
        // levels, since 100 >> 4 is 6.
        while (_levels < MostLevels && Math.Min(w0, h0) >> _base + _levels >= SmallestTemplate) {
            _levels++;
        }

        var pyramid = Pyramid(frame);
        _original = new Template[_levels];
        _current = new Template[_levels];

        for (var i = 0; i < _levels; i++) {
            var level = _base + i;
            var l = pyramid[level];
            _original[i] = Template.Cut(l, x0 >> level, y0 >> level, Math.Max(w0 >> level, 1), Math.Max(h0 >> level, 1));

            // Both start from the same cut: the one the blend drifts, and the one nothing
            // drifts.
            _current[i] = Template.Cut(l, x0 >> level, y0 >> level, Math.Max(w0 >> level, 1), Math.Max(h0 >> level, 1));
        }

        // A window over a single colour matches anywhere, so it is not tracked.
        _flat = _original[0].Deviation < 2;

        // Shifting floors, so the fraction lost here and any overhang clipped off the frame go
        // into the offsets below.
        _x = x0 >> _base;
        _y = y0 >> _base;

        var fullScale = 1 << _base;
        // Keeps the box's own position exactly: X 103.4 at base 2 gives _x 25 and an offset of
        // 3.4.
        _offsetX = box.X - _x * fullScale;
        _offsetY = box.Y - _y * fullScale;
        LastScore = 1;
    }

    /// <summary>
    /// Follows the target into the next frame; Seen is false while it is lost.
    /// </summary>
    public (RectD Box, bool Seen) Next(GreyFrame frame) {

        // A flat target always reports the box it was given as found.
        if (_flat) {
            return (_box, true);
        }

        var pyramid = Pyramid(frame);
        // Score reads the integral tables, and the pyramid is rebuilt every frame. So only the
        // searched levels are integrated, and that must happen before any search.
        for (var i = 0; i < _levels; i++) {
            pyramid[_base + i].Integrate();
        }

        if (!_lost) {
            // The search radius, at the base level: a tenth of the frame's longest side, at least 24 px at full scale.
            var radius = Math.Max(24.0, 0.1 * Math.Max(frame.Width, frame.Height)) / (1 << _base);
            var cx = _x + _vx;
            var cy = _y + _vy;

            var near = Search(pyramid, _current, cx, cy, radius);
            var score = near.Score;
            if (score >= Accept) {
                Moved(pyramid, near.X, near.Y, score);
                return (_box, true);
            }

            // Lost: from here on only a whole-frame search can pick it back up.
            _lost = true;
            _vx = _vy = 0;
        }

        // Reached on the frame where the nearby search fails and on every later frame until a
        // refind succeeds.
        var far = SearchEverywhere(pyramid);
        var farScore = far.Score;
        LastScore = farScore;
        if (farScore >= Refind) {
            _lost = false;
            _vx = _vy = 0;   // resuming with the old displacement re-applies it every frame
            _x = far.X;
            _y = far.Y;

            Moved(pyramid, far.X, far.Y, farScore);
            return (_box, true);
        }
        return (_box, false);
    }
    void Moved(List<Level> pyramid, double x, double y, double score) {
        // Motion is smoothed with 70% on the newest step: steps of 10 px give 7, then 9.1.
        _vx = 0.7 * (x - _x) + 0.3 * _vx;
        _vy = 0.7 * (y - _y) + 0.3 * _vy;
        _x = x;
        _y = y;
        LastScore = score;

        var fullScale = 1 << _base;
        // Only the position moves; the size stays the one given to Start.
        _box = new RectD(_x * fullScale + _offsetX, _y * fullScale + _offsetY, _box.Width, _box.Height);

        // Not every winner: correction would let the object's own surroundings drag the template along.
        if (score < Refresh) {
            return;
        }
        for (var i = 0; i < _levels; i++) {
            var level = _base + i;
            // x and y are base-level, so level i of the stack divides by 2^i. The cut keeps the
            // current template's size, which Blend needs. Near an edge, Cut shifts it inward.
            var cut = Template.Cut(pyramid[level], (int) Math.Round(x / (1 << i)), (int) Math.Round(y / (1 << i)), _current[i].Width, _current[i].Height);
            // Each refresh keeps 85% of the old template, so after ten the first cut still weighs
            // about 0.2.
            _current[i].Blend(cut, 0.15);
        }
    }
    List<Level> Pyramid(GreyFrame frame) {

        var pixels = new float[frame.Width * frame.Height];
        for (var i = 0; i < pixels.Length; i++) {
            pixels[i] = frame.Pixels[i];
        }

        var levels = new List<Level> {
            new() {
                Width = frame.Width,
                Height = frame.Height,
                Pixels = pixels,
            },
        };

        // _levels never exceeds MostLevels, so this always builds _base + 3 levels, enough for the
        // deepest index searched.
        var wanted = Math.Max(_base + Math.Max(_levels, MostLevels), 1);
        while (levels.Count < wanted) {
            levels.Add(levels[^1].Half());
        }

        return levels;
    }
    /// <summary>
    /// Searches around (x, y), given at the base level, on the coarsest level first and
    /// refines the winner down to the base level.
    /// </summary>
    (double X, double Y, double Score) Search(List<Level> pyramid, Template[] templates, double x, double y, double radius) {

        var coarsest = _levels - 1;
        var divisor = 1 << coarsest;
        // The radius is scaled to the coarsest level and is never under 3 cells: 96 base-level
        // pixels with 3 levels gives 24.
        var span = Math.Max(3, (int) Math.Ceiling(Math.Max(radius, 0) / divisor));

        var (px, py, score) = Best(pyramid[_base + coarsest], templates[coarsest],
            (int) Math.Round(x / divisor), (int) Math.Round(y / divisor), span);

        return Refine(pyramid, templates, coarsest, px, py, score);
    }
    (double X, double Y, double Score) Refine(List<Level> pyramid, Template[] templates, int level, int x, int y, double score) {

        // Each finer level doubles the winner and rechecks a 5x5 window around it.
        for (var i = level - 1; i >= 0; i--) {

            var next = pyramid[_base + i];
            (x, y, score) = Best(next, templates[i], x * 2, y * 2, 2);
        }

        // Sub-pixel peak from the neighbouring scores at the base level.
        var level0 = pyramid[_base];
        var t0 = templates[0];
        // At a frame edge a neighbour is NaN, and the sub-pixel step is 0.
        var subX = Parabola(Score(level0, t0, x - 1, y), score, Score(level0, t0, x + 1, y));
        var subY = Parabola(Score(level0, t0, x, y - 1), score, Score(level0, t0, x, y + 1));
        return (x + subX, y + subY, score);
    }

    /// <summary>
    /// Where three scores peak, one below, the middle one centred, one above, clamped to half a pixel.
    /// </summary>
    static double Parabola(double left, double middle, double right) {

        if (double.IsNaN(left) || double.IsNaN(right)) {
            return 0;
        }

        // Only a peak, with negative curvature, moves the point. Scores 0.8, 0.9 and 0.85 give
        // -0.15 and a step of about +0.17.
        var curvature = left - 2 * middle + right;
        return curvature < -1e-9 ? Math.Clamp((left - right) / (2 * curvature), -0.5, 0.5) : 0;
    }
    /// <summary>
    /// The whole frame at the coarsest level, with both the original and the running
    /// template; the best few candidates are refined and the best of them wins.
    /// </summary>
    (double X, double Y, double Score) SearchEverywhere(List<Level> pyramid) {

        var coarsest = _levels - 1;
        var level = pyramid[_base + coarsest];
        // With no candidates the score stays -1, below Refind, so the target stays lost.
        var best = (X: 0d, Y: 0d, Score: -1.0);

        // The original finds the target as it first looked, and the running one as it looked
        // lately.
        foreach (var templates in new[] { _original, _current }) {

            var t = templates[coarsest];

            var candidates = new List<(int X, int Y, double Score)>();
            // Every position at the coarsest level is scored, per template and per lost frame,
            // which costs far more than the nearby search.
            for (var y = 0; y + t.Height <= level.Height; y++) {
                for (var x = 0; x + t.Width <= level.Width; x++) {
                    var score = Score(level, t, x, y);
                    // A looser cut than Accept, at 0.44: the score is judged again after
                    // refinement, against Refind.
                    if (score >= Accept - 0.11) {
                        candidates.Add((x, y, score));
                    }
                }
            }

            // Best first, up to three, no two closer than half a template.
            var findings = new List<(int X, int Y, double Score)>();
            foreach (var candidate in candidates.OrderByDescending(c => c.Score)) {
                // A 20x10 template at this level keeps winners at least 10 apart across or 5 apart
                // down.
                if (findings.Any(o => Math.Abs(o.X - candidate.X) < Math.Max(t.Width / 2, 2) && Math.Abs(o.Y - candidate.Y) < Math.Max(t.Height / 2, 2))) {
                    continue;
                }
                findings.Add(candidate);
                if (findings.Count == 3) {
                    break;
                }
            }

            foreach (var found in findings) {
                var refined = Refine(pyramid, templates, coarsest, found.X, found.Y, found.Score);
                if (refined.Score > best.Score) {
                    best = refined;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The best-scoring offset within <paramref name="radius"/> of (cx, cy); ties go to the
    /// one nearer the centre.
    /// </summary>
    static (int X, int Y, double Score) Best(Level level, Template t, int cx, int cy, int radius) {

        // The centre clamped into range: the answer when nothing around it fits.
        var x0 = Math.Clamp(cx, 0, Math.Max(level.Width - t.Width, 0));
        var y0 = Math.Clamp(cy, 0, Math.Max(level.Height - t.Height, 0));

        var best = double.NegativeInfinity;
        var px = x0;
        var py = y0;

        // Only positions where the whole template fits are scanned. If there are none, the clamped
        // centre is scored instead.
        for (var y = Math.Max(cy - radius, 0); y <= Math.Min(cy + radius, level.Height - t.Height); y++) {
            for (var x = Math.Max(cx - radius, 0); x <= Math.Min(cx + radius, level.Width - t.Width); x++) {

                var score = Score(level, t, x, y);

                // && binds tighter than ||. A score within 1e-9 of the best wins only by being
                // nearer the centre in Manhattan distance.
                if (score > best + 1e-9 || Math.Abs(score - best) <= 1e-9 && Math.Abs(x - cx) + Math.Abs(y - cy) < Math.Abs(px - cx) + Math.Abs(py - cy)) {
                    best = score;
                    px = x;
                    py = y;
                }
            }
        }

        return (px, py, double.IsNegativeInfinity(best) ? Score(level, t, x0, y0) : best);
    }

    /// <summary>
    /// Normalised cross-correlation in [-1, 1], perfect when the window repeats the
    /// template exactly (up to offset and scale).
    /// NaN when the window falls off the frame.
    /// </summary>
    static double Score(Level level, Template t, int x, int y) {

        if (x < 0 || y < 0 || x + t.Width > level.Width || y + t.Height > level.Height) {
            return double.NaN;
        }

        // A flat template correlates with nothing.
        if (t.Norm < 1e-6) {
            return 0;
        }

        // The template is mean-centred and sums to zero, so raw window pixels give the same
        // product as centred ones.
        var cross = 0d;
        var pixels = level.Pixels;
        var ct = t.Centered;
        for (var row = 0; row < t.Height; row++) {

            var sourceRow = (y + row) * level.Width + x;
            var templateRow = row * t.Width;
            var partial = 0f;
            for (var col = 0; col < t.Width; col++) {
                partial += ct[templateRow + col] * pixels[sourceRow + col];
            }

            cross += partial;
        }

        var stride = level.Width + 1;
        var sum = level.Sum;
        var squares = level.Squares;
        // Window corners in the integral tables, which have one extra row and column.
        var p00 = y * stride + x;
        var p10 = y * stride + x + t.Width;
        var p01 = (y + t.Height) * stride + x;
        var p11 = (y + t.Height) * stride + x + t.Width;
        // The window's sum and sum of squares come in constant time, by inclusion and exclusion.
        var gridSum = sum[p11] - sum[p10] - sum[p01] + sum[p00];
        var gridSquares = squares[p11] - squares[p10] - squares[p01] + squares[p00];

        var total = t.Width * t.Height;
        // Σp² − (Σp)²/n is the window's squared deviation from its own mean.
        var windowVariance = gridSquares - gridSum * gridSum / total;

        // A window near one colour scores 0 instead of dividing by almost nothing.
        return windowVariance < 1e-6 * total ? 0 : cross / (t.Norm * Math.Sqrt(windowVariance));
    }

    /// <summary>
    /// One grayscale level of the pyramid, reduced from the one below by 2x2 averaging.
    /// </summary>
    sealed class Level {

        public required int Width { get; init; }
        public required int Height { get; init; }
        public required float[] Pixels { get; init; }

        /// <summary>Filled by Integrate, and only for the levels the search runs on.</summary>
        public double[] Sum { get; set; } = Array.Empty<double>();

        public double[] Squares { get; set; } = Array.Empty<double>();

        /// <summary>
        /// Must run on a level before Score reads it; until then Sum and Squares are empty.
        /// </summary>
        public void Integrate() {

            var stride = Width + 1;
            // Row 0 and column 0 stay zero, so a window at the frame's edge needs no special case.
            var sum = new double[stride * (Height + 1)];
            var squares = new double[stride * (Height + 1)];

            for (var y = 0; y < Height; y++) {

                var rowSum = 0d;
                var rowSquares = 0d;
                for (var x = 0; x < Width; x++) {

                    double px = Pixels[y * Width + x];
                    rowSum += px;
                    rowSquares += px * px;
                    // Each cell is the cell above plus this row's running total so far.
                    sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + rowSum;
                    squares[(y + 1) * stride + x + 1] = squares[y * stride + x + 1] + rowSquares;
                }
            }

            Sum = sum;
            Squares = squares;
        }

        /// <summary>
        /// The level above this one: half the size, each pixel the mean of a 2x2 block.
        /// </summary>
        public Level Half() {

            // Halving floors: a width of 5 gives 2, and the fifth column is never read.
            var w = Math.Max(Width / 2, 1);
            var h = Math.Max(Height / 2, 1);
            var pixels = new float[w * h];

            for (var y = 0; y < h; y++) {
                for (var x = 0; x < w; x++) {

                    // Edge-clamped, so a level one pixel wide or tall still halves.
                    var y0 = Math.Min(2 * y, Height - 1);
                    var y1 = Math.Min(2 * y + 1, Height - 1);
                    var x0 = Math.Min(2 * x, Width - 1);
                    var x1 = Math.Min(2 * x + 1, Width - 1);
                    pixels[y * w + x] = (Pixels[y0 * Width + x0] + Pixels[y0 * Width + x1] + Pixels[y1 * Width + x0] + Pixels[y1 * Width + x1]) / 4f;
                }
            }

            return new Level {
                Width = w,
                Height = h,
                Pixels = pixels,
            };
        }
    }

    /// <summary>A patch cut from one pyramid level, kept mean-centred for the score.</summary>
    sealed class Template {
        public float[] Centered { get; private set; } = Array.Empty<float>();
        public required int Width {
            get; init;
        }

        public required int Height {
            get; init;
        }
        public required float[] Raw {
            get; init;
        }

        // Set by Prepare; Score treats a norm near zero as flat.
        public double Norm {
            get; private set;
        }

        // Standard deviation of the raw pixels; Start treats a low one as flat.
        public double Deviation {
            get; private set;
        }

        public static Template Cut(Level level, int x, int y, int width, int height) {

            // Size is clamped first, then the position moves so the patch fits whole. At an edge
            // it shifts inward rather than shrinking.
            width = Math.Clamp(width, 1, level.Width);
            height = Math.Clamp(height, 1, level.Height);

            x = Math.Clamp(x, 0, level.Width - width);
            y = Math.Clamp(y, 0, level.Height - height);

            var raw = new float[width * height];
            for (var row = 0; row < height; row++) {
                Array.Copy(level.Pixels, (y + row) * level.Width + x, raw, row * width, width);
            }

            var template = new Template {
                Width = width,
                Height = height,
                Raw = raw,
            };

            template.Prepare();
            return template;
        }
        public void Prepare() {

            var mean = 0d;
            foreach (var v in Raw) {
                mean += v;
            }
            // Cut never makes an empty patch, so this never divides by zero.
            mean /= Raw.Length;

            var centred = new float[Raw.Length];
            var squares = 0d;
            for (var i = 0; i < Raw.Length; i++) {
                centred[i] = (float) (Raw[i] - mean);
                squares += (double) centred[i] * centred[i];
            }

            Centered = centred;
            Norm = Math.Sqrt(squares);
            // Equals Norm / sqrt(n), the norm on a per-pixel scale.
            Deviation = Math.Sqrt(squares / Raw.Length);
        }
        public void Blend(Template now, double amount) {

            if (now.Width != Width || now.Height != Height) {
                return;
            }

            for (var i = 0; i < Raw.Length; i++) {
                // Raw is changed in place; init only fixes which array it is.
                Raw[i] = (float) (Raw[i] * (1 - amount) + now.Raw[i] * amount);
            }

            Prepare();
        }
    }
}
