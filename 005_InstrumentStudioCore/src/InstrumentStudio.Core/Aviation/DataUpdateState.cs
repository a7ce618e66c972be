namespace InstrumentStudio.Core.Aviation;

/// <summary>How one data check or download ended.</summary>
public enum DataUpdateState
{
    /// <summary>The newest data is already installed, or there is nothing published to get.</summary>
    UpToDate,
    /// <summary>New data was downloaded, unlocked and installed.</summary>
    Updated,
    /// <summary>The data server or the unlock service could not be reached; installed data keeps working.</summary>
    Offline,
    /// <summary>No purchase on this computer covers the data.</summary>
    NoLicense,
    /// <summary>The store refused the unlock: the subscription does not cover this cycle.</summary>
    Locked,
    /// <summary>Something went wrong with the manifest, the download or the unlock reply.</summary>
    Failed,
    /// <summary>The user cancelled the download; partial files are kept.</summary>
    Cancelled,
    /// <summary>The same as <see cref="Failed"/>.</summary>
    Error = Failed,
}
