namespace InstrumentStudio.Tests;

/// <summary>A fresh folder under the temp folder, deleted on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sis-test-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public static string Instrument(TempFolder folder, string name, string logic)
    {
        folder.Write(name + "/info.xml",
            "<instrument><uuid>6f1c2d3e-0000-4000-8000-00000000000" + name.Length + "</uuid><name>" + name +
            "</name><version>3</version><preferred_width>100</preferred_width><preferred_height>100</preferred_height></instrument>");
        folder.Write(name + "/logic.lua", logic);
        return System.IO.Path.Combine(folder.Path, name);
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
