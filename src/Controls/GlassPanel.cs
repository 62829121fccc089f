using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PcOptimizer.Controls;

/// <summary>Card panel with its own padding, rounded corners and a faint edge.</summary>
public class GlassPanel : Border
{
    private DateTime _trackUntil;
    private bool _tweening;

    public GlassPanel()
    {
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x18, 0x21));
        SetResourceReference(BorderBrushProperty, "Faint");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(16);
    }

    /// <summary>For the given time, height changes glide from the old to the new size instead of jumping.</summary>
    public void TrackFor(int milliseconds) => _trackUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        if (_tweening || !info.HeightChanged || info.PreviousSize.Height <= 0 || DateTime.UtcNow > _trackUntil) return;
        _tweening = true;   // the frames of the glide change the size too
        // Stop hands the height back to the layout, which then settles on the same new size.
        var a = new DoubleAnimation(info.PreviousSize.Height, info.NewSize.Height, TimeSpan.FromMilliseconds(240))
        { EasingFunction = Fx.EaseOut, FillBehavior = FillBehavior.Stop };
        a.Completed += (_, _) => _tweening = false;
        BeginAnimation(HeightProperty, a);
    }
}
