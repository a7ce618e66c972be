using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// The publishing process's wording: the window's labels and, per step in
/// <see cref="StepIds"/> order, its title, summary, help, field labels and
/// messages. <see cref="PublishWizard"/> decides; this only says it.
/// </summary>
public sealed class WizardText
{
    /// <summary>The steps in the order they are taken.</summary>
    public static readonly string[] StepIds =
        ["welcome", "instrument", "packid", "seal", "register", "sale", "buyertest", "finished"];

    public string title { get; init; } = "";
    public string backLabel { get; init; } = "";
    public string nextLabel { get; init; } = "";
    public string closeLabel { get; init; } = "";
    public string helpLabel { get; init; } = "";

    /// <summary>Where the sale step's guide link goes.</summary>
    public string guideUrl { get; init; } = "";

    public IReadOnlyList<WizardStepText> steps { get; init; } = [];

    /// <summary>Studio's wording for the publishing process.</summary>
    public static WizardText Load()
    {
        // Every step can be left for later or tried again when the store cannot be reached.
        var shared = new Dictionary<string, string>
        {
            ["finishLater"] = "Finish later",
            ["tryAgain"] = "Try again",
        };
        WizardStepText Step(string id, string title, string summary, string[] details,
            Dictionary<string, string> fields, Dictionary<string, string> messages)
        {
            foreach (var (key, text) in shared) fields.TryAdd(key, text);
            return new WizardStepText(id, title, summary, details, fields, messages);
        }

        return new WizardText
        {
            title = "Publish an instrument",
            backLabel = "Back",
            nextLabel = "Next",
            closeLabel = "Close",
            helpLabel = "More about this step",
            guideUrl = StoreLinks.Home,
            steps =
            [
                Step("welcome", "Publisher file",
                    "Publishing packages and protects an instrument so that only its buyers can use it, registers it with the store and connects it to its sale. Start with your publisher file.",
                    [
                        "Your publisher file (.sislic) names you as a publisher. You received it when you signed up as a publisher.",
                        "The registration token starts with sispub_. It lets Studio register your packs with the store. Newer publisher files carry it; for an older one Studio asks for it.",
                    ],
                    new()
                    {
                        ["license"] = "Publisher file",
                        ["hint"] = "The .sislic file you received when you signed up as a publisher.",
                        ["token"] = "Registration token",
                        ["tokenHint"] = "It starts with sispub_ and came with your publisher account. Your publisher file does not carry it, so enter it here.",
                    },
                    new()
                    {
                        ["ok"] = "Publisher {publisherId} ({account}).",
                        ["notAFile"] = "{text} is not a file. Choose your publisher file (.sislic).",
                        ["missing"] = "Choose your publisher file (.sislic) to start.",
                        ["invalid"] = "This publisher file cannot be used: {error}",
                        ["noToken"] = "Enter your registration token. It starts with sispub_.",
                    }),
                Step("instrument", "Instrument",
                    "Choose the folder of the instrument to publish. Its info.xml gives the name and description buyers see.",
                    [
                        "The folder must hold the instrument's info.xml.",
                        "A preview.png in the folder is the picture buyers see.",
                    ],
                    new()
                    {
                        ["folder"] = "Instrument folder",
                        ["preview"] = "Preview",
                        ["name"] = "Name",
                        ["description"] = "Description",
                    },
                    new()
                    {
                        ["noFolder"] = "Choose the instrument's folder.",
                        ["noInfo"] = "This folder has no readable info.xml, so it is not an instrument folder.",
                        ["noName"] = "The instrument has no name. Give it one in info.xml.",
                        ["noPreview"] = "Tip: add a preview.png to the folder so buyers see the instrument.",
                        ["noDescription"] = "Tip: add a description to info.xml so buyers know what the instrument does.",
                    }),
                Step("packid", "Pack name and version",
                    "The pack name and your publisher id together are the id the store knows this pack by. The version tells buyers which release they have.",
                    [
                        "The pack name starts with a lowercase letter or a digit and holds only lowercase letters, digits and dashes, up to 64 characters.",
                        "For an update, choose the pack (.sisx) you published before. Its name is kept, so the new version stays linked to the earlier sale.",
                    ],
                    new()
                    {
                        ["update"] = "This is an update of a pack I published before",
                        ["previous"] = "Previous pack (.sisx)",
                        ["packName"] = "Pack name",
                        ["version"] = "Version",
                    },
                    new()
                    {
                        ["noPrevious"] = "Choose the previous pack (.sisx) this update replaces. It opens with your publisher file, so load that first.",
                        ["badName"] = "The pack name starts with a lowercase letter or a digit and holds only lowercase letters, digits and dashes, up to 64 characters.",
                        ["badVersion"] = "The version is one to four numbers with dots between them, such as 1.0 or 2.1.3.",
                        ["otherPublisher"] = "This pack was packaged by another publisher, so your publisher file cannot update it.",
                    }),
                Step("seal", "Package and protect",
                    "Studio packs the instrument into one file and protects it so that it runs only for its buyers.",
                    [
                        "Save the pack outside the instrument's folder.",
                        "Changing the pack name or where it is saved means packaging it again.",
                    ],
                    new()
                    {
                        ["output"] = "Save the pack as",
                        ["includeDemo"] = StoreDemoPack.IncludeFullAsDemoLabel,
                        ["includeDemoHint"] = "Adds a demo build of the whole instrument to the pack, so people can try it before they buy.",
                    },
                    new()
                    {
                        ["noOutput"] = "Choose where to save the pack.",
                        ["insideFolder"] = "Save the pack outside the instrument's folder.",
                        ["notSealed"] = "Package and protect the instrument first.",
                        ["sealed"] = "Packaged and protected: {path}",
                    }),
                Step("register", "Register",
                    "Registering tells the store about the pack, so that buyers' copies can be unlocked.",
                    [
                        "Registering needs the internet. When the store cannot be reached you can finish later; Studio offers to finish it the next time it starts.",
                    ],
                    new(),
                    new()
                    {
                        ["expired"] = "Your publisher account has expired. Renew it, then register again.",
                        ["registered"] = "Registered {packageId} with the store.",
                    }),
                Step("sale", "Connect the sale",
                    "Enter the product id of the instrument's sale, so that buying it unlocks this pack.",
                    [
                        "The product id is the one your sales page gives this product. The guide shows where to find it.",
                    ],
                    new()
                    {
                        ["productId"] = "Product id",
                        ["guide"] = "Where do I find the product id?",
                    },
                    new()
                    {
                        ["needsRegister"] = "Register the pack first.",
                        ["badProduct"] = "Enter the product id: 3 to 100 letters, digits, dashes, underscores or equals signs.",
                        ["connected"] = "Connected to product {productId}. Buying it now unlocks this pack.",
                    }),
                Step("buyertest", "Test as a buyer",
                    "Optional: enter the license key of a test purchase. Studio unlocks the pack the way a buyer's computer does.",
                    [
                        "Leave the key empty to skip this step.",
                        "The test license is saved apart from your own licenses.",
                    ],
                    new()
                    {
                        ["buyerKey"] = "License key of a test purchase",
                    },
                    new()
                    {
                        ["buyerNotReady"] = "Connect the sale before testing as a buyer.",
                        ["buyerNoKey"] = "Enter the license key of the test purchase.",
                    }),
                Step("finished", "Finished",
                    "The pack is at {path}.",
                    [
                        "Add the pack (.sisx) to your sales page so buyers get it with their purchase.",
                    ],
                    new()
                    {
                        ["open"] = "Show the pack",
                    },
                    new()
                    {
                        ["buyerOk"] = "The buyer test worked: the license opened the pack's {count} files. It is saved at {path}.",
                        ["pending"] = "Still to do: {todo}. Studio offers to finish it the next time it starts.",
                        ["buyerSkipped"] = "The buyer test was skipped.",
                    }),
            ],
        };
    }
}

/// <summary>One step's wording. Messages name their values in braces, such as {path}.</summary>
public sealed class WizardStepText
{
    private readonly IReadOnlyDictionary<string, string> _fields;
    private readonly IReadOnlyDictionary<string, string> _messages;

    public WizardStepText(string id, string title, string summary, IReadOnlyList<string> details,
        IReadOnlyDictionary<string, string> fields, IReadOnlyDictionary<string, string> messages)
    {
        this.id = id;
        this.title = title;
        this.summary = summary;
        this.details = details;
        _fields = fields;
        _messages = messages;
    }

    public string id { get; }
    public string title { get; }
    public string summary { get; }
    public IReadOnlyList<string> details { get; }

    /// <summary>A control's label.</summary>
    public string Field(string key) => _fields[key];

    /// <summary>A message with its named values filled in.</summary>
    public string Msg(string key, params (string Name, string? Value)[] values)
    {
        var text = _messages[key];
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", value ?? "", StringComparison.Ordinal);
        return text;
    }
}
