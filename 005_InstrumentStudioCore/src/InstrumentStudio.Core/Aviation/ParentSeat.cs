using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// The parent's end of the data subscription. The parent's computer enters
/// the emailed 8-digit sign-in code once, keeps the signed receipt the store
/// returns, and with that receipt issues activations for child computers.
/// Deactivating gives this computer's activation back and clears its local
/// product seats.
/// </summary>
public static class ParentSeat
{
    /// <summary>VELTEVIK_DATA_BASE overrides the store address, so one setting
    /// points the desktop at a test store.</summary>
    public static string StoreBase =>
        Environment.GetEnvironmentVariable("VELTEVIK_DATA_BASE") is { Length: > 0 } v
            ? v
            : "https://store.cydemex.com/";

    /// <summary>This install's local activation record.</summary>
    public static string PathFor(string? root = null) =>
        Path.Combine(root ?? FaaCycleSettings.Root, "parent-seat.json");

    public sealed record Saved(string? Email, string? Receipt, string? SeatId,
        string? Label, string? ActivatedAt);

    public static Saved? Load(string? root = null)
    {
        try { return JsonSerializer.Deserialize<Saved>(File.ReadAllText(PathFor(root))); }
        catch { return null; }
    }

    /// <summary>Asks the store to email an 8-digit sign-in code.</summary>
    public static async Task<string> RequestCodeAsync(string email,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var r = await PostAsync("data/parent/code", new { email = email.Trim() },
            handler, ct);
        return r.GetProperty("message").GetString() ?? "";
    }

    /// <summary>Activate this training computer from a live 8-digit sign-in
    /// code. The typed code is a bearer credential: it is posted exactly once
    /// and never written to disk.</summary>
    public static async Task<Saved> ActivateAsync(string email, string code,
        string? root = null, string? machine = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var typedError = SignInCode.Error(code);
        if (typedError is not null) throw new InvalidOperationException(typedError);
        machine ??= MachineId.Current();
        var label = Environment.MachineName;
        var r = await PostAsync("data/parent/activate",
            new { email = email.Trim(), code = code.Trim(), machine, label }, handler, ct);
        var seat = new Saved(
            r.GetProperty("account").GetString(),
            r.GetProperty("receipt").GetString(),
            r.GetProperty("seatId").GetString(), label,
            DateTimeOffset.UtcNow.ToString("u"));
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(root))!);
        File.WriteAllText(PathFor(root), JsonSerializer.Serialize(seat,
            new JsonSerializerOptions { WriteIndented = true }));
        return seat;
    }

    /// <summary>Give back this computer's own activation and clear its
    /// product seats.</summary>
    public static async Task DeactivateAsync(string? root = null, string? machine = null,
        HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var saved = Load(root)
            ?? throw new InvalidOperationException("This computer is not a parent.");
        await PostAsync("data/parent/deactivate", new
        {
            receipt = saved.Receipt,
            machine = machine ?? MachineId.Current()
        }, handler, ct);
        try { File.Delete(PathFor(root)); } catch { }
        ProductSeats.Clear(root);
    }

    /// <summary>Issue a child activation for another computer. Email is not
    /// the authority for this step; the parent's signed receipt is.</summary>
    public static async Task<JsonElement> IssueChildAsync(
        string childMachine, string label, string? root = null,
        string? machine = null, HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        var saved = Load(root)
            ?? throw new InvalidOperationException("This computer is not using a data subscription.");
        return await PostAsync("data/parent/child", new
        {
            receipt = saved.Receipt,
            machine = machine ?? MachineId.Current(),
            childMachine,
            label
        }, handler, ct);
    }

    internal static async Task<JsonElement> PostAsync(
        string path, object body, HttpMessageHandler? handler, CancellationToken ct)
    {
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(30);
        using var resp = await http.PostAsJsonAsync(new Uri(new Uri(StoreBase), path), body, ct);
        JsonElement r;
        try
        {
            r = (await resp.Content.ReadFromJsonAsync<JsonElement>(ct)).Clone();
        }
        catch
        {
            throw new InvalidOperationException(
                $"The store answered {(int)resp.StatusCode}.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                r.TryGetProperty("message", out var m) ? m.GetString()! :
                $"The store answered {(int)resp.StatusCode}.");
        }
        return r;
    }
}
