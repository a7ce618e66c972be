using System;
using System.Threading.Tasks;
using InstrumentStudio.Core.PanelStream;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Asks a device to bring up the picture: its picture size is remembered, a wake beat goes to its
/// address (<see cref="TabletWake"/>), and once the device answers its address counts among
/// <see cref="TabletStreams.PoweredOn"/>. The answer is whether the device read the beat.
/// </summary>
public static class ViewerPicture
{
    /// <param name="onlyThis">The other devices stop counting as showing the picture.</param>
    /// <param name="size">The picture size mode (<see cref="TabletStreamSize"/>), or null to keep the one remembered.</param>
    public static Task<bool> ShowAsync(string? viewerId, string? address, string? addonVersion, bool onlyThis, string? size)
    {
        if (!string.IsNullOrWhiteSpace(viewerId) && size != null)
            TabletStreamSizeMemory.Set(viewerId, TabletStreamSize.Normalize(size));
        var ip = ViewerDiscovery.Canonical(address);
        var port = TabletStreams.Current?.Port is > 0 and var live ? live : StreamPairing.DefaultPort;
        var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        TabletWake.Send(ip, HostIdentity.DisplayName(), port, ok =>
        {
            if (ok)
                lock (TabletStreams.PoweredOn)
                {
                    if (onlyThis) TabletStreams.PoweredOn.Clear();
                    TabletStreams.PoweredOn.Add(ip);
                }
            answered.TrySetResult(ok);
        });
        return answered.Task;
    }

    /// <summary>The same for a saved tablet of the panel, whose picture size is kept on the tablet.</summary>
    public static Task<bool> ShowAsync(PanelDocument document, TabletTarget target, bool onlyThis, string? size)
    {
        if (size != null) target.StreamSize = TabletStreamSize.Normalize(size);
        return ShowAsync(target.ViewerId, target.Address, null, onlyThis, size);
    }
}
