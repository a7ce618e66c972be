using System.Diagnostics;
using System.ComponentModel;

namespace InstrumentStudio.Core;

public static class ExternalBrowser
{
	public static Action<string>? Opener { get; set; }

	public static bool Open(string url)
	{
		if (!HelpUrls.TryNormalize(url, out string normalized)) return false;
		try
		{
			if (Opener != null)
			{
				Opener(normalized);
				return true;
			}
			Process.Start(StartInfo(normalized));
			return true;
		}
		catch (Win32Exception) { return false; }
		catch (InvalidOperationException) { return false; }
		catch (PlatformNotSupportedException) { return false; }
	}

	public static ProcessStartInfo StartInfo(string url)
	{
		if (OperatingSystem.IsWindows())
		{
			// UseShellExecute is mandatory in .NET because this handler launches a
			// URL through the operating system handler, never a project binary/script.
			return new ProcessStartInfo(url) { UseShellExecute = true };
		}
		return new ProcessStartInfo
		{
			FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open",
			UseShellExecute = false,
			ArgumentList = { url }
		};
	}
}
