/*
 * Coordinates per-id window captures through static state that every method guards with one lock.
 * Slots holds the latest frame and status for each id. Holds records which owners keep an id
 * alive, and Release stops the capture once the last owner leaves. Sync is the repeated driver: it
 * removes slots that are neither listed nor held, lists windows through the backend, and then
 * starts, queues for a choice, marks minimized or sets waiting for each layer. A backend must be
 * installed with Use before any capture can start; ChooseAsync lets the user pick a window on
 * screen instead.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;






namespace InstrumentStudio.Core.Panel;


public static class PopoutCaptureHub
{
    /// <summary>
    /// Guards all four dictionaries. Methods hold it only around dictionary access and call Stop,
    /// Dispose and backend methods after releasing it, since Stop takes the lock itself.
    /// </summary>
    static readonly object Gate = new();

    static readonly Dictionary<string, PopoutSlot> Slots = new(StringComparer.Ordinal);
    static readonly Dictionary<string, IDisposable> Sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an id to the set of owner names holding it. An id with an entry here survives Sync even
    /// when no layer lists it.
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> Holds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds layers waiting for the user to choose among ambiguous matches, at most one per id,
    /// until TryTakeChoice removes them.
    /// </summary>
    static readonly Dictionary<string, WindowCaptureLayer> Choices = new(StringComparer.Ordinal);
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMilliseconds(500);
    static readonly CensusGate Census = new();

    public static IPopoutCapture? Backend { get; private set; }

    /// <summary>
    /// Receives a source tag and the exception. It is invoked inside try/catch, so an exception
    /// thrown by the handler is swallowed.
    /// </summary>
    public static Action<string, Exception>? Fault { get; set; }

    /// <summary>
    /// May return a disposable that keeps something hidden while the user picks; ChooseAsync
    /// disposes it in its finally block on every path.
    /// </summary>
    public static Func<IDisposable?>? ConcealForPick { get; set; }

    public static bool Supported => Backend?.Supported == true;
    /// <summary>
    /// Falls back to fixed text when no backend is installed.
    /// </summary>
    public static string Reason => Backend?.Reason ?? "Window capture is only available on Windows.";

    /// <summary>
    /// Replaces the backend without stopping sessions started by the previous one.
    /// </summary>
    public static void Use(IPopoutCapture backend) => Backend = backend;

    /// <summary>
    /// Creates a slot on first request and returns the same instance for the same ordinal id
    /// afterwards, so callers can keep the reference.
    /// </summary>
    public static PopoutSlot Slot(string id)
    {
        lock (Gate)
        {
            if (!Slots.TryGetValue(id, out var slot)) Slots[id] = slot = new PopoutSlot();
            return slot;
        }
    }

    public static int SessionCount { get { lock (Gate) return Sessions.Count; } }

    public static int Holders(string id)
    {
        lock (Gate) return Holds.TryGetValue(id, out var set) ? set.Count : 0;
    }

    /// <summary>
    /// Null or empty owner or id is ignored. Because owners live in a HashSet, acquiring twice with
    /// the same owner still counts as one holder.
    /// </summary>
    public static void Acquire(string owner, string id)
    {
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(id)) return;
        lock (Gate)
        {
            if (!Holds.TryGetValue(id, out var set)) Holds[id] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(owner);
        }
    }

    /// <summary>
    /// An unknown id returns without stopping anything. For example, with owners {a, b}, Release(a)
    /// leaves the capture running, and Release(b) empties the set, drops the entry and calls Stop
    /// outside the lock.
    /// </summary>
    public static void Release(string owner, string id)
    {
        var dead = false;
        lock (Gate)
        {
            if (!Holds.TryGetValue(id, out var set)) return;
            set.Remove(owner);
            if (set.Count == 0)
            {
                Holds.Remove(id);
                dead = true;
            }
        }
        if (dead) Stop(id);
    }

    /// <summary>
    /// Removes any recorded session and pending choice but keeps the slot. It then disposes the
    /// session (ignoring its errors), tells the backend to stop, and resets the slot to waiting
    /// with no picture and no pending stop request.
    /// </summary>
    public static void Stop(string id)
    {
        IDisposable? session;
        PopoutSlot? slot;
        lock (Gate)
        {
            Sessions.Remove(id, out session);
            Slots.TryGetValue(id, out slot);
            Choices.Remove(id);
        }
        try { session?.Dispose(); } catch { }
        Backend?.Stop(id);

        if (slot != null)
        {
            slot.ClearStop();
            slot.ClearPicture();
            slot.SetStatus("waiting", CaptureSource.WaitingText(""));
        }
    }

    /// <summary>
    /// Skipped when the layer was already asked or has no id. Offering again for the same id
    /// replaces the earlier entry.
    /// </summary>
    public static void OfferChoice(WindowCaptureLayer layer)
    {
        if (layer.ChoiceAsked || string.IsNullOrEmpty(layer.Id)) return;
        lock (Gate) Choices[layer.Id] = layer;
    }

    /// <summary>
    /// Takes whichever entry the dictionary enumerates first, so this is not first-in first-out.
    /// Setting ChoiceAsked makes OfferChoice ignore the layer until Sync clears the flag on a
    /// unique match.
    /// </summary>
    public static bool TryTakeChoice(out WindowCaptureLayer layer)
    {
        lock (Gate)
        {
            if (Choices.Count == 0)
            {
                layer = null!;
                return false;
            }

            var pair = Choices.First();
            Choices.Remove(pair.Key);
            layer = pair.Value;
            layer.ChoiceAsked = true;
            return true;
        }
    }

    public static void NotePickerFailure(Exception ex)
    {
        CaptureTrace.Note("picker-failed", ex.GetType().Name + ": " + ex.Message);
        try { Fault?.Invoke("picker", ex); } catch { }
    }

    /// <summary>
    /// Returns false when there is no backend, when the pick is cancelled or yields nothing, or
    /// when the start fails. Other exceptions go to NotePickerFailure, and the concealment is
    /// always disposed.
    /// </summary>
    public static async Task<bool> ChooseAsync(WindowCaptureLayer layer, CancellationToken cancel = default)
    {
        if (Backend == null) return false;
        IDisposable? hidden = null;
        try
        {
            hidden = ConcealForPick?.Invoke();
            var sight = await Backend.PickOnScreenAsync(cancel);
            if (sight == null) return false;

            var all = Backend.List();
            // Prefers the entry from a fresh list with the same handle, falling back to the picked
            // sight when the list lacks it.
            var picked = all.FirstOrDefault(w => w.Handle == sight.Handle) ?? sight;

            // Remember runs before TryStart, so the pick is recorded even when the start then
            // fails.
            CaptureSource.Remember(layer, picked, all);
            var slot = Slot(layer.Id);
            if (!Backend.TryStart(layer, picked, slot, out var error))
            {
                slot.SetStatus("unavailable", error ?? "The window did not start.");
                return false;
            }
            CaptureTrace.Mark(slot, "matched", "picked hwnd=" + picked.Handle);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            NotePickerFailure(ex);
            return false;
        }
        finally
        {
            hidden?.Dispose();
        }
    }

    /// <summary>
    /// Snapshots the flagged ids under the lock and stops them afterwards; Stop clears each slot's
    /// stop request.
    /// </summary>
    public static void PumpStops()
    {
        List<string> dead;
        lock (Gate) dead = Slots.Where(p => p.Value.StopRequested).Select(p => p.Key).ToList();
        foreach (var id in dead) Stop(id);
    }

    public static void Sync(IEnumerable<WindowCaptureLayer> layers)
    {
        var keep = layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        List<string> orphans;
        // Orphans are slot ids that no layer lists and no owner holds. For example, with slots {a,
        // b, c}, layers {a} and holds {b}, only c is removed.
        lock (Gate) orphans = Slots.Keys.Where(id => !keep.Contains(id) && !Holds.ContainsKey(id)).ToList();
        foreach (var id in orphans) Remove(id);

        var backend = Backend;
        // Without a usable backend, each layer is marked unavailable with Reason and no window
        // listing happens.
        if (backend == null || !backend.Supported)
        {
            foreach (var layer in layers) Slot(layer.Id).SetStatus("unavailable", Reason);
            return;
        }

        // Passes the current time and a one-second span to the census gate, and skips the whole
        // pass when it refuses.
        if (!Census.TryEnter(DateTime.UtcNow.Ticks, TimeSpan.FromSeconds(1).Ticks)) return;

        IReadOnlyList<WindowSight> windows;
        // A listing failure marks every layer unavailable with the exception message.
        try { windows = backend.List(); }
        catch (Exception ex)
        {
            foreach (var layer in layers) Slot(layer.Id).SetStatus("unavailable", ex.Message);
            return;
        }

        foreach (var layer in layers)
        {
            var slot = Slot(layer.Id);
            CaptureSource.SeedStartup(layer, windows);

            // The stage is read before resolving so that a return from waiting, closed or
            // ambiguous can be traced as a reattachment.
            var before = slot.Read().Stage;
            var kind = CaptureSource.Resolve(windows, layer, out var candidate, out var score);
            var why = CaptureSource.ScoreLine(layer, windows);

            if (kind == WindowBindKind.Unique && candidate != null)
            {
                CaptureSource.NoteOthers(layer, windows);
                // Skips the restart when the slot is already live on the same window handle.
                var alreadyLive = slot.Read().Status == "live" && layer.LiveHandle == candidate.Handle;
                if (alreadyLive) continue;

                // Clearing ChoiceAsked lets a later ambiguity offer the choice again.
                layer.ChoiceAsked = false;
                if (!backend.TryStart(layer, candidate, slot, out var error))
                {
                    slot.SetStatus("unavailable", error ?? "The window could not be captured.");
                    continue;
                }
                layer.SeenOthers.Clear();
                CaptureTrace.Mark(slot, "matched", "score=" + score + " hwnd=" + candidate.Handle + " " + why);
                var returned = before is "waiting" or "session-closed" or "item-closed" or "ambiguous";
                if (returned) CaptureTrace.Mark(slot, "reattached", "hwnd=" + candidate.Handle + " " + why);
            }
            else if (kind == WindowBindKind.Ambiguous)
            {
                // The trace is written only when first entering ambiguous, while the status is
                // refreshed on every pass.
                if (slot.Read().Stage != "ambiguous") CaptureTrace.Mark(slot, "ambiguous", "score=" + score + " " + why);
                slot.SetStatus("ambiguous", "More than one window matches. Choose this capture's window.");
                OfferChoice(layer);
            }
            else if (kind == WindowBindKind.Minimized)
            {
                slot.SetStatus("minimized", "The window is minimized. Restore it, then it will be captured.");
            }
            else
            {
                // No usable match: a capture that still has a frame or reports live is stopped,
                // and the trace is written only on the change to waiting.
                if (slot.HasFrame || slot.Read().Status == "live") Stop(layer.Id);
                var text = CaptureSource.WaitingText(layer.Name);
                if (slot.Read().Stage != "waiting") CaptureTrace.Mark(slot, "waiting", text + " " + why);
                slot.SetStatus("waiting", text);
            }
        }
    }

    /// <summary>
    /// Drops holds and any pending choice first, lets Stop reset the slot, then removes the slot
    /// from the map and disposes it.
    /// </summary>
    public static void Remove(string id)
    {
        PopoutSlot? slot;
        lock (Gate)
        {
            Holds.Remove(id);
            Choices.Remove(id);
        }
        Stop(id);
        lock (Gate) Slots.Remove(id, out slot);
        slot?.Dispose();
    }

    /// <summary>
    /// Works on a snapshot of ids because Remove changes Slots.
    /// </summary>
    public static void DisposeAll()
    {
        List<string> ids;
        lock (Gate) ids = Slots.Keys.ToList();
        foreach (var id in ids) Remove(id);
    }
}
