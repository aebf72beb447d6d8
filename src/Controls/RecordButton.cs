/*
 * Builds a 90-pixel round button from stacked shapes and switches its icon and pulse with the
 * Recording property. The constructor layers the halo, glow, disc, ring and stop square centered
 * in the grid, with later children drawn on top, and wires the hover and click handlers. Apply
 * runs only when Recording actually changes: it swaps the ring for the stop square and starts or
 * removes the halo pulse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Quamera.Controls;

/// <summary>
/// The big start button — the web's .cta-record: a 90px circle with the
/// WinUX settings-button transition and a red glow, flipping to a pulsing
/// stop while recording.
/// </summary>
public sealed class RecordButton : Grid
{
    private readonly Ellipse _halo, _glow, _disc, _ring;
    private readonly Rectangle _stop;
    private bool _recording;

    /// <summary>
    /// Raised on left-button release while enabled; the class derives from Grid, not a button, so
    /// this is its own event.
    /// </summary>
    public event RoutedEventHandler? Click;

    public bool Recording
    {
        get => _recording;
        set
        {
            // Skipping an unchanged value keeps Apply from restarting a running pulse.
            if (_recording == value)
                return;
            _recording = value;
            Apply();
        }
    }

    public RecordButton()
    {
        Width = 90;
        Height = 90;
        Cursor = Cursors.Hand;
        var red = Color.FromRgb(0xE5, 0x39, 0x35);

        // Hidden until recording; Apply animates its ScaleTransform from 64 up to about 86 pixels,
        // still inside the 90-pixel box.
        _halo = new Ellipse
        {
            Width = 64, Height = 64,
            Stroke = new SolidColorBrush(Color.FromArgb(115, red.R, red.G, red.B)),
            StrokeThickness = 2,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        _glow = new Ellipse
        {
            Width = 76, Height = 76,
            Fill = new SolidColorBrush(Color.FromArgb(31, red.R, red.G, red.B)),
        };
        _disc = new Ellipse
        {
            Width = 60, Height = 60,
            Fill = new SolidColorBrush(red),
            Effect = new DropShadowEffect
            {
                Color = red, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.45,
            },
        };
        _ring = new Ellipse
        {
            Width = 26, Height = 26,
            Stroke = Brushes.White,
            StrokeThickness = 3,
        };
        // Collapsed until recording, when it takes the ring's place.
        _stop = new Rectangle
        {
            Width = 20, Height = 20, RadiusX = 4, RadiusY = 4,
            Fill = Brushes.White,
            Visibility = Visibility.Collapsed,
        };

        foreach (var child in new FrameworkElement[] { _halo, _glow, _disc, _ring, _stop })
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            child.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(child);
        }

        // The settings-button feel: hover swells.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = new ScaleTransform(1, 1);
        MouseEnter += (_, _) => Hover(true);
        MouseLeave += (_, _) => Hover(false);
        MouseLeftButtonUp += (_, e) =>
        {
            if (IsEnabled)
                Click?.Invoke(this, new RoutedEventArgs());
            // Marked handled even when disabled, so the release does not bubble to parent
            // elements.
            e.Handled = true;
        };
    }

    private void Hover(bool on)
    {
        var scale = (ScaleTransform)RenderTransform;
        // Only a target value is given, so the animation starts from the current scale and leaving
        // mid-swell reverses smoothly.
        var grow = new DoubleAnimation(on ? 1.04 : 1, TimeSpan.FromMilliseconds(150));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    private void Apply()
    {
        _ring.Visibility = _recording ? Visibility.Collapsed : Visibility.Visible;
        _stop.Visibility = _recording ? Visibility.Visible : Visibility.Collapsed;

        var halo = (ScaleTransform)_halo.RenderTransform;
        if (_recording)
        {
            var beat = TimeSpan.FromSeconds(1.4);
            // Scale and opacity share the 1.4 s beat, so each ring fades out just as it reaches
            // full size and then restarts.
            var expand = new DoubleAnimation(1, 1.35, beat) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            halo.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
            halo.BeginAnimation(ScaleTransform.ScaleYProperty, expand);
            _halo.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, beat) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            // Passing null removes the animations so the properties fall back to their base
            // values; opacity is then set to 0 to keep the halo hidden.
            halo.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            halo.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _halo.BeginAnimation(OpacityProperty, null);
            _halo.Opacity = 0;
        }
    }
}
