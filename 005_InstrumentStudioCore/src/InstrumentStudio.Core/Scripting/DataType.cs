namespace InstrumentStudio.Core.Scripting
{
    /// <summary>The type of a <see cref="DynValue"/>.</summary>
    public enum DataType
    {
        /// <summary>Lua nil.</summary>
        Nil,
        /// <summary>No value at all (a function that returned nothing, an argument past the end).</summary>
        Void,
        Boolean,
        Number,
        String,
        /// <summary>A Lua function of the script's state.</summary>
        Function,
        Table,
        /// <summary>Several values, as a function returns them.</summary>
        Tuple,
        UserData,
        /// <summary>A C# callback exposed to the script.</summary>
        ClrFunction,
    }
}
