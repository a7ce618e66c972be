namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Spaces keyframes at least <see cref="MinGapMs"/> apart. A request that arrives too soon stays armed and is
/// honoured by a later <see cref="Poll"/>, on whatever thread reads it.
/// </summary>
public sealed class KeyframePace
{
    /// <summary>The minimum spacing between two keyframes.</summary>
    public const int MinGapMs = 1000;

    private readonly object _gate = new();

    private long _last = long.MinValue;

    private bool _waiting;

    /// <summary>Returns whether the keyframe is due now. When it is not, the keyframe stays armed and the next
    /// ordinary frame is sent in its place.</summary>
    public bool Arm(long nowMs)
    {
        lock (_gate)
        {
            if (_last != long.MinValue && nowMs - _last < MinGapMs)
            {
                _waiting = true;
                return false;
            }
            _last = nowMs;
            return true;
        }
    }

    /// <summary>Returns whether an armed keyframe has become due, and takes it.</summary>
    public bool Poll(long nowMs)
    {
        lock (_gate)
        {
            if (!_waiting)
            {
                return false;
            }
            if (_last != long.MinValue && nowMs - _last < MinGapMs)
            {
                return false;
            }
            _waiting = false;
            _last = nowMs;
            return true;
        }
    }

    /// <summary>Records a keyframe sent for any other reason, so the wait measures from it.</summary>
    public void Mark(long nowMs)
    {
        lock (_gate)
        {
            _last = nowMs;
        }
    }
}
