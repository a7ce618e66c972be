using System.Globalization;
using Avalonia.Data.Converters;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Ui;

/// <summary>
/// The folder in the form that a menu of paths wants; the shortening itself is done in Core.
/// </summary>
public sealed class ShortPath : IValueConverter
{
    public static readonly ShortPath Instance = new();

    /// <summary>The path as a menu shows it.</summary>
    public static string Shorten(string path) => InstrumentMenuPath.Display(path);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string path ? Shorten(path) : "Not installed yet (no folder)";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
