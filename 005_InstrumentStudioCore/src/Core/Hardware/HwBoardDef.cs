namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// A board from the hardware boards database: its name, the prefix its added devices
/// carry, whether it sits on a channel, and its pins.
/// </summary>
public sealed record HwBoardDef(string Name, string AmPrefix, bool HasChannel, IReadOnlyList<HwBoardPin> Pins);

/// <summary>One pin of a board: the label printed on it and the GPIO number behind it.</summary>
public sealed record HwBoardPin(string Label, int Gpio);

/// <summary>A direct pin id resolved: the board, the channel it names ("" for a fixed port)
/// and the pin.</summary>
public sealed record HwPinRef(HwBoardDef Board, string Channel, HwBoardPin Pin);
