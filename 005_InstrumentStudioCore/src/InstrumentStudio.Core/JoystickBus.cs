using System.Runtime.InteropServices;

namespace InstrumentStudio.Core;

/// <summary>Polls every attached joystick, wheel and gamepad and delivers
/// button/axis changes to the registered callbacks.</summary>
///
/// <para>Windows reads XInput (<c>xinput1_4.dll</c>). Linux reads
/// <c>/dev/input/js*</c>, the kernel joystick interface. It is opened
/// non-blocking and drained each engine frame, so it adds nothing when idle.</para>
///
/// <para>Everything is read on the engine's worker thread, like the simulator
/// link and the hardware ports, so the gauges and the script engine need no
/// locking.</para>
public sealed class JoystickBus
{
    private readonly List<(string Name, Action<string, int, double> Callback)> _watch = new();
    private readonly List<string> _names = new();
    private readonly List<LinuxPad> _linux = new();
    private readonly uint[] _packet = new uint[4];
    private readonly ushort[] _buttons = new ushort[4];
    private bool _scanned;

    [DllImport("xinput1_4", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint user, out XInputState state);

    [DllImport("libc", EntryPoint = "open")]
    private static extern int open(string path, int flags);

    [DllImport("libc", EntryPoint = "read")]
    private static extern int read(int fd, byte[] buffer, int count);

    /// <summary>Names of the controllers found right now.</summary>
    public IReadOnlyList<string> List()
    {
        Scan();
        return _names;
    }

    /// <summary>Delivers "BUTTON"/"AXIS", the number, and the value: pressed or
    /// released is 1/0 for a button; -1..1 for an axis.</summary>
    public void Watch(string name, Action<string, int, double> callback)
    {
        Scan();
        _watch.Add((name, callback));
    }

    /// <summary>Reads every controller once. Called from the engine's worker loop.</summary>
    public void Pump()
    {
        Scan();
        if (OperatingSystem.IsWindows()) PollXInput();
        else if (OperatingSystem.IsLinux()) PollLinux();
    }

    private void Scan()
    {
        if (_scanned) return;
        _scanned = true;
        if (OperatingSystem.IsWindows())
        {
            for (uint i = 0; i < 4; i++)
            {
                if (XInputGetState(i, out _) == 0) _names.Add("XInput " + i);
            }
            return;
        }
        if (OperatingSystem.IsLinux() && Directory.Exists("/dev/input"))
        {
            foreach (var path in Directory.GetFiles("/dev/input", "js*").OrderBy(p => p))
            {
                const int OReadWrite = 2, ONonBlock = 0x800;
                var fd = open(path, OReadWrite | ONonBlock);
                if (fd < 0) continue;
                _linux.Add(new LinuxPad(path, fd));
                _names.Add(Path.GetFileName(path));
            }
        }
    }

    private void PollXInput()
    {
        for (uint i = 0; i < 4; i++)
        {
            if (XInputGetState(i, out var now) != 0 || now.PacketNumber == _packet[i]) continue;
            _packet[i] = now.PacketNumber;
            var pad = "XInput " + i;
            var changed = now.Gamepad.Buttons ^ _buttons[i];
            _buttons[i] = now.Gamepad.Buttons;
            for (var b = 0; b < 16; b++)
            {
                if (((changed >> b) & 1) != 0) Fire(pad, "BUTTON", b, (now.Gamepad.Buttons >> b) & 1);
            }
            Fire(pad, "AXIS", 0, now.Gamepad.ThumbLX / 32767.0);
            Fire(pad, "AXIS", 1, now.Gamepad.ThumbLY / 32767.0);
            Fire(pad, "AXIS", 2, now.Gamepad.ThumbRX / 32767.0);
            Fire(pad, "AXIS", 3, now.Gamepad.ThumbRY / 32767.0);
        }
    }

    /// <summary>The kernel writes 8-byte events: time (4), value (2), type (1), number (1).</summary>
    private void PollLinux()
    {
        var ev = new byte[8];
        foreach (var pad in _linux)
        {
            while (read(pad.Fd, ev, 8) == 8)
            {
                var value = BitConverter.ToInt16(ev, 4);
                var type = ev[6] & 0x7F;   // strip the INIT bit
                var number = ev[7];
                if (type == 1) Fire(Path.GetFileName(pad.Path), "BUTTON", number, value);
                else if (type == 2) Fire(Path.GetFileName(pad.Path), "AXIS", number, value / 32767.0);
            }
        }
    }

    private void Fire(string pad, string kind, int number, double value)
    {
        foreach (var w in _watch)
        {
            if (w.Name == pad) w.Callback(kind, number, value);
        }
    }

    private readonly record struct LinuxPad(string Path, int Fd);

    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }
}
