using System.IO.Compression;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Samples;
using InstrumentStudio.Ui;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class LibraryTests
{
    const string OldId = "11111111-1111-4111-8111-111111111111";
    const string NewId = "22222222-2222-4222-8222-222222222222";

    static List<string> Names(IEnumerable<CatalogItem> items) => items.Select(i => i.Name).ToList();

    // The list MainWindow.FillLibrary shows, through the filter the picker fills in.
    [Fact]
    public void LibraryFiltersByNameAuthorPriceAndSourceAndTucksAwaySupersededRows()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var old = new CatalogItem { Name = "Altimeter", Author = "Ann", Uuid = OldId, SupersededBy = NewId, LocalPath = "/lib/alt" };
            var newer = new CatalogItem { Name = "Altimeter II", Author = "Ann", Uuid = NewId, LocalPath = "/lib/alt2.sisx", Premium = true };
            var asi = new CatalogItem { Name = "Airspeed", Author = "Bob", LocalPath = "/lib/asi.siff" };
            var soon = new CatalogItem { Name = "Attitude", Author = "Bob", ComingSoon = true };
            var items = new List<CatalogItem> { old, newer, asi, soon };

            var filter = new CatalogFilter { NameFragment = "ALTI" };
            Assert.Equal(["Altimeter II"], Names(CatalogQuery.Apply(items, filter)));

            filter.ShowSuperseded = true;
            Assert.Equal(["Altimeter", "Altimeter II"], Names(CatalogQuery.Apply(items, filter)));
            Assert.Same(newer, old.SupersededTarget);
            Assert.Contains("Altimeter II", old.SupersededTip);

            Assert.Equal(["Airspeed"], Names(CatalogQuery.Apply(items, new CatalogFilter { Source = CatalogSource.Packed })));
            Assert.Equal(["Airspeed"], Names(CatalogQuery.Apply(items, new CatalogFilter { Author = "bo", Band = PriceBand.Free })));
            Assert.Equal(["Altimeter II"], Names(CatalogQuery.Apply(items, new CatalogFilter { Band = PriceBand.Premium })));
            Assert.Equal(["Ann", "Bob"], CatalogQuery.Authors(items));
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    // The item menu's "Hide from the list": the row leaves, the file stays, and it comes back.
    [Fact]
    public void HidingARowKeepsItOutOfTheListUntilShownAgain()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var byUuid = new CatalogItem { Name = "Compass", Uuid = OldId, LocalPath = "/lib/compass" };
            var byPath = new CatalogItem { Name = "Clock", LocalPath = "/lib/clock" };
            var items = new List<CatalogItem> { byUuid, byPath };

            LibraryHide.Hide(byUuid);
            LibraryHide.Hide(byPath);
            Assert.Empty(CatalogQuery.Apply(items, new CatalogFilter()));
            Assert.Contains("uuid:" + OldId, File.ReadAllText(VeltevikSettings.FilePath));

            LibraryHide.ShowHidden = true;
            try { Assert.Equal(2, CatalogQuery.Apply(items, new CatalogFilter()).Count()); }
            finally { LibraryHide.ShowHidden = false; }

            LibraryHide.Show(byPath);
            Assert.Equal(["Clock"], Names(CatalogQuery.Apply(items, new CatalogFilter())));
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    // The Instrument tab's list and the Panels tab's list each call ThumbRenderer.Attach when their scan ends.
    [Fact]
    public void BothLibraryListsGetTheRenderedThumbnailOfAPackageWithoutAPicture()
    {
        using var temp = new TempFolder();
        LocalCache.RootOverride = Path.Combine(temp.Path, "cache");
        try
        {
            var package = TempFolder.Instrument(temp, "square", "x = 1\n");
            var instrumentList = new List<CatalogItem> { new() { Name = "Square", LocalPath = package } };
            var panelList = new List<CatalogItem> { new() { Name = "Square", LocalPath = package } };
            using var got = new CountdownEvent(2);
            ThumbRenderer.Attach(instrumentList, (item, png) => { item.PreviewPath = png; got.Signal(); });
            ThumbRenderer.Attach(panelList, (item, png) => { item.PreviewPath = png; got.Signal(); });

            Assert.True(got.Wait(TimeSpan.FromSeconds(30)));
            Assert.All(instrumentList.Concat(panelList), i => Assert.True(File.Exists(i.PreviewPath)));
        }
        finally { LocalCache.RootOverride = null; }
    }

    // New instrument as MainWindow.OnNewInstrument makes it; its own logic runs cleanly.
    [Fact]
    public void NewInstrumentFromTheTemplateLoadsAndRunsWithItsOwnResources()
    {
        using var temp = new TempFolder();
        var folder = InstrumentTemplate.Create(temp.Path, new NewInstrumentSpec("Fuel \"Flow\"", "Ann", 300, 200, "C172"));

        var info = PackageLoader.ReadInfo(PackageLoader.Open(folder));
        Assert.Equal(Path.GetFileName(folder), info.Uuid);
        Assert.Equal(("Fuel \"Flow\"", "C172", 300, 200), (info.Type, info.Aircraft, info.PrefWidth, info.PrefHeight));

        using var host = new LuaInstrumentHost(info, new SimBus());
        host.Load();
        Assert.DoesNotContain(host.Log, l => l.Contains("Image"));   // its background.png is found
        Assert.True(File.Exists(Path.Combine(folder, "preview.png")));
    }

    [Fact]
    public void NewInstrumentRefusesABlankNameAndClampsItsSize()
    {
        using var temp = new TempFolder();
        Assert.Throws<ArgumentException>(() => InstrumentTemplate.Create(temp.Path, new NewInstrumentSpec("  ")));
        Assert.Empty(Directory.GetDirectories(temp.Path));

        var tiny = PackageLoader.ReadInfo(InstrumentTemplate.Create(temp.Path, new NewInstrumentSpec("Dot", Width: 2, Height: 99999)));
        Assert.Equal((16, 8192), (tiny.PrefWidth, tiny.PrefHeight));
    }

    // Without a saving tier: the new instrument is a draft until "Save to library".
    [Fact]
    public void ADraftKeepsItsUuidWhenSavedToTheLibraryAndLeavesTheScratchFolder()
    {
        using var temp = new TempFolder();
        var before = DraftInstruments.BaseRoot;
        DraftInstruments.BaseRoot = Path.Combine(temp.Path, "drafts");
        try
        {
            var draft = InstrumentTemplate.Create(DraftInstruments.EnsureSessionRoot(), new NewInstrumentSpec("Draft"));
            Assert.True(DraftInstruments.IsDraft(draft));
            var library = Path.Combine(temp.Path, "library");

            var saved = DraftInstruments.SaveToLibrary(draft, library);
            Assert.Equal(Path.GetFileName(draft), Path.GetFileName(saved));
            Assert.Equal(Path.GetFileName(draft), PackageLoader.ReadInfo(saved).Uuid);
            Assert.False(Directory.Exists(draft));
            Assert.False(DraftInstruments.IsDraft(saved));

            // The same uuid already in the library: the second copy gets its own.
            var again = InstrumentTemplate.Create(DraftInstruments.EnsureSessionRoot(), new NewInstrumentSpec("Draft"));
            Directory.Move(again, Path.Combine(DraftInstruments.SessionRoot, Path.GetFileName(saved)));
            var second = DraftInstruments.SaveToLibrary(Path.Combine(DraftInstruments.SessionRoot, Path.GetFileName(saved)), library);
            Assert.NotEqual(saved, second);
            Assert.Equal(Path.GetFileName(second), PackageLoader.ReadInfo(second).Uuid);
        }
        finally { DraftInstruments.BaseRoot = before; }
    }

    [Fact]
    public void StartupSweepRemovesOnlyDraftsOfProcessesThatAreGone()
    {
        using var temp = new TempFolder();
        var before = DraftInstruments.BaseRoot;
        DraftInstruments.BaseRoot = temp.Path;
        try
        {
            Directory.CreateDirectory(DraftInstruments.SessionRoot);
            Directory.CreateDirectory(Path.Combine(temp.Path, "111"));
            Directory.CreateDirectory(Path.Combine(temp.Path, "222"));
            Directory.CreateDirectory(Path.Combine(temp.Path, "junk"));

            Assert.Equal(2, DraftInstruments.SweepStale(pid => pid == 222));
            Assert.Equal(
                new[] { "222", Environment.ProcessId.ToString() }.Order(),
                Directory.GetDirectories(temp.Path).Select(Path.GetFileName).Order());
        }
        finally { DraftInstruments.BaseRoot = before; }
    }

    static string Zip(TempFolder temp, string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(temp.Path, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return path;
    }

    static string Info(string uuid, string type) =>
        $"<instrument><uuid>{uuid}</uuid><type>{type}</type><version>2</version></instrument>";

    // Opening a .siff from elsewhere places it in the install folder, then it opens and runs.
    [Fact]
    public void OpeningAPackedInstrumentPlacesItInTheLibraryAndOpensItsNestedRoot()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(Path.Combine(temp.Path, "downloads"));
        var package = Zip(temp, "downloads/vsi.siff",
            ("vsi/info.xml", Info(OldId, "VSI")), ("vsi/logic.lua", "opened = true\n"));
        var install = Path.Combine(temp.Path, "Instruments");
        var roots = new List<string> { Path.Combine(temp.Path, "other-root") };

        var placed = PackageLibrary.Place(package, roots, install);
        Assert.True(placed.AddedRoot);
        Assert.Equal(Path.Combine(install, "vsi.siff"), placed.Path);
        Assert.Contains(Path.GetFullPath(install), roots);
        Assert.True(File.Exists(package));

        try
        {
            var root = PackageLoader.Open(placed.Path);
            Assert.Equal("vsi", Path.GetFileName(root));
            var info = PackageLoader.ReadInfo(root);
            Assert.Equal(("VSI", OldId), (info.Type, info.Uuid));
            using var host = new LuaInstrumentHost(info, new SimBus());
            host.Load();
            Assert.True(host.Script.Globals.Get("opened").Boolean);
        }
        finally { Directory.Delete(LocalCache.UnpackFolder(placed.Path), true); }
    }

    [Fact]
    public void PlacingAPackageNeverOverwritesAndNeverCopiesWhatIsAlreadyWatched()
    {
        using var temp = new TempFolder();
        var install = Path.Combine(temp.Path, "Instruments");
        var roots = new List<string> { install };
        var first = Zip(temp, "a.zip", ("info.xml", Info(OldId, "A")));
        Directory.CreateDirectory(Path.Combine(temp.Path, "b"));
        var sameName = Zip(temp, "b/a.zip", ("info.xml", Info(NewId, "B")));

        var one = PackageLibrary.Place(first, roots, install);
        Assert.False(one.AddedRoot);
        Assert.Equal(one.Path, PackageLibrary.Place(first, roots, install).Path);        // same bytes: no second copy
        Assert.Equal(Path.Combine(install, "a (2).zip"), PackageLibrary.Place(sameName, roots, install).Path);
        Assert.Equal(one.Path, PackageLibrary.Place(one.Path, roots, install).Path);    // inside a root: untouched
        Assert.Equal(2, Directory.GetFiles(install).Length);

        Assert.Throws<FileNotFoundException>(() => PackageLoader.Open(Path.Combine(temp.Path, "notes.txt")));
    }

    // Save As copies the loaded folder to a new folder with a new uuid; the source stays.
    [Fact]
    public void SaveAsMakesADistinctCopyWithANewUuidAndLeavesTheSourceAlone()
    {
        using var temp = new TempFolder();
        var source = TempFolder.Instrument(temp, "gauge", "x = 1\n");
        temp.Write("gauge/resources/face.png", "png");
        temp.Write("gauge/.veltevik-props.json", "{\"a\":\"1\"}");
        temp.Write("gauge/.git/HEAD", "ref");
        var originalInfo = File.ReadAllText(Path.Combine(source, "info.xml"));
        var library = Path.Combine(temp.Path, "library");

        Assert.True(InstrumentSaveAs.CanSaveAs(source));
        var copy = InstrumentSaveAs.Copy(source, library, null);

        var uuid = PackageLoader.ReadInfo(copy).Uuid;
        Assert.Equal(Path.GetFileName(copy), uuid);
        Assert.NotEqual(PackageLoader.ReadInfo(source).Uuid, uuid);
        Assert.True(File.Exists(Path.Combine(copy, "resources", "face.png")));
        Assert.False(File.Exists(Path.Combine(copy, ".veltevik-props.json")));
        Assert.False(Directory.Exists(Path.Combine(copy, ".git")));
        Assert.Equal(originalInfo, File.ReadAllText(Path.Combine(source, "info.xml")));
    }

    [Fact]
    public void SaveAsRefusesASealedPackageAndATargetInsideTheSource()
    {
        using var temp = new TempFolder();
        var source = TempFolder.Instrument(temp, "gauge", "x = 1\n");

        Assert.False(InstrumentSaveAs.CanSaveAs(Path.Combine(temp.Path, "pack.SISX")));
        Assert.Throws<InvalidOperationException>(() => InstrumentSaveAs.Copy(source, Path.Combine(source, "copies")));
        Assert.False(Directory.Exists(Path.Combine(source, "copies")));

        File.WriteAllText(Path.Combine(source, "info.xml"), "<instrument><name>gauge</name></instrument>");
        var copy = InstrumentSaveAs.Copy(source, Path.Combine(temp.Path, "lib"), NewId.ToUpperInvariant());
        Assert.Equal(NewId, PackageLoader.ReadInfo(copy).Uuid);
    }

    // Unpack a packed instrument into the library as MainWindow's Unpack does.
    [Fact]
    public void UnpackInstallsThePackageRootAndKeepBothStampsANewUuid()
    {
        using var temp = new TempFolder();
        var zip = Zip(temp, "Turn Coordinator.siff",
            ("pkg/tc/info.xml", Info(OldId, "TC")), ("pkg/tc/logic.lua", "tc = 1\n"), ("pkg/tc/resources/a.png", "png"));
        var library = Path.Combine(temp.Path, "library");

        Assert.True(InstrumentUnpacker.CanUnpack(zip));
        var plan = InstrumentUnpacker.Inspect(zip, library, []);
        var dest = InstrumentUnpacker.Unpack(plan, keepBoth: false);
        Assert.Equal(Path.Combine(library, "Turn Coordinator"), dest);
        Assert.True(File.Exists(Path.Combine(dest, "resources", "a.png")));
        Assert.Equal(OldId, PackageLoader.ReadInfo(dest).Uuid);

        var again = InstrumentUnpacker.Inspect(zip, library, [OldId]);
        Assert.True(again.FolderTaken && again.UuidTaken);
        Assert.Throws<InvalidOperationException>(() => InstrumentUnpacker.Unpack(again, keepBoth: false));
        var both = InstrumentUnpacker.Unpack(again, keepBoth: true, () => NewId);
        Assert.Equal(Path.Combine(library, "Turn Coordinator (2)"), both);
        Assert.Equal(NewId, PackageLoader.ReadInfo(both).Uuid);
        Assert.Equal("TC", PackageLoader.ReadInfo(both).Type);
    }

    [Fact]
    public void UnpackRefusesSealedAndEscapingPackagesAndLeavesNothingBehind()
    {
        using var temp = new TempFolder();
        var library = Directory.CreateDirectory(Path.Combine(temp.Path, "library")).FullName;
        Assert.Throws<InvalidDataException>(() => InstrumentUnpacker.Inspect(Path.Combine(temp.Path, "x.sisx"), library, []));

        var evil = Zip(temp, "evil.zip", ("info.xml", Info(OldId, "E")), ("logic.lua", ""), ("../escaped.txt", "boo"));
        var plan = InstrumentUnpacker.Inspect(evil, library, []);
        Assert.Throws<InvalidDataException>(() => InstrumentUnpacker.Unpack(plan, false));
        Assert.False(File.Exists(Path.Combine(temp.Path, "escaped.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(library));

        var noLogic = Zip(temp, "nologic.zip", ("info.xml", Info(NewId, "N")));
        Assert.Throws<InvalidDataException>(() => InstrumentUnpacker.Unpack(InstrumentUnpacker.Inspect(noLogic, library, []), false));
        Assert.Empty(Directory.GetFileSystemEntries(library));
    }

    // The first-run screen's choice becomes the library's install folder and is shown once.
    [Fact]
    public void FirstRunRecordsTheChosenFolderInTheSharedLibraryAndIsNotShownAgain()
    {
        using var temp = new TempFolder();
        SharedLibrary.SharedPathOverride = Path.Combine(temp.Path, "cfg", "library-folders.json");
        SharedLibrary.StudioSettingsOverride = Path.Combine(temp.Path, "cfg", "none.json");
        SharedLibrary.PanelLibraryOverride = Path.Combine(temp.Path, "cfg", "none2.json");
        FirstRun.RecordPathOverride = Path.Combine(temp.Path, "local", "first-run.json");
        try
        {
            string? NoEnv(string _) => null;
            Assert.True(FirstRun.ShouldShow(NoEnv));
            SharedLibrary.Save(new SharedLibrary.Data { Folders = [Path.Combine(temp.Path, "old")] });

            var chosen = Path.Combine(temp.Path, "My Instruments");
            FirstRun.Complete(chosen, installSamples: false);

            Assert.False(FirstRun.ShouldShow(NoEnv));
            Assert.True(FirstRun.ShouldShow(v => v == FirstRun.ForceVariable ? "1" : null));
            Assert.True(Directory.Exists(chosen));
            var library = SharedLibrary.Load();
            Assert.Equal(chosen, library.InstallFolder);
            Assert.Equal([chosen, Path.Combine(temp.Path, "old")], library.Folders);
            Assert.False(FirstRun.SamplesEnabled());
            Assert.True(FirstRun.PremiumEnabled());
        }
        finally
        {
            SharedLibrary.SharedPathOverride = SharedLibrary.StudioSettingsOverride = SharedLibrary.PanelLibraryOverride = null;
            FirstRun.RecordPathOverride = null;
        }
    }
}
