using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStudio.Core;

/// <summary>
/// Reads X-Plane datarefs over its UDP RREF protocol and writes the values
/// it receives to the bus under the dataref names.
/// </summary>
public sealed class XPlaneUdpBus : SimBus, IDisposable
{
    private readonly UdpClient _udp = new UdpClient(0);
    private readonly IPEndPoint _remote;
    private readonly Dictionary<int, string> _map = new Dictionary<int, string>();
    private readonly Dictionary<int, (string Base, int Slot, double[] Holder)> _arr
        = new Dictionary<int, (string, int, double[])>();

    private int _idx;

    public XPlaneUdpBus(string? host = null, int port = 49000)
    {
        host ??= SimulatorHost.Effective;
        var addr = IPAddress.TryParse(host, out var ip) ? ip
            : Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
              ?? IPAddress.Loopback;
        _remote = new IPEndPoint(addr, port);
        _udp.Client.ReceiveTimeout = 50;
    }

    /// <summary>
    /// Subscribes to a dataref on the bus and asks X-Plane to send it. An array
    /// type is requested one element at a time, each under its own index.
    /// </summary>
    public void SubscribeRemote(string dataref, string type, Action<object> callback)
    {
        Subscribe(dataref, type, callback);
        MsfsXPlaneBridge.Follow(this, dataref, type, callback, MsfsTranslate.Current);
        int elements = ArrayLength(type);
        if (elements > 0)
        {
            var holder = new double[elements];
            for (int i = 0; i < elements; i++)
            {
                int id = _idx++;
                _arr[id] = (dataref, i, holder);
                SendRref(id, dataref + "[" + i + "]");
            }
        }
        else
        {
            int id = _idx++;
            _map[id] = dataref;
            SendRref(id, dataref);
        }
    }

    private void SendRref(int idx, string dataref)
    {
        var b = new byte[5 + 4 + 4 + 400];
        Encoding.ASCII.GetBytes("RREF\0").CopyTo(b, 0);
        BitConverter.GetBytes(10).CopyTo(b, 5);
        BitConverter.GetBytes(idx).CopyTo(b, 9);
        Encoding.ASCII.GetBytes(dataref).CopyTo(b, 13);
        _udp.Send(b, b.Length, _remote);
    }

    // The element count of an array type such as "float[8]"; 0 for a scalar.
    static int ArrayLength(string? type)
    {
        var t = (type ?? "").Trim();
        var open = t.IndexOf('[');
        return open > 0 && t.EndsWith("]") && int.TryParse(t.Substring(open + 1, t.Length - open - 2), out var n) && n > 0
            ? n : 0;
    }

    public void Pump()
    {
        try
        {
            IPEndPoint? ep = null;
            var b = _udp.Receive(ref ep);
            if (b.Length < 13 || Encoding.ASCII.GetString(b, 0, 4) != "RREF")
            {
                return;
            }
            for (int off = 5; off + 8 <= b.Length; off += 8)
            {
                int id = BitConverter.ToInt32(b, off);
                float val = BitConverter.ToSingle(b, off + 4);
                if (_map.TryGetValue(id, out var df))
                {
                    Write(df, val);
                }
                else if (_arr.TryGetValue(id, out var r))
                {
                    r.Holder[r.Slot] = val;
                    Write(r.Base, (double[])r.Holder.Clone());
                }
            }
        }
        catch (SocketException) { }
    }

    public void Dispose()
    {
        _udp.Dispose();
    }
}
