namespace InstrumentStudio.Core;

// The AF metering rings' direction switches as ONE latched press. The aircraft has no
// per-ring reverse variable and the per-ring knobs are always 0, so the ring-select
// control's B:6 is what reverses the ring currently selected. Display model only — when
// we have told the device, HID reports are unreliable and we keep our own answer; we take
// the device back when told. One switch keeps its state until the next latched press,
// exactly like a button; the two are independent, as on the aircraft.
public sealed class ReverseToggles
{
    // Past this after a press, the first checkbox variable change is taken as the device's
    // declaration, not the echo — the hardware can drag its LED around on its own. A
    // variable that never changes says nothing either, so the state is left alone.
    public static readonly TimeSpan EchoWait = TimeSpan.FromSeconds(2);

    DateTime? _pendingSince;

    public bool Outer { get; private set; }
    public bool Inner { get; private set; }

    public const string ReflashNote = "Reflash from Studio to set rings separately.";

    public (bool Outer, bool Inner) Click(bool outer, bool inner, DateTime now)
    {
        Outer = outer;
        Inner = inner;
        _pendingSince = now;
        return (Outer, Inner);
    }

    // The press was refused (B:6 is G1000-only firmware; a refusal is data).
    public void Revert(bool? knobOuter, bool? knobInner)
    {
        _pendingSince = null;
        Outer = knobOuter == true;
        Inner = knobInner == true;
    }

    // True when the state changed. Not our press going through → the device's state is
    // taken as declared.
    public bool Sync(bool? knobOuter, bool? knobInner, DateTime now)
    {
        if (knobOuter is not { } o || knobInner is not { } i) return false;
        if (_pendingSince is { } since)
        {
            if (o == Outer && i == Inner) { _pendingSince = null; return false; }
            if (now - since < EchoWait) return false;
            _pendingSince = null;
        }
        if (o == Outer && i == Inner) return false;
        Outer = o; Inner = i;
        return true;
    }

    // One latched press reverses one ring's machine. The aircraft still knows both
    // directions, and declaring it so lets the drum settle onto a clean midpoint.
    public static bool Usable(bool present, bool? perRing)
        => present && perRing == true;
}
