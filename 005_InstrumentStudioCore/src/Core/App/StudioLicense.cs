using System.Net.Http.Json;
using System.Text.Json;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.App;

/// <summary>
/// The Studio tier on this computer and the gates that read it. Same steps as the data
/// subscription (<see cref="ParentSeat"/>): the account email gets an 8-digit sign-in code,
/// the code is exchanged once with the store, and the store's answer is kept for this
/// computer only. Without that answer the tier is Basic.
/// </summary>
public static class StudioLicense
{
    /// <summary>Where Start 7-day Builder trial goes.</summary>
    public const string CreatorTrialUrl = StoreLinks.Home;

    /// <summary>Where Get Publisher goes.</summary>
    public const string PublisherStoreUrl = StoreLinks.Home;

    /// <summary>The plans, one line each, as the tier window lists them.</summary>
    public static IReadOnlyList<string> TierLines { get; } = new[]
    {
        "Basic: free for sim pilots. Create, edit, run and launch instruments and panels; saving is off.",
        "Builder: $4/month or $39/year, 7-day free trial. Save instruments and panels.",
        "Publisher: $29/month or $199/year. Builder, plus package and protect your instruments and sell them.",
    };

    /// <summary>Raised when the tier on this computer changed.</summary>
    public static event Action? Changed;

    /// <summary>Whether a Publisher file from before the tiers is usable on this computer; the
    /// main window supplies it. It raises no tier: the tier comes only from the store.</summary>
    public static Func<bool>? LegacyPublisherKey { get; set; }

    /// <summary>The store's answer as kept on this computer.</summary>
    public sealed record Saved(string? Email, string? Tier, string? Receipt, string? Machine,
        string? ActivatedAt);

    private static string PathFor(string? root) =>
        Path.Combine(root ?? SealedLicense.DataRoot, "studio-tier.json");

    public static Saved? Load(string? root = null)
    {
        try { return JsonSerializer.Deserialize<Saved>(File.ReadAllText(PathFor(root))); }
        catch { return null; }
    }

    /// <summary>The tier on this computer: the tier of the store's kept answer when that answer was
    /// given for this computer (<paramref name="machine"/>, else this computer's id); Basic otherwise.</summary>
    public static StudioTier Current(string? root = null, string? machine = null) =>
        Load(root) is { } saved && string.Equals(saved.Machine, machine ?? MachineId.Current(), StringComparison.Ordinal)
            ? ParseTier(saved.Tier) : StudioTier.Basic;

    public static bool CanSaveInstrument(StudioTier tier) => tier >= StudioTier.Builder;

    public static bool CanSavePanel(StudioTier tier) => tier >= StudioTier.Builder;

    /// <summary>Packaging and protecting is the Publisher part.</summary>
    public static bool CanSeal(StudioTier tier) => tier >= StudioTier.Publisher;

    /// <summary>A tier as the store names it; anything else is Basic.</summary>
    public static StudioTier ParseTier(string? tier) => (tier ?? "").Trim().ToLowerInvariant() switch
    {
        "builder" => StudioTier.Builder,
        "publisher" => StudioTier.Publisher,
        _ => StudioTier.Basic,
    };

    public static string TierName(StudioTier tier) => tier switch
    {
        StudioTier.Builder => "Builder",
        StudioTier.Publisher => "Publisher",
        _ => "Basic",
    };

    /// <summary>What the tier lets this computer do.</summary>
    public static string Describe(StudioTier tier) => tier switch
    {
        StudioTier.Builder =>
            "Builder saves instruments and panels. Packaging and protecting instruments to sell needs Publisher.",
        StudioTier.Publisher =>
            "Publisher saves instruments and panels, and packages and protects your instruments so you can sell them.",
        _ =>
            "Basic is free for sim pilots: create, edit, run and launch instruments and panels. Saving needs Builder ($4/month or $39/year).",
    };

    /// <summary>The window title with the tier after it.</summary>
    public static string TitleWithTier(string baseTitle, StudioTier tier) =>
        $"{baseTitle} ({TierName(tier)})";

    /// <summary>Asks the store to email an 8-digit sign-in code.</summary>
    public static async Task<string> RequestCodeAsync(string email,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var r = await ParentSeat.PostAsync("studio/code", new { email = email.Trim() }, handler, ct);
        return r.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
    }

    /// <summary>Signs this computer in with a live 8-digit code and keeps the store's answer.
    /// The typed code is posted once and never written to disk.</summary>
    public static async Task<Saved> ActivateAsync(string email, string code,
        string? root = null, string? machine = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var typedError = SignInCode.Error(code);
        if (typedError is not null) throw new InvalidOperationException(typedError);
        machine ??= MachineId.Current();
        var r = await ParentSeat.PostAsync("studio/activate",
            new { email = email.Trim(), code = code.Trim(), machine }, handler, ct);
        var saved = new Saved(
            r.GetProperty("account").GetString(),
            r.GetProperty("tier").GetString(),
            r.GetProperty("receipt").GetString(),
            machine,
            DateTimeOffset.UtcNow.ToString("u"));
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(root))!);
        File.WriteAllText(PathFor(root), JsonSerializer.Serialize(saved,
            new JsonSerializerOptions { WriteIndented = true }));
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Gives this computer's sign-in back to the store, then forgets it here.</summary>
    public static async Task DeactivateAsync(string? root = null, string? machine = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var saved = Load(root)
            ?? throw new InvalidOperationException("This computer is not signed in to a Studio tier.");
        await ParentSeat.PostAsync("studio/deactivate", new
        {
            receipt = saved.Receipt,
            machine = machine ?? MachineId.Current()
        }, handler, ct);
        try { File.Delete(PathFor(root)); } catch { }
        Changed?.Invoke();
    }

    /// <summary>Asks the store whether this computer's sign-in still stands, and forgets it
    /// when the store says it does not. An unreachable store leaves it as it is.</summary>
    public static async Task RefreshStatusAsync(string? root = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var saved = Load(root);
        if (saved is null || string.IsNullOrWhiteSpace(saved.Receipt)) return;
        bool? active;
        try
        {
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(20);
            using var resp = await http.PostAsJsonAsync(new Uri(new Uri(ParentSeat.StoreBase), "studio/status"),
                new { receipt = saved.Receipt, machine = MachineId.Current() }, ct);
            if (!resp.IsSuccessStatusCode) return;
            var json = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            active = json.TryGetProperty("active", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? a.GetBoolean()
                : null;
        }
        catch { return; }
        if (active is not false) return;
        try { File.Delete(PathFor(root)); } catch { return; }
        Changed?.Invoke();
    }

    /// <summary>Called once at every start. Grants nothing: the tier on this computer is only
    /// the one the store gave it.</summary>
    public static void EnableInternalTest()
    {
    }
}
