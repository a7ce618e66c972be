namespace InstrumentStudio.Core;

/// <summary>The platform's BLE radio: whether it can be used, a scan for controllers, and a
/// connection to one of them by its id.</summary>
public interface IBleTransport
{
    Task<bool> AvailableAsync();

    Task<IReadOnlyList<BleDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken cancel);

    /// <summary>A connected link, or null when the device could not be reached.</summary>
    Task<IBleConnection?> ConnectAsync(string id, CancellationToken cancel);
}

/// <summary>One open BLE link: notifications come in through <see cref="Received"/>, writes go out
/// in pieces no wider than <see cref="MaxWrite"/>.</summary>
public interface IBleConnection : IDisposable
{
    string Id { get; }
    bool Connected { get; }
    int MaxWrite { get; }

    event Action<byte[]>? Received;
    event Action? Disconnected;

    Task WriteAsync(byte[] data);
}
