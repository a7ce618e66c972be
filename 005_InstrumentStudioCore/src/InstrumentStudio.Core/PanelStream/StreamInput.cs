using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>Interprets one command against a live panel, holding the left button between pointer events so a
/// drag over an instrument keeps dragging. A press over a captured window is taken by that window, and its
/// release follows it there.</summary>
public sealed class StreamInput
{
    public bool Down => _down;

    /// <summary>Apply a command for this panel. A press over a captured window is sent to that window, and the
    /// matching release goes back to it wherever the drag has gone; any other pointer event goes to the panel.
    /// Knob and release keep their own meanings.</summary>
    public bool Apply(PanelRuntime runtime, StreamCommand command, StreamDiagnostics diagnostics)
    {
        switch (command.Kind)
        {
            case "pointer":
                _down = command.Down;
                _x = command.X;
                _y = command.Y;
                diagnostics.NoteInput();
                if (command.Down && runtime.CaptureAt(command.X, command.Y, out PanelRuntime.CapturePress point))
                {
                    _capture = true;
                    _captureHandle = point.Handle;
                    _windowX = point.WindowX;
                    _windowY = point.WindowY;
                    return CapturePointer.TrySend(point.Handle, point.WindowX, point.WindowY, true)
                        || point.Handle != IntPtr.Zero;
                }
                else if (!command.Down && _capture)
                {
                    bool sent = CapturePointer.TrySend(_captureHandle, _windowX, _windowY, false);
                    _capture = false;
                    return sent || _captureHandle != IntPtr.Zero;
                }
                else if (command.Down && _capture)
                {
                    return _captureHandle != IntPtr.Zero;
                }
                else
                {
                    _capture = false;
                    return runtime.Pointer(command.X, command.Y, command.Down);
                }
            case "knob":
                diagnostics.NoteInput();
                return runtime.Drive(command.Instance, command.Control, command.Knob, command.Value);
            case "release":
                return Release(runtime, diagnostics);
            default:
                return false;
        }
    }

    /// <summary>Release whatever the host is still holding, at its last position. Safe to call when nothing is
    /// held, so a connection that dies mid-drag does not leave a knob or a window grabbed.</summary>
    public bool Release(PanelRuntime runtime, StreamDiagnostics diagnostics)
    {
        if (!_down)
            return false;
        _down = false;
        diagnostics.NoteRelease();
        if (_capture)
        {
            bool sent = CapturePointer.TrySend(_captureHandle, _windowX, _windowY, false);
            _capture = false;
            return sent || _captureHandle != IntPtr.Zero;
        }
        return runtime.Pointer(_x, _y, false);
    }

    private bool _down;
    private double _x;
    private double _y;
    private bool _capture;
    private IntPtr _captureHandle;
    private double _windowX;
    private double _windowY;
}
