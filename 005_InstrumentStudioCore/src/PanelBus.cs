using System.Collections.Concurrent;

namespace InstrumentStudio.Core;

/// <summary>
/// One message between panels. <c>From</c> is the sender's instance id,
/// <c>Uuid</c> its uuid, so a receiver can either correlate one conversation
/// or ask for everything a family of gauges has to say.
/// </summary>
public sealed record PanelMessage(string From, string Uuid, string Topic, string PayloadJson);

/// <summary>
/// The messages one running panel sees. Everything is scoped to a session -
/// instances that share a session and therefore one simulator value space.
///
/// It is the library, because the window shell and the standalone harness must not each grow their
/// own - they carry the same envelope, the same cap, the same queue bound, and the same rule that
/// a sender never hears its own message.</summary>
public static class PanelBus
{
    /// <summary>Largest accepted payload. A panel message is a frame of JSON, not a transfer;
    /// one past this is dropped and the sender is not told, which is the contract -
    /// Send has no failure to report.</summary>
    public const int MaxPayloadBytes = 64 * 1024;

    /// <summary>Queued messages per member. A panel that stops reading must not be able to hold an
    /// unbounded queue of what other panels say; early messages are the ones kept, and once a
    /// member is full further messages to it are dropped.</summary>
    public const int MaxQueued = 256;

    public sealed class Member
    {
        public required string Session { get; init; }
        public required string InstanceId { get; init; }
        public required string Uuid { get; init; }
        public required string Name { get; init; }

        // A FIFO the host drains, rather than callbacks the lua VM
        // (NLua/KeraLua) wires up itself - invoking lua from another thread
        // corrupts that VM's stack. The host dispatches onMessage on its own
        // update tick.
        public ConcurrentQueue<PanelMessage> Inbox { get; } = new();

        // Creation order, so Peers() is stable.
        internal long Order;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, List<Member>> Sessions = new(StringComparer.Ordinal);
    private static long _order;

    public static Member Join(string session, string instanceId, string uuid, string name)
    {
        Member member = new() { Session = session, InstanceId = instanceId, Uuid = uuid, Name = name };

        lock (Gate)
        {
            if (!Sessions.TryGetValue(session, out List<Member>? list))
            {
                Sessions[session] = list = new List<Member>();
            }

            int existing = list.FindIndex(x => x.InstanceId == instanceId);
            if (existing >= 0)
            {
                // Preserve the order we were created in, so fan-out order is
                // stable across a re-join.
                member.Order = list[existing].Order;
                list[existing] = member;
            }
            else
            {
                member.Order = ++_order;
                list.Add(member);
            }
        }

        return member;
    }

    public static void Leave(Member member)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(member.Session, out List<Member>? list))
            {
                return;
            }

            list.Remove(member);
            if (list.Count == 0)
            {
                Sessions.Remove(member.Session);
            }
        }
    }

    /// <summary>Everyone else in the sender's session, optionally narrowed to
    /// instances running one panel (uuid, case-insensitive) or one named
    /// instance.</summary>
    public static IReadOnlyList<Member> Peers(Member self, string? filter = null)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(self.Session, out List<Member>? list))
            {
                return Array.Empty<Member>();
            }

            return list
                .Where(x => !ReferenceEquals(x, self))
                .Where(x => x.InstanceId != self.InstanceId)
                .Where(x => string.IsNullOrWhiteSpace(filter)
                    || string.Equals(x.Uuid, filter, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Name, filter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Order)
                .ToList();
        }
    }

    /// <summary>Queue a message for each matching peer. Returns how many got
    /// it; delivery is at-most-once and never fails back at the sender.
    ///
    /// A member whose queue has reached <see cref="MaxQueued"/> is skipped: the early messages are
    /// the ones kept, so a full queue cannot grow, and a panel that stops reading cannot cost the
    /// host memory.</summary>
    public static int Send(Member self, string target, string topic, string payloadJson)
    {
        if (payloadJson.Length > MaxPayloadBytes)
        {
            return 0;
        }

        int delivered = 0;
        foreach (Member peer in Peers(self))
        {
            if (target != "*" && peer.InstanceId != target)
            {
                continue;
            }

            if (peer.Inbox.Count >= MaxQueued)
            {
                continue;
            }

            peer.Inbox.Enqueue(new PanelMessage(self.InstanceId, self.Uuid, topic, payloadJson));
            delivered++;
        }

        return delivered;
    }
}
