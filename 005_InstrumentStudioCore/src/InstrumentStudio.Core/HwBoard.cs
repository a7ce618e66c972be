namespace InstrumentStudio.Core;

/// <summary>One hardware board and the wired pins it can carry.</summary>
public sealed record HwBoard(string Name, IReadOnlyList<string> Pins);
