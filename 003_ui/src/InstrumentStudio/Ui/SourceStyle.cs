using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Ui;

/// <summary>
/// Turns an item's <see cref="CatalogSource"/> into its dot colour, its small icon and its
/// tooltip, so none of those choices is made in the view. A kind this does not know gets
/// no icon, a transparent dot and a generic tip.
/// The colours: grey the instrument's own folder, blue a package file, gold the protected package.
/// </summary>
public sealed class SourceStyle : IValueConverter
{
	public static readonly SourceStyle Instance = new();

	public static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#C9A227"));
	public static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#4A9EFF"));
	public static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#8A8F99"));

	// Small 12x12 icon paths.
	public static readonly Geometry Lock = Geometry.Parse("M3.5,6.5 V4.5 A2.5,2.5 0 0 1 8.5,4.5 V6.5 M1.5,6.5 H10.5 V12.5 H1.5 Z");
	public static readonly Geometry OpenLock = Geometry.Parse("M8.5,6.5 V4 A2.5,2.5 0 0 0 3.5,4 V4.5 M1.5,6.5 H10.5 V12.5 H1.5 Z");
	public static readonly Geometry Package = Geometry.Parse("M1,3.5 L6,1 L11,3.5 V9.5 L6,12 L1,9.5 Z M1,3.5 L6,6 L11,3.5 M6,6 V12");
	public static readonly Geometry Folder = Geometry.Parse("M1,2.5 H4.5 L6,4 H11 V11 H1 Z");

	public static IBrush? BrushFor(CatalogSource s) => s switch
	{
		CatalogSource.Sealed => Gold,
		CatalogSource.Packed => Blue,
		CatalogSource.Folder => Grey,
		_ => null,
	};

	public static Geometry? IconFor(CatalogSource s) => s switch
	{
		CatalogSource.Sealed => Lock,
		CatalogSource.Packed => Package,
		CatalogSource.Folder => Folder,
		_ => null,
	};

	/// <summary>The tooltip for an item of this source.</summary>
	public static string? TipFor(CatalogSource s) => s switch
	{
		CatalogSource.Sealed => "Packaged and protected package (.sisx)",
		CatalogSource.Packed => "Packed instrument (.siff / .zip)",
		CatalogSource.Folder => "Instrument folder",
		_ => "In the store",
	};

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// For a sealed row the icon and the tooltip show its lock state; the dot keeps the
		// colour of its source.
		if (value is CatalogItem item)
		{
			var state = SealedAccess.StateFor(item);
			if (state != LockState.None && parameter is "icon" or "tip")
				return parameter switch
				{
					"icon" => state == LockState.Unlocked ? OpenLock : Lock,
					_ => SealedAccess.TipFor(state),
				};
			value = item.Source;
		}
		if (value is not CatalogSource s) return null;
		return parameter switch
		{
			"icon" => IconFor(s),
			"tip" => TipFor(s),
			_ => BrushFor(s) ?? Brushes.Transparent,
		};
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
