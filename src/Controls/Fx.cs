using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PcOptimizer.Controls;

/// <summary>Shared easings and the small entrance animations of the app.</summary>
public static class Fx
{
    public static IEasingFunction Spring { get; } = Freeze(new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 });
    public static IEasingFunction EaseOut { get; } = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });

    private static IEasingFunction Freeze(EasingFunctionBase e) { e.Freeze(); return e; }

    // Stagger state: only containers first sized shortly after ResetStagger fade in, so page
    // switches and scrolling do not replay the animation. SizeChanged, not Loaded: WPF raises it on
    // every element, Loaded only on those with a handler of their own.
    private static DateTime _armedUntil;
    private static int _next;
    private const int MaxStaggered = 16;

    static Fx() => EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
                                                    new SizeChangedEventHandler(OnFirstSize), true);

    /// <summary>Fade in plus a short upward slide; sets its own transform.</summary>
    public static void PlayEnter(FrameworkElement el)
    {
        var t = new TranslateTransform(0, 14);
        el.RenderTransform = t;
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(420)) { EasingFunction = EaseOut });
    }

    /// <summary>Called right before an ItemsSource is replaced: the new items fade in one after another.</summary>
    public static void ResetStagger()
    {
        _next = 0;
        _armedUntil = DateTime.UtcNow.AddMilliseconds(800);
    }

    private static void OnFirstSize(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged bubbles: only the container's own first size counts.
        if (e.OriginalSource != sender || e.PreviousSize != default || DateTime.UtcNow > _armedUntil || _next >= MaxStaggered || sender is not FrameworkElement el
            || el is ComboBoxItem || ItemsControl.ItemsControlFromItemContainer(el) is null) return;
        var delay = TimeSpan.FromMilliseconds(35 * _next++);
        // Hidden until its turn, then fades in; Stop hands the opacity back afterwards.
        var a = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay)));
        a.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(delay + TimeSpan.FromMilliseconds(240)), EaseOut));
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }
}
