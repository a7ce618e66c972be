namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A C# object handed to a script as an opaque full userdata: the script can keep it and pass it back,
    /// nothing more.
    /// </summary>
    public sealed class UserData
    {
        internal UserData(object obj) { Object = obj; }

        public object Object { get; }

        public static DynValue Create(object obj) => DynValue.NewUserData(obj);
    }
}
