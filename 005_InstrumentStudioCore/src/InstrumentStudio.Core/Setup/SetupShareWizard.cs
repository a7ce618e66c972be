/*
 * Drives a step-by-step flow that gathers the simulator, the aircraft, whether the sender made it,
 * a developer name and an optional email for a captured setup, and on the final step builds a
 * SetupSubmission without writing anything. The step sequence is rebuilt from the current answers
 * on every call, and _index points into that live sequence. Screen renders the current step,
 * SetText and Select store input for it, and TryNext validates it and advances. Once Outcome
 * leaves Unanswered, TryNext, Back, Cancel, Select and SetText all stop changing state.
 */
namespace InstrumentStudio.Core.Setup;

/// <summary>Collects which simulator and aircraft a captured Setup is for and hands off a
/// submission for review; it never touches the instrument.
///
/// <para>If there is nothing to send, the flow says so in one screen.</para></summary>
public sealed class SetupShareWizard : ISetupFlow
{
    /// <summary>
    /// Steps in display order; Empty is used on its own when there is nothing valid to share.
    /// </summary>
    private enum Step { Empty, Sim, Aircraft, Maker, Developer, Email, Summary }

    private readonly string _instrument;
    private readonly string _instrumentName;
    private readonly IReadOnlyList<SetupPair> _properties;
    /// <summary>
    /// A position in the list returned by Steps(), not a Step value, so the same index can name a
    /// different step once the sequence changes.
    /// </summary>
    private int _index;
    private string _sim;
    private string _aircraft;
    /// <summary>
    /// Holds whatever id Select stored on the Maker step and is null until then; only "made-no" or
    /// "made-yes" gets past TryNext.
    /// </summary>
    private string? _made;
    private string _developer = "";
    private string _email = "";

    /// <summary>
    /// An empty dictionary that nothing in this class fills, because sharing writes nothing back to
    /// the instrument.
    /// </summary>
    public IReadOnlyDictionary<string, string> ValuesToWrite { get; } =
        new Dictionary<string, string>();

    public SetupShareWizard(string instrument, string instrumentName,
                            IReadOnlyDictionary<string, string> values,
                            string? simulator = null, string? aircraft = null)
    {
        // A null instrument becomes "", which fails IsUuid and so turns the whole flow into the
        // single Empty step.
        _instrument = instrument?.Trim() ?? "";
        _instrumentName = string.IsNullOrWhiteSpace(instrumentName)
            ? "this instrument" : instrumentName.Trim();
        // only real content is worth sharing: placeholder keys and values are skipped.
        var kept = new List<SetupPair>();
        // Null values, blank keys and placeholder keys or values are dropped; for example {"":
        // "x"} keeps nothing, which also leads to the Empty step.
        if (values is not null)
            foreach (var kv in values)
                if (!string.IsNullOrWhiteSpace(kv.Key) && !SetupText.IsPlaceholder(kv.Key)
                    && !SetupText.IsPlaceholder(kv.Value))
                    kept.Add(new SetupPair(kv.Key.Trim(), kv.Value ?? ""));
        _properties = kept;
        // Optional prefills, trimmed, so the Sim and Aircraft steps can open already answered.
        _sim = simulator?.Trim() ?? "";
        _aircraft = aircraft?.Trim() ?? "";
    }

    /// <summary>
    /// Raised after navigation, Select and Cancel; SetText does not raise it.
    /// </summary>
    public event Action? Changed;

    public SetupOutcome Outcome { get; private set; }

    /// <summary>The list to submit for review. Null until Finish is pressed.</summary>
    public SetupSubmission? Submission { get; private set; }

    private IReadOnlyList<Step> Steps()
    {
        // With no kept properties or an instrument that is not a uuid, the flow is just the Empty
        // screen.
        if (_properties.Count == 0 || !SetupText.IsUuid(_instrument))
            return new[] { Step.Empty };
        var steps = new List<Step> { Step.Sim, Step.Aircraft, Step.Maker };
        // Developer sits between Maker and Email only for "made-yes": "made-no" gives 5 steps
        // (Sim, Aircraft, Maker, Email, Summary), "made-yes" gives 6.
        if (_made == "made-yes") steps.Add(Step.Developer);
        steps.AddRange(new[] { Step.Email, Step.Summary });
        return steps;
    }

