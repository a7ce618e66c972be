using System.Collections.Generic;
using System.Linq;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Desktop.Views;

/// <summary>The saved-sweep library folder list. A thin desktop face over the shared
/// <see cref="SharedLibrary"/> record, kept separate from the Avalonia window so the
/// persistence-and-fallback half is checkable headless.</summary>
public static class LibraryRoots
{
    /// <summary>The default library folder, used as the fallback when no folder is saved.</summary>
    public static string DefaultRoot => UserFolders.DefaultRoot();

    /// <summary>Every folder the library searches, ranked in order. Falls back to
    /// <see cref="DefaultRoot"/> alone when the shared record lists none. Reads the
    /// shared record every time.</summary>
    public static List<string> All()
    {
        var rooted = SharedLibrary.Load().Folders;
        return rooted.Count > 0 ? rooted : new List<string> { DefaultRoot };
    }

    /// <summary>Persists the list, preserving the other shared preferences (another
    /// process may have written them since this one read).</summary>
    public static bool Save(IEnumerable<string> roots)
    {
        var data = SharedLibrary.Load();
        data.Folders = roots.ToList();
        return SharedLibrary.Save(data);
    }
}
