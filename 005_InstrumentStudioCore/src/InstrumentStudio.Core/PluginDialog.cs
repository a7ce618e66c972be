/*
 * Works out what a plugin and add-on install dialog shows for X-Plane 11 and 12 and MSFS 2020 and
 * 2024, and finds X-Plane install folders on disk. Rows builds one row per simulator through
 * XPlane and Msfs. XPlane maps the state from XPlanePluginInstaller.Check to a status line and
 * buttons. Msfs filters the detected installs by edition and compares manifest versions through
 * NewestGap. PrefsDir, ReadInstallFiles and ChooseRoots find candidate X-Plane roots, where a
 * preferred folder can replace the ranked pick for its edition; nothing is kept between calls.
 */
using System.Text.Json;
using InstrumentStudio.Core.FlightPlans;

namespace InstrumentStudio.Core;

public static class PluginDialog
{
	public enum Sim
	{
		XPlane11,
		XPlane12,
		Msfs2020,
		Msfs2024
	}

	public enum PrimaryAction
	{
		None,
		Install,
		Update
	}

	public enum SecondaryAction
	{
		None,
		Reinstall,
		InstallOlder
	}

	/// <summary>
	/// Muted rows are the not-found ones, and they carry no actions and a null Details.
	/// </summary>
	public sealed record Row(Sim Sim, string Status, bool Muted, PrimaryAction Primary, SecondaryAction Secondary, string Details);

	public readonly record struct XPlaneFound(string Edition, string Root);

	public readonly record struct SimLink(bool Windows, bool Connected, string Product, string Error);

	public static string PrimaryLabel(PrimaryAction action)
	{
		return action switch
		{
			PrimaryAction.Install => "Install", 
			PrimaryAction.Update => "Update", 
			_ => "", 
		};
	}

	public static string SecondaryLabel(SecondaryAction action)
	{
		return action switch
		{
			SecondaryAction.Reinstall => "Reinstall", 
			SecondaryAction.InstallOlder => "Install older…", 
			_ => "", 
		};
	}

	public static string QuitTitle(Sim sim)
	{
		if (sim == Sim.XPlane11 || sim == Sim.XPlane12)
		{
			return "Quit X-Plane";
		}
		return "Quit Microsoft Flight Simulator";
	}

	public static string QuitPrompt(Sim sim)
	{
		if (sim == Sim.XPlane11 || sim == Sim.XPlane12)
		{
			return "X-Plane is running. Quit X-Plane, then install the plugin.";
		}
		return "Microsoft Flight Simulator is running. Quit it, then install the add-on.";
	}

	public static string RunningButSilent(bool pluginMissing)
	{
		if (pluginMissing)
		{
			return "X-Plane is running but the Studio plugin is not installed.";
		}
		return "X-Plane is running but the Studio plugin does not answer.";
	}

	/// <summary>
	/// The row order is fixed as X-Plane 11, X-Plane 12, MSFS 2020, MSFS 2024, and both editions of
	/// a simulator get the same bundled path and link.
	/// </summary>
	public static IReadOnlyList<Row> Rows(string xplane11, string xplane12, string? xplaneBundled, IReadOnlyList<MsfsCommunity.Install> msfs, string? msfsPackage, bool canInstallMsfs, SimLink link)
	{
		return new Row[4]
		{
			XPlane(Sim.XPlane11, xplane11, xplaneBundled),
			XPlane(Sim.XPlane12, xplane12, xplaneBundled),
			Msfs(Sim.Msfs2020, msfs, msfsPackage, canInstallMsfs, link),
			Msfs(Sim.Msfs2024, msfs, msfsPackage, canInstallMsfs, link)
		};
	}

