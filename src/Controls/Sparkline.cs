/*
 * Keeps the last 60 values, clamped to 0–100, and draws them as a line; Push queues a value, drops
 * the oldest past 60 and asks for a redraw.
 */
namespace PcOptimizer.Controls;

/// <summary>Small line of the last values (0–100); redrawn per value, no animation.</summary>
public class Sparkline : FrameworkElement
{
    private const int Window = 60;
    private readonly Queue<double> _values = new();

    public void Push(double value)
    {
        _values.Enqueue(Math.Clamp(value, 0, 100));
        if (_values.Count > Window) _values.Dequeue();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A single value has no segment to draw.
        if (_values.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Steps are sized for a full window, so a short queue starts right of the left edge; e.g.
        // width 118 with 10 values: step 2, x starts at 100.
        double step = ActualWidth / (Window - 1), x = ActualWidth - (_values.Count - 1) * step, h = ActualHeight - 2;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            bool first = true;
            foreach (var v in _values)
            {
                // Value 100 maps to y 1 and value 0 to ActualHeight − 1.
                var p = new Point(x, 1 + h - v / 100 * h);
                if (first) ctx.BeginFigure(p, false, false); else ctx.LineTo(p, true, true);
                first = false;
                x += step;
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, new Pen(TryFindResource("AccentBright") as Brush ?? Brushes.Orchid, 1.5)
        { LineJoin = PenLineJoin.Round }, g);
    }
}
