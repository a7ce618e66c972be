using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace InstrumentStudio.Desktop.Views;

/// <summary>Watches the library folders: a file or folder created, renamed or deleted below
/// any of them calls the changed callback once the burst settles (on a timer thread - the
/// caller marshals). Start again with the current folder list to retarget.</summary>
public sealed class LibraryFolderWatcher : IDisposable
{
    const int SettleMs = 500;
    readonly object _gate = new();
    readonly List<FileSystemWatcher> _watchers = new();
    Timer? _debounce;
    Action? _changed;

    public void Start(IEnumerable<string> roots, Action changed)
    {
        lock (_gate)
        {
            StopWatchers();
            _changed = changed;
            _debounce ??= new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                try
                {
                    var watcher = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    };
                    watcher.Created += (_, _) => Kick();
                    watcher.Deleted += (_, _) => Kick();
                    watcher.Renamed += (_, _) => Kick();
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception ex) when (ex is IOException or ArgumentException
                                                or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    // this folder is not watched: the periodic rescan still finds its changes
                }
            }
        }
    }

    void Kick()
    {
        lock (_gate) _debounce?.Change(SettleMs, Timeout.Infinite);
    }

    void Fire()
    {
        Action? changed;
        lock (_gate) changed = _watchers.Count > 0 ? _changed : null;
        changed?.Invoke();
    }

    void StopWatchers()
    {
        foreach (var w in _watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _watchers.Clear();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            StopWatchers();
            _debounce?.Dispose();
            _debounce = null;
            _changed = null;
        }
    }
}