    public SetupScreen Screen
    {
        get
        {
            var steps = Steps();
            // Pulls _index back inside the current sequence if it has shrunk; for example with 5
            // steps an index of 5 becomes 4.
            if (_index >= steps.Count) _index = steps.Count - 1;
            Step current = steps[_index];
            var content = Build(current);
            // Copies Build's content but sets the navigation flags from the step itself, so Back
            // is off on the first step and Next is off only on Empty.
            return new SetupScreen
            {
                Kind = content.Kind, Heading = content.Heading, Body = content.Body,
                Options = content.Options, SelectedId = content.SelectedId,
                ShowText = content.ShowText, Text = content.Text,
                TextWatermark = content.TextWatermark, Lines = content.Lines,
                IsLast = current == Step.Summary,
                CanBack = _index > 0 && current != Step.Empty,
                CanNext = current != Step.Empty,
            };
        }
    }

    /// <summary>
    /// Text steps show the stored answer, so going Back displays what was typed before; the default
    /// arm covers Summary.
    /// </summary>
    private SetupScreen Build(Step step) => step switch
    {
        Step.Empty => new SetupScreen
        {
            Kind = SetupScreenKind.Empty, CanNext = false,
            Heading = "Nothing to send",
            Body = "There are no settings to send yet. Set the instrument up first, then share.",
        },
        Step.Sim => new SetupScreen
        {
            Kind = SetupScreenKind.Text, ShowText = true, Text = _sim,
            TextWatermark = "Simulator",
            Heading = "Which simulator is this for?",
            Body = "Type the simulator name, for example X-Plane 12 or Microsoft Flight Simulator.",
        },
        Step.Aircraft => new SetupScreen
        {
            Kind = SetupScreenKind.Text, ShowText = true, Text = _aircraft,
            TextWatermark = "Aircraft",
            Heading = "Which aircraft is this for?",
            Body = "Type the aircraft name people should look for.",
        },
        Step.Maker => new SetupScreen
        {
            Kind = SetupScreenKind.Pick, SelectedId = _made,
            Heading = "Did you make this aircraft?",
            Body = "Say yes if you built the aircraft, or if you work for the company that did. Otherwise choose no.",
            Options = new[]
            {
                new SetupPick("made-no", "No", null),
                new SetupPick("made-yes", "Yes, I made this aircraft", null),
            },
        },
        Step.Developer => new SetupScreen
        {
            Kind = SetupScreenKind.Text, ShowText = true, Text = _developer,
            TextWatermark = "Name or company",
            Heading = "Your name or your company",
            Body = "This is shown when the setup is reviewed.",
        },
        Step.Email => new SetupScreen
        {
            Kind = SetupScreenKind.Text, ShowText = true, Text = _email,
            TextWatermark = "Email (optional)",
            Heading = "How can we reach you?",
            Body = "An email is optional. ElreNex uses it only to ask about this setup.",
        },
        _ => Summary(),
    };

    /// <summary>
    /// Builds the lines the sender reviews, using the same rules as the submission: "Made by"
    /// appears only for "made-yes", and an email that fails IsEmail shows as "No email."
    /// </summary>
    private SetupScreen Summary()
    {
        var lines = new List<string>
        {
            "These settings will be sent for review. The settings on this computer stay as they are.",
            "Nothing is listed until CydeMex approves it.",
            "Simulator: " + _sim.Trim(),
            "Aircraft: " + _aircraft.Trim(),
        };
        if (_made == "made-yes") lines.Add("Made by: " + _developer.Trim());
        lines.Add(SetupText.IsEmail(_email.Trim())
            ? "Email: " + _email.Trim() : "No email.");
        // Every kept property is listed as "name: value" after the details.
        foreach (var p in _properties)
            lines.Add(p.Name + ": " + p.Value);
        return new SetupScreen
        {
            Kind = SetupScreenKind.Summary, Heading = "Review and finish",
            Lines = lines, Body = "Finish sends this for review. Cancel sends nothing.",
        };
    }

