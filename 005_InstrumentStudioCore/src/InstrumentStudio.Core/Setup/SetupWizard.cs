/*
 * Drives a step-by-step setup as a list of frames that is rebuilt from the current selections on
 * every call, so picking a different simulator or aircraft reshapes every later step. The caller
 * reads Screen, feeds answers through Select and SetText, and moves with TryNext, Back or Cancel.
 * Every one of these except SetText raises Changed when it acts. TryNext at the summary frame
 * fixes Outcome, and after that every state-changing call returns without effect. ValuesToWrite
 * and Submission are derived from the selections only once Outcome is Finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Setup;

/// <summary>
/// The whole walk through a setup: which simulator, which aircraft, what to set,
/// and whether to send the setup for review. Every step can be bypassed with
/// "I'll set it myself", which explains each setting instead.
///
/// It never reads or writes the instrument itself. <see cref="Outcome"/> says
/// whether to apply <see cref="ValuesToWrite"/>, and <see cref="Submission"/>
/// holds what to send for review, if anything.
///
/// Every selection is keyed by its identifier rather than a position read from
/// the file. <see cref="TryAdopt"/> takes a freshly read setup only while this
/// session has not begun, and only for the same instrument.
/// </summary>
public sealed class SetupWizard : ISetupFlow
{
    /// <summary>
    /// Identifier for "I'll set it myself". Internal, participates in no
    /// uniqueness rule, and is never the key of a property.
    /// </summary>
    public const string ManualId = "*myself";

    /// <summary>Identifiers of the yes or no answers. Internal, never a key.</summary>
    public const string ShareNo = "no";
    public const string ShareYes = "yes";
    public const string MadeNo = "made-no";
    public const string MadeYes = "made-yes";

    private readonly string _instrumentName;
    private readonly IReadOnlyList<InstrumentSetting> _settings;
    /// <summary>
    /// When true, Frames() adds no ShareAsk frame, and because _share is set only by Select at that
    /// frame, the steps for sending never appear.
    /// </summary>
    private readonly bool _skipShare;

    /// <summary>The setup being walked, replaced only while this session has not
    /// begun (<see cref="TryAdopt"/>).</summary>
    private SetupList _list;

    /// <summary>Index into the frames built from the current selections.</summary>
    private int _index;

    /// <summary>The selections, keyed by identifier, never by position in the
    /// file.</summary>
    private string _simId;
    /// <summary>
    /// Holds ManualId, an aircraft id, or an aircraft id and a variant joined by "::" as
    /// AircraftScreen builds them; null until picked.
    /// </summary>
    private string _aircraftPick;
    /// <summary>
    /// Maps each choice id of the selected aircraft to the picked option id, compared
    /// case-insensitively; cleared whenever the simulator or aircraft changes.
    /// </summary>
    private readonly Dictionary<string, string> _choicePicks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds ShareNo, ShareYes or null; Frames() adds the steps for sending only for ShareYes.
    /// </summary>
    private string _share;
    /// <summary>
    /// The aircraft name to send, which TryNext prefills from AircraftLabel when the operator says
    /// yes to sending and it is still blank.
    /// </summary>
    private string _shareAircraft = "";
    /// <summary>
    /// Holds MadeNo, MadeYes or null; only MadeYes adds the Developer step and puts a developer
    /// name in the submission.
    /// </summary>
    private string _made;
    private string _developer = "";
    /// <summary>
    /// Optional, and only sent when SetupText.IsEmail accepts its trimmed form.
    /// </summary>
    private string _email = "";

    public SetupWizard(
        SetupList list,
        string instrumentName,
        IReadOnlyList<InstrumentSetting> settings,
        bool madeByCydeMex = false)
    {
        // A null list is kept; Frames() then yields the single None frame until TryAdopt supplies
        // a list.
        _list = list;
        _instrumentName = string.IsNullOrWhiteSpace(instrumentName) ? "this instrument" : instrumentName.Trim();
        _settings = settings ?? Array.Empty<InstrumentSetting>();
        _skipShare = madeByCydeMex;
    }

    public event Action? Changed;

    /// <summary>What, if anything, the caller should do with this session.</summary>
    public SetupOutcome Outcome { get; private set; }

    /// <summary>The form to send, only when the session finished, the operator
    /// chose to send it and there are values to write, otherwise null.</summary>
    public SetupSubmission? Submission { get; private set; }

    /// <summary>The selected values that are ready to apply, else empty.</summary>
    public IReadOnlyDictionary<string, string> ValuesToWrite
    {
        get
        {
            // The manual path never writes values, and an aircraft pick that no longer resolves
            // under the current simulator yields nothing.
            if (Outcome != SetupOutcome.Finished || _aircraftPick == ManualId) return new Dictionary<string, string>();
            var aircraft = SelectedAircraft();
            if (aircraft == null) return new Dictionary<string, string>();

            // A fresh dictionary is built on every read; with case-insensitive keys, a later
            // change whose name differs only in case overwrites an earlier one.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in SetupText.Changes(aircraft, _choicePicks, _settings))
            {
                // Changes that are not ready are left out here, though SummaryScreen still lists
                // them.
                if (item.Ready) result[item.Name] = item.Value;
            }
            return result;
        }
    }

    /// <summary>Adopt a freshly read setup, only while this session has not
    /// begun and only for the same instrument.</summary>
    public bool TryAdopt(SetupList list)
    {
        // Not begun means no outcome yet, still on the first frame and no simulator chosen; once a
        // simulator is picked, a newly read setup is refused.
        if (Outcome != SetupOutcome.Unanswered || _index > 0
            || !string.IsNullOrEmpty(_simId)) return false;
        // Only a setup for the instrument this session was opened for.
        if (_list is not null && !string.Equals(_list.Instrument, list.Instrument,
            StringComparison.OrdinalIgnoreCase)) return false;

        // No selections exist yet, so nothing keyed by the old list needs clearing; frames are
        // rebuilt from the new list on the next call.
        _list = list;
        Changed?.Invoke();
        return true;
    }

    /// <summary>The question being asked now.</summary>
    public SetupScreen Screen
    {
        get
        {
            // The frames are rebuilt on every read, so the screen follows the latest selections.
            var frames = Frames();
            // If the frame list has become shorter than the current index, the index is reset to
            // the first frame, so this getter can change _index.
            if (_index < 0 || _index >= frames.Count) _index = 0;
            var frame = frames[_index];
            // IsLast is true only on a Summary frame at the end, e.g. at index 5 of the six frames
            // Sim, Aircraft, Choice, Choice, ShareAsk, Summary.
            var lastFrame = _index == frames.Count - 1 && frame.Step == Step.Summary;
            // Build supplies the content, and the copy below adds navigation: both Back and Next
            // are off on the None frame, and Back is also off on the first frame.
            var built = Build(frame);
            var shown = new SetupScreen
            {
                Kind = built.Kind,
                Heading = built.Heading,
                Body = built.Body,
                Options = built.Options,
                SelectedId = built.SelectedId,
                ShowText = built.ShowText,
                Text = built.Text,
                TextWatermark = built.TextWatermark,
                Lines = built.Lines,
                IsLast = lastFrame,
                CanBack = _index > 0 && frame.Step != Step.None,
                CanNext = frame.Step != Step.None,
            };
            return shown;
        }
    }

    /// <summary>Move forward. False with a reason if the answer is not complete.</summary>
    public bool TryNext(out string? problem)
    {
        problem = null;
        // After finishing or cancelling, TryNext does nothing and reports no problem.
        if (Outcome != SetupOutcome.Unanswered) return false;

        var frames = Frames();
        if (_index >= frames.Count) return false;
        var frame = frames[_index];

        switch (frame.Step)
        {
            case Step.None:
                problem = "There is nothing to set up.";
                return false;

            case Step.Sim:
            case Step.Aircraft:
            case Step.Choice:
            case Step.ShareAsk:
            case Step.Maker:
                // Each pick step needs an answer recorded for it, read through SelectedId for the
                // current frame.
                if (string.IsNullOrEmpty(SelectedId(frame)))
                {
                    problem = "Choose one to continue.";
                    return false;
                }
                // Saying yes to sending prefills the name, e.g. a pick of "x::Floats" gives
                // "Floats" and a plain aircraft id gives that aircraft's name; a name already
                // typed is kept.
                if (frame.Step == Step.ShareAsk && _share == ShareYes && string.IsNullOrWhiteSpace(_shareAircraft))
                    _shareAircraft = AircraftLabel();
                break;

            case Step.ShareName:
                if (string.IsNullOrWhiteSpace(_shareAircraft))
                {
                    problem = "Type the aircraft name to continue.";
                    return false;
                }
                // The 120-character limit is checked on the trimmed name, which is the form
                // BuildSubmission sends.
                if (_shareAircraft.Trim().Length > 120)
                {
                    problem = "That name is too long.";
                    return false;
                }
                break;

            case Step.Developer:
                if (string.IsNullOrWhiteSpace(_developer))
                {
                    problem = "Type your name or your company to continue.";
                    return false;
                }
                if (_developer.Trim().Length > 120)
                {
                    problem = "That name is too long.";
                    return false;
                }
                break;

            case Step.Email:
                var email = _email.Trim();
                // An empty email passes because the field is optional, but anything typed must
                // pass SetupText.IsEmail.
                if (email.Length > 0 && !SetupText.IsEmail(email))
                {
                    problem = "That email does not look complete.";
                    return false;
                }
                break;

            case Step.Summary:
                // Finishing does not advance _index; it sets the outcome, Declined for the manual
                // path, and that locks every later call.
                Outcome = _aircraftPick == ManualId
                    ? SetupOutcome.Declined
                    : SetupOutcome.Finished;
                // A submission is built only when at least one value is ready; otherwise
                // Submission stays null even though the operator chose to send.
                if (Outcome == SetupOutcome.Finished && _share == ShareYes && ValuesToWrite.Count > 0)
                    Submission = BuildSubmission();
                Changed?.Invoke();
                return true;
        }

        // Steps that depend on the answer just given were already added by Frames() when it was
        // selected, so the index lands on them.
        _index++;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Go back one step, where there is one.</summary>
    public void Back()
    {
        // Going back keeps every selection, so moving forward again shows the earlier answers
        // still selected.
        if (Outcome != SetupOutcome.Unanswered || _index <= 0) return;
        _index--;
        Changed?.Invoke();
    }

    /// <summary>Stop without changing anything.</summary>
    public void Cancel()
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        // Cancelling discards any submission, and ValuesToWrite stays empty because it needs
        // Finished.
        Outcome = SetupOutcome.Cancelled;
        Submission = null;
        Changed?.Invoke();
    }

    /// <summary>Choose an answer.</summary>
    public void Select(string id)
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        // The answer applies to whatever step the current frame is; on a Help, Summary or text
        // frame it changes nothing but still raises Changed.
        var frame = Frames()[_index];

        switch (frame.Step)
        {
            case Step.Sim:
                // A new simulator invalidates the aircraft, its choices and the share answer,
                // which drops the later frames; the typed name, maker answer and contact details
                // are kept.
                _simId = id; _aircraftPick = null; _choicePicks.Clear(); _share = null;
                break;
            case Step.Aircraft:
                // A new aircraft clears its choice picks, the share answer and the share name, so
                // TryNext prefills the name again from the new aircraft.
                _aircraftPick = id; _choicePicks.Clear(); _share = null; _shareAircraft = "";
                break;
            case Step.Choice:
                var aircraft = SelectedAircraft();
                // Ignored when the aircraft no longer resolves or the frame's index is past its
                // choices.
                if (aircraft == null || frame.Arg >= aircraft.Choices.Count) return;
                // Stored under the choice id rather than its position, so the pick follows the
                // choice even if the frame order changes.
                _choicePicks[aircraft.Choices[frame.Arg].Id] = id;
                break;
            case Step.ShareAsk:
                _share = id;
                break;
            case Step.Maker:
                _made = id;
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>The typing for a name, an email, or your own name.</summary>
    public void SetText(string text)
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        // Typing only reaches the three text steps and is dropped on any other frame; null becomes
        // an empty string, and no Changed event is raised.
        switch (Frames()[_index].Step)
        {
            case Step.ShareName: _shareAircraft = text ?? ""; break;
            case Step.Developer: _developer = text ?? ""; break;
            case Step.Email: _email = text ?? ""; break;
        }
    }

    // ---------------------------------------------------------------------
    // Building the steps

    private List<Frame> Frames()
    {
        var frames = new List<Frame>();
        // With no list or no simulators the walk is the single None frame, which TryNext refuses
        // to leave.
        if (_list == null || _list.Simulators.Count == 0)
        {
            frames.Add(new Frame(Step.None));
            return frames;
        }
        // The steps follow the current selections, each resolved by its id.
        frames.Add(new Frame(Step.Sim));
        frames.Add(new Frame(Step.Aircraft));
        // Until an aircraft is picked, the walk ends at the Aircraft frame, giving exactly two
        // frames.
        if (string.IsNullOrEmpty(_aircraftPick)) return frames;

        if (_aircraftPick == ManualId)
        {
            // The manual path explains each setting instead of changing it.
            var manual = SetupText.HelpPages(_list, _settings);
            // One Help frame per page, with Arg as the page's index; HelpScreen reads the page
            // back by that index.
            for (var i = 0; i < manual.Count; i++) frames.Add(new Frame(Step.Help, i));
            frames.Add(new Frame(Step.Summary));
            return frames;
        }

        var aircraft = SelectedAircraft();
        // An aircraft pick that does not resolve under the current simulator stops the walk at the
        // Aircraft frame.
        if (aircraft == null) return frames;
        // One frame per choice of the aircraft, with Arg as the choice index.
        for (var i = 0; i < aircraft.Choices.Count; i++) frames.Add(new Frame(Step.Choice, i));

        if (!_skipShare)
        {
            frames.Add(new Frame(Step.ShareAsk));
        }

        // A yes adds ShareName, Maker, an optional Developer and Email before Summary, e.g. two
        // choices and a yes from someone who made the aircraft give ten frames.
        if (_share == ShareYes)
        {
            frames.Add(new Frame(Step.ShareName));
            frames.Add(new Frame(Step.Maker));
            if (_made == MadeYes) frames.Add(new Frame(Step.Developer));
            frames.Add(new Frame(Step.Email));
        }

        frames.Add(new Frame(Step.Summary));
        return frames;
    }

    private SetupScreen Build(Frame frame)
    {
        switch (frame.Step)
        {
            case Step.None:
                return new SetupScreen { Kind = SetupScreenKind.Empty, CanNext = false, Heading = "No published setup", Body = "This instrument does not have published setups yet. You can set the values by hand." };

            case Step.Sim:
                return new SetupScreen
                {
                    Kind = SetupScreenKind.Pick,
                    SelectedId = _simId,
                    Heading = "Which simulator are you using?",
                    Body = $"CydeMex Studio uses this to connect {_instrumentName} to your aircraft.",
                    Options = _list!.Simulators.Select(s => new SetupPick(s.Id, s.Name, null)).ToList(),
                };

            case Step.Aircraft:
                return AircraftScreen();

            case Step.Choice:
                return ChoiceScreen(frame.Arg);

            case Step.ShareAsk:
                return new SetupScreen
                {
                    Kind = SetupScreenKind.Pick,
                    SelectedId = _share,
                    Heading = "Send this setup for review?",
                    Body = "CydeMex Studio can send these settings, the aircraft name, and the simulator. Nothing is listed for other people until CydeMex approves it.",
                    Options = new[] { new SetupPick(ShareNo, "Not now", null), new SetupPick(ShareYes, "Yes, send it for review", null) },
                };

            case Step.ShareName:
                return new SetupScreen { Kind = SetupScreenKind.Text, ShowText = true, Text = _shareAircraft, TextWatermark = "Aircraft name", Heading = "What should we call this aircraft?", Body = "This is the name sent for review. The settings saved on this computer stay the ones you picked." };

            case Step.Maker:
                return MakerScreen();

            case Step.Developer:
                return new SetupScreen { Kind = SetupScreenKind.Text, ShowText = true, Text = _developer, TextWatermark = "Name or company", Heading = "Your name or your company", Body = "This is shown when the setup is reviewed." };

            case Step.Email:
                return new SetupScreen { Kind = SetupScreenKind.Text, ShowText = true, Text = _email, TextWatermark = "Email (optional)", Heading = "How can we reach you?", Body = "An email is optional. CydeMex Studio uses it only to ask about this setup." };

            case Step.Help:
                return HelpScreen(frame.Arg);

            // Summary and any step not named above produce the summary screen.
            default:
                return SummaryScreen();
        }
    }

    private SetupScreen AircraftScreen()
    {
        var simulator = Simulator();
        var options = new List<SetupPick>();
        if (simulator != null)
        {
            foreach (var aircraft in simulator.Aircraft)
            {
                // Every option for one aircraft carries the same detail text, taken from its
                // source.
                var detail = SetupSources.Label(aircraft.Source);
                // An aircraft with variants is offered once per variant, with the id
                // "aircraftId::variant" and the variant as its label, and never as the bare
                // aircraft.
                if (aircraft.Variants.Count == 0) options.Add(new SetupPick(aircraft.Id, aircraft.Name, detail));
                else foreach (var variant in aircraft.Variants)
                    options.Add(new SetupPick(aircraft.Id + "::" + variant, variant, detail));
            }
        }
        // The manual option is always last, even when no simulator resolves and the list is
        // otherwise empty.
        options.Add(new SetupPick(ManualId, "I'll set it up myself", "Leaves every setting as it is, and explains each one."));

        return new SetupScreen
        {
            Kind = SetupScreenKind.Pick,
            SelectedId = _aircraftPick,
            Options = options,
            Heading = "Which aircraft are you flying?",
            Body = "Pick the aircraft this instrument should follow. Choose I'll set it up myself if yours is not listed.",
        };
    }

    private SetupScreen ChoiceScreen(int arg)
    {
        // Relies on the aircraft resolving, which holds whenever Frames() has produced this Choice
        // frame.
        var choice = SelectedAircraft()!.Choices[arg];
        var selected = _choicePicks.TryGetValue(choice.Id, out var p) ? p : null;
        return new SetupScreen
        {
            Kind = SetupScreenKind.Pick,
            SelectedId = selected,
            Heading = choice.Prompt,
            Body = "Pick one.",
            Options = choice.Options.Select(o => new SetupPick(o.Id, o.Label, null)).ToList(),
        };
    }

    private SetupScreen MakerScreen()
    {
        return new SetupScreen
        {
            Kind = SetupScreenKind.Pick,
            SelectedId = _made,
            Heading = "Did you make this aircraft?",
            Body = "Say yes if you built the aircraft, or if you work for the company that did. Otherwise choose no.",
            Options = new[] { new SetupPick(MadeNo, "No", null), new SetupPick(MadeYes, "Yes, I made this aircraft", null) },
        };
    }

    private SetupScreen HelpScreen(int arg)
    {
        // The same ordered list Frames() built this screen from.
        var page = SetupText.HelpPages(_list!, _settings)[arg];
        return new SetupScreen { Kind = SetupScreenKind.Empty, Heading = page.Name, Body = SetupText.HelpBody(page) };
    }

    private SetupScreen SummaryScreen()
    {
        var lines = new List<string>();
        // The manual path lists no changes and only says that nothing will be written.
        if (_aircraftPick == ManualId)
        {
            lines.Add("Nothing will change.");
            lines.Add("Set each value by hand. You can change them whenever you like.");
        }
        else
        {
            var aircraft = SelectedAircraft();
            // A null from SetupText.Shown adds no line.
            var note = SetupText.Shown(aircraft?.Note);
            if (note != null) lines.Add(note);

            var summaryNote = SetupText.Shown(aircraft?.SummaryNote);
            if (summaryNote != null) lines.Add(summaryNote);

            var changes = aircraft == null
                ? Array.Empty<SetupChange>()
                : SetupText.Changes(aircraft, _choicePicks, _settings);

            // The headline depends on whether any change is ready, while every change is still
            // listed below and marked when it is not ready.
            if (!changes.Any(c => c.Ready)) lines.Add("Nothing will change. The settings for this aircraft are not ready yet.");
            else lines.Add("These settings will change. You can change them by hand afterward.");

            foreach (var change in changes)
            {
                if (!change.Ready) lines.Add(change.Name + ": not ready yet, so it will not be changed.");
                else lines.Add(change.Name + ": " + change.Value);

                // The publisher's words after the value.
                if (!string.IsNullOrEmpty(change.SummaryNote)) lines.Add(change.SummaryNote);
            }

            // Matches TryNext, where a submission is built only when some change is ready.
            if (_share == ShareYes && changes.Any(c => c.Ready))
                lines.Add("A copy will be sent for review. Other people will not see it until CydeMex approves it.");
            else if (_share == ShareYes)
                lines.Add("Nothing is ready to send for review.");
        }

        return new SetupScreen
        {
            Kind = SetupScreenKind.Summary,
            Lines = lines,
            Heading = "Review and finish",
            Body = "Finish saves what is listed here. Cancel leaves everything as it is.",
        };
    }

    // ---------------------------------------------------------------------
    // Lookups

    private enum Step
    {
        None,
        Sim,
        Aircraft,
        Choice,
        ShareAsk,
        ShareName,
        Maker,
        Developer,
        Email,
        Help,
        Summary,
    }

    /// <summary>
    /// A step plus its argument: the choice index for Choice, the page index for Help, otherwise
    /// zero.
    /// </summary>
    private readonly record struct Frame(Step Step, int Arg = 0);

    /// <summary>
    /// The recorded answer for a pick frame, or null for text, help, summary and None frames.
    /// </summary>
    private string? SelectedId(Frame frame) => frame.Step switch
    {
        Step.Sim => _simId,
        Step.Aircraft => _aircraftPick,
        Step.Choice => _choicePicks.TryGetValue(SelectedAircraft()!.Choices[frame.Arg].Id, out var p) ? p : null,
        Step.ShareAsk => _share,
        Step.Maker => _made,
        _ => null,
    };

    private SetupSimulator? Simulator()
    {
        if (_list == null || string.IsNullOrEmpty(_simId)) return null;
        // Simulator ids match case-insensitively, and the first match wins.
        foreach (var s in _list.Simulators)
            if (s.Id.Equals(_simId, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    private SetupAircraft? SelectedAircraft()
    {
        // Resolution goes through the current simulator, so after _simId changes an old aircraft
        // pick resolves to null.
        if (_aircraftPick is null || _aircraftPick == ManualId) return null;
        var aircraftId = _aircraftPick;
        // A variant pick such as "id::Floats" is looked up by the part before the first "::".
        var split = aircraftId.IndexOf("::", StringComparison.Ordinal);
        if (split >= 0) aircraftId = aircraftId[..split];
        var sim = Simulator();
        if (sim == null) return null;
        foreach (var a in sim.Aircraft)
            if (a.Id.Equals(aircraftId, StringComparison.OrdinalIgnoreCase)) return a;
        return null;
    }

    /// <summary>The aircraft name as shown, which for a variant is the variant.</summary>
    private string AircraftLabel()
    {
        if (_aircraftPick != null)
        {
            var split = _aircraftPick.IndexOf("::", StringComparison.Ordinal);
            // For a variant pick the label is everything after the first "::", e.g. "id::Floats"
            // gives "Floats".
            if (split >= 0) return _aircraftPick[(split + 2)..];
        }
        // Otherwise the label is the aircraft's name, or empty when the aircraft does not resolve.
        return SelectedAircraft()?.Name ?? "";
    }

    private SetupSubmission BuildSubmission()
    {
        var properties = new List<SetupPair>();
        // The properties are exactly the ready values from ValuesToWrite.
        foreach (var (name, value) in ValuesToWrite) properties.Add(new SetupPair(name, value));

        // The developer name is sent only for someone who made the aircraft, and the email only
        // when it passes IsEmail; otherwise each is null.
        var madeThis = _made == MadeYes;
        return new SetupSubmission
        {
            Instrument = _list?.Instrument ?? "",
            InstrumentName = _instrumentName,
            Simulator = Simulator()?.Name ?? "",
            Aircraft = _shareAircraft.Trim(),
            Properties = properties,
            MadeThisAircraft = madeThis,
            DeveloperName = madeThis ? _developer.Trim() : null,
            ContactEmail = SetupText.IsEmail(_email.Trim()) ? _email.Trim() : null,
        };
    }
}
