namespace InstrumentStudio.Core.Panel;

/// <summary>The program's tablet stream as the panels, the tray and the pairing see it. The program
/// hands its one stream to <see cref="TabletStreams.Use"/>.</summary>
public interface ITabletStream
{
    IReadOnlyList<TabletFeed> Feeds { get; }
    bool Running { get; }
    bool SessionOpen { get; }
    bool HelloAccepted { get; }
    bool PictureFlowing { get; }
    string Token { get; }
    int Port { get; }
    string? PairCode { get; }
    DateTime? CodeExpiresUtc { get; }
    bool CodeUsed { get; }

    void Aim(string viewerId, string panelName);
    bool Shows(string viewerId, PanelDocument document);
    void StopViewer(string viewerId);
    void UseResume(string? viewerId, System.Net.IPAddress? peer);
    void UseApproval(Func<string, Func<bool>, string?> approve);
    void UsePairCode(string? code);
    string? RefreshCode();
    void FeedMock(IReadOnlyList<KeyValuePair<string, object>> batch);
    void ClearMock();
    string? Start(PanelDocument document, int width, int height, string token, int port);
    void WaitQuiet(int milliseconds);
    void Stop();
}
