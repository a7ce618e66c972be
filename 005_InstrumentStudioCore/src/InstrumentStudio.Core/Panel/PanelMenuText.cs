using System.IO;
using static InstrumentStudio.Core.Aviation.DataWizard;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The wording around the panel window's instrument right-click menu.
/// </summary>
public static class PanelMenuText
{
	/// <summary>Header for the copy-path item.</summary>
	public const string CopyPath = "Copy path";

	/// <summary>Header for the nav-data link item; NavDataLink gives its store link.</summary>
	public const string GetNavData = "Get nav data…";
	public const string GetNavDataTip =
		"Opens the Simulation Instruments store in your browser for navigation data this panel needs";

	/// <summary>Header for the map and aviation database download item.</summary>
	public const string GetData = "Get data";
	public const string GetDataTip = "Downloads the map and aviation database this panel needs from the Simulation Instruments store";

	/// <summary>Header for the data wizard item.</summary>
	public const string DataWizard = "Set up aviation data…";
	public const string DataWizardTip =
		"Step-by-step: buy aviation data, use your aviation data on this computer, then download. Opens on the next step to do.";

	/// <summary>Download text, and its text while a download is in flight.</summary>
	public const string DownloadData = "Download data";
	public const string CancelDownload = "Cancel download";

	/// <summary>Header for the item that uses the data subscription on this computer.</summary>
	public const string ParentComputer = "Use data subscription on this computer…";
	public const string ParentComputerTip =
		"Use your data subscription on this computer (sign in with the purchase email; up to 2 computers), or unsubscribe on this computer so another can use it";

	/// <summary>The store link for the nav-data item — the pack of the first missing data
	/// with a package id, or null when nothing is missing (the caller hides the item).</summary>
	public static string? NavDataLink(System.Collections.Generic.IReadOnlyList<LuaInstrumentHost.MissingData> missing)
		=> missing.Count == 0 ? null
			: StoreLinks.Pack(missing.Select(m => m.PackageId).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)));

	/// <summary>The panel's own instruments, in the wizard's vocabulary: known ones under
	/// their KnownInstruments name, the rest under their package folder's name. Instruments
	/// without a Uuid are left out.</summary>
	public static System.Collections.Generic.IReadOnlyList<Instrument> PanelInstruments(PanelDocument doc)
		=> doc.Instruments.Where(i => !string.IsNullOrWhiteSpace(i.Uuid))
			.Select(i =>
			{
				var u = i.Uuid.Trim();
				var name = KnownInstruments.TryGetValue(i.Uuid.Trim(), out var known)
					? known
					: Path.GetFileNameWithoutExtension((i.PackagePath ?? "").Replace('\\', '/').TrimEnd('/')) ?? "";
				return new Instrument(u, name);
			}).ToList();

	/// <summary>The menu item for an instrument: its name (trimmed, "Instrument" when
	/// empty) and its path.</summary>
	public static (string Name, string Path) InstrumentItems(string name, string path)
		=> (string.IsNullOrWhiteSpace(name) ? "Instrument" : name.Trim(), path);
}

/// <summary>
/// A panel member's rendering rate: normal, 30 Hz or 60 Hz.
/// </summary>
public static class PanelRefresh
{
	public const int NormalHz = 20;
	public static readonly int[] Choices = { 20, 30, 60 };   // normal is offered first in the menu

	/// <summary>The rate as stored on a member: null for normal (the common case, so
	/// the document stays clean), otherwise 30 or 60.</summary>
	public static int? Normalize(int? hz) => hz switch
	{
		null => null,
		<= NormalHz => null,
		<= 30 => 30,
		_ => 60,
	};

	public static int Effective(int? hz) => Normalize(hz) ?? NormalHz;

	/// <summary>The menu text for the rate a member is currently being held at.</summary>
	public static string Label(int hz) => hz > NormalHz ? $"{hz} Hz" : $"Normal ({NormalHz} Hz)";
}
