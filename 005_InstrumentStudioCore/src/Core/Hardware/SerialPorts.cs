using System.Runtime.Versioning;

namespace InstrumentStudio.Core.Hardware;

/// <summary>A port as the OS describes it: card name, USB VID:PID, Bluetooth-ness.</summary>
public sealed record SerialPortInfo(string Port, string Description, string? Vid = null, string? Pid = null, bool Bluetooth = false)
{
	/// The one string the port picker shows.
	public string Display => string.IsNullOrEmpty(Description) ? Port : Port + " (" + Description + ")";
	public override string ToString() => Display;
}

/// <summary>Ports as the OS describes them. Windows names a card by reading the
/// registry; Linux reads sysfs.</summary>
public static class SerialPortList
{
	public static IReadOnlyList<SerialPortInfo> List()
	{
		var names = Names();
		var info = OperatingSystem.IsWindows() ? WindowsInfo() : [];
		return names.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(n => int.TryParse(new string(n.Where(char.IsDigit).ToArray()), out var v) ? v : int.MaxValue)
			.Select(n => info.TryGetValue(n, out var i) ? i : OperatingSystem.IsLinux() ? LinuxInfo(n) : new(n, "")).ToList();
	}

	/// <summary>The OS's port names, and the controller port VELTEVIK_HW_PORT names (the only one
	/// HardwareBus then opens), which the OS may not list (a pseudo-terminal).</summary>
	public static string[] Names()
	{
		string[] names;
		try { names = System.IO.Ports.SerialPort.GetPortNames(); } catch { names = []; }
		var forced = Environment.GetEnvironmentVariable("VELTEVIK_HW_PORT")?.Trim();
		return string.IsNullOrEmpty(forced) ? names : [.. names, forced];
	}

	private static SerialPortInfo LinuxInfo(string port)
	{
		try
		{
			var dev = new DirectoryInfo(Path.Combine("/sys/class/tty", Path.GetFileName(port), "device"));
			if (dev.ResolveLinkTarget(true) is DirectoryInfo d)
			{
				string Read(string n) { var p = Path.Combine(d.FullName, n); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; }
				while (d != null)
				{
					if (File.Exists(Path.Combine(d.FullName, "idVendor")))
						return new(port, Read("product"), Read("idVendor").ToUpperInvariant(), Read("idProduct").ToUpperInvariant());
					d = d.Parent;
				}
			}
		}
		catch { }
		return new(port, "");
	}

	/// <summary>A registry FriendlyName carries the port too — "…(COM17)" — and the picker
	/// already appends it, so strip it back out.</summary>
	public static string StripPort(string friendly, string port)
	{
		var f = friendly.Trim(); var tail = "(" + port + ")";
		return f.EndsWith(tail, StringComparison.OrdinalIgnoreCase) ? f[..^tail.Length].Trim() : f;
	}

	/// Enum\USB, Enum\FTDIBUS, Enum\ACPI and Enum\BTHENUM all carry PortName under
	/// Device Parameters.
	[SupportedOSPlatform("windows")]
	private static Dictionary<string, SerialPortInfo> WindowsInfo()
	{
		var by = new Dictionary<string, SerialPortInfo>(StringComparer.OrdinalIgnoreCase);
		try
		{
			using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
			if (root == null) return by;
			foreach (var bus in new[] { "USB", "FTDIBUS", "ACPI", "BTHENUM" })
			{
				using var busKey = root.OpenSubKey(bus);
				if (busKey == null) continue;
				foreach (var vidpid in busKey.GetSubKeyNames())
				{
					using var parent = busKey.OpenSubKey(vidpid);
					if (parent == null) continue;
					foreach (var inst in parent.GetSubKeyNames())
					{
						using var key = parent.OpenSubKey(inst);
						using var dp = key?.OpenSubKey("Device Parameters");
						if (dp?.GetValue("PortName") is not string port || !port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) continue;
						var name = key!.GetValue("FriendlyName") as string ?? key.GetValue("DeviceDesc") as string ?? "";
						var slash = name.LastIndexOf(';');
						if (slash >= 0) name = name[(slash + 1)..];
						var vp = PortSafety.ParseVidPid(vidpid);
						by[port] = new(port, StripPort(name, port), vp?.Item1, vp?.Item2, bus == "BTHENUM");
					}
				}
			}
		}
		catch { }
		return by;
	}
}

/// A mounted UF2 bootloader drive: its root and volume label.
public sealed record Uf2Drive(string Root, string Label)
{
	public override string ToString() => Root.TrimEnd('\\') + " (" + Label + ")";
}

/// Finding mounted Raspberry Pi bootsel drives.
public static class Uf2Drives
{
	/// Volume labels the bootrom reports.
	public static readonly string[] Labels = ["RPI-RP2", "RP2350"];

	/// A removable drive with a bootrom label or an INFO_UF2.TXT file.
	/// Never the system drive (a card reader can label itself RPI-RP2).
	public static bool IsBootsel(string root, string label, bool removable, bool hasInfoFile, string? systemRoot)
	{
		if (systemRoot != null && root.TrimEnd('\\', '/').Equals(systemRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return false;
		return removable && (Labels.Any(l => l.Equals(label, StringComparison.OrdinalIgnoreCase)) || hasInfoFile);
	}

	public static IReadOnlyList<Uf2Drive> List()
	{
		var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
		var result = new List<Uf2Drive>();
		foreach (var di in DriveInfo.GetDrives())
		{
			try
			{
				if (!di.IsReady) continue;
				var removable = di.DriveType == DriveType.Removable;
				var info = removable && File.Exists(Path.Combine(di.RootDirectory.FullName, "INFO_UF2.TXT"));
				if (IsBootsel(di.RootDirectory.FullName, di.VolumeLabel, removable, info, system))
					result.Add(new(di.RootDirectory.FullName, di.VolumeLabel));
			}
			catch { }
		}
		return result;
	}
}
