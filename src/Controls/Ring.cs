using System.Windows.Media.Animation;

namespace PcOptimizer.Controls;

/// <summary>Circular 0–100 gauge: a faint track and an accent arc.</summary>
public class Ring : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(Ring), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    private const double Thickness = 10;

    /// <summary>
    /// Counts up from the current value. The target is set as the local value first and the
    /// animation stops at the end, so no finished animation keeps holding Value.
    /// </summary>
    public void AnimateTo(double value)
    {
        double from = Value;
        Value = value;
        BeginAnimation(ValueProperty, new DoubleAnimation(from, value, TimeSpan.FromMilliseconds(900))
        { EasingFunction = Fx.EaseOut, FillBehavior = FillBehavior.Stop });
    }

    protected override void OnRender(DrawingContext dc)
    {
        double r = (Math.Min(ActualWidth, ActualHeight) - Thickness) / 2;
        if (r <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.PushOpacity(0.35);
        dc.DrawEllipse(null, new Pen(TryFindResource("Faint") as Brush ?? Brushes.Gray, Thickness), c, r, r);
        dc.Pop();

        double v = Math.Clamp(Value, 0, 100);
        if (v <= 0) return;
        var pen = new Pen(TryFindResource("AccentBright") as Brush ?? Brushes.Orchid, Thickness)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (v >= 99.99) { dc.DrawEllipse(null, pen, c, r, r); return; }   // a full arc has no distinct end point
        double a = v / 100 * 2 * Math.PI;                                  // clockwise from twelve o'clock
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
            ctx.ArcTo(new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a)), new Size(r, r), 0, v > 50,
                      SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
}
