using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Controls;

namespace PcOptimizer.Core;

/// <summary>
/// German is the source language: every text in the code is German and is looked up here. With
/// Language "en" the English entry is returned; anything without an entry comes back unchanged.
/// </summary>
public static class Loc
{
    const string TableResource = "PcOptimizer.Strings.en.tsv";

    // Loaded once on first need; Lazy keeps parallel callers (pool threads) from loading twice.
    static readonly Lazy<Dictionary<string, string>> English = new(LoadTable);

    static bool IsEnglish => AppSettings.Current.Language == "en";

    [return: NotNullIfNotNull(nameof(text))]
    public static string? T(this string? text)
    {
        if (string.IsNullOrEmpty(text) || !IsEnglish) return text;
        return English.Value.TryGetValue(text, out var en) ? en : text;
    }

    public static string F(this string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>
    /// Called once after the language switch. XAML literals never pass through T, so in English a
    /// class handler translates them when layout first sizes each element, before it is drawn.
    /// </summary>
    public static void Install()
    {
        if (!IsEnglish) return;
        _ = English.Value;
        HookXaml();
    }

    // Kept apart from T so that T and F never load a WPF type (tests call them without WPF).
    // SizeChanged is raised on every element (Loaded skips those without a handler of their own);
    // it bubbles, so only the element itself counts, and only its first size.
    static void HookXaml() =>
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, e) =>
            {
                if (e.OriginalSource == s && e.PreviousSize == default) Translate((FrameworkElement)s);
            }), true);

    static void Translate(FrameworkElement el)
    {
        // Only plain values, set on the element or by the template that made it: writing over a binding would cut it.
        Swap(el, el is TextBlock ? TextBlock.TextProperty : null);
        if (el is ContentControl) Swap(el, ContentControl.ContentProperty);
        if (el is HeaderedContentControl) Swap(el, HeaderedContentControl.HeaderProperty);
        if (el is HeaderedItemsControl) Swap(el, HeaderedItemsControl.HeaderProperty);
        Swap(el, FrameworkElement.ToolTipProperty);
        if (el is Window) Swap(el, Window.TitleProperty);
    }

    static void Swap(DependencyObject d, DependencyProperty? p)
    {
        if (p == null) return;
        var source = DependencyPropertyHelper.GetValueSource(d, p);
        if (source.IsExpression || source.BaseValueSource is not (BaseValueSource.Local or BaseValueSource.ParentTemplate)
            || d.GetValue(p) is not string s) return;
        var t = T(s);
        if (!ReferenceEquals(t, s)) d.SetValue(p, t);
    }

    static Dictionary<string, string> LoadTable()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TableResource);
        if (stream == null) return map;
        using var reader = new StreamReader(stream);
        // One entry per line: German, TAB, English. Fields are not trimmed: spaces belong to the key.
        while (reader.ReadLine() is { } line)
        {
            var tab = line.IndexOf('\t');
            if (tab > 0) map[line[..tab]] = line[(tab + 1)..];
        }
        return map;
    }
}
