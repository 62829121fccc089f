using System.Windows.Controls;
using System.Windows.Media.Animation;
using PcOptimizer.Core;

namespace PcOptimizer.Controls;

/// <summary>A number that counts to its new value; every change of Value rewrites Text.</summary>
public class AnimatedNumber : TextBlock
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(AnimatedNumber),
        new PropertyMetadata(0.0, (d, e) => ((AnimatedNumber)d).Render((double)e.NewValue)));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>Shows the value as a byte count (Format.Bytes) instead of a plain number.</summary>
    public bool IsBytes { get; set; }

    public AnimatedNumber()
    {
        FontSize = 32;
        FontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// Counts from the current value. The target is set as the local value first and the
    /// animation stops at the end, so no finished animation keeps holding Value.
    /// </summary>
    public void AnimateTo(double value)
    {
        double from = Value;
        Value = value;
        if (from == value) Render(value);   // no change, no callback: the first 0 must still show
        BeginAnimation(ValueProperty, new DoubleAnimation(from, value, TimeSpan.FromMilliseconds(700))
        { EasingFunction = Fx.EaseOut, FillBehavior = FillBehavior.Stop });
    }

    private void Render(double v) => Text = IsBytes ? Format.Bytes(v) : v.ToString("0");
}
