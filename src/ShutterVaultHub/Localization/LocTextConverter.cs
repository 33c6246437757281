using System.Globalization;
using System.Windows.Data;

namespace ShutterVaultHub.Localization;

/// <summary>
/// One-way converter that translates the bound text through Loc.T.
/// </summary>
public sealed class LocTextConverter : IValueConverter
{
    public static readonly LocTextConverter Instance = new();

    /// <summary>
    /// A null value is looked up as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Loc.T(value?.ToString() ?? "");

    /// <summary>
    /// Only one-way bindings work, because a two-way binding would call this and always throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
