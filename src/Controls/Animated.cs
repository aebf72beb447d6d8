/*
 * Builds two decorative WPF visuals that share one pale blue accent colour. SlideIcon is a 56×56
 * tile with a faint rounded background and a centred 32×32 canvas. The constructor draws the glyph
 * chosen by Kind and starts its endless animations. SoundWave is an element that repaints itself
 * every frame while it is loaded. It hooks the per-frame rendering event on Loaded and drops it on
 * Unloaded. OnRender derives each bar's height and alpha from the seconds elapsed since
 * construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Quamera.Controls;

/// <summary>
/// Icône Flock : carré arrondi glass avec un glyphe stylisé.
/// </summary>
public sealed class SlideIcon : Grid
{
    /// <summary>
    /// Picks the glyph the constructor draws; a value outside the three cases leaves only the
    /// background tile.
    /// </summary>
    public enum Kind { Record, Speakers, Search }
    /// <summary>
    /// Shared by every glyph and by Silhouette, so all icons use the same accent colour; SoundWave
    /// repeats the same RGB in its bar brushes.
    /// </summary>
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0xA8, 0xC5, 0xFF));

    public SlideIcon(Kind kind)
    {
        Width = 56; Height = 56;
        // Same RGB as Accent at alpha 0x1A, about 10% opacity.
        var bg = new Border { CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xA8, 0xC5, 0xFF)) };
        Children.Add(bg);
        // Centring this 32-unit canvas in the 56-unit tile leaves 12 units on each side, and every
        // glyph coordinate below is in the canvas space.
        var canvas = new Canvas { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Children.Add(canvas);

        switch (kind)
        {
            case Kind.Record:
                {
                    // cercle glass + point accent qui pulse
                    var outer = new Ellipse { Width = 28, Height = 28, Stroke = Accent, StrokeThickness = 1.8 };
                    // The 28-unit ring at 2 spans 2 to 30, and the 12-unit dot at 10 spans 10 to
                    // 22, so both are centred on 16.
                    Canvas.SetLeft(outer, 2); Canvas.SetTop(outer, 2);
                    var inner = new Ellipse { Width = 12, Height = 12, Fill = Accent };
                    Canvas.SetLeft(inner, 10); Canvas.SetTop(inner, 10);
                    canvas.Children.Add(outer); canvas.Children.Add(inner);
                    inner.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.9)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;
                }
            case Kind.Speakers:
                {
                    // deux silhouettes + barres
                    Silhouette(4, 6, 1.0, canvas);
                    Silhouette(14, 9, 0.85, canvas);
                    for (int i = 0; i < 3; i++)
                    {
                        var b = new Rectangle { Width = 2, Height = 10, RadiusX = 1, RadiusY = 1, Fill = Accent,
                            RenderTransformOrigin = new Point(.5,.5), RenderTransform = new ScaleTransform(1,0.4) };
                        // Bars sit at x 24, 27 and 30 and are 2 wide, so the last one ends exactly
                        // on the canvas edge at 32.
                        Canvas.SetLeft(b, 24 + i * 3); Canvas.SetTop(b, 9);
                        canvas.Children.Add(b);
                        // Staggered starts of 0, 0.35 and 0.7 s keep the three bars out of phase.
                        var a = new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.35) };
                        ((ScaleTransform)b.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, a);
                    }
                    break;
                }
            case Kind.Search:
                {
                    // loupe qui zoome doucement
                    var holder = new Canvas { Width = 32, Height = 32, RenderTransformOrigin = new Point(.5,.5), RenderTransform = new ScaleTransform(1,1) };
                    var circ = new Ellipse { Width = 17, Height = 17, Stroke = Accent, StrokeThickness = 2 };
                    Canvas.SetLeft(circ, 5); Canvas.SetTop(circ, 5);
                    // The circle's centre is 5 + 8.5 = 13.5, and 13.5 + 8.5/√2 ≈ 19.5, so the
                    // handle starts on the rim at 45°.
                    var handle = new Line { X1 = 19.5, Y1 = 19.5, X2 = 27, Y2 = 27, Stroke = Accent, StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    holder.Children.Add(circ); holder.Children.Add(handle);
                    canvas.Children.Add(holder);
                    var zoom = new DoubleAnimation(1, 1.08, TimeSpan.FromSeconds(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                    // The single zoom animation drives both axes, so the scale stays uniform from
                    // 1 to 1.08.
                    holder.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                    holder.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
                    holder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.7, TimeSpan.FromSeconds(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break;
                }
        }
    }

    /// <summary>
    /// Draws a head ring of diameter 7·s at (x, y) and a shoulder arc under it. The arc's chord
    /// from x−3s to x+10s is 13s wide, twice its 6.5s radius, so it is a half circle centred at
    /// x+3.5s like the head. The clockwise sweep makes it bulge upward.
    /// </summary>
    private static void Silhouette(double x, double y, double s, Canvas c)
    {
        var ring = new Ellipse { Width = 7 * s, Height = 7 * s, Stroke = Accent, StrokeThickness = 1.6 };
        Canvas.SetLeft(ring, x); Canvas.SetTop(ring, y);
        var arc = new System.Windows.Shapes.Path { Stroke = Accent, StrokeThickness = 1.6 };
        // arc des épaules
        arc.Data = Geometry.Parse(FormattableString.Invariant($"M {x-3*s},{y+17*s} A {6.5*s},{6.5*s} 0 0 1 {x+10*s},{y+17*s}"));
        c.Children.Add(ring); c.Children.Add(arc);
    }
}

/// <summary>
/// Barres animées évoquant une onde sonore.
/// </summary>
public sealed class SoundWave : FrameworkElement
{
    private const double BarWidth = 3;
    public int Bars { get; set; } = 28;
    /// <summary>
    /// Animation time counts from construction, so the wave keeps advancing even while the element
    /// is unloaded.
    /// </summary>
    private readonly DateTime _t0 = DateTime.Now;

    public SoundWave()
    {
        IsHitTestVisible = false;
        Height = 26;
        // Rendering is a static event, so unsubscribing on Unloaded stops per-frame ticks once the
        // element leaves the tree.
        Loaded += (_, _) => CompositionTarget.Rendering += Tick;
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? s, EventArgs e)
    {
        if (IsVisible && Opacity > 0) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Before layout, ActualWidth is 0, so the explicit Width or the 26-unit Height is used
        // instead.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(w) || w <= 0) return;
        // Example: w = 200 with 28 bars gives (200 − 84) / 27 ≈ 4.3; when too narrow, the gap
        // floors at 1 and the bars run past the right edge.
        double gap = Math.Max(1, (w - Bars * BarWidth) / (Bars - 1));
        double t = (DateTime.Now - _t0).TotalSeconds;
        for (int i = 0; i < Bars; i++)
        {
            // pattern "organique" : plusieurs sinus combinés par barre
            double p = (Bars - 1 - i) * 0.55;
            // A product of two sines lies in [−1, 1], so v lies in [0, 1].
            double v = 0.5 + 0.5 * Math.Sin(t * 2.1 + p) * Math.Sin(t * 0.7 + p * 0.3);
            // The envelope is 0.35 at both ends and 1 at the middle bar, tapering the wave.
            double env = 0.35 + 0.65 * Math.Sin((double)i / (Bars - 1) * Math.PI);
            // Example: h = 26, v = 0, env = 0.35 gives 1.64, raised to 3 so the rounded ends still
            // fit.
            double bh = Math.Max(BarWidth, h * (0.18 + 0.82 * v) * env);
            // Alpha runs from 0.35·255 → 89 up to 0.85·255 → 216, truncated by the cast.
            var b = new SolidColorBrush(Color.FromArgb((byte)(255 * (0.35 + 0.5 * v)), 0xA8, 0xC5, 0xFF));
            double x = i * (BarWidth + gap);
            dc.DrawRoundedRectangle(b, null, new Rect(x, (h - bh) / 2, BarWidth, bh), BarWidth / 2, BarWidth / 2);
        }
    }
}
