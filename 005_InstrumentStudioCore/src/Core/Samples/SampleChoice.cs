namespace InstrumentStudio.Core.Samples;

/// <summary>
/// What to do with a shipped sample that differs from the copy the user owns.
/// </summary>
public enum SampleChoice
{
    /// <summary>Leave the user's copy and do not offer this shipped version again.</summary>
    NotNow,

    /// <summary>Back the user's copy up, then put the shipped version in its place.</summary>
    Replace,

    /// <summary>Install the shipped version beside the user's copy, under a new name.</summary>
    KeepBoth,
}
