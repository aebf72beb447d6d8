/*
 * Turns a string into a cloud of dots that is animated every composition frame. Rasterize renders
 * the text to an offscreen bitmap and samples its opaque pixels on a grid, Targets jitters those
 * points, and Form or Retarget assigns them to the particle array. OnFrame runs from
 * CompositionTarget.Rendering only while the element is loaded; it eases each particle toward its
 * targets, adds a circular drift and a depth offset, and invalidates. OnRender then draws each dot
 * with one of the frozen alpha brushes. _start, _last and _formMs hold the shared timing, and
 * clearing _start restarts the forming curve on the next frame.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quamera.Controls;

/// <summary>
/// The intro's flock of starlings — ported from the web splash's particle
/// canvas. A pool of dots renders the wordmark as a mask; each one is eased
/// (never snapped) toward its target, so a retarget becomes a murmuration
/// that settles into a new shape. Heavier in the intro (larger, sparser dots
/// with depth); lighter in panels (a fine grid of small dots), and pausable
/// so nothing animates while it is not wanted.
/// </summary>
public sealed class ParticleField : FrameworkElement
{
    /// <summary>
    /// Tuning for one rendering style: Step is the sampling pitch in pixels, DotMin and DotMax
    /// bound the dot radius, Jitter is the random offset of each target, Drift is the wander
    /// amplitude and Depth is the parallax offset per unit of Z.
    /// </summary>
    public sealed class Look
    {
        public int Step = 5;
        public double DotMin = 0.8, DotMax = 1.8, Jitter = 3, Drift = 1.4, Depth = 4;

        public static readonly Look Intro = new() { Step = 5, DotMin = 0.8, DotMax = 1.8, Jitter = 3, Drift = 1.4, Depth = 4 };
        /// <summary>
        /// Sampling every 2 pixels instead of 5 yields roughly (5/2)² ≈ 6 times as many dots for
        /// the same wordmark, each much smaller.
        /// </summary>
        public static readonly Look Panel = new() { Step = 2, DotMin = 0.45, DotMax = 0.95, Jitter = 0.55, Drift = 0.35, Depth = 0.7 };
    }

    /// <summary>
    /// X,Y is the eased position and Tx,Ty is its target. Rx,Ry is where the dot is drawn, which is
    /// X,Y plus drift and depth. Size/TSize and Op/TOp pair the current and target radius and
    /// opacity, and Z in [-1, 1] is depth.
    /// </summary>
    private struct Particle
    {
        public double X, Y, Tx, Ty, Rx, Ry, Size, TSize, Op, TOp;
        public double Drift, DriftSpeed, AmpX, AmpY, Z;
    }

    private Particle[] _particles = [];
    /// <summary>
    /// When both are null, the next frame starts timing afresh: _start anchors the forming curve
    /// and _last gives the per-frame delta.
    /// </summary>
    private DateTime? _start, _last;
    private double _formMs = 2200, _depth = 2;
    private bool _paused;
    private readonly Random _rnd = new();
    private readonly SolidColorBrush[] _brushes; // 21 alpha steps, frozen

    public ParticleField()
    {
        IsHitTestVisible = false;
        var c = Color.FromRgb(0xA8, 0xC5, 0xFF);
        _brushes = Enumerable.Range(0, 21)
            .Select(i =>
            {
                // Alpha is i*255/20 in integer division, so step 10 gets 127 and step 20 is
                // opaque; OnRender picks a step instead of allocating a brush per dot.
                var b = new SolidColorBrush(Color.FromArgb((byte)(i * 255 / 20), c.R, c.G, c.B));
                b.Freeze();
                return b;
            })
            .ToArray();

        // Subscribing only while loaded stops the static Rendering event from ticking this element
        // after it leaves the tree.
        Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    public bool Paused
    {
        get => _paused;
        set
        {
            // While paused, OnFrame neither moves dots nor advances _last, so the first delta
            // after resuming is capped at six frames there.
            _paused = value;
            if (!value)
                InvalidateVisual(); // paint the held frame
        }
    }

    private double R(double a, double b) => a + _rnd.NextDouble() * (b - a);

    private List<Point> Targets(string text, Rect rect, Look look) =>
        Rasterize(text, rect, look.Step)
            .Select(p => new Point(p.X + R(-look.Jitter, look.Jitter), p.Y + R(-look.Jitter, look.Jitter)))
            .ToList(); // jitter broken, like letterforms seen close

    /// <summary>Particles appear at their targets (or scattered over the
    /// canvas when not settled) and drift around them.</summary>
    public void Form(string text, Rect rect, Look look, Size canvas, double formMs, bool settled)
    {
        _formMs = formMs;
        _depth = look.Depth;
        var targets = Targets(text, rect, look);
        _particles = targets.Select(pt =>
        {
            // Z couples size and opacity: z = 1 gives 1.35 times the radius and a brightness
            // factor of 1, while z = -1 gives 0.65 times and 0.55, so near dots read larger and
            // brighter.
            var z = R(-1, 1);
            var dot = R(look.DotMin, look.DotMax) * (1 + 0.35 * z);
            var op = R(0.5, 1) * (0.55 + 0.45 * (z + 1) / 2);
            var p = new Particle
            {
                X = settled ? pt.X : R(0, canvas.Width),
                Y = settled ? pt.Y : R(0, canvas.Height),
                Tx = pt.X, Ty = pt.Y,
                Size = dot, TSize = dot, Op = op, TOp = op,
                Drift = R(0, 2 * Math.PI), DriftSpeed = 0.00012 + R(0, 0.0002),
                AmpX = (0.6 + R(0, 0.6)) * look.Drift, AmpY = (0.4 + R(0, 0.5)) * look.Drift,
                Z = z,
            };
            p.Rx = p.X;
            p.Ry = p.Y;
            return p;
        }).ToArray();
        // Clearing both timestamps makes the next frame start with elapsed and delta at zero.
        _start = _last = null;
        InvalidateVisual();
    }

    /// <summary>A new tick re-targets in place — dots ease over, holding the
    /// drift; surplus fade out onto a random target, missing ones fade in at a
    /// target.</summary>
    public void Retarget(string text, Rect rect, Look look, double formMs)
    {
        _formMs = formMs;
        _depth = look.Depth;
        // Ordering by random keys shuffles the targets, so each particle gets an arbitrary new
        // point and the move reads as a crossing flock rather than an ordered slide.
        var targets = Targets(text, rect, look).OrderBy(_ => _rnd.Next()).ToList();
        if (targets.Count == 0)
            return;

        var live = _particles.ToList();
        // New particles copy a random live one with opacity 0, so they fade in where an existing
        // dot sits. With none live, they start from a default particle at the origin.
        while (live.Count < targets.Count)
        {
            var extra = live.Count > 0 ? live[_rnd.Next(live.Count)] : new Particle { DriftSpeed = 0.0002, AmpX = 0.8, AmpY = 0.6 };
            extra.Op = 0;
            extra.Z = R(-1, 1);
            live.Add(extra);
        }
        // Indexes below the target count get a point plus fresh size, opacity and drift amplitude;
        // Z is kept, so a dot keeps its depth.
        for (var i = 0; i < live.Count; i++)
        {
            var p = live[i];
            if (i < targets.Count)
            {
                p.Tx = targets[i].X;
                p.Ty = targets[i].Y;
                p.TSize = R(look.DotMin, look.DotMax) * (1 + 0.35 * p.Z);
                p.TOp = R(0.5, 1) * (0.55 + 0.45 * (p.Z + 1) / 2);
                p.AmpX = (0.6 + R(0, 0.6)) * look.Drift;
                p.AmpY = (0.4 + R(0, 0.5)) * look.Drift;
            }
            else // surplus: fade out onto a random target
            {
                // Surplus dots converge onto an existing point while fading to 0, and OnFrame
                // drops them once settled.
                var t = targets[_rnd.Next(targets.Count)];
                p.Tx = t.X;
                p.Ty = t.Y;
                p.TOp = 0;
            }
            live[i] = p;
        }
        _particles = live.ToArray();
        // _last is kept, so the frame delta stays continuous, while emergence restarts from 0 and
        // drift and depth offsets ramp back in over formMs.
        _start = null; // the act-one curve again
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Nothing to do while paused, empty or hidden.
        if (_paused || _particles.Length == 0 || !IsVisible)
            return;

        var now = DateTime.Now;
        _start ??= now;
        _last ??= now;
        var elapsed = (now - _start.Value).TotalMilliseconds;
        // dt counts 60 Hz frames and is capped at 6, so a stall cannot overshoot the easing.
        var dt = Math.Min((now - _last.Value).TotalMilliseconds / 16.666666666666668, 6);
        _last = now;

        var settled = elapsed >= _formMs;
        var emergence = Math.Min(1, elapsed / _formMs);
        var perFrame = Math.Min(0.2, 110 / _formMs);
        // 1 - (1 - rate)^dt equals the rate at dt = 1 and compounds it for longer frames. With
        // formMs 2200 the rate is 110/2200 = 0.05, and at dt = 2 this gives 0.0975. The rate is
        // capped at 0.2 for short forms and is 0.06 once settled.
        var factor = 1 - Math.Pow(1 - (settled ? 0.06 : perFrame), dt);

        for (var i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            p.X += (p.Tx - p.X) * factor;
            p.Y += (p.Ty - p.Y) * factor;
            p.Size += (p.TSize - p.Size) * factor;
            p.Op += (p.TOp - p.Op) * factor;

            p.Drift += p.DriftSpeed * 300 * dt;
            // Cosine on X and sine at 0.7 times the phase on Y trace a slowly shifting loop. The
            // loop and the depth offset (Y at 0.7 of X) both scale with emergence.
            p.Rx = p.X + Math.Cos(p.Drift) * p.AmpX * emergence + p.Z * _depth * emergence;
            p.Ry = p.Y + Math.Sin(p.Drift * 0.7) * p.AmpY * emergence + p.Z * _depth * 0.7 * emergence;
        }

        // This runs only once settled, so surplus dots have faded before removal; dots from Form
        // never have a TOp of zero.
        if (settled && _particles.Any(x => x.TOp == 0)) // compact out the faded ones
            _particles = _particles.Where(x => x.TOp != 0).ToArray();

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (var p in _particles)
        {
            if (p.Op <= 0.01)
                continue;
            // e.g. Op 0.47 rounds to step 9 (alpha 114); Size serves as the ellipse radius.
            var step = Math.Clamp((int)Math.Round(p.Op * 20), 0, 20);
            dc.DrawEllipse(_brushes[step], null, new Point(p.Rx, p.Ry), p.Size, p.Size);
        }
    }

    private static List<Point> Rasterize(string text, Rect rect, int step)
    {
        var w = (int)rect.Width;
        var h = (int)rect.Height;
        var points = new List<Point>();
        if (w <= 0 || h <= 0)
            return points;

        var face = new Typeface(Brand.WordmarkFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        FormattedText Build(double size) => new(
            text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            face, size, Brushes.White, 1);

        var size = 60.0;
        // Measures the text at 60 and scales linearly so it spans 92% of the rect width; e.g. a
        // 500-wide rect and a 250-wide measurement give 60 * 460 / 250 = 110.4.
        size *= rect.Width * 0.92 / Build(size).WidthIncludingTrailingWhitespace;
        var ft = Build(size);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawText(ft, new Point((w - ft.Width) / 2, (h - ft.Height) / 2));

        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var buffer = new byte[w * h * 4];
        // Pbgra32 stores four bytes per pixel with alpha last, hence offset 3 below.
        bmp.CopyPixels(buffer, w * 4, 0);

        // A sample on the step grid is kept when its alpha exceeds 128.
        for (var y = 0; y < h; y += step)
            for (var x = 0; x < w; x += step)
                if (buffer[(y * w + x) * 4 + 3] > 128)
                    points.Add(new Point(x, y));

        if (points.Count == 0)
            return points;

        // Normalize onto rect, centered.
        var minX = points.Min(p => p.X);
        var maxX = points.Max(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxY = points.Max(p => p.Y);
        // Moves the midpoint of the points' bounding box onto the rect's center in the rect's own
        // coordinates; e.g. X 100, width 400 and samples spanning 40..360 give dx = 100.
        var dx = rect.X + (rect.Width - (minX + maxX)) / 2;
        var dy = rect.Y + (rect.Height - (minY + maxY)) / 2;
        return points.Select(p => new Point(p.X + dx, p.Y + dy)).ToList();
    }
}
