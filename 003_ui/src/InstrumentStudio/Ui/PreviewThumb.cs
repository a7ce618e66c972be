using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace InstrumentStudio.Ui;

/// <summary>
/// Turns an item's preview path into the small picture the browse list shows beside its name.
/// Each file is decoded once, at list size; a missing or unreadable file shows no picture.
/// </summary>
public sealed class PreviewThumb : IValueConverter
{
	public static readonly PreviewThumb Instance = new();

	const int Size = 48;
	static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not string path || path.Length == 0) return null;
		return Cache.GetOrAdd(path, p =>
		{
			try
			{
				using var stream = File.OpenRead(p);
				return Bitmap.DecodeToWidth(stream, Size);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
			{
				return null;
			}
		});
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
