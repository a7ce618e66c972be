using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.Ui;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace InstrumentStudio.Tests;

/// <summary>The Flight Plans tab's ForeFlight import and folders (34, 35), the aviation data wizard against
/// the store stand-in (37) and a purchase's "Check now" from the library menu (44), as --studio opens them.</summary>
[Collection("process-wide")]
public class PlansAndDataTabTests : IClassFixture<StoreStandIn>
{
    readonly StoreStandIn _store;
    public PlansAndDataTabTests(StoreStandIn store) => _store = store;

    /// <summary>A --studio window with its settings, per-user data and the store pointed at temp folders
    /// and the stand-in; closed and put back on dispose.</summary>
    sealed class Studio : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly MainWindow Window;
        readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string? _base = Environment.GetEnvironmentVariable("VELTEVIK_DATA_BASE");

        public Studio(string store, Func<TempFolder, JsonObject>? settings = null, Action<TempFolder>? before = null)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp.Path, "data"));
            Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", store);
            VeltevikSettings.FileOverride = Temp.Write("settings.json", (settings?.Invoke(Temp) ?? new JsonObject()).ToJsonString());
            before?.Invoke(Temp);
            Window = new MainWindow();
            Window.ShowInstrumentTab();
            Window.Show();
        }

        public bool Until(Func<bool> done, int ms = 10000) => Pump(done, ms);

        public Window Owned(string title) => Ui.Owned(Window, title);

        public void Dispose()
        {
            foreach (var w in Window.OwnedWindows.ToList()) w.Close();
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            VeltevikSettings.FileOverride = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
            Environment.SetEnvironmentVariable("VELTEVIK_DATA_BASE", _base);
            Temp.Dispose();
        }
    }

    static Button ButtonIn(Visual where, string content) =>
        where.GetVisualDescendants().OfType<Button>().First(b => b.IsVisible && Equals(b.Content, content));

    static string Texts(Visual where) => string.Join("\n", where.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    // Jobs 34/35: a .fpl landing in the watched folder is imported by the window into the chosen RXP, X-Plane
    // and MSFS folders; the MSFS folder's Default clears the choice, and the next plan writes no .pln.
    [AvaloniaFact]
    public void A_watched_plan_is_written_to_the_chosen_folders_and_a_cleared_folder_gets_no_copy()
    {
        using var s = new Studio(_store.Url, t => new JsonObject
        {
            ["gnsFplFolder"] = Directory.CreateDirectory(Path.Combine(t.Path, "gns")).FullName,
            ["xplaneRoot"] = Directory.CreateDirectory(Path.Combine(t.Path, "xp", "Output")).Parent!.FullName,
            ["msfsPlanFolder"] = Directory.CreateDirectory(Path.Combine(t.Path, "msfs")).FullName,
            ["foreflightWatchFolder"] = Directory.CreateDirectory(Path.Combine(t.Path, "watch")).FullName,
        });
        string In(params string[] parts) => Path.Combine([s.Temp.Path, .. parts]);
        void Drop(string name) => File.Move(s.Temp.Write(name, AviationTests.Fpl), In("watch", name));

        Drop("KSEA-KPDX.fpl");
        Assert.True(s.Until(() => File.Exists(In("msfs", "KSEA-KPDX.pln"))), s.Window.FindControl<TextBlock>("StatusText")!.Text);
        Assert.True(File.Exists(In("gns", "KSEA-KPDX.fpl")));
        Assert.True(File.Exists(In("xp", "Output", "FMS plans", "KSEA-KPDX.fms")));
        Assert.StartsWith("ForeFlight plan KSEA-KPDX.fpl loaded.", s.Window.FindControl<TextBlock>("StatusText")!.Text);

        var msfsRow = (Panel)s.Window.FindControl<SelectableTextBlock>("MsfsPathText")!.Parent!;
        Click(msfsRow.Children.OfType<Button>().Single(b => Equals(b.Content, "Default")));
        Assert.Null(VeltevikSettings.GetString("msfsPlanFolder"));
        Assert.Equal("Not set", s.Window.FindControl<SelectableTextBlock>("MsfsPathText")!.Text);

        Drop("Second.fpl");
        Assert.True(s.Until(() => File.Exists(In("xp", "Output", "FMS plans", "Second.fms"))));
        Assert.Equal(["KSEA-KPDX.pln"], Directory.GetFiles(In("msfs")).Select(Path.GetFileName));
    }

    // The wizard from the Licenses menu asks the store for a sign-in code; the store stand-in answers
    // unpaid, the wizard says so and download stays locked.
    [AvaloniaFact]
    public void The_data_wizard_shows_the_stores_refusal_and_keeps_download_locked()
    {
        using var s = new Studio(_store.Url);
        Click(s.Window.FindControl<MenuItem>("DataWizardItem")!);
        var wizard = s.Owned("Set up aviation data");

        Click(ButtonIn(wizard, "I already bought it – Next"));
        Click(ButtonIn(wizard, "Next: get code from email"));
        wizard.GetVisualDescendants().OfType<TextBox>().First(b => b.IsVisible && b.Watermark is "Email you bought data with").Text = "pilot@example.com";
        Click(ButtonIn(wizard, "Email me a code"));

        Assert.True(s.Until(() => Texts(wizard).Contains("No data subscription for this account.")), Texts(wizard));
        Assert.Null(ParentSeat.Load());
        Assert.False(DataWizard.DownloadUnlocked());
    }

    // "Check now" in the library menu's purchase window asks the licence server again even when the
    // weekly check ran yesterday; the server does not know the purchase and the licence stays.
    [AvaloniaFact]
    public void Check_now_asks_the_store_again_and_keeps_a_purchase_it_does_not_know()
    {
        string sisx = "", licence = "", state = "", packageId = "";
        var yesterday = DateTimeOffset.UtcNow.AddDays(-1);
        // The purchase is on this computer, and the weekly check ran yesterday, before the window opens.
        using var s = new Studio(_store.Url, before: temp =>
        {
            var key = RandomNumberGenerator.GetBytes(32);
            sisx = Path.Combine(temp.Path, "gauge.sisx");
            SealedPackage.Seal(TempFolder.Instrument(temp, "gauge", "needle = 7\n"), sisx, _ => key);
            var h = SealedPackage.Read(sisx).Header;
            packageId = h.packageId;
            var gen = new Ed25519KeyPairGenerator();
            gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var signer = ((Ed25519PrivateKeyParameters)gen.GenerateKeyPair().Private).GetEncoded();
            licence = Path.Combine(Directory.CreateDirectory(SealedLicense.LicensesFolder).FullName, "gauge.sislic");
            SealedLicense.Save(SealedLicense.Issue(signer, "buyer@example.com", h.instrument, h.packageId, key, [MachineId.Current()]), licence);
            state = LicenseCheck.StatePath(SealedLicense.DataRoot);
            File.WriteAllText(state, $$"""[{ "packageId": "{{h.packageId}}", "licenseId": "{{SealedLicense.Load(licence).record.licenseId}}", "lastAttemptUtc": "{{yesterday:O}}", "result": "unreachable" }]""");
        });

        s.Window.ShowPanelsTab();
        var picker = s.Window.Panels.FindControl<InstrumentPicker>("Picker")!;
        s.Window.Panels.ReloadLibraries();   // the library list a purchase is right-clicked in
        Assert.True(s.Until(() => TopLevel.GetTopLevel(s.Window.Panels) == s.Window));
        var menu = picker.ItemMenu!(new CatalogItem { Name = "Gauge", LocalPath = sisx });
        Click(menu.Items.OfType<MenuItem>().Single(i => i.Name == "PurchaseItem"));
        var dialog = s.Owned("Purchase on this computer");
        Click(ButtonIn(dialog, "Check now"));

        Assert.True(s.Until(() => LicenseCheck.Get(state, packageId)?.lastAttemptUtc > yesterday.AddMinutes(1)
            && !Texts(dialog).Contains("Checking...")), Texts(dialog));
        Assert.Contains("still on this computer", Texts(dialog));
        Assert.True(File.Exists(licence));
    }
}
