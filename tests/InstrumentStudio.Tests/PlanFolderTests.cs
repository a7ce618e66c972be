using InstrumentStudio.Core;
using InstrumentStudio.Core.FlightPlans;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class PlanFolderTests
{
    [Fact]
    public void AChosenPlanFolderIsUsedUntilClearedAndOtherSettingsStay()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var gns = Directory.CreateDirectory(Path.Combine(temp.Path, "GNS", "FPL")).FullName;
            var msfs = Directory.CreateDirectory(Path.Combine(temp.Path, "MSFS")).FullName;
            Assert.True(VeltevikSettings.SetString("xplaneRoot", "/sims/X-Plane 12"));
            Assert.True(VeltevikSettings.SetString(PlanExport.GnsFolderKey, gns));
            Assert.True(VeltevikSettings.SetString(PlanExport.MsfsFolderKey, msfs));

            Assert.Equal((gns, true, true), PlanExport.ResolveGnsFolder());
            Assert.Equal(msfs, PlanExport.ResolveMsfsFolder());

            Assert.True(VeltevikSettings.SetString(PlanExport.GnsFolderKey, null));
            Assert.True(VeltevikSettings.SetString(PlanExport.MsfsFolderKey, null));
            var cleared = PlanExport.ResolveGnsFolder();
            Assert.False(cleared.Chosen);
            Assert.NotEqual(gns, cleared.Path);
            Assert.NotEqual(msfs, PlanExport.ResolveMsfsFolder());
            Assert.Equal("/sims/X-Plane 12", VeltevikSettings.GetString("xplaneRoot"));
        }
        finally { VeltevikSettings.FileOverride = null; }
    }
}

public class PlanFolderPickTests
{
    [Theory]
    [InlineData("MSFS 2024", @"C:\Users\a\AppData\Local\Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState")]
    [InlineData("MSFS 2020", @"C:\Users\a\AppData\Roaming\Microsoft Flight Simulator")]
    [InlineData(null, @"C:\Users\a\AppData\Roaming\Microsoft Flight Simulator")]
    public void ThePlanFolderFollowsTheEditionThePanelNames(string? product, string expected)
    {
        var existing = new[] { null, @"C:\Users\a\AppData\Roaming\Microsoft Flight Simulator",
            @"C:\Users\a\AppData\Local\Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState" };
        Assert.Equal(expected, PlanExport.PickFolder(product, existing));
    }
}
