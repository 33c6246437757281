/*
 * Shows a list of names on one line, fitted to the control's current width, with an optional
 * suffix after it and a fallback text when there are no names. Refit runs when any of the three
 * properties changes and when the rendered width changes. It measures text with the control's own
 * font settings, then hands the names, a measuring function and the width left after the suffix to
 * ProfilePhones.Line, whose result becomes Text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.Views;

public sealed class FittingNamesText : TextBlock
{
    public static readonly DependencyProperty NamesProperty = DependencyProperty.Register(nameof(Names), typeof(IEnumerable<string>), typeof(FittingNamesText), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty SuffixProperty = DependencyProperty.Register(nameof(Suffix), typeof(string), typeof(FittingNamesText), new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(FittingNamesText), new PropertyMetadata(string.Empty, Changed));

    public IEnumerable<string>? Names
    {
        get => (IEnumerable<string>?)GetValue(NamesProperty);
        set => SetValue(NamesProperty, value);
    }

    public string? Suffix
    {
        get => (string?)GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    public string? EmptyText
    {
        get => (string?)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>
    /// Height-only size changes are ignored because only width affects the fit.
    /// </summary>
    public FittingNamesText() => SizeChanged += (_, e) =>
    {
        if (e.WidthChanged)
        {
            Refit();
        }
    };

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((FittingNamesText)d).Refit();

    private void Refit()
    {
        // A null or empty Names shows EmptyText, or nothing when that is null, and the suffix is
        // not appended.
        var names = Names?.ToList() ?? new List<string>();
        if (names.Count == 0)
        {
            Text = EmptyText ?? string.Empty;
            return;
        }

        var tail = Suffix ?? string.Empty;
        // Before layout gives the control a width, every name measures 0 against a budget of 1.
        if (ActualWidth <= 0)
        {
            Text = ProfilePhones.Line(names, _ => 0, 1) + tail;
            return;
        }

        var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var mode = TextOptions.GetTextFormattingMode(this);
        // Empty strings measure 0 without building a FormattedText, and trailing spaces count
        // toward a string's width.
        double WidthOf(string s)
        {
            if (s.Length == 0)
                return 0;
            return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection, face, FontSize, Brushes.Black, null, mode, dip).WidthIncludingTrailingWhitespace;
        }

        // One unit is kept as slack and the budget never goes negative: at 200 wide with a 40-wide
        // suffix, the names get 159.
        Text = ProfilePhones.Line(names, WidthOf, Math.Max(0, ActualWidth - WidthOf(tail) - 1)) + tail;
    }
}
