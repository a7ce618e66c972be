namespace InstrumentStudio.Core.App;

/// <summary>
/// The small file through which Studio tells the SDK tools which Studio program is running and which
/// instrument it was asked to open. Writing nulls removes it, so a reader sees nothing requested.
/// </summary>
public static class StudioPathFile
{
    static string FilePath => Path.Combine(LocalCache.Root, "studio-path.txt");

    public static void Write(string? instrument, string? studio = null)
    {
        try
        {
            if (instrument == null && studio == null)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(LocalCache.Root);
            File.WriteAllLines(FilePath, [studio ?? Environment.ProcessPath ?? "", instrument ?? ""]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
