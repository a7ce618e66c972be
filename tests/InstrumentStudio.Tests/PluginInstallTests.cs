using InstrumentStudio.Core;

namespace InstrumentStudio.Tests;

public class PluginInstallTests
{
    [Fact]
    public void TheXPlanePluginInstallsIntoTheFolderAndIsThenUpToDateButNotWhileXPlaneRuns()
    {
        using var root = new TempFolder();
        var bundled = root.Write("ship/lin.xpl", "plugin VELTEVIK-PLUGIN-VERSION=2.1.0 body");
        var xplane = Path.Combine(root.Path, "X-Plane 12");
        Directory.CreateDirectory(xplane);

        Assert.Equal(XPlanePluginInstaller.State.NotInstalled, XPlanePluginInstaller.Check(xplane, bundled).State);
        Assert.Equal(XPlanePluginInstaller.RunningMessage, XPlanePluginInstaller.Install(xplane, bundled, _ => true));
        Assert.False(File.Exists(XPlanePluginInstaller.InstalledPath(xplane, "lin.xpl")));

        Assert.Null(XPlanePluginInstaller.Install(xplane, bundled, _ => false));
        var installed = XPlanePluginInstaller.InstalledPath(xplane);
        Assert.Equal(File.ReadAllText(bundled), File.ReadAllText(installed));
        Assert.False(File.Exists(installed + ".veltevik-new"));
        Assert.Equal(XPlanePluginInstaller.State.UpToDate, XPlanePluginInstaller.Check(xplane, bundled).State);

        File.WriteAllText(installed, "plugin VELTEVIK-PLUGIN-VERSION=2.0.9 old");
        Assert.Equal(XPlanePluginInstaller.State.Newer, XPlanePluginInstaller.Check(xplane, bundled).State);
        File.WriteAllText(installed, "plugin VELTEVIK-PLUGIN-VERSION=2.10.0-beta new");
        Assert.Equal(XPlanePluginInstaller.State.Older, XPlanePluginInstaller.Check(xplane, bundled).State);
    }

    [Fact]
    public void TheMsfsAddOnGoesIntoThe2024CommunityFolderWithThe2024ModuleAndStaleCopiesGo()
    {
        using var root = new TempFolder();
        var package = Path.Combine(root.Path, "ship", "cydemex-veltevik-msfs");
        root.Write("ship/cydemex-veltevik-msfs/manifest.json", "{}");
        root.Write("ship/cydemex-veltevik-msfs/layout.json", "{}");
        root.Write("ship/cydemex-veltevik-msfs/modules/veltevik-msfs.wasm", "wasm2020");
        root.Write("ship/cydemex-veltevik-msfs/veltevik-msfs-2024.wasm", "wasm2024");
        var c2024 = Path.Combine(root.Path, "Packages", "Community2024");
        var c2020 = Path.Combine(root.Path, "Packages", "Community");
        root.Write("Packages/Community/cydemex-veltevik-msfs/manifest.json", "{}");
        root.Write("Packages/Community2024/veltevik-msfs/manifest.json", "{}");
        root.Write("Packages/Community2024/someone-else/manifest.json", "{}");
        var found = new[] { new MsfsCommunity.Install(MsfsCommunity.Edition.Msfs2024, c2024, c2020, MsfsCommunity.Place.WrongFolder) };

        Assert.False(MsfsAddonInstaller.Install(found, "MSFS 2024", simulatorRunning: true, package).Ok);
        Assert.False(MsfsAddonInstaller.Install(found, "MSFS 2020", false, package).Ok);

        var result = MsfsAddonInstaller.Install(found, "MSFS 2024", false, package);
        Assert.True(result.Ok, result.Text);
        var installed = Path.Combine(c2024, "cydemex-veltevik-msfs");
        Assert.Equal("wasm2024", File.ReadAllText(Path.Combine(installed, "modules", "veltevik-msfs.wasm")));
        Assert.False(File.Exists(Path.Combine(installed, "veltevik-msfs-2024.wasm")));
        Assert.Contains("modules/veltevik-msfs.wasm", File.ReadAllText(Path.Combine(installed, "layout.json")));
        Assert.False(Directory.Exists(Path.Combine(c2020, "cydemex-veltevik-msfs")));
        Assert.False(Directory.Exists(Path.Combine(c2024, "veltevik-msfs")));
        Assert.True(Directory.Exists(Path.Combine(c2024, "someone-else")));
        Assert.True(File.Exists(Path.Combine(package, "veltevik-msfs-2024.wasm")));
    }
}
