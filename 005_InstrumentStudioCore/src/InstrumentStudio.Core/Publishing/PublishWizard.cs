using System.Text.RegularExpressions;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Publishing;

public sealed record StepCheck(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Tips)
{
    public bool Ok => Errors.Count == 0;

    /// <summary>Failed because our server could not be reached (the
    /// connectivity problem check) — not because the work was done wrong.
    /// Hosts show a retry for this, nothing else.</summary>
    public bool Unreachable { get; init; }
}

/// <summary>
/// The publishing process as an ordered, navigable set of steps — one view of a
/// shared state for every host, which only renders it, names files and keeps
/// history (the <see cref="LicenseWizard"/> pattern). Validation before moving
/// on lives here too, so a step cannot be entered with its requirements unmet.
/// </summary>
public sealed partial class PublishWizard
{
    public WizardText Text { get; }
    public PublishState State { get; }

    public HttpMessageHandler? Handler { get; init; }
    public string? Machine { get; init; }

    /// <summary>The certificate the license blob is sealed to — the trust root
    /// unless the caller overrides it (tests).</summary>
    public byte[] RootPublicKey { get; init; } = TrustRoot.Bytes;
    public int Index { get; private set; }

    public PendingPublish Pending { get; init; } = PendingPublish.Default;

    public string BuyerTestFolder { get; init; } =
        Path.Combine(Path.GetTempPath(), "SimulationInstruments", "buyer-test-licenses");

    public string PacksFolder { get; init; } = UserFolders.DefaultPacksFolder();

    private int _first; // first step still shown: welcome, or the register/sale step when resuming

    public PublishWizard(WizardText text, PublishState? state = null)
    {
        Text = text;
        State = state ?? new PublishState();
    }

    /// <summary>How many steps make up this process — for "Step 2 of 4" line.</summary>
    public int Count => Text.steps.Count;

    public WizardStepText Current => Text.steps[Index];

    WizardStepText Step(string id) => Text.steps.First(s => s.id == id);

    // After FinishLater/Resume the process is shorter: back from the very first
    // step can never land before the first step still shown.
    int IndexOf(string id) => Array.IndexOf(WizardText.StepIds, id);

    /// <summary>Where you are — as "Step 2 of 5".</summary>
    public string Progress => $"Step {Index + 1} of {Count}";

    public bool CanGoBack => Index > _first && !IsLast;
    public bool IsLast => Index == Count - 1;

    /// <summary>True when the publisher's token was not in the license but was
    /// given on the Publisher step, whether typed or bought at that very step —
    /// the Register step still wants one, for users of older publisher files.</summary>
    public bool NeedsTokenPrompt => State.Publisher != null && !State.TokenFromLicense;

    public StepCheck Validate() => Validate(Current.id);

    /// <summary>
    /// Why the named step cannot be entered, or nothing. Pure — the same error
    /// whether asked here or after a Next(), whatever the host.
    /// </summary>
    public StepCheck Validate(string stepId)
    {
        var step = Step(stepId);
        var errors = new List<string>();
        var tips = new List<string>();
        var s = State;
        switch (stepId)
        {
            case "welcome":
                if (s.Publisher == null)
                {
                    errors.Add(s.LicenseNotAFile ? step.Msg("notAFile", ("text", s.LicensePath))
                        : s.PublisherError == null ? step.Msg("missing")
                        : step.Msg("invalid", ("error", s.PublisherError)));
                }
                else if (!TokenOk())
                {
                    errors.Add(step.Msg("noToken"));
                }
                break;
            case "instrument":
                if (string.IsNullOrWhiteSpace(s.InstrumentFolder) || !Directory.Exists(s.InstrumentFolder))
                    errors.Add(step.Msg("noFolder"));
                else if (!File.Exists(Path.Combine(s.InstrumentFolder, "info.xml")) || s.Info == null)
                    errors.Add(step.Msg("noInfo"));
                else
                {
                    if (string.IsNullOrWhiteSpace(s.InstrumentName))
                        errors.Add(step.Msg("noName"));
                    if (s.PreviewPath == null)
                        tips.Add(step.Msg("noPreview"));
                    if (string.IsNullOrWhiteSpace(s.Info.Description))
                        tips.Add(step.Msg("noDescription"));
                }
                break;
            case "packid":
                if (s.IsUpdate && string.IsNullOrWhiteSpace(s.PreviousSisx))
                    errors.Add(step.Msg("noPrevious"));
                if (!PublisherKeys.IsValidPackName(s.PackName))
                    errors.Add(step.Msg("badName"));
                if (!VersionRx().IsMatch(s.Version ?? ""))
                    errors.Add(step.Msg("badVersion"));
                break;
            case "seal":
                if (string.IsNullOrWhiteSpace(s.OutputPath))
                    errors.Add(step.Msg("noOutput"));
                else if (IsInside(s.OutputPath, s.InstrumentFolder))
                    errors.Add(step.Msg("insideFolder"));
                break;
            case "register":
                if (!IsSealed)
                    errors.Add(Step("seal").Msg("notSealed"));
                else if (!TokenOk())
                    errors.Add(Step("welcome").Msg("noToken"));
                break;
            case "sale":
                if (!s.Registered)
                    errors.Add(step.Msg("needsRegister"));
                else if (!ProductRx().IsMatch((s.ProductId ?? "").Trim()))
                    errors.Add(step.Msg("badProduct"));
                break;
            case "buyertest":
                // Only asked after a key was given.
                if (!string.IsNullOrWhiteSpace(s.BuyerKey) && !s.SaleConnected)
                    errors.Add(step.Msg("buyerNotReady"));
                break;
        }
        return new StepCheck(errors, tips);
    }

