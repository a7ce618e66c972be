using InstrumentStudio.Core;

namespace InstrumentStudio.Tests;

public class PackageTests
{
    [Fact]
    public void PackClosedSealsTheLogicAndTheLoaderOpensItAgain()
    {
        using var temp = new TempFolder();
        const string logic = "needle = 42\n";
        var folder = TempFolder.Instrument(temp, "closed", logic);

        var sisx = ClosedPacker.Pack(folder, Path.Combine(temp.Path, "closed.sisx"));

        using (var zip = System.IO.Compression.ZipFile.OpenRead(sisx))
        {
            Assert.Null(zip.GetEntry("logic.lua"));
            Assert.NotNull(zip.GetEntry("payload.bin"));
        }
        var root = PackageLoader.Open(sisx);
        try
        {
            Assert.Equal(logic, File.ReadAllText(Path.Combine(root, "logic.lua")));
            Assert.Equal("closed", PackageLoader.ReadInfo(root).Type);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PackClosedRefusesAFolderWithoutLogic()
    {
        using var temp = new TempFolder();
        temp.Write("empty/info.xml", "<instrument><name>empty</name></instrument>");

        Assert.Throws<FileNotFoundException>(() => ClosedPacker.Pack(Path.Combine(temp.Path, "empty")));
    }
}
