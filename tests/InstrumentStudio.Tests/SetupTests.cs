using InstrumentStudio.Core;
using InstrumentStudio.Core.Setup;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class SetupTests
{
    const string Gauge = "6f1c2d3e-0000-4000-8000-000000000005";

    const string List = """
        {"format":1,"listVersion":"2024-05","instrument":"6f1c2d3e-0000-4000-8000-000000000005","title":"GNS",
         "simulators":[{"id":"xp12","name":"X-Plane 12","aircraft":[
           {"id":"c172","name":"Cessna 172","source":"tested","variants":["C172 G1000"],
            "properties":[{"name":"com_ref","value":"sim/cockpit/radios/com1"},{"name":"units","value":"TODO"}],
            "choices":[{"id":"gps","prompt":"Which GPS?","options":[
              {"id":"one","label":"GPS 1","properties":[{"name":"gps_unit","value":"1"}]},
              {"id":"two","label":"GPS 2","properties":[{"name":"gps_unit","value":"2"}]}]}]}]}]}
        """;

    static void Answer(ISetupFlow flow, string? pick = null, string? text = null)
    {
        if (pick != null) flow.Select(pick);
        if (text != null) flow.SetText(text);
        Assert.True(flow.TryNext(out var problem), problem);
    }

    // SetupUi.ShowWizard walks the published list; MainWindow writes the values to the folder.
    [Fact]
    public void SetupWalksSimulatorAircraftAndChoiceAndWritesTheReadyValuesBesideTheOthers()
    {
        using var temp = new TempFolder();
        SetupListSource.CacheRootOverride = Path.Combine(temp.Path, "cache");
        try
        {
            temp.Write("cache/" + Gauge + ".json", List);
            var folder = TempFolder.Instrument(temp, "gauge", "");
            SetupListSource.WriteProps(folder, Gauge, new Dictionary<string, string> { ["brightness"] = "50", ["COM_REF"] = "old" });

            var wizard = new SetupWizard(SetupListSource.Local(Gauge.ToUpperInvariant())!, "GNS", [new InstrumentSetting("com_ref", "")]);
            Answer(wizard, "xp12");
            Assert.Equal(["C172 G1000", "I'll set it up myself"], wizard.Screen.Options.Select(o => o.Label));
            Answer(wizard, "c172::C172 G1000");
            Assert.False(wizard.TryNext(out var problem));               // the GPS choice is unanswered
            Assert.Equal("Choose one to continue.", problem);
            Answer(wizard, "two");
            Answer(wizard, SetupWizard.ShareNo);
            Assert.Contains("units: not ready yet, so it will not be changed.", wizard.Screen.Lines);
            Answer(wizard);

            Assert.Equal(SetupOutcome.Finished, wizard.Outcome);
            Assert.Null(wizard.Submission);
            SetupListSource.WriteProps(folder, Gauge, wizard.ValuesToWrite);
            var props = SetupListSource.ReadProps(folder, Gauge);
            Assert.Equal(3, props.Count);
            Assert.Equal(("50", "sim/cockpit/radios/com1", "2"), (props["brightness"], props["com_ref"], props["gps_unit"]));
            Assert.DoesNotContain("COM_REF", File.ReadAllText(Path.Combine(folder, ".veltevik-props.json")));
        }
        finally { SetupListSource.CacheRootOverride = null; }
    }

    [Fact]
    public void SettingUpByHandChangesNothingAndSharingSendsTheVariantForReview()
    {
        var list = SetupText.TryParse(List, out var parsed, out _) ? parsed : throw new InvalidDataException();

        var manual = new SetupWizard(list, "GNS", [new InstrumentSetting("com_ref", "Which radio")]);
        Answer(manual, "xp12");
        Answer(manual, SetupWizard.ManualId);
        Assert.Equal("com_ref", manual.Screen.Heading);
        Answer(manual);
        Answer(manual);
        Assert.Equal(SetupOutcome.Declined, manual.Outcome);
        Assert.Empty(manual.ValuesToWrite);

        var share = new SetupWizard(list, "GNS", []);
        Answer(share, "xp12");
        Answer(share, "c172::C172 G1000");
        Answer(share, "one");
        Answer(share, SetupWizard.ShareYes);
        Assert.Equal("C172 G1000", share.Screen.Text);
        Answer(share);
        Answer(share, SetupWizard.MadeNo);
        share.SetText("not-an-email");
        Assert.False(share.TryNext(out _));
        Answer(share, text: "pilot@example.com");
        Answer(share);
        var sent = share.Submission!;
        Assert.Equal((Gauge, "X-Plane 12", "C172 G1000", "pilot@example.com"), (sent.Instrument, sent.Simulator, sent.Aircraft, sent.ContactEmail));
        Assert.Equal(["com_ref", "gps_unit"], sent.Properties.Select(p => p.Name).Order());
        Assert.Null(sent.DeveloperName);
    }

    [Fact]
    public void AFetchedListIsTakenOnlyBeforeTheWalkStartsAndOnlyForTheSameInstrument()
    {
        Assert.True(SetupText.TryParse(List, out var list, out _));
        Assert.True(SetupText.TryParse(List.Replace(Gauge, "00000000-0000-4000-8000-000000000000"), out var other, out _));

        var empty = new SetupWizard(null!, "GNS", []);
        Assert.Equal(SetupScreenKind.Empty, empty.Screen.Kind);
        Assert.True(empty.TryAdopt(list));
        Assert.Equal(SetupScreenKind.Pick, empty.Screen.Kind);

        var wizard = new SetupWizard(list, "GNS", []);
        Assert.False(wizard.TryAdopt(other));
        wizard.Select("xp12");
        Assert.False(wizard.TryAdopt(list));

        Assert.False(SetupText.TryParse(List.Replace("\"tested\"", "\"rumour\""), out _, out var error));
        Assert.Equal("source is \"tested\" or \"community\".", error);
    }

    // "Share a setup" (SetupUi.ShowShare): the values at work go for review, nothing is written.
    [Fact]
    public void SharingASetupNeedsRealValuesAndSendsThemWithTheTypedAircraft()
    {
        var nothing = new SetupShareWizard(Gauge, "GNS", new Dictionary<string, string> { ["units"] = "TODO" });
        Assert.Equal(SetupScreenKind.Empty, nothing.Screen.Kind);
        Assert.False(nothing.TryNext(out _));

        var share = new SetupShareWizard(Gauge, "GNS", new Dictionary<string, string> { ["com_ref"] = "com1", ["units"] = "TODO" }, "X-Plane 12");
        Answer(share);
        Assert.False(share.TryNext(out var problem));
        Assert.Equal("Type the aircraft name to continue.", problem);
        Answer(share, text: "Baron 58");
        Answer(share, "made-yes");
        Answer(share, text: "Acme Aero");
        Answer(share);
        Answer(share);

        Assert.Equal(SetupOutcome.Finished, share.Outcome);
        var sent = share.Submission!;
        Assert.Equal(("X-Plane 12", "Baron 58", "Acme Aero", true), (sent.Simulator, sent.Aircraft, sent.DeveloperName, sent.MadeThisAircraft));
        Assert.Equal([new SetupPair("com_ref", "com1")], sent.Properties);
        Assert.Empty(share.ValuesToWrite);
    }
}