    bool TokenOk()
        => (State.ApiToken ?? "").Trim().StartsWith("sispub_", StringComparison.Ordinal);

    bool IsSealed => State.SealedPath != null
        && File.Exists(State.SealedPath)
        && State.SealedPackageId == State.PackageId; // resumed packages are already sealed

    public StepCheck Next() => NextAsync().GetAwaiter().GetResult();

    /// <summary>Checks the current step, does its work (seal, register, connect the sale, the
    /// buyer test when a key was given) and moves on. A failed check or failed work keeps the
    /// step; the result says why, and whether the service could not be reached.</summary>
    public async Task<StepCheck> NextAsync(IProgress<string>? progress = null)
    {
        if (IsLast)
            return new StepCheck([], []);
        var check = Validate();
        if (!check.Ok)
            return check;
        progress ??= new Progress<string>(); // progress?.Report(Seal()) would skip the work itself
        try
        {
            switch (Current.id)
            {
                case "seal" when !IsSealed:
                    progress?.Report(Seal());
                    break;
                case "register" when !State.Registered:
                    progress?.Report(await RegisterAsync());
                    break;
                case "sale" when !State.SaleConnected:
                    progress?.Report(await ConnectSaleAsync());
                    break;
                case "buyertest" when !string.IsNullOrWhiteSpace(State.BuyerKey):
                    progress?.Report(await TestAsBuyerAsync(State.BuyerKey, BuyerTestFolder));
                    break;
            }
        }
        catch (Exception e) when (Unreachable(e))
        {
            return Fail(e.Message, unreachable: true);
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException or IOException
            or ArgumentException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return Fail(e.Message);
        }
        Index++;
        return check;
    }

    public void Back()
    {
        if (CanGoBack)
            Index--;
    }

    /// <summary>Leaves the process at the register or sale step — the host may exit
    /// before a sealed package was registered (later in this or another
    /// session). Ignored from any other step.</summary>
    public void FinishLater()
    {
        if (Current.id is not ("register" or "sale") || State.SealedPath == null)
            return;
        State.PendingStage = Current.id;
        Pending.Add(new PendingPublish.Entry(State.LicensePath, State.SealedPath,
            State.SealedPackageId!, Current.id,
            string.IsNullOrWhiteSpace(State.ProductId) ? null : State.ProductId.Trim(),
            DateTimeOffset.UtcNow));
        Index = Count - 1; // the Finished step
    }

    /// <summary>Continues a deferred process: the register step on, with the
    /// identity, the sealed package and its instrument already set — nothing
    /// seals a second time. Returns the error when the entry cannot be used
    /// (publisher or the sealed package are gone); the entry stays then, so a
    /// retry after fixing it is possible.</summary>
    public string? Resume(PendingPublish.Entry p)
    {
        LoadPublisher(p.LicensePath);
        if (State.Publisher == null)
            return Validate("welcome").Errors.FirstOrDefault();
        if (!File.Exists(p.SealedPath))
            return Step("seal").Msg("notSealed");
        string packageId;
        try
        {
            packageId = SealAndPublish.PreviousPackageId(State.Publisher, p.SealedPath);
        }
        catch (InvalidDataException)
        {
            return Step("packid").Msg("otherPublisher");
        }
        State.PackName = packageId[(State.Publisher.PublisherId.Length + 1)..];
        State.SealedPath = State.OutputPath = p.SealedPath;
        State.SealedPackageId = packageId;
        State.ProductId = p.ProductId ?? "";
        State.Registered = p.Stage == "sale";
        _first = IndexOf(p.Stage == "sale" ? "sale" : "register");
        Index = _first;
        return null;
    }

