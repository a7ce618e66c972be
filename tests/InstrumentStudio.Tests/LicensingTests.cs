using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Publishing;
using InstrumentStudio.Core.Sealing;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace InstrumentStudio.Tests;

/// <summary>The store stand-in (stubs/store/store.py) on a free loopback port, for one test class.</summary>
public sealed class StoreStandIn : IDisposable
{
    readonly Process _process;
    public string Url { get; }

    public StoreStandIn()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "InstrumentStudio.sln"))) dir = Path.GetDirectoryName(dir)!;
        int port = StandIn.FreePort();
        _process = Process.Start(new ProcessStartInfo("python3", $"stubs/store/store.py --port {port}")
        { WorkingDirectory = dir, RedirectStandardError = true, UseShellExecute = false })!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        Url = $"http://127.0.0.1:{port}/";
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

public class LicensingTests : IClassFixture<StoreStandIn>
{
    const string Machine = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string OtherMachine = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
    readonly StoreStandIn _store;

    public LicensingTests(StoreStandIn store)
    {
        _store = store;
        Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", store.Url);
    }

    string LicenseServer => _store.Url + "license/v1/";
    static string Closed => $"http://127.0.0.1:{StandIn.FreePort()}/";

    static (byte[] Private, byte[] Public) TestRoot()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return (((Ed25519PrivateKeyParameters)pair.Private).GetEncoded(), ((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    /// <summary>A sealed pack and its content key.</summary>
    static (string Sisx, SealedPackage.HeaderData Header, byte[] Key) Sealed(TempFolder temp, string logic = "needle = 7\n")
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var folder = TempFolder.Instrument(temp, "gauge", logic);
        var sisx = Path.Combine(temp.Path, "gauge.sisx");
        SealedPackage.Seal(folder, sisx, _ => key);
        return (sisx, SealedPackage.Read(sisx).Header, key);
    }

    static string Licence(TempFolder temp, string name, byte[] signer, SealedPackage.HeaderData h, byte[] key, string machine)
    {
        var path = Path.Combine(temp.Path, name);
        SealedLicense.Save(SealedLicense.Issue(signer, "buyer@example.com", h.instrument, h.packageId, key, [machine]), path);
        return path;
    }

    static bool Empty(string folder) => !Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any();

    // --activate. The store stand-in answers unpaid; nothing lands in the licences folder.
    [Fact]
    public async Task ActivateIsRefusedByTheStoreAndSavesNothing()
    {
        using var temp = new TempFolder();
        var (sisx, _, _) = Sealed(temp);
        var licences = Path.Combine(temp.Path, "licenses");

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => StoreActivation.ActivateAsync(
            sisx, "pilot@example.com", "app-password", _store.Url + "wp-json/veltevik-store/v1/activate",
            machine: Machine, licensesFolder: licences));
        var offline = await Assert.ThrowsAsync<IOException>(() => StoreActivation.ActivateAsync(
            sisx, "pilot@example.com", "app-password", Closed, machine: Machine, licensesFolder: licences));
        await Assert.ThrowsAsync<ArgumentException>(() => StoreActivation.ActivateAsync(
            sisx, "pilot@example.com", " ", _store.Url, machine: Machine, licensesFolder: licences));

        Assert.StartsWith("Store said (402): No purchase of", refused.Message);
        Assert.StartsWith("Could not reach the store", offline.Message);
        Assert.True(Empty(licences));
    }

    // Activate a sealed pack with an order code; the licence server refuses, the pack stays shut.
    [Fact]
    public async Task AnOrderCodeTheServerRefusesLeavesThePackLocked()
    {
        using var temp = new TempFolder();
        var (sisx, _, _) = Sealed(temp);
        var licences = Path.Combine(temp.Path, "licenses");

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => LicenseServiceClient.ActivateAsync(
            sisx, "ORDER-1234", LicenseServer, machine: Machine, licensesFolder: licences));

        Assert.Contains("refuses to activate", e.Message);
        Assert.Equal(403, LicenseServiceClient.ErrorInfo(e).Status);
        Assert.True(Empty(licences));
        Assert.Throws<InvalidDataException>(() => SealedOpen.Decrypt(sisx, null, Machine, storeFolder: licences));
    }
    // A forged, unsigned or other computer's .sislic is refused and not kept.
    [Fact]
    public void AForgedUnsignedOrForeignLicenceFileIsRefused()
    {
        using var temp = new TempFolder();
        var (_, h, key) = Sealed(temp);
        var root = TestRoot();
        var store = Path.Combine(temp.Path, "licenses");
        var forged = Licence(temp, "forged.sislic", TestRoot().Private, h, key, Machine);
        var unsigned = Licence(temp, "unsigned.sislic", root.Private, h, key, Machine);
        var file = SealedLicense.Load(unsigned);
        file.signature = "";
        SealedLicense.Save(file, unsigned);
        var foreign = Licence(temp, "foreign.sislic", root.Private, h, key, OtherMachine);

        var byForger = PackLicenseInstall.Install(forged, Machine, root.Public, store);
        var notSigned = PackLicenseInstall.Install(unsigned, Machine, root.Public, store);
        var otherPc = PackLicenseInstall.Install(foreign, Machine, root.Public, store);
        // Without a root given, the Studio's own trust root judges: a test signer is a forger to it.
        var byTrustRoot = PackLicenseInstall.Install(Licence(temp, "test.sislic", root.Private, h, key, Machine), Machine, null, store);

        Assert.False(byForger.Installed);
        Assert.Contains("signature check", byForger.Message);
        Assert.False(notSigned.Installed);
        Assert.False(PackLicenseInstall.IsSealedLicense(unsigned));
        Assert.False(otherPc.Installed);
        Assert.Contains("another computer", otherPc.Message);
        Assert.False(byTrustRoot.Installed);
        Assert.True(Empty(store));
    }

