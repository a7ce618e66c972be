namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// The library set a <see cref="Script"/> opens. Lua 5.4's standard libraries are opened and then
    /// cut down by the script prelude, so the one preset is the soft sandbox.
    /// </summary>
    public enum CoreModules
    {
        Preset_SoftSandbox,
    }
}
