using System.Net.Http.Json;
using System.Text.Json;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// The data subscription a child computer was handed by another computer: which account and
/// seat the other computer's hand-off rode on and what address that seat's machine answers on.
/// </summary>
public static class ChildSeat
{
    public static string PathFor(string? root = null) =>
        Path.Combine(root ?? FaaCycleSettings.Root, "child-seat.json");

    public static string FreedNotePath(string? root = null) =>
        Path.Combine(root ?? FaaCycleSettings.Root, "child-seat-freed.txt");

    public static Saved? Load(string? root = null)
    {
        try
        {
            return JsonSerializer.Deserialize<Saved>(File.ReadAllText(PathFor(root)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A loaded record that is also inside its expiry.</summary>
    public static bool IsLive(string? root = null, DateTimeOffset? now = null)
    {
        var saved = Load(root);
        if (saved == null || string.IsNullOrWhiteSpace(saved.Receipt))
            return false;
        if (string.IsNullOrWhiteSpace(saved.Expires))
            return true;
        if (!DateTimeOffset.TryParse(saved.Expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var expires)
            && !DateTimeOffset.TryParse(saved.Expires, out expires))
            return true;
        return expires > (now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>The last remote-removal note. Missing is normally the live state.</summary>
    public static string? FreedNote(string? root = null)
    {
        try
        {
            var text = File.ReadAllText(FreedNotePath(root)).Trim();
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Keep a successful hand-off. A machine already using its own account is never
    /// overwritten — that conflict belongs first, and silently replacing the subscription
    /// identity would make later unregister/free calls ambiguous.</summary>
    public static Saved SaveGrant(
        LanAttachResponse grant,
        string parentAddress,
        string? root = null)
    {
        if (ParentSeat.Load(root) != null)
            throw new InvalidOperationException(
                "This computer already uses a data subscription. Free it before using another computer's.");
        if (!grant.Ok || string.IsNullOrWhiteSpace(grant.Receipt))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(grant.Message)
                ? "The other computer did not share its subscription."
                : grant.Message);

        var saved = new Saved(
            grant.Email ?? "",
            grant.Receipt,
            grant.SeatId ?? "",
            grant.ParentSeatId,
            grant.Label,
            parentAddress,
            grant.Expires,
            DateTimeOffset.UtcNow.ToString("u"));
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(root))!);
        File.WriteAllText(PathFor(root),
            JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        try { File.Delete(FreedNotePath(root)); } catch { }

        ApplyProducts(grant.Products, root);
        return saved;
    }

    public static void ApplyProducts(
        IEnumerable<string>? names,
        string? root = null)
    {
        if (names == null)
            return; // an old payload without products; the grant still works.

        var next = new HashSet<DataWizard.PackKind>();
        foreach (var raw in names)
        {
            if (Enum.TryParse<DataWizard.PackKind>(raw, ignoreCase: true, out var kind)
                && DataWizard.NeedsSeat(kind))
                next.Add(kind);
        }

        var stale = ProductSeats.Load(root).Where(kind => !next.Contains(kind)).ToList();
        if (stale.Count > 0)
            ProductSeats.Remove(stale, root);
        ProductSeats.Save(next, root);
    }

    public static void MarkParentFreed(string? root = null) =>
        Drop(root, "The other computer unsubscribed its data subscription. This computer stopped using that data.");

    public static void StopLocal(string? root = null) =>
        Drop(root, "This computer stopped using the other computer's data subscription. That computer still has it.");

    private static void Drop(string? root, string note)
    {
        try { File.Delete(PathFor(root)); } catch { }
        ProductSeats.Clear(root);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FreedNotePath(root))!);
            File.WriteAllText(FreedNotePath(root), note);
        }
        catch { }
    }

    public sealed record Saved(
        string Email,
        string Receipt,
        string SeatId,
        string? ParentSeatId,
        string? ParentLabel,
        string ParentAddress,
        string? Expires,
        string AttachedAt);

    public sealed record StoreStatus(bool? Active, string? Reason, string? Message);

    /// <summary>Ask the data store whether this tab is still part of the signed-in account at
    /// all. Account authentication alone is not enough: the parent computer can unsubscribe,
    /// detach, or forget this exact tab while the account token remains valid.</summary>
    public static async Task<StoreStatus> QueryStoreAsync(
        string? root = null,
        HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        var saved = Load(root);
        if (saved == null || string.IsNullOrWhiteSpace(saved.Receipt))
            return new StoreStatus(null, "no_receipt", null);

        try
        {
            using var http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(20);
            using var resp = await http.PostAsJsonAsync(
                new Uri(new Uri(ParentSeat.StoreBase), "data/parent/child/status"),
                new { token = saved.Receipt, machineId = InstrumentStudio.Core.Sealing.MachineId.Current() },
                ct);
            var json = (await resp.Content.ReadFromJsonAsync<JsonElement>(ct)).Clone();
            var reason = json.TryGetProperty("reason", out var r) ? r.GetString() : null;
            var message = json.TryGetProperty("message", out var m) ? m.GetString() : null;
            if (!resp.IsSuccessStatusCode)
                return new StoreStatus(null, reason, message);
            return new StoreStatus(
                json.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True,
                reason,
                message);
        }
        catch
        {
            return new StoreStatus(null, "offline", null);
        }
    }
}