    // The weekly purchase check against the licence server, which does not know the purchase.
    [Fact]
    public async Task TheWeeklyCheckKeepsALicenceTheStoreDoesNotKnowAndWaitsAWeek()
    {
        using var temp = new TempFolder();
        var (_, h, key) = Sealed(temp);
        var licences = Path.Combine(temp.Path, "licenses");
        Directory.CreateDirectory(licences);
        var licence = Licence(temp, "licenses/" + h.packageId + ".sislic", TestRoot().Private, h, key, Machine);
        var state = LicenseCheck.StatePath(temp.Path);
        var now = DateTimeOffset.UtcNow;

        var first = await LicenseCheck.RunAsync(licences, state, Machine, LicenseServer, now: now);
        var dayLater = await LicenseCheck.RunAsync(licences, state, Machine, LicenseServer, now: now.AddDays(1));
        var checkNow = await LicenseCheck.RunAsync(licences, state, Machine, Closed, now: now.AddDays(2), force: true);

        Assert.Equal([(h.packageId, LicenseCheck.Answer.Unknown)], first);
        Assert.Empty(dayLater);
        Assert.Equal([(h.packageId, LicenseCheck.Answer.Unreachable)], checkNow);
        Assert.True(File.Exists(licence));
        var entry = LicenseCheck.Get(state, h.packageId)!;
        Assert.Equal(now, entry.lastCheckedUtc);
        Assert.StartsWith("Couldn't reach the store; still on this computer (last successful check", LicenseCheck.StatusLine(entry));
    }

    // Removing a pack from this computer: the local licence goes only once the store frees the seat.
    [Fact]
    public async Task RemovingAPackTheStoreWillNotFreeKeepsItsLicence()
    {
        using var temp = new TempFolder();
        var (sisx, h, key) = Sealed(temp);
        var licences = Path.Combine(temp.Path, "licenses");
        Directory.CreateDirectory(licences);
        var licence = Licence(temp, "licenses/" + h.packageId + ".sislic", TestRoot().Private, h, key, Machine);

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => LicenseServiceClient.DeactivateAsync(
            sisx, "ORDER-1234", LicenseServer, machine: Machine, licensesFolder: licences));

