using System.Text.Json;

namespace InstrumentStudio.Core.Hardware;

/// <summary>One controller the app is allowed to talk to — the unit of VELTEVIK port safety (GP0.3).</summary>
public sealed class AddedDevice
{
	public string Prefix { get; set; } = "";
	public string Channel { get; set; } = "A";
	public string Board { get; set; } = "";
	public string Port { get; set; } = "";
	public bool OldBootloader { get; set; }
	public bool Reverse { get; set; }                    // both axes (legacy)
	public bool ReverseOuter { get; set; }
	public bool ReverseInner { get; set; }
	public bool OuterReversed => ReverseOuter || Reverse;
	public bool InnerReversed => ReverseInner || Reverse;
	public int Steps { get; set; } = 2;                  // steps per detent — 1, 2 (default), or 4
	public DateTime Added { get; set; } = DateTime.UtcNow;

	public string DeviceName => VeltevikProtocol.DeviceName(Prefix, Channel);
}

/// <summary>The device-added records under the hardware profile — the named allowlist
/// of controllers the app may talk to (DEVICE REFERENCE GP0.5).</summary>
public static class AddedDevices
{
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	/// <summary>Override for the records folder — the device-free tests point it at a
	/// scratch directory so a test run can never rewrite a real lab's added-devices.json.</summary>
	public static string? FolderOverride { get; set; }
	public static string FilePath => Path.Combine(FolderOverride ?? HardwareProfile.Folder, "added-devices.json");

	public static List<AddedDevice> Load()
	{
		try { return File.Exists(FilePath) ? (JsonSerializer.Deserialize<List<AddedDevice>>(File.ReadAllText(FilePath), Json) ?? []) : []; }
		catch { return []; }
	}

	/// <summary>Add — or re-add, replacing the previous record for the same (prefix,
	/// channel) so the board can flash again after a failed attempt. Returns the path.</summary>
	public static string Save(AddedDevice device) => Save(device, out _);

	/// <summary>One USB port, one controller. A second AM channel on an SPI extender is
	/// a second board, not a second controller (GP0.8 Q81) — and a `Nice` record learned
	/// its port from the handshake, not from being added, so a matching port *is* the
	/// same board (Q82).</summary>
	public static bool SameController(AddedDevice d, AddedDevice device) =>
		(device.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase)
			&& d.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase))
		|| (device.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase)
			&& !string.IsNullOrEmpty(device.Port)
			&& string.Equals(d.Port, device.Port, StringComparison.OrdinalIgnoreCase))
		|| (d.Prefix.Equals(device.Prefix, StringComparison.OrdinalIgnoreCase)
			&& d.Channel.Equals(device.Channel, StringComparison.OrdinalIgnoreCase));

	/// <summary>Re-adding keeps the original day added.</summary>
	public static string Save(AddedDevice device, out bool reused)
	{
		var records = Load();
		var prior = records.FirstOrDefault(d => SameController(d, device));
		if (prior != null) device.Added = prior.Added;
		reused = records.RemoveAll(d => SameController(d, device)) > 0;
		records.Add(device);
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		File.WriteAllText(FilePath, JsonSerializer.Serialize(records, Json), new System.Text.UTF8Encoding(false));
		return FilePath;
	}

	public static bool Remove(string prefix, string channel)
	{
		var records = Load();
		var n = records.RemoveAll(d => d.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase)
									&& d.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase));
		if (n > 0) File.WriteAllText(FilePath, JsonSerializer.Serialize(records, Json), new System.Text.UTF8Encoding(false));
		return n > 0;
	}

	/// <summary>The added device's name (e.g. `AM_A`) for a board + channel, if any.</summary>
	public static string? DeviceFor(string boardName, string? channel)
	{
		var prefix = HwBoards.Find(boardName)?.AmPrefix;
		if (string.IsNullOrEmpty(prefix)) return null;
		var ch = string.IsNullOrEmpty(channel) ? "A" : channel;
		return Load().FirstOrDefault(d => d.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase)
										&& d.Channel.Equals(ch, StringComparison.OrdinalIgnoreCase))?.DeviceName;
	}
}
