namespace InstrumentStudio.Core.Panel;

/// <summary>The sentences of pairing a device, in one place so the tray, the dialogs and the stream say
/// the same thing.</summary>
public static class PairingCopy
{
    /// <summary>The device sent no screen size and none was learned before.</summary>
    public static string UnknownSize(string? name)
    {
        var device = string.IsNullOrWhiteSpace(name) ? "the tablet" : name.Trim();
        return "Studio does not know the screen size of " + device + ". Open Simulation Panel on " + device + " and pair again.";
    }

    /// <summary>The device is connected but the encoder refused the picture.</summary>
    public static string ConnectedNotEncoded(string encoderError)
        => "The device is connected, but the picture could not be encoded. " + encoderError;

    /// <summary>A device's row in the display list, written like the screens above it.</summary>
    public static string DisplayItem(string name, int width, int height)
        => (string.IsNullOrWhiteSpace(name) ? "Tablet" : name.Trim()) + "  ·  " + width + "x" + height;

    /// <summary>The device choice stands in the open design, which is not saved.</summary>
    public static string DesignKept(string price)
        => "The device is kept in this design. Not saved. Saving needs Builder (" + price + ").";

    /// <summary>The heading of the panel choice a device asked for.</summary>
    public static string ChoosePanel(string? deviceName)
        => "Choose the panel to show on " + (string.IsNullOrWhiteSpace(deviceName) ? "the tablet" : deviceName.Trim()) + ".";
}
