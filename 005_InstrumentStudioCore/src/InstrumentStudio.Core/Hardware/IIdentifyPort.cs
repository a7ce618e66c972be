namespace InstrumentStudio.Core.Hardware;

/// <summary>A channel identification talks over: a serial port, or a stand-in for one.</summary>
public interface IIdentifyPort : IDisposable
{
    void Write(string text);

    /// <summary>Whatever has arrived since the last read; "" when nothing has.</summary>
    string ReadExisting();
}
