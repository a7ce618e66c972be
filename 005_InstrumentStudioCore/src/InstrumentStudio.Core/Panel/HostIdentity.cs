namespace InstrumentStudio.Core.Panel;

/// <summary>The name this computer goes by where a device or a person is shown which computer it is.</summary>
public static class HostIdentity
{
    public static string DisplayName()
    {
        string name;
        try { name = Environment.MachineName; }
        catch (InvalidOperationException) { name = ""; }
        name = name.Trim();
        if (name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) name = name[..^".local".Length];
        return name.Length > 0 ? name : "computer";
    }
}