	public static Row XPlane(Sim sim, string root, string? bundled)
	{
		// The name is picked before the range check, but any value other than the two X-Plane
		// members throws on the next line, so a wrong name never reaches a row.
		string name = ((sim == Sim.XPlane11) ? "X-Plane 11" : "X-Plane 12");
		if (sim != Sim.XPlane11 && sim != Sim.XPlane12)
		{
			throw new ArgumentOutOfRangeException("sim");
		}
		if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
		{
			return new Row(sim, name + ": not found", Muted: true, PrimaryAction.None, SecondaryAction.None, null);
		}
		XPlanePluginInstaller.Status status = XPlanePluginInstaller.Check(root, bundled);
		// Newer and Different both offer Update, and Older offers only "Install older…".
		// NotInstalled offers Install only when the bundled file exists. NoBundled picks its text
		// from whether status.Installed is null.
		var (text, primaryAction, secondaryAction) = status.State switch
		{
			XPlanePluginInstaller.State.NotInstalled => (Line: name + ": plugin not installed", Primary: (bundled != null && File.Exists(bundled)) ? PrimaryAction.Install : PrimaryAction.None, Secondary: SecondaryAction.None), 
			XPlanePluginInstaller.State.Newer => (Line: name + ": update available", Primary: PrimaryAction.Update, Secondary: SecondaryAction.None), 
			XPlanePluginInstaller.State.Different => (Line: name + ": update available", Primary: PrimaryAction.Update, Secondary: SecondaryAction.None), 
			XPlanePluginInstaller.State.Older => (Line: name + ": plugin installed", Primary: PrimaryAction.None, Secondary: SecondaryAction.InstallOlder), 
			XPlanePluginInstaller.State.UpToDate => (Line: name + ": plugin installed", Primary: PrimaryAction.None, Secondary: SecondaryAction.Reinstall), 
			XPlanePluginInstaller.State.NoBundled => (Line: (status.Installed == null) ? (name + ": plugin not installed") : (name + ": plugin installed"), Primary: PrimaryAction.None, Secondary: SecondaryAction.None), 
			_ => (Line: name + ": not found", Primary: PrimaryAction.None, Secondary: SecondaryAction.None), 
		};
		// The fallback arm's text is caught here, so an unknown state becomes a muted row with no
		// actions or details, the same as a missing root.
		if (text.EndsWith(": not found", StringComparison.Ordinal))
		{
			return new Row(sim, text, Muted: true, PrimaryAction.None, SecondaryAction.None, null);
		}
		return new Row(sim, text, Muted: false, primaryAction, secondaryAction, XPlaneDetails(root, status));
	}

	/// <summary>
	/// The four paragraphs are joined with blank lines between them.
	/// </summary>
	private static string XPlaneDetails(string root, XPlanePluginInstaller.Status status)
	{
		return string.Join("\n\n", new string[4]
		{
			"Studio talks to X-Plane through the Studio plugin on port 4730. Install copies the plugin shipped with Studio into this X-Plane folder. Quit X-Plane before installing or updating.",
			"X-Plane folder: " + root,
			"Plugin location: " + XPlanePluginInstaller.InstalledPath(root, null),
			status.Text
		});
	}

	public static Row Msfs(Sim sim, IReadOnlyList<MsfsCommunity.Install> found, string? bundledPackage, bool canInstall, SimLink link)
	{
		MsfsCommunity.Edition edition = ((sim == Sim.Msfs2020) ? MsfsCommunity.Edition.Msfs2020 : MsfsCommunity.Edition.Msfs2024);
		if (sim != Sim.Msfs2020 && sim != Sim.Msfs2024)
		{
			throw new ArgumentOutOfRangeException("sim");
		}
		string name = ((edition == MsfsCommunity.Edition.Msfs2024) ? "MSFS 2024" : "MSFS 2020");
		// Only the installs of this row's edition count, so a machine with just MSFS 2024 shows
		// MSFS 2020 as not found.
		List<MsfsCommunity.Install> list = found.Where((MsfsCommunity.Install i) => i.Edition == edition).ToList();
		if (list.Count == 0)
		{
			return new Row(sim, name + ": not found", Muted: true, PrimaryAction.None, SecondaryAction.None, null);
		}
		string text;
		PrimaryAction primary;
		SecondaryAction secondary;
		// If any copy of this edition is outside the Installed place, the whole row reads not
		// installed, even when other copies are installed.
		if (list.Any((MsfsCommunity.Install i) => i.Place != MsfsCommunity.Place.Installed))
		{
			text = name + ": add-on not installed";
			primary = ((!canInstall) ? PrimaryAction.None : PrimaryAction.Install);
			secondary = SecondaryAction.None;
		}
		else
		{
			// A positive gap means at least one copy is behind the bundled package. A negative gap
			// means some copy is ahead and none is behind. Zero means equal or unreadable
			// versions.
			int num = NewestGap(list, bundledPackage);
			if (num > 0)
			{
				text = name + ": update available";
				primary = ((!canInstall) ? PrimaryAction.None : PrimaryAction.Update);
				secondary = SecondaryAction.None;
			}
			else if (num < 0)
			{
				text = name + ": add-on installed";
				primary = PrimaryAction.None;
				secondary = ((!canInstall) ? SecondaryAction.None : SecondaryAction.InstallOlder);
			}
			else
			{
				text = name + ": add-on installed";
				primary = PrimaryAction.None;
				secondary = ((!canInstall) ? SecondaryAction.None : SecondaryAction.Reinstall);
			}
		}
		return new Row(sim, text, Muted: false, primary, secondary, MsfsDetails(list, link));
	}

