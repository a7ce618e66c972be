using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace InstrumentStudio.Core
{
    /// <summary>Enumeration of the simulator's input events and the subscription of
    /// the ones somebody cares about.
    ///
    /// No P/Invoke in here; callers hand in the raw reply packets.</summary>
    public sealed class MsfsInputEvents
    {
        public readonly record struct Descriptor(string Name, ulong Hash, bool IsString);

        readonly Dictionary<string, Descriptor> _byName = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Descriptor> _pending = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<Action<double>>> _subs = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _subscribed = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, double> _values = new();

        /// <summary>The newest value the simulator has told us about for a control.
        /// "Never heard" and "zero" are indistinguishable until the first arrives.</summary>
        public bool TryGetValue(string name, out double value)
        {
            value = 0;
            return _byName.TryGetValue(name, out var d) && _values.TryGetValue(d.Hash, out value);
        }

        /// <summary>Model-set, for after a write the simulator will not echo back.
        /// TryGetValue reads this same store and a later reply from the
        /// simulator overwrites it.</summary>
        public void RememberValue(string name, double value)
        {
            if (!_byName.TryGetValue(name, out var d))
                return;
            _values[d.Hash] = value;
            ValueChanged?.Invoke(d.Name);
        }

        /// <summary>Raised with a control's name whenever its stored value is set.</summary>
        public event Action<string> ValueChanged;

        /// <summary>The value a step of delta from current lands on; an unknown
        /// current value stays unknown.</summary>
        public static double? StepTarget(double? current, double delta)
        {
            if (current == null)
                return null;
            return current.Value + delta;
        }

        /// <summary>Fires once a full enumeration has been swapped in as the
        /// catalogue.</summary>
        public event Action Changed;

        public bool TryGet(string name, out Descriptor d)
        {
            return _byName.TryGetValue(name, out d);
        }

        /// <summary>Every control somebody has asked about, and only those.</summary>
        public IEnumerable<string> WatchedNames =>
            _subs.Keys;

        /// <summary>Registers a callback for the subscribed values of a control.
        /// Names not in the catalogue are accepted; only catalogued ones get
        /// subscribed.</summary>
        public void Watch(string name, Action<double> callback)
        {
            if (!_subs.TryGetValue(name, out var list))
                _subs[name] = list = new List<Action<double>>();
            list.Add(callback);
        }

        /// <summary>The hashes that still need a subscription, and marks them sent.
        /// A watch registered after the catalogue arrived is picked up by the
        /// next call.</summary>
        public List<ulong> TakeUnsubscribed()
        {
            var hashes = new List<ulong>();
            foreach (var name in _subs.Keys)
            {
                if (_byName.TryGetValue(name, out var d) && _subscribed.Add(name))
                    hashes.Add(d.Hash);
            }
            return hashes;
        }

        /// <summary>Start a fresh enumeration. Entries fill in as the replies
        /// arrive and are swapped in whole once the last one is here, so a
        /// half-finished pass never reads as the catalogue.</summary>
        public void Reset()
        {
            _pending.Clear();
            _received = 0;
        }

        /// <summary>An enumerate reply: one part of a multi-part answer.</summary>
        public bool OnEnumerate(ReadOnlySpan<byte> packet)
        {
            const int listHeader = 28;
            if (packet.Length < listHeader)
                return false;
            int arraySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]);
            int outOf = (int)BinaryPrimitives.ReadUInt32LittleEndian(packet[24..]);
            for (int i = 0; i < arraySize; i++)
            {
                int at = listHeader + i * DescriptorSize;
                if (at + DescriptorSize > packet.Length)
                    break;
                var d = ReadDescriptor(packet.Slice(at, DescriptorSize));
                if (d.Name.Length > 0)
                    _pending[d.Name] = d;
            }

            if (++_received < Math.Max(1, outOf))
                return false;
            _byName.Clear();
            foreach (var kv in _pending)
                _byName[kv.Key] = kv.Value;
            _pending.Clear();
            _received = 0;
            _subscribed.Clear();
            All = _byName.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Changed?.Invoke();
            return true;
        }

        /// <summary>A get reply: store the value under the hash.</summary>
        public void OnGet(ReadOnlySpan<byte> packet, ulong hash)
        {
            if (ReadGet(packet) is not double value)
                return;
            RememberHash(hash, value);
        }

        void RememberHash(ulong hash, double value)
        {
            _values[hash] = value;
            foreach (var d in _byName.Values)
            {
                if (d.Hash == hash)
                    ValueChanged?.Invoke(d.Name);
            }
        }

        public void OnSubscribe(ReadOnlySpan<byte> packet)
        {
            // Hash at 12, a status at 20, then the value at 24.
            if (packet.Length < 32)
                return;
            ulong hash = BinaryPrimitives.ReadUInt64LittleEndian(packet[12..]);
            if (BinaryPrimitives.ReadUInt32LittleEndian(packet[20..]) != 0)
                return;
            double value = BinaryPrimitives.ReadDoubleLittleEndian(packet[24..]);
            RememberHash(hash, value);
            foreach (var d in _byName.Values)
            {
                if (d.Hash == hash && _subs.TryGetValue(d.Name, out var list))
                {
                    foreach (var cb in list)
                        cb(value);
                }
            }
        }

        /// <summary>A get reply: a status at 16 and a float64 at 20.</summary>
        public static double? ReadGet(ReadOnlySpan<byte> packet)
        {
            if (packet.Length < 28)
                return null;
            // A non-zero status carries no value.
            if (BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]) == 0)
                return BinaryPrimitives.ReadDoubleLittleEndian(packet[20..]);
            return null;
        }

        public static Descriptor ReadDescriptor(ReadOnlySpan<byte> d)
        {
            int nul = d[..64].IndexOf((byte)0);
            string name = Encoding.UTF8.GetString(d[..(nul < 0 ? 64 : nul)]);
            return new Descriptor(name,
                BinaryPrimitives.ReadUInt64LittleEndian(d[64..]),
                BinaryPrimitives.ReadUInt32LittleEndian(d[72..]) == 1);
        }

        public IReadOnlyList<Descriptor> All { get; private set; } = Array.Empty<Descriptor>();

        public const int RecvEnumerate = 34, RecvGet = 35, RecvSubscribe = 36;
        public const int DescriptorSize = 64 + 8 + 4;
        const int ListHeader = 28;

        int _received;

        /// <summary>An enumerate reply in the layout OnEnumerate reads.</summary>
        public static byte[] BuildEnumerate(IReadOnlyList<Descriptor> items, int entry = 0, int outOf = 1)
        {
            var p = new byte[ListHeader + items.Count * DescriptorSize];
            BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)p.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), RecvEnumerate);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(16), (uint)items.Count);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(20), (uint)entry);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(24), (uint)outOf);
            for (int i = 0; i < items.Count; i++)
            {
                int at = ListHeader + i * DescriptorSize;
                var name = Encoding.UTF8.GetBytes(items[i].Name);
                name.AsSpan(0, Math.Min(63, name.Length)).CopyTo(p.AsSpan(at));
                BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(at + 64), items[i].Hash);
                BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(at + 72), (uint)(items[i].IsString ? 1 : 0));
            }
            return p;
        }
    }
}
