using System.Text.Json.Serialization;
using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Core.Panel;

/// <summary>One thing a panel has handy to host: a local instrument, or a device the device list has found and the local catalog can run.</summary>
public sealed class PanelTrayItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>"instrument": an instrument package, main or placement window. "device": hardware the device list has found - its own instruments' cards, which the UI starts on its own.</summary>
    public string Kind { get; set; } = "instrument";
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string? PackagePath { get; set; }
    public string? StoreId { get; set; }
    /// <summary>Device kind - a fixed set, with each kind's instruments: DAQ boards, NICE knobs and others as they come.</summary>
    public string? Device { get; set; }
    public string? Board { get; set; }      // its name on the device list
    public string? Channel { get; set; }    // a device's channel numbers, "0" or "0:3"
    /// <summary>The port a device is on.</summary>
    public string? Port { get; set; }

    public bool IsDevice => string.Equals(Kind, "device", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsNice => IsDevice && (string.Equals(Device, "NICE", StringComparison.OrdinalIgnoreCase) || string.Equals(Board, "NICE knob", StringComparison.OrdinalIgnoreCase));

    /// <summary>The auto NICE entry: there from the start, filling in as the device list finds a NICE - so pressing Open starts it with nothing else to do.</summary>
    [JsonIgnore] public bool Auto { get; set; }
    /// <summary>Whether the device behind this is there - from the device list's own detection, which is not trusted anywhere else; null: not known.</summary>
    [JsonIgnore] public bool? Connected { get; set; }

    public string Subtitle => Connected switch
    {
        true => "Connected" + (string.IsNullOrEmpty(Port) ? "" : " · " + Port),
        false => "Not connected",
        _ => IsDevice ? (Board ?? "Device") + (string.IsNullOrEmpty(Channel) ? "" : " · channel " + Channel) + (string.IsNullOrEmpty(Port) ? "" : " · " + Port) : "Hardware-only instrument",
    };
    public Dictionary<string, string> Properties { get; set; } = new();
}

public static class PanelTray
{
    /// <summary>The id of the auto NICE tray entry.</summary>
    public const string NiceAutoId = "nice-auto";

    /// <summary>Adds a bare-metal instrument. Replacing one that is already there is left to the caller (the UI asks first).</summary>
    public static PanelTrayItem AddInstrument(PanelDocument doc, string name, string uuid, string? packagePath, string? storeId)
    {
        var item = new PanelTrayItem { Kind = "instrument", Name = name, Uuid = uuid, PackagePath = packagePath, StoreId = storeId };
        doc.Tray.Add(item);
        return item;
    }

    /// <summary>Adds one of the local devices it can find.</summary>
    public static PanelTrayItem AddDevice(PanelDocument doc, AddedDevice device) => AddDevice(doc, device, out _);

    /// <summary>Adds a device, reusing its tray item when there is one for the same board - a NICE on either port is the same board, so the one already there comes forward rather than being replaced. <paramref name="reused"/> tells the caller not to break the window that is running it.</summary>
    public static PanelTrayItem AddDevice(PanelDocument doc, AddedDevice device, out bool reused)
    {
        var nice = device.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase);
        var existing = doc.Tray.FirstOrDefault(t => t.IsDevice
            && (string.Equals(t.Device, device.DeviceName, StringComparison.OrdinalIgnoreCase)
                || nice && (t.IsNice || !string.IsNullOrEmpty(device.Port) && string.Equals(t.Port, device.Port, StringComparison.OrdinalIgnoreCase))));
        // A NICE has one entry at most: claim both slots, so the same one added the usual way comes forward instead of appearing twice.
        if (existing != null) doc.Tray.RemoveAll(t => !ReferenceEquals(t, existing)
            && t.IsDevice && (string.Equals(t.Device, device.DeviceName, StringComparison.OrdinalIgnoreCase)
                || nice && (t.IsNice || !string.IsNullOrEmpty(device.Port) && string.Equals(t.Port, device.Port, StringComparison.OrdinalIgnoreCase))));
        reused = existing != null;
        var item = existing ?? new PanelTrayItem { Kind = "device" };
        item.Name = device.Board;
        item.Device = device.DeviceName; item.Board = device.Board; item.Channel = device.Channel; item.Port = device.Port;
        if (existing == null) doc.Tray.Add(item);
        return item;
    }

    /// <summary>What the tray shows: the instruments and devices as saved, and - while NICE hardware is enabled - the NICE knob first, either the saved one or an auto entry, with its connection state and port filled in. It claims the slot, so the same NICE added the usual way does not appear twice.</summary>
    public static List<PanelTrayItem> Shown(PanelDocument doc, bool niceConnected, string? nicePort)
    {
        var result = doc.Tray.Where(t => !t.IsNice).ToList();
        if (!doc.Hardware.NiceEnabled) return result;

        var existing = doc.Tray.FirstOrDefault(t => t.IsNice);
        var item = existing ?? new PanelTrayItem { Id = NiceAutoId, Kind = "device", Name = "NICE knob", Device = "NICE", Board = "NICE knob", Channel = "", Auto = true };
        item.Connected = niceConnected;
        if (niceConnected) item.Port = nicePort;
        else if (item.Auto) item.Port = null;   // not connected: nothing to open; a panel's saved port stays
        result.Insert(0, item);
        return result;
    }

    public static bool Remove(PanelDocument doc, string id)
        => doc.Tray.RemoveAll(t => t.Id == id) > 0;

    /// <summary>Instrument-only tray entries as panel instruments, so headless ones Open too. Placed on top of the stack.</summary>
    public static IEnumerable<PanelInstrument> HeadlessInstruments(PanelDocument doc)
        => doc.Tray.Where(t => !t.IsDevice && !string.IsNullOrWhiteSpace(t.PackagePath))
            .Select(t => new PanelInstrument
            {
                InstanceId = t.Id, Uuid = t.Uuid, PackagePath = t.PackagePath!, StoreId = t.StoreId,
                Width = 0, Height = 0, Z = int.MaxValue, Properties = t.Properties,
            });
}
