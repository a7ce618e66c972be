namespace InstrumentStudio.Core.Panel;

/// <summary>One panel a running stream offers: the viewer it is for, the panel's name, whether that
/// viewer's session is live, and the frame size it is sent at.</summary>
public readonly record struct TabletFeed(string ViewerId, string PanelName, bool Connected, int Width, int Height);
