using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// One instrument assigned to a specific screen, with its position/size and any per-instance
/// settings the user changed on its settings screen.
/// </summary>
public sealed class PanelDisplay
{
	public int ScreenIndex { get; set; } = 0;
	public string? DeviceName { get; set; }
	public int? X { get; set; } = null;
	public int? Y { get; set; } = null;
	public int? Width { get; set; } = null;
	public int? Height { get; set; } = null;
	public bool Fullscreen { get; set; } = true;
	public bool AlwaysOnTop { get; set; } = false;
	public bool ClickThrough { get; set; } = false;
	/// <summary>How the window is placed; <c>display</c> uses the screen fields above.</summary>
	public string Placement { get; set; } = "display";
	public bool Locked { get; set; } = true;
	public bool Focusable { get; set; } = true;
	public string? BackgroundImage { get; set; }
	public string BackgroundMode { get; set; } = "solid";  // solid | image
	public string BackgroundColor { get; set; } = "#000000";
}

/// <summary>
/// The panel's own hardware settings: whether it answers NICE at all and, if so, on which
/// channel, plus the connection devices wired to its instruments.
/// </summary>
public sealed class PanelHardware
{
	public string NiceChannel { get; set; } = "any";
	public bool NiceEnabled { get; set; } = true;

	/// <summary>The channel this panel answers NICE on: "none" when NICE is disabled or no
	/// channel is set, otherwise the configured channel.</summary>
	[JsonIgnore]
	public string EffectiveNiceChannel =>
		!NiceEnabled ? "none" :
		!string.IsNullOrWhiteSpace(NiceChannel) ? NiceChannel : "none";

	public List<PanelDevice> Devices { get; set; } = new();
}

/// <summary>
/// A connection device wired to one of the panel's instruments, carrying switch events to,
/// and display values from, the instrument it targets.
/// </summary>
public sealed class PanelDevice
{
	public string Id { get; set; } = Guid.NewGuid().ToString();
	public string Name { get; set; } = "Device";
	public string Kind { get; set; } = "esp32";
	public string Address { get; set; } = "";
	public string? TargetInstance { get; set; }
	public string? TargetLabel { get; set; }
	public string? TargetHw { get; set; }
	public int TargetControl { get; set; } = -1;
	public string Channel { get; set; } = "";
	public string Type { get; set; } = "button";
	public string? Port { get; set; }
	public string? Label { get; set; }
	/// <summary>Prefix of the VELTEVIK device name; BoardName composes it with the channel.
	/// Empty for a device that speaks no VELTEVIK.</summary>
	public string? Prefix { get; set; }
	/// <summary>Which board kind this device is.</summary>
	public string? BoardType { get; set; }

	[JsonIgnore]
	public string BoardName => string.IsNullOrWhiteSpace(Prefix) ? "" : VeltevikProtocol.DeviceName(Prefix, Channel ?? "");

	/// <summary>The board's rotary pins for a direct ESP32: phase A, phase B, and push.</summary>
	public int? PinA { get; set; }
	public int? PinB { get; set; }
	public int? PinPush { get; set; }
	/// <summary>Row and column pins for a matrix button board.</summary>
	public List<int> RowPins { get; set; } = new();
	public List<int> ColPins { get; set; } = new();
	/// <summary>The wire id of a matrix board.</summary>
	public int MatrixId { get; set; } = 200;
	/// <summary>Which cells of this device's matrix are live, and what each addresses.</summary>
	public List<MatrixKey> Keys { get; set; } = new();
}

/// <summary>One live cell of a matrix board and the instrument control it addresses.</summary>
public sealed class MatrixKey
{
	public int Row { get; set; }
	public int Col { get; set; }
	public string? TargetInstance { get; set; }
	public string? TargetLabel { get; set; }
	public int TargetControl { get; set; } = -1;
}