    // ---------- navigation ------------------------------------------------

    public bool TryNext(out string? problem)
    {
        // Validates the current step; on failure it sets problem and returns false without moving,
        // and on success it advances one step.
        problem = null;
        if (Outcome != SetupOutcome.Unanswered) return false;
        switch (Steps()[_index])
        {
            case Step.Empty:
                problem = "There are no settings to send."; return false;
            case Step.Sim:
                if (string.IsNullOrWhiteSpace(_sim))
                { problem = "Type the simulator name to continue."; return false; }
                // Limits apply to the trimmed text: 80 characters for the simulator and 120 for
                // the aircraft.
                if (_sim.Trim().Length > 80)
                { problem = "That name is too long."; return false; }
                break;
            case Step.Aircraft:
                if (string.IsNullOrWhiteSpace(_aircraft))
                { problem = "Type the aircraft name to continue."; return false; }
                if (_aircraft.Trim().Length > 120)
                { problem = "That name is too long."; return false; }
                break;
            case Step.Maker:
                // Rejects null as well as any id other than the two picks.
                if (_made is not ("made-no" or "made-yes"))
                { problem = "Choose one to continue."; return false; }
                break;
            case Step.Developer:
                if (string.IsNullOrWhiteSpace(_developer))
                { problem = "Type your name or your company to continue."; return false; }
                break;
            case Step.Email:
                string e = _email.Trim();
                // An empty email is allowed; only a non-empty one must pass IsEmail.
                if (e.Length > 0 && !SetupText.IsEmail(e))
                { problem = "That email does not look complete."; return false; }
                break;
            case Step.Summary:
                // Summary finishes instead of advancing, so _index never moves past the last step.
                Outcome = SetupOutcome.Finished;
                Submission = new SetupSubmission
                {
                    Instrument = _instrument,
                    InstrumentName = _instrumentName,
                    Simulator = _sim.Trim(), Aircraft = _aircraft.Trim(),
                    Properties = _properties,
                    MadeThisAircraft = _made == "made-yes",
                    DeveloperName = _made == "made-yes" ? _developer.Trim() : null,
                    ContactEmail = SetupText.IsEmail(_email.Trim()) ? _email.Trim() : null,
                };
                Changed?.Invoke();
                return true;
        }
        // Reached only by steps that passed validation, since Empty and failures return earlier
        // and Summary returns after finishing.
        _index++;
        Changed?.Invoke();
        return true;
    }

    public void Back()
    {
        // Ignored on the first step and after the flow has ended.
        if (Outcome != SetupOutcome.Unanswered || _index <= 0) return;
        _index--;
        Changed?.Invoke();
    }

    /// <summary>Send nothing. The settings this computer already had are untouched.</summary>
    public void Cancel()
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        Outcome = SetupOutcome.Cancelled;
        // Clears any submission so a cancelled flow never hands one out.
        Submission = null;
        Changed?.Invoke();
    }

    public void Select(string id)
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        // Ignored on any step but Maker, though Changed is still raised.
        if (Steps()[_index] == Step.Maker) _made = id;
        Changed?.Invoke();
    }

    public void SetText(string? text)
    {
        if (Outcome != SetupOutcome.Unanswered) return;
        // Stores the raw text untrimmed for the current text step; trimming happens in TryNext,
        // Summary and the submission, and other steps ignore the call.
        switch (Steps()[_index])
        {
            case Step.Sim: _sim = text ?? ""; break;
            case Step.Aircraft: _aircraft = text ?? ""; break;
            case Step.Developer: _developer = text ?? ""; break;
            case Step.Email: _email = text ?? ""; break;
        }
    }
}