        Assert.Contains("holds a seat", e.Message);
        Assert.True(File.Exists(licence));
    }

    // Demo Flight: a sealed pack nobody bought runs its demo on a panel for 15 minutes, then stops.
    [Fact]
    public void DemoFlightOfAnUnboughtPackEndsAfterFifteenMinutes()
    {
        using var temp = new TempFolder();
        var folder = TempFolder.Instrument(temp, "gauge", "x = 1\n");
        StoreDemoPack.WriteFullInstrumentDemo(folder);
        var sisx = Path.Combine(temp.Path, "gauge.sisx");
        var packageId = SealedPackage.Seal(folder, sisx, _ => RandomNumberGenerator.GetBytes(32));
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var doc = new InstrumentStudio.Core.Panel.PanelDocument();
        doc.Instruments.Add(new InstrumentStudio.Core.Panel.PanelInstrument { PackagePath = sisx, Width = 100, Height = 100 });
        string? ended = null;
        try
        {
            using var panel = new InstrumentStudio.Core.Panel.PanelRuntime(doc, new InstrumentStudio.Core.SimBus(), clock: () => now);
            panel.DemoFlightEnded += m => ended = m;
            int demos = panel.DemoCount;
            now = now.AddMinutes(14);
            panel.Pump();
            var afterFourteen = (panel.DemoCount, ended);
            now = now.AddMinutes(1);
            panel.Pump();

            Assert.Equal(1, demos);
            Assert.Equal((1, (string?)null), afterFourteen);
            Assert.Equal(0, panel.DemoCount);
            Assert.Equal(DemoFlightLimit.EndedNotice, ended);
        }
        finally
        {
            foreach (var d in Directory.Exists(StoreDemoPack.DemoRoot) ? Directory.GetDirectories(StoreDemoPack.DemoRoot, packageId + "-*") : [])
                Directory.Delete(d, true);
        }
    }

    // Studio tier sign-in against the store stand-in: refused, nothing kept, the tier stays Basic.
    [Fact]
    public async Task StudioSignInIsRefusedAndTheTierStaysBasic()
    {
        using var temp = new TempFolder();

        var code = await Assert.ThrowsAsync<InvalidOperationException>(() => StudioLicense.RequestCodeAsync("pilot@example.com"));
        var activate = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            StudioLicense.ActivateAsync("pilot@example.com", "12345678", temp.Path, Machine));
        var typed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            StudioLicense.ActivateAsync("pilot@example.com", "pilot@example.com", temp.Path, Machine));

        Assert.Equal("No Studio plan for this account.", code.Message);
        Assert.Equal("No Studio plan for this account.", activate.Message);
        Assert.Equal(SignInCode.Email, typed.Message);
        Assert.Null(StudioLicense.Load(temp.Path));
        var tier = StudioLicense.Current(temp.Path, Machine);
        Assert.Equal(StudioTier.Basic, tier);
        Assert.False(StudioLicense.CanSeal(tier));
        Assert.False(StudioLicense.CanSavePanel(tier));
        Assert.False(StudioLicense.CanSaveInstrument(tier));
    }

    // A tier the store kept for another computer is Basic here, and the status check forgets it
    // when the store says it is not active.
    [Fact]
    public async Task ATierKeptForAnotherComputerIsBasicHereAndForgottenWhenTheStoreDoesNotConfirmIt()
    {
        using var temp = new TempFolder();
        await StudioLicense.ActivateAsync("pilot@example.com", "12345678", temp.Path, OtherMachine,
            new Answer("""{"account": "pilot@example.com", "tier": "publisher", "receipt": "receipt-1"}"""));   // this test's own answer

        Assert.Equal(StudioTier.Basic, StudioLicense.Current(temp.Path, Machine));
        await StudioLicense.RefreshStatusAsync(temp.Path);

        Assert.Null(StudioLicense.Load(temp.Path));
    }

    // The instrument's data check against the store stand-in: nothing published, nothing installed.
    [Fact]
    public async Task TheDataCheckFindsNothingToGetAndInstallsNothing()
    {
        using var temp = new TempFolder();
        const string uuid = "fa42cea3-b9c1-41ee-8be7-69bc76a339e2"; // declares a cycle and a map

        var results = await DataUpdater.CheckAllAsync(uuid, root: temp.Path, machine: Machine,
            licensesFolder: Path.Combine(temp.Path, "licenses"));
        var offline = await DataUpdater.CheckAsync(uuid, Closed, temp.Path, Machine);

        Assert.Collection(results,
            map => Assert.Equal((DataUpdateState.Failed, "The store has no map data for this panel yet."), (map.State, map.Message)),
            cycle => Assert.Equal((DataUpdateState.UpToDate, "No navigation data published for this panel yet."), (cycle.State, cycle.Message)));
        Assert.Equal(DataUpdateState.Offline, offline.State);
        Assert.Null(DataUpdater.ActiveCycle(uuid, temp.Path));
        Assert.Empty(Directory.EnumerateFiles(temp.Path, "*", SearchOption.AllDirectories));
    }

    // The data-cycle notice against the store stand-in's published status: an installed cycle older
    // than today's shows the newer-data row, today's cycle installed says nothing.
    [Fact]
    public async Task TheDataCycleNoticeFollowsTheCycleTheStorePublishesForToday()
    {
        using var temp = new TempFolder();
        var today = DateTime.UtcNow.Date;
        temp.Write("data/nav/current.json", $$"""{ "cycle": "{{FaaCycles.Id(today.AddDays(-28))}}" }""");
        Assert.Equal(DataCycleNotice.NewerMenu(FaaCycles.Id(today)), (await DataCycleNotice.CheckAsync(_store.Url, temp.Path))?.MenuText);

        temp.Write("data/nav/current.json", $$"""{ "cycle": "{{FaaCycles.Id(today)}}" }""");
        Assert.Same(DataCycleNotice.Quiet, await DataCycleNotice.CheckAsync(_store.Url, temp.Path));
    }

    // Jobs 37/38: using the data subscription on this computer: the store answers unpaid, no seat is kept.
    [Fact]
    public async Task UsingTheDataSubscriptionIsRefusedAndNoSeatIsKept()
    {
        using var temp = new TempFolder();

        var code = await Assert.ThrowsAsync<InvalidOperationException>(() => ParentSeat.RequestCodeAsync("pilot@example.com"));
        var activate = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ParentSeat.ActivateAsync("pilot@example.com", "12345678", temp.Path, Machine));
        var free = await Assert.ThrowsAsync<InvalidOperationException>(() => ParentSeat.DeactivateAsync(temp.Path, Machine));

        Assert.Equal("No data subscription for this account.", code.Message);
        Assert.Equal("No data subscription for this account.", activate.Message);
        Assert.Equal("This computer is not a parent.", free.Message);
        Assert.Null(ParentSeat.Load(temp.Path));
        Assert.False(DataWizard.DownloadUnlocked(temp.Path));
    }

    // A computer on the LAN without a subscription shares nothing; the asking computer keeps nothing.
    [Fact]
    public async Task AComputerWithoutASubscriptionSharesNothingOnTheLan()
    {
        using var parent = new TempFolder();
        using var child = new TempFolder();
        using var host = new LanDataHost { Status = () => LanDataHost.StatusFor(parent.Path) };
        host.Start(IPAddress.Loopback);

        var status = await LanDataClient.TryStatusAsync("127.0.0.1:" + host.Port);
        var attach = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LanDataClient.AttachAsync("127.0.0.1", host.Port, child.Path, Machine));

        Assert.False(status!.Active);
        Assert.Equal("This computer is not sharing a data subscription.", attach.Message);
        Assert.Null(ChildSeat.Load(child.Path));
        Assert.False(ChildSeat.IsLive(child.Path));
    }

    /// <summary>A publisher-key file for "acme" on this test machine, signed by the test root.</summary>
    static string PublisherFile(TempFolder temp, byte[] signer, string token = "sispub_test")
    {
        var path = Path.Combine(temp.Path, "publisher-key.sislic");
        SealedLicense.Save(SealedLicense.IssuePublisherKey(signer, "pub@example.com", "acme",
            RandomNumberGenerator.GetBytes(32), [Machine], token), path);
        return path;
    }

    PublishWizard Wizard(TempFolder temp, byte[] root) => new(WizardText.Load(), new PublishState { ServiceUrl = LicenseServer })
    {
        Machine = Machine, RootPublicKey = root,
        Pending = new PendingPublish(Path.Combine(temp.Path, "pending-publish.json")),
        PacksFolder = Path.Combine(temp.Path, "packs"),
    };
    // A publisher file the trust root did not sign, an output inside the instrument, and a
    // pack of another publisher are refused.
    [Fact]
    public void PublishingRefusesAForgedPublisherFileAndBadPlaces()
    {
        using var temp = new TempFolder();
        var root = TestRoot();
        var forged = Wizard(temp, root.Public);
        forged.LoadPublisher(PublisherFile(temp, TestRoot().Private));
        var w = Wizard(temp, root.Public);
        w.LoadPublisher(PublisherFile(temp, root.Private));
        var folder = TempFolder.Instrument(temp, "gauge", "x = 1\n");
        w.LoadInstrument(folder);
        w.SetOutputPath(Path.Combine(folder, "gauge.sisx"));
        using var other = new TempFolder();
        var (othersPack, _, _) = Sealed(other);

        Assert.Null(forged.State.Publisher);
        Assert.False(forged.Validate("welcome").Ok);
        Assert.False(w.Validate("seal").Ok);
        Assert.Throws<InvalidOperationException>(() => w.Seal());
        Assert.False(File.Exists(Path.Combine(folder, "gauge.sisx")));
        Assert.NotNull(w.UsePrevious(othersPack));
        Assert.False(w.State.IsUpdate);
    }
}