/// <summary>
/// One instrument instance placed in a panel: its package, its saved properties, its
/// dataref overrides, and where it sits.
/// </summary>
public sealed class PanelInstrument
{
	public string InstanceId { get; set; } = Guid.NewGuid().ToString();
	public string? PackagePath { get; set; }
	/// <summary>The Store package id for store instruments.</summary>
	public string? StoreId { get; set; }
	/// <summary>This instrument's identity on disk.</summary>
	public string Uuid { get; set; } = "";
	/// <summary>Top-left of the placement rectangle.</summary>
	public double X { get; set; }
	public double Y { get; set; }
	public double Width { get; set; } = 400;
	public double Height { get; set; } = 400;
	public int Z { get; set; } = 0;
	/// <summary>Intrinsic size of the instrument package.</summary>
	public int NativeWidth { get; set; }
	public int NativeHeight { get; set; }
	public bool? NiceKnob { get; set; }
	/// <summary>Names of saved instrument properties the user has locked.</summary>
	public List<string>? Locked { get; set; }
	public Dictionary<string, string> Properties { get; set; } = new();
	/// <summary>Per-instance dataref and variable-binding overrides.</summary>
	public Dictionary<string, VELTEVIKApi.DatarefBinding>? Datarefs { get; set; }
	/// <summary>Multiplier on the instrument's text for this instance; null leaves the
	/// text untouched.</summary>
	public double? TextScale { get; set; }
	/// <summary>Rendering rate for this instance (null = the normal rate); see
	/// PanelRefresh.</summary>
	public int? RefreshHz { get; set; }
}

/// <summary>
/// Reads and writes panel documents (*.sispanel).
/// </summary>
public static class PanelDocumentIO
{
	public const string FormatId = "veltevik-panel/1";

	static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static PanelDocument Load(string path) =>
		Parse(File.ReadAllText(path)) ?? throw new InvalidDataException(path);

	static PanelDocument? Parse(string text)
	{
		var doc = JsonSerializer.Deserialize<PanelDocument>(text, Json);
		if (doc == null) return null;
		// A panel without a stored uuid keeps a stable identity derived from its content.
		if (string.IsNullOrWhiteSpace(doc.Uuid) || !HasUuid(text))
			doc.Uuid = StableUuid(text);
		doc.Format = FormatId;
		return doc;
	}

	static bool HasUuid(string text)
	{
		try
		{
			return JsonNode.Parse(text) is JsonObject o && o.TryGetPropertyValue("uuid", out var u)
			       && !string.IsNullOrWhiteSpace(u?.ToString());
		}
		catch { return false; }
	}

	/// <summary>A RFC 4122-shaped id derived from the file's content: the same file always
	/// yields the same id, and different files essentially never collide.</summary>
	public static string StableUuid(string text)
	{
		var hash = System.Security.Cryptography.SHA1.HashData(
			System.Text.Encoding.UTF8.GetBytes("veltevik-panel:" + text.Replace("\r\n", "\n")))[..16];
		hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
		hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
		var hex = Convert.ToHexString(hash).ToLowerInvariant();
		return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
	}

	public static void Save(string path, PanelDocument doc)
	{
		doc.Format = FormatId;
		if (string.IsNullOrWhiteSpace(doc.Uuid)) doc.Uuid = Guid.NewGuid().ToString();
		File.WriteAllText(path, JsonSerializer.Serialize(doc, Json));
	}

	/// <summary>An independent copy of a panel: its own identity, remembering where it
	/// came from.</summary>
	public static PanelDocument IndependentCopy(PanelDocument doc)
	{
		if (doc == null) throw new ArgumentNullException(nameof(doc));
		var copy = JsonSerializer.Deserialize<PanelDocument>(JsonSerializer.Serialize(doc, Json), Json)
			?? throw new InvalidDataException("The panel could not be copied.");
		copy.CopiedFrom = doc.Uuid;
		copy.Uuid = Guid.NewGuid().ToString();
		// Fresh instance ids too, so no two instances share one.
		foreach (var inst in copy.Instruments)
			inst.InstanceId = Guid.NewGuid().ToString("N");
		return copy;
	}

	/// <summary>Turns a document into a copy: records where it came from and takes a
	/// fresh identity.</summary>
	public static void MarkAsCopy(PanelDocument doc)
	{
		if (!string.IsNullOrWhiteSpace(doc.Uuid)) doc.CopiedFrom = doc.Uuid;
		doc.Uuid = Guid.NewGuid().ToString();
	}

