using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Samples;

namespace InstrumentStudio.Tests;

public class PanelTests
{
    static PanelDocument Panel(string name, string sim = "xpl", string aircraft = "*/Cessna 172*/*.acf") => new()
    {
        Name = name,
        Description = "Six pack",
        Match = [new PanelMatch { Sim = sim, Aircraft = [aircraft] }],
        Instruments = [new PanelInstrument { PackagePath = "/lib/asi", X = 10, Y = 20, Width = 300, Properties = { ["units"] = "kt" } }],
    };

    // New, Save, Open, then Save As to another file (PanelsView.SaveAsync).
    [Fact]
    public void APanelSavesOpensAndSavesAsACopyWithItsOwnIdentity()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "six.sispanel");
        var doc = Panel("Six");
        PanelDocumentIO.Save(path, doc);

        Assert.True(PanelDocumentIO.IsPanelFile(path));
        var opened = PanelDocumentIO.Load(path);
        Assert.Equal((doc.Uuid, "Six", "xpl"), (opened.Uuid, opened.Name, opened.Match![0].Sim));
        var inst = Assert.Single(opened.Instruments);
        Assert.Equal(("/lib/asi", 10.0, 300.0, "kt"), (inst.PackagePath, inst.X, inst.Width, inst.Properties["units"]));

        PanelDocumentIO.MarkAsCopy(opened);
        PanelDocumentIO.Save(Path.Combine(temp.Path, "copy.sispanel"), opened);
        var copy = PanelDocumentIO.Load(Path.Combine(temp.Path, "copy.sispanel"));
        Assert.Equal(doc.Uuid, copy.CopiedFrom);
        Assert.NotEqual(doc.Uuid, copy.Uuid);
        Assert.Equal(doc.Uuid, PanelDocumentIO.Load(path).Uuid);
    }

    [Fact]
    public void APanelWithoutAUuidKeepsAStableOneAndForeignFilesAreNotPanels()
    {
        using var temp = new TempFolder();
        var bare = temp.Write("old.sispanel", """{"name":"Old","instruments":[]}""");
        Assert.True(PanelDocumentIO.IsPanelFile(bare));
        var id = PanelDocumentIO.Load(bare).Uuid;
        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id, PanelDocumentIO.Load(bare).Uuid);

        Assert.False(PanelDocumentIO.IsPanelFile(temp.Write("other.sispanel", """{"format":"something/1","name":"x","instruments":[]}""")));
        Assert.False(PanelDocumentIO.IsPanelFile(temp.Write("broken.sispanel", "{not json")));
        Assert.False(PanelDocumentIO.IsPanelFile(temp.Write("six.json", """{"name":"x","instruments":[]}""")));
    }

    // The panel library lists the panels folder and filters by text, sim and aircraft.
    [Fact]
    public void PanelLibraryListsReadablePanelsAndFiltersBySimAndAircraft()
    {
        using var temp = new TempFolder();
        PanelDocumentIO.Save(Path.Combine(temp.Path, "c172.sispanel"), Panel("C172 panel"));
        PanelDocumentIO.Save(Path.Combine(temp.Path, "tbm.sispanel"),
            Panel("TBM panel", "fs2024", "Aircraft/TBrM TBM 930/SimObjects/Airplanes/TBrM_TBM_930/aircraft.cfg"));
        temp.Write("broken.sispanel", "{");

        var entries = PanelCatalog.List(temp.Path);
        Assert.Equal(["C172 panel", "TBM panel"], entries.Select(e => e.Name));
        Assert.Equal(["Any", "X-Plane", "MSFS 2024"], PanelCatalog.SimChoices(entries));

        Assert.Equal(["TBM panel"], PanelCatalog.Filter(entries, "", "MSFS 2024", "").Select(e => e.Name));
        Assert.Equal(["TBM panel"], PanelCatalog.Filter(entries, "", "MSFS", "tbm_930").Select(e => e.Name));
        Assert.Equal(["C172 panel"], PanelCatalog.Filter(entries, " c172 ", null, "").Select(e => e.Name));
        Assert.Empty(PanelCatalog.Filter(entries, "", "X-Plane", "TBM"));
        Assert.Equal(["X-Plane · */Cessna 172*/*.acf (Cessna 172)"], entries[0].UsedOn);
    }

    // "Find panels on this computer", then import one into the panels folder.
    [Fact]
    public void FindingPanelsSkipsInstrumentAndHiddenFoldersAndImportKeepsBothNames()
    {
        using var temp = new TempFolder();
        var panels = Path.Combine(temp.Path, "Panels");
        Directory.CreateDirectory(panels);
        var inLibrary = Panel("Known");
        PanelDocumentIO.Save(Path.Combine(panels, "Known.sispanel"), inLibrary);

        Directory.CreateDirectory(Path.Combine(temp.Path, "docs", "deep"));
        var loose = Path.Combine(temp.Path, "docs", "deep", "Loose.sispanel");
        PanelDocumentIO.Save(loose, Panel("Loose"));
        temp.Write("docs/deep/Loose.thumb.png", "png");
        var twin = Path.Combine(temp.Path, "docs", "Known copy.sispanel");
        File.Copy(Path.Combine(panels, "Known.sispanel"), twin);
        TempFolder.Instrument(temp, "docs/gauge", "");
        PanelDocumentIO.Save(Path.Combine(temp.Path, "docs", "gauge", "inside.sispanel"), Panel("Inside"));
        Directory.CreateDirectory(Path.Combine(temp.Path, "docs", ".cache"));
        PanelDocumentIO.Save(Path.Combine(temp.Path, "docs", ".cache", "hidden.sispanel"), Panel("Hidden"));

        var found = PanelFinder.Search([temp.Path], panels);
        Assert.Equal([("Loose", false), ("Known", true)], found.Select(f => (f.Name, f.InPanelsFolder)));

        var imported = PanelFinder.Import(loose, panels, move: false);
        Assert.Equal(Path.Combine(panels, "Loose.sispanel"), imported);
        Assert.True(File.Exists(PanelCatalog.ThumbnailFor(imported)));
        Assert.True(File.Exists(loose));
        Assert.Equal(Path.Combine(panels, "Loose (2).sispanel"), PanelFinder.Import(loose, panels, move: true));
        Assert.False(File.Exists(loose));
    }

    static SampleInstaller Installer(TempFolder temp) => new()
    {
        SamplesRoot = Path.Combine(temp.Path, "samples"),
        InstrumentsDir = Path.Combine(temp.Path, "user", "Instruments"),
        PanelsDir = Path.Combine(temp.Path, "user", "Panels"),
        RecordPath = Path.Combine(temp.Path, "local", "samples-installed.json"),
        BackupRoot = Path.Combine(temp.Path, "local", "backups"),
    };

    static void ShipSamples(TempFolder temp, string version)
    {
        temp.Write("samples/instruments/asi/info.xml",
            $"<instrument><uuid>aaaaaaaa-0000-4000-8000-000000000001</uuid><type>ASI</type><version>{version}</version></instrument>");
        temp.Write("samples/instruments/asi/logic.lua", "-- asi " + version + "\n");
        temp.Write("samples/panels/six.sispanel",
            """{"format":"veltevik-panel/1","uuid":"bbbbbbbb-0000-4000-8000-000000000002","version":1,"name":"Six","instruments":[{"packagePath":"samples/instruments/asi"}]}""");
    }

    // First run installs the shipped samples into the user's folders.
    [Fact]
    public void SamplesInstallIntoTheUsersFoldersWithPanelsPointingAtTheInstalledInstruments()
    {
        using var temp = new TempFolder();
        ShipSamples(temp, "1");
        var installer = Installer(temp);

        var plan = installer.Plan();
        Assert.Equal(2, plan.Missing.Count);
        var added = installer.InstallMissing(plan);
        Assert.Equal([Path.Combine(installer.InstrumentsDir, "asi"), Path.Combine(installer.PanelsDir, "six.sispanel")], added);

        var panel = PanelDocumentIO.Load(Path.Combine(installer.PanelsDir, "six.sispanel"));
        Assert.Equal(Path.Combine(installer.InstrumentsDir, "asi"), panel.Instruments[0].PackagePath);

        var again = installer.Plan();
        Assert.Empty(again.Missing);
        Assert.Empty(again.Changed);
        Assert.Equal(2, again.Unchanged.Count);
    }

    // "Samples differ": an edited copy is never overwritten without a backup and a choice.
    [Fact]
    public void ANewerShippedSampleOverAnEditedCopyIsAConflictAndReplaceBacksUpFirst()
    {
        using var temp = new TempFolder();
        ShipSamples(temp, "1");
        var installer = Installer(temp);
        installer.InstallMissing(installer.Plan());
        var installed = Path.Combine(installer.InstrumentsDir, "asi");
        File.WriteAllText(Path.Combine(installed, "logic.lua"), "-- mine\n");

        ShipSamples(temp, "2");
        var plan = installer.Plan();
        var change = Assert.Single(plan.Changed);
        Assert.True(change.Edited);
        Assert.Empty(installer.InstallMissing(plan));
        Assert.Equal("-- mine\n", File.ReadAllText(Path.Combine(installed, "logic.lua")));

        var keep = installer.Apply(change, SampleChoice.KeepBoth)!;
        Assert.Equal(Path.Combine(installer.InstrumentsDir, "asi (2)"), keep);
        Assert.NotEqual("aaaaaaaa-0000-4000-8000-000000000001", SampleInstaller.Tag(File.ReadAllText(Path.Combine(keep, "info.xml")), "uuid"));
        Assert.Empty(installer.Plan().Changed);   // keep both also says "not now" for the original

        Assert.Equal(installed, installer.Apply(change, SampleChoice.Replace));
        Assert.Equal("-- asi 2\n", File.ReadAllText(Path.Combine(installed, "logic.lua")));
        var backup = Assert.Single(Directory.GetDirectories(Directory.GetDirectories(installer.BackupRoot)[0]));
        Assert.Equal("-- mine\n", File.ReadAllText(Path.Combine(backup, "logic.lua")));
    }
}