	/// <summary>
	/// A gap that counts as ahead wins over lagging. For example, copies with results +2 and -1
	/// return 2, a single -3 returns -1, and null comparisons from missing manifests are skipped,
	/// so all-null returns 0.
	/// </summary>
	public static int NewestGap(IReadOnlyList<MsfsCommunity.Install> installed, string? bundledPackage)
	{
		string? bundledVersion = ReadPackageVersion(bundledPackage);
		bool lagging = false;
		int ahead = 0;
		foreach (MsfsCommunity.Install item in installed.Where((MsfsCommunity.Install i) => i.Place == MsfsCommunity.Place.Installed))
		{
			// Each copy's manifest is read from the package subfolder under its CorrectFolder,
			// with the bundled version passed as the first argument.
			int? gap = XPlanePluginInstaller.CompareVersions(bundledVersion, ReadPackageVersion(Path.Combine(item.CorrectFolder, "cydemex-veltevik-msfs")));
			if (gap is int value && value > 0)
			{
				ahead = Math.Max(ahead, value);
			}
			else if (gap is int value2 && value2 < 0)
			{
				lagging = true;
			}
		}
		if (ahead <= 0)
		{
			if (!lagging)
			{
				return 0;
			}
			return -1;
		}
		return ahead;
	}

	/// <summary>
	/// Returns the trimmed string package_version from manifest.json. It returns null for a blank
	/// directory, a missing file, invalid JSON, a non-string value or a blank value, because every
	/// exception is swallowed.
	/// </summary>
	public static string? ReadPackageVersion(string? packageDir)
	{
		if (string.IsNullOrWhiteSpace(packageDir))
		{
			return null;
		}
		try
		{
			string path = Path.Combine(packageDir, "manifest.json");
			if (!File.Exists(path))
			{
				return null;
			}
			using JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(path));
			if (jsonDocument.RootElement.TryGetProperty("package_version", out var element) && element.ValueKind == JsonValueKind.String)
			{
				string? text = element.GetString();
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text.Trim();
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Callers pass only non-empty install lists, one summary line per install.
	/// </summary>
	private static string MsfsDetails(IReadOnlyList<MsfsCommunity.Install> set, SimLink link)
	{
		List<string> list = new List<string>
		{
			"MSFS 2024 add-ons go in Community2024. MSFS 2020 add-ons go in Community. Not both, and not in Official. Quit Microsoft Flight Simulator before installing, then start it again.",
			string.Join("\n", from i in set
				select i.SummaryLine()),
			LinkLine(link),
			"A: variables (airspeed, altitude and the other simulator variables) and key events work as soon as SimConnect is connected. They do not need an add-on. L: variables, H: events and calculator code need the add-on. Instruments that only read X-Plane datarefs do not move when MSFS is connected.",
			"Microsoft Flight Simulator on another computer is not supported. SimConnect only connects to MSFS running on this computer. Choosing another computer above is for X-Plane."
		};
		// Blank paragraphs, such as summary lines that are all whitespace, are dropped so the
		// joined text has no empty gaps.
		return string.Join("\n\n", list.Where((string p) => !string.IsNullOrWhiteSpace(p)));
	}

	/// <summary>
	/// The checks go in this order: a non-Windows build first, then an error but only while not
	/// connected, then connected with the product name in parentheses when it is known.
	/// </summary>
	private static string LinkLine(SimLink link)
	{
		if (!link.Windows)
		{
			return "Microsoft Flight Simulator connects from the Windows build of Studio.";
		}
		if (!string.IsNullOrEmpty(link.Error) && !link.Connected)
		{
			return link.Error;
		}
		if (link.Connected)
		{
			return "SimConnect is connected" + (string.IsNullOrEmpty(link.Product) ? "." : " (" + link.Product + ").");
		}
		return "SimConnect is not connected.";
	}

	public static string PrefsDir()
	{
		// The home folder comes from HOME with the user profile as a fallback. Windows ignores it
		// and uses LocalApplicationData.
		string text = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (OperatingSystem.IsWindows())
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		}
		if (OperatingSystem.IsMacOS())
		{
			return Path.Combine(text, "Library", "Preferences");
		}
		return Path.Combine(text, ".x-plane");
	}

	/// <summary>
	/// Reads the install files for edition 12 first, then 11, so edition 12 entries come first in
	/// the result. A file that is missing or unreadable is skipped.
	/// </summary>
	public static IReadOnlyList<XPlaneFound> ReadInstallFiles(string prefsDir)
	{
		List<XPlaneFound> list = new List<XPlaneFound>();
		(string, string)[] array = new(string, string)[2]
		{
			("12", "x-plane_install_12.txt"),
			("11", "x-plane_install_11.txt")
		};
		for (int i = 0; i < array.Length; i++)
		{
			var (edition, fileName) = array[i];
			string[] array2;
			try
			{
				string path = Path.Combine(prefsDir, fileName);
				if (!File.Exists(path))
				{
					continue;
				}
				array2 = File.ReadAllLines(path);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				continue;
			}
			string[] array3 = array2;
			foreach (string text in array3)
			{
				// Trimming trailing separators makes "/opt/X-Plane 12/" and "/opt/X-Plane 12" the
				// same candidate.
				string text2 = text.Trim().TrimEnd('\\', '/');
				// Lines that PlanExport.IsCloudPath accepts are skipped, and a line only counts
				// when the folder has an Output subfolder.
				if (text2.Length == 0 || PlanExport.IsCloudPath(text2))
				{
					continue;
				}
				try
				{
					if (!Directory.Exists(Path.Combine(text2, "Output")))
					{
						continue;
					}
				}
				catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
				{
					continue;
				}
				// Duplicates are removed per edition using SamePath, so the same folder can still
				// appear once under each edition.
				if (!list.Any((XPlaneFound x) => x.Edition == edition && SamePath(x.Root, text2)))
				{
					list.Add(new XPlaneFound(edition, text2));
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Each edition starts from its best ranked root. A preferred folder replaces one of them only
	/// if it exists and EditionOf can name its edition. Otherwise it is ignored. For example, a
	/// preferred folder that is found as "12" replaces Twelve and keeps Eleven as ranked.
	/// </summary>
	public static (string? Eleven, string? Twelve) ChooseRoots(string? preferred, IReadOnlyList<XPlaneFound> detected)
	{
		string? text = Best("11", detected);
		string? text2 = Best("12", detected);
		if (!string.IsNullOrWhiteSpace(preferred))
		{
			try
			{
				if (!Directory.Exists(preferred))
				{
					return (Eleven: text, Twelve: text2);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return (Eleven: text, Twelve: text2);
			}
			// "11" sets Eleven, "12" sets Twelve, and null or any other value changes nothing.
			string? text3 = EditionOf(preferred, detected);
			if (!(text3 == "11"))
			{
				if (text3 == "12")
				{
					text2 = preferred;
				}
			}
			else
			{
				text = preferred;
			}
		}
		return (Eleven: text, Twelve: text2);
	}

	/// <summary>
	/// A match in the detected list decides first. Only an unknown folder falls back to its name or
	/// its log.
	/// </summary>
	public static string? EditionOf(string root, IReadOnlyList<XPlaneFound> detected)
	{
		foreach (XPlaneFound item in detected)
		{
			if (SamePath(item.Root, root))
			{
				return item.Edition;
			}
		}
		return EditionFromNameOrLog(root);
	}

	private static string? EditionFromNameOrLog(string root)
	{
		string text;
		try
		{
			// Separators are trimmed first so that GetFileName returns the last folder name rather
			// than an empty string. If it throws, the edition is unknown.
			text = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		}
		catch
		{
			return null;
		}
		// The folder name is matched ignoring case, with or without the space, and 12 is checked
		// before 11.
		if (text.Contains("X-Plane 12", StringComparison.OrdinalIgnoreCase) || text.Contains("X-Plane12", StringComparison.OrdinalIgnoreCase))
		{
			return "12";
		}
		if (text.Contains("X-Plane 11", StringComparison.OrdinalIgnoreCase) || text.Contains("X-Plane11", StringComparison.OrdinalIgnoreCase))
		{
			return "11";
		}
		try
		{
			string path = Path.Combine(root, "Log.txt");
			if (!File.Exists(path))
			{
				return null;
			}
			using StreamReader streamReader = new StreamReader(path);
			// Only what one Read call returns, at most 8192 characters, is searched, and the match
			// is case-sensitive.
			char[] array = new char[8192];
			string text2 = new string(array, 0, streamReader.Read(array, 0, array.Length));
			if (text2.Contains("X-Plane 12", StringComparison.Ordinal))
			{
				return "12";
			}
			if (text2.Contains("X-Plane 11", StringComparison.Ordinal))
			{
				return "11";
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Both paths are made full and stripped of trailing separators, then compared ignoring case on
	/// every platform. If GetFullPath throws, the raw strings are compared instead.
	/// </summary>
	private static bool SamePath(string a, string b)
	{
		try
		{
			string fullPath = Path.GetFullPath(a);
			char[] trimChars = new char[2] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string text = fullPath.TrimEnd(trimChars);
			string fullPath2 = Path.GetFullPath(b);
			char[] trimChars2 = new char[2] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string text2 = fullPath2.TrimEnd(trimChars2);
			return string.Equals(text, text2, StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Returns the top-ranked root of the given edition, or null when none was detected.
	/// </summary>
	internal static string? Best(string edition, IReadOnlyList<XPlaneFound> detected)
	{
		return PlanExport.RankXPlaneRoots(detected.Where((XPlaneFound d) => d.Edition == edition).Select((XPlaneFound d) => d.Root)).FirstOrDefault();
	}
}