	/// <summary>True when the file is a panel *document*: a *.sispanel file, capped in size
	/// so a huge file is never parsed, whose format id is a panel format (or, lacking one,
	/// that has instruments and a name).</summary>
	public static bool IsPanelFile(string path)
	{
		if (!path.EndsWith(".sispanel", StringComparison.OrdinalIgnoreCase)) return false;
		try
		{
			var info = new FileInfo(path);
			if (!info.Exists || info.Length > 32 * 1024 * 1024) return false;
			if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return false;
			var format = o["format"]?.ToString();
			if (format != null) return format.StartsWith("veltevik-panel/", StringComparison.OrdinalIgnoreCase);
			return o.ContainsKey("instruments") && o.ContainsKey("name");
		}
		catch { return false; }
	}

	/// <summary>Same round-trip for an unsaved, in-memory document.</summary>
	public static string ToJson(PanelDocument doc) => JsonSerializer.Serialize(doc, Json);

	public static PanelDocument FromJson(string json) => Parse(json) ?? new();

	public static PanelDocument Clone(PanelDocument doc) => JsonSerializer.Deserialize<PanelDocument>(ToJson(doc), Json) ?? new();
}

/// <summary>
/// A panel document found on disk by PanelFinder.
/// </summary>
public sealed record FoundPanel(
	string Path,
	string Name,
	string Uuid,
	bool InCloud,
	bool InPanelsFolder
)
{
	/// <summary>A file under an instrument archive folder.</summary>
	public bool InArchive => Library.InstrumentFinder.IsArchivePath(Path);
}

/// <summary>
/// Discovers panel documents anywhere the user keeps them, recognized by the format id
/// inside and IsPanelFile's size cap rather than by file name alone.
/// </summary>
public static class PanelFinder
{
	public static List<FoundPanel> Search(IEnumerable<string> roots, string panelsFolder,
		IProgress<string>? progress = null, CancellationToken cancel = default)
	{
		var inLibrary = PanelCatalog.List(panelsFolder).Select(e => e.Uuid)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var found = new List<FoundPanel>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var stack = new Stack<string>();
		foreach (var root in roots)
			if (Directory.Exists(root)) stack.Push(root);
		const int progressEvery = 50;
		var visited = 0;
		while (stack.Count > 0)
		{
			cancel.ThrowIfCancellationRequested();
			var dir = stack.Pop();
			if (++visited % progressEvery == 0) progress?.Report(dir);
			// The panels folder itself and instrument folders are not searched.
			if (Samples.SampleInstaller.SamePath(dir, panelsFolder)) continue;
			if (Library.InstrumentFinder.IsInstrumentFolder(dir)) continue;
			try
			{
				foreach (var file in Directory.EnumerateFiles(dir, "*.sispanel"))
				{
					if (!seen.Add(Path.GetFullPath(file))) continue;   // roots can overlap
					if (!PanelDocumentIO.IsPanelFile(file)) continue;
					var entry = PanelCatalog.Read(file);
					if (entry == null) continue;
					found.Add(new FoundPanel(file, entry.Name, entry.Uuid,
						FlightPlans.PlanExport.IsCloudPath(file),
						inLibrary.Contains(entry.Uuid)));
				}
				foreach (var sub in Directory.EnumerateDirectories(dir))
				{
					// Never descend into junctions or hidden system directories.
					try
					{
						var attributes = new DirectoryInfo(sub).Attributes;
						if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
						if ((attributes & (FileAttributes.System | FileAttributes.Hidden)) ==
						    (FileAttributes.System | FileAttributes.Hidden)) continue;
					}
					catch { continue; }
					if (Library.InstrumentFinder.ShouldSkip(sub)) continue;
					stack.Push(sub);
				}
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
			{
				// Inaccessible directories just drop out of this search.
			}
		}
		// Panels not yet in the library first, then by name and path.
		return found.OrderBy(f => f.InPanelsFolder)
			.ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>Brings a panel file into the panels folder, moving or copying it, and its
	/// thumbnail along with it. Returns the final path.</summary>
	public static string Import(string path, string panelsFolder, bool move)
	{
		Directory.CreateDirectory(panelsFolder);
		var dest = App.PanelsFolder.PathFor(panelsFolder, Path.GetFileNameWithoutExtension(path));
		if (move) File.Move(path, dest); else File.Copy(path, dest);
		App.PanelsFolder.MoveThumb(path, dest, !move);
		return dest;
	}
}