    /// <summary>Loads a publisher license from a path — what the welcome step does
    /// with each change, and what publishing again does automatically with the last
    /// license.</summary>
    public void LoadPublisher(string path)
    {
        path = (path ?? "").Trim().Trim('"');
        State.LicensePath = path;
        State.Publisher = null;
        State.PublisherError = null;
        State.LicenseNotAFile = false;
        if (State.TokenFromLicense)
            State.ApiToken = ""; // forget the other license's token; kept only on purpose
        State.TokenFromLicense = false;
        if (path.Length == 0) return;
        if (!File.Exists(path)) { State.LicenseNotAFile = true; return; }
        try { State.Publisher = SealAndPublish.LoadPublisher(path, Machine, RootPublicKey); }
        catch (Exception e) when (e is IOException or InvalidDataException
            or ArgumentException or System.Text.Json.JsonException or UnauthorizedAccessException or FormatException)
        {
            State.PublisherError = e.Message;
            return;
        }
        // The registration credential rides in the license: the publisher
        // enters it the first time, services issue it, routine work forever
        // after uses it without asking again.
        if (State.Publisher.ApiToken is { } licenseToken)
        {
            State.ApiToken = licenseToken;
            State.TokenFromLicense = true;
        }
    }

    public void LoadInstrument(string folder)
    {
        State.InstrumentFolder = folder;
        State.Info = null;
        State.PreviewPath = null;
        InvalidateSeal();
        if (!File.Exists(Path.Combine(folder, "info.xml")))
            return;
        try { State.Info = PackageLoader.ReadInfo(folder); }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException)
        {
            return; // the step reports it
        }
        var preview = Path.Combine(folder, "preview.png");
        State.PreviewPath = File.Exists(preview) ? preview : null;
        if (!State.IsUpdate && State.PackName.Length == 0)
            State.PackName = PublisherKeys.Slug(State.InstrumentName);
        if (State.OutputPath.Length == 0)
            State.OutputPath = Path.Combine(PacksFolder, PublisherKeys.Slug(State.InstrumentName) + ".sisx");
    }

    /// <summary>Publish again: the previous packaging (.sisx) becomes the basis —
    /// its publisher identity and package name are used, and its seal code is
    /// recorded with the new version, so the instrument keeps its link to the
    /// previous sale. Returns the error when the file cannot be used, nothing
    /// changed then.</summary>
    public string? UsePrevious(string sisx)
    {
        var step = Step("packid");
        State.PreviousSisx = "";
        if (State.Publisher == null) return step.Msg("noPrevious"); // first load the publisher license
        string packageId;
        try { packageId = SealAndPublish.PreviousPackageId(State.Publisher, sisx); }
        catch (InvalidDataException) { return step.Msg("otherPublisher"); }
        State.PreviousSisx = sisx;
        State.IsUpdate = true;
        State.PackName = packageId[(State.Publisher.PublisherId.Length + 1)..];
        InvalidateSeal();
        return null;
    }

    void InvalidateSeal()
    {
        State.SealedPath = null;
        State.SealedPackageId = null;
        State.Registered = false;
        State.SaleConnected = false;
    }

    public void SetPackName(string name)
    {
        if (name.Trim() != State.PackName)
        {
            State.PackName = name.Trim();
            InvalidateSeal();
        }
    }

    public void SetOutputPath(string path)
    {
        if (path != State.OutputPath)
        {
            State.OutputPath = path;
            InvalidateSeal();
        }
    }

    public void SetIncludeFullInstrumentAsDemo(bool on)
    {
        if (on != State.IncludeFullInstrumentAsDemo)
        {
            State.IncludeFullInstrumentAsDemo = on;
            InvalidateSeal();
        }
    }

    public void SetProductId(string id)
    {
        // Changing the id is a new installation to connect — the register step
        // repeats; the seal does not.
        if (id != State.ProductId)
        {
            State.ProductId = id;
            State.SaleConnected = false;
        }
    }

    /// <summary>Seals the instrument into the chosen package. Applying the
    /// sealed package after selecting a new folder starts with this.</summary>
    public string Seal()
    {
        foreach (var id in new[] { "welcome", "instrument", "packid", "seal" })
        {
            var error = Validate(id).Errors.FirstOrDefault();
            if (error != null)
                throw new InvalidOperationException(error);
        }
        var seal = Step("seal");
        InvalidateSeal(); // a new seal comes only from this step
        if (State.IncludeFullInstrumentAsDemo)
            StoreDemoPack.WriteFullInstrumentDemo(State.InstrumentFolder);
        var output = Path.GetFullPath(State.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        State.SealedPackageId = SealAndPublish.Seal(State.Publisher!,
            State.InstrumentFolder!, output, State.PackageId!, State.Version!);
        State.SealedPath = output;
        return seal.Msg("sealed", ("path", output));
    }

    /// <summary>Registers the sealed package with the purchase service — once per
    /// package (and product id), so it can be verified and served.</summary>
    public async Task<string> RegisterAsync()
    {
        var step = Step("register");
        if (!TokenOk())
            throw new InvalidOperationException(Step("welcome").Msg("noToken"));
        if (State.SealedPath == null)
            throw new InvalidOperationException(Step("seal").Msg("notSealed"));
        try
        {
            await SealAndPublish.RegisterAsync(State.Publisher!, State.SealedPath,
                State.ApiToken, null, State.ServiceUrl, Handler, RootPublicKey);
        }
        catch (ServiceException e) when (e.Code == "publisher_expired")
        {
            throw new InvalidOperationException(step.Msg("expired"), e);
        }
        State.Registered = true;
        return step.Msg("registered", ("packageId", State.SealedPackageId));
    }

    /// <summary>Connects the package to the instrument's product — shown on the
    /// Sales connect step, and nowhere else, so a missing product id cannot
    /// block registering.</summary>
    public async Task<string> ConnectSaleAsync()
    {
        var step = Step("sale");
        if (!State.Registered)
            throw new InvalidOperationException(step.Msg("needsRegister"));
        if (!ProductRx().IsMatch((State.ProductId ?? "").Trim()))
            throw new InvalidOperationException(step.Msg("badProduct"));
        try
        {
            await SealAndPublish.RegisterAsync(State.Publisher!, State.SealedPath!,
                State.ApiToken, State.ProductId, State.ServiceUrl, Handler, RootPublicKey);
        }
        catch (ServiceException e) when (e.Code == "publisher_expired")
        {
            throw new InvalidOperationException(Step("register").Msg("expired"), e);
        }
        State.SaleConnected = true;
        return step.Msg("connected", ("productId", State.ProductId!.Trim()));
    }

    /// <summary>Processes the buyer's license package — downloads and saves it,
    /// then opens it with the machine key: the same path a buyer's own machine
    /// takes. Returns a summary of what the package contains.</summary>
    public async Task<string> TestAsBuyerAsync(string licenseKey, string licensesFolder)
    {
        var step = Step("buyertest");
        if (State.SealedPath == null || !State.SaleConnected)
            throw new InvalidOperationException(step.Msg("buyerNotReady"));
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new InvalidOperationException(step.Msg("buyerNoKey"));
        var path = await LicenseServiceClient.ActivateAsync(State.SealedPath!,
            licenseKey.Trim(), State.ServiceUrl, Handler, Machine, RootPublicKey,
            licensesFolder);
        var entries = SealedOpen.Decrypt(State.SealedPath!, path, Machine, RootPublicKey);
        State.BuyerTestResult = Step("finished").Msg("buyerOk",
            ("count", entries.Count.ToString()), ("path", path));
        return State.BuyerTestResult;
    }

    /// <summary>Summary of the last step and what to do next — the package is on
    /// disk regardless of later steps.</summary>
    public (string summary, IReadOnlyList<(string line, bool isError)> items)
        FinishedText()
    {
        var step = Step("finished");
        var items = new List<(string, bool)>();
        if (State.PendingStage != null)
        {
            var todo = new List<string>();
            if (State.PendingStage == "register")
                todo.Add(Step("register").title.ToLowerInvariant());
            todo.Add(Step("sale").title.ToLowerInvariant());
            items.Add((step.Msg("pending", ("todo", string.Join(" and ", todo))), true));
        }
        else if (State.BuyerTestResult != null)
        {
            items.Add((State.BuyerTestResult, false));
        }
        else
        {
            items.Add((step.Msg("buyerSkipped"), false));
        }
        return (step.summary.Replace("{path}", State.SealedPath ?? ""), items);
    }

    [GeneratedRegex(@"^\d+(\.\d+){0,3}$")]
    private static partial Regex VersionRx();
    [GeneratedRegex(@"^[A-Za-z0-9_=\-]{3,100}$")]
    private static partial Regex ProductRx();

    static bool IsInside(string path, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return false;
        return Path.GetFullPath(path).StartsWith(
            Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // The connectivity problem: the service could not be reached at all.
    // Everything here is the same problem wearing different clothes — the
    // handler's own timeout, the client's request — because no result of the
    // request exists yet. Results that DO exist (a bad or expired publisher
    // license, a product answer) are not this problem.
    static bool Unreachable(Exception e) =>
        e is ServiceUnreachableException or HttpRequestException or TaskCanceledException
        || (e is IOException && e.Message.StartsWith("Could not reach", StringComparison.Ordinal));

    static StepCheck Fail(string msg, bool unreachable = false) =>
        new([msg], []) { Unreachable = unreachable };
}
