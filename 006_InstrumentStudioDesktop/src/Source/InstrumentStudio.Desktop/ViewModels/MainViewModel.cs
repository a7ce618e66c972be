using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Media.Imaging;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.FlightPlans;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.VELTEVIKApi;
using InstrumentStudio.Licensing;
using InstrumentStudio.Ui;
using SkiaSharp;

namespace InstrumentStudio.Desktop.ViewModels
{
    public sealed class MainViewModel
    {
        private volatile LuaInstrumentHost? _host;
        private string? _loadedPath;
        private volatile string? _loadedRoot;
        private string? _loadedId;
        private bool _debugLaunch;
        private bool _scriptStarted;
        private bool _runRequested;
        private static int _workerStarted;

        private static readonly object JobsGate = new object();
        private static readonly Queue<Work> Jobs = new Queue<Work>();
        public static readonly object NiceOwner = new object();
        private static readonly List<string> AppErrors = new List<string>();

        /// <summary>
        /// The simulated X-Plane plugin bus the instruments read from and write to
        /// (port 4730).
        /// </summary>
        public XPlanePluginBus PluginBus => _bus;

        /// <summary>Licence state.</summary>
        private readonly LicenseService _license = new LicenseService(null, null);

        private readonly ShownPicture<WriteableBitmap> _framePictures = new ShownPicture<WriteableBitmap>();
        private readonly ShownPicture<WriteableBitmap> _mapPictures = new ShownPicture<WriteableBitmap>();

        private readonly XPlanePluginBus _bus = new XPlanePluginBus(null, 4730);
        private readonly DevMap _map = new DevMap();

        public string Title => "VELTEVIK";
        public string Publisher => "CydeMex";
        public LicenseStatus License => _license.Current();
        public string Status { get; private set; } = "No instrument is open. Choose one from the list, or use Open, to edit and run it.";
        public string SimStatus { get; private set; } = "Dev map (no X-Plane or MSFS attached)";
        public double Altitude { get; private set; } = 7480.0;
        public MockFlight Mock { get; } = new MockFlight();
        public IReadOnlyList<UserPropSpec> UserProperties { get; private set; } = Array.Empty<UserPropSpec>();
        public Core.App.PropertyUndoStack PropUndo { get; } = new Core.App.PropertyUndoStack();

        public MainViewModel()
        {
            LuaDebugHub.ClientAttached = () =>
            {
                if (!_scriptStarted && _loadedPath != null)
                    Status = "Debugger attached. Press Run (F5) in VS Code to start the instrument.";
            };
            LuaDebugHub.IsInstrumentIdle = () => _loadedPath != null && !_scriptStarted;
            LuaDebugHub.RunRequested = Run;
            LuaDebugHub.SessionReady = () => Post(MaybeRun);
            LuaDebugHub.Paused = OnPaused;
            LuaDebugHub.Start();
            if (Interlocked.CompareExchange(ref _workerStarted, 1, 0) == 0)
            {
                _luaThread = new Thread(LuaLoop) { IsBackground = true, Name = "veltevik-lua" };
                _luaThread.Start();
            }
            VeltevikSettings.Load();
            VeltevikSettings.StartWatching();
            VeltevikSettings.Changed += OnSettingsChanged;
            ForeFlight = new ForeFlightImporter(_bus, Post);
            Bridge = new FlightPlanBridgeHost(Post);
        }

        public ForeFlightImporter ForeFlight { get; }

        public FlightPlanBridgeHost Bridge { get; }

        private void OnSettingsChanged() => Post(() =>
        {
            if (_host is null || LuaDebugHub.IsPaused) return;
            _host.Api.RepaintAllCanvases();
            Snapshot();
        });

        public event Action<string>? MapDataRequired;

        /// <summary>The path the loaded instrument was opened from; none when nothing is loaded.</summary>
        public string? LoadedPath => _loadedPath;

        public string? LoadedId => _loadedId;

        /// <summary>
        /// The dataref paths the loaded instrument reads: those a scan of its folder
        /// finds, plus those the running script has subscribed.
        /// </summary>
        public List<string> SubscribedDatarefs(string root)
        {
            var set = new SortedSet<string>(SubscriptionScan.ScanFolder(root).Xpl, StringComparer.Ordinal);
            var api = _host?.Api;
            if (api != null) { lock (api.SubscribedXpl) { set.UnionWith(api.SubscribedXpl); } }
            return set.ToList();
        }

        /// <summary>The SimVar names the loaded instrument reads.</summary>
        public List<string> SubscribedSimVars(string root)
        {
            var set = new SortedSet<string>(SubscriptionScan.ScanFolder(root).Sim, StringComparer.OrdinalIgnoreCase);
            var api = _host?.Api;
            if (api != null) { lock (api.SubscribedSim) { set.UnionWith(api.SubscribedSim); } }
            return set.ToList();
        }

        /// <summary>
        /// The folder that holds what the loaded instrument's script reads.
        /// </summary>
        public string? LoadedRootPath => _loadedPath is null ? null : LoadedRoot();

        public void SetStatus(string text) => Status = text;

        public bool XPlaneConnected => _bus.IsOpen;

        public WriteableBitmap? Frame { get; private set; }
        public WriteableBitmap? MapFrame { get; private set; }

        public event Action<WriteableBitmap>? FrameReady;
        public event Action<WriteableBitmap>? MapReady;

        /// <summary>
        /// True while X-Plane is attached and no test flight overrides it: the sim,
        /// not the studio, supplies the position.
        /// </summary>
        public bool SimDrivesPosition => _bus.IsOpen && !_override;

        public string? LoadedTitle { get; private set; }
        public string? LoadedType { get; private set; }

        /// <summary>
        /// Gives control to the keyboard and the mouse even with X-Plane attached.
        /// </summary>
        public bool TestFlightOverride
        {
            get => _override;
            set
            {
                if (_override == value) return;
                _override = value;
                Post(() =>
                {
                    if (!value)
                    {
                        _bus.ClearOverrides();
                        ClearExtraOverrides?.Invoke();
                    }
                    PublishPosition();
                    Snapshot();
                });
            }
        }

        /// <summary>
        /// Hands a run panel everything the studio itself publishes (the mock
        /// values and the moving map), in one batch. Only used while the test
        /// flight is on.
        /// </summary>
        public Action<IReadOnlyList<KeyValuePair<string, object>>>? PublishToPanels { get; set; }

        /// <summary>Clears overrides held outside the plugin bus when the test flight ends.</summary>
        public Action? ClearExtraOverrides { get; set; }

        /// <summary>
        /// Sends the mock feed back out.
        /// </summary>
        public void RepublishMock()
        {
            Post(() =>
            {
                PublishPosition();
                Snapshot();
            });
        }

        public void SetMock(string key, double value) => Post(() =>
        {
            Mock[key] = value;
            if (key == "hdg") _map.SetHeading(value);
            if (key == "trk") _map.SetTrack(value);
            if (key == "magvar") Mock.MagVarAuto = false;
            PublishPosition();
            RenderMap();
            Snapshot();
        });

        /// <summary>
        /// Where the aircraft is pointed and where it is going on the map, in degrees.
        /// </summary>
        public double MapHeading => _map.Heading;
        public double MapTrack => _map.Track;

        /// <summary>
        /// Puts the magvar back on its automatic lookup, or takes it off.
        /// </summary>
        public void SetMagVarAuto(bool auto) => Post(() =>
        {
            Mock.MagVarAuto = auto;
            PublishPosition();
            Snapshot();
        });

        /// <summary>GPS is down, for testing that the panel says so.</summary>
        public void SetGpsFailed(bool failed) => Post(() =>
        {
            Mock.GpsFailed = failed;
            PublishPosition();
            Snapshot();
        });

        /// <summary>
        /// One of a radio's two audio buttons (receive or transmit), for rehearsing
        /// a panel that has lost audio.
        /// </summary>
        public void SetComAudio(int radio, bool receive, bool on) => Post(() =>
        {
            if (radio == 1)
            {
                if (receive) Mock.Com1Receive = on;
                else Mock.Com1Transmit = on;
            }
            else if (receive) Mock.Com2Receive = on;
            else Mock.Com2Transmit = on;
            PublishPosition();
            Snapshot();
        });

        public string? MapProblem => _map.Tiles.Problem;

        public string? InstrumentHelpUrl { get; private set; }

        public void LoadInstrument(string path, bool holdForDebugger = false)
        {
            var root = PackageLoader.Open(path);
            var info = PackageLoader.ReadInfo(root);
            var previous = _loadedRoot;
            if (!string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase)) PropUndo.Clear();
            _defaults = null;
            _loadedPath = path;
            _loadedRoot = root;
            _loadedId = info.Uuid;
            _width = info.PrefWidth;
            _height = info.PrefHeight;
            LoadedTitle = $"{info.Type} v{info.Version}";
            LoadedType = info.Type;
            LoadedName = $"{info.Type}  ·  {info.Author}  ·  {info.Uuid.Substring(0, 8)}";

            // VS Code launching the debugger lands here too, and the script has
            // to wait until that debugger is through its configuration, or the
            // first breakpoint is missed because the Lua VM has already run
            // past it before there's anyone to stop.
            _debugLaunch = holdForDebugger;
            LoadedByVsCode = holdForDebugger;
            _scriptStarted = false;
            _runRequested = false;

            Status = holdForDebugger
                ? LuaDebugHub.IsClientConnected
                    ? "Debugger attached. Press Run (F5) in VS Code to start the instrument."
                    : $"Idle. Waiting for VS Code to attach on port {LuaDebugHub.Port}; then press Run (F5) in VS Code."
                : $"Loaded {info.PrefWidth}×{info.PrefHeight} {info.Type}. Idle: press Run to start it.";
            _debugLaunch = false;

            Post(() =>
            {
                StopHost();
                ShowIdleFrame(root);
                PreviewProps(info);
                LuaDebugHub.NotifyIdle();
            });
            if (previous != null && previous != root) Post(() => Core.Sealing.SealedOpen.Discard(previous));
        }

        /// <summary>
        /// Closes the instrument without ending the application: unload, then open again.
        /// </summary>
        public void Unload()
        {
            if (_loadedPath is null) return;
            var previous = _loadedRoot;
            PropUndo.Clear();
            _loadedPath = null;
            _loadedRoot = null;
            _loadedId = null;
            _runRequested = false;
            _debugLaunch = false;
            LoadedByVsCode = false;
            _scriptStarted = false;
            LoadedTitle = null;
            LoadedType = null;
            LoadedName = "No instrument";
            UserProperties = [];
            InstrumentHelpUrl = null;
            Status = "Closed. No instrument is open. Choose one from the list, or use Open, to edit and run it.";
            Interlocked.Increment(ref _idleGen);
            Post(() =>
            {
                StopHost();
                Interlocked.Exchange(ref _pending, null)?.Dispose();
                Frame = null;
                LuaDebugHub.NotifyIdle();
                if (previous != null) Core.Sealing.SealedOpen.Discard(previous);
            });
        }

        public bool IsRunning => _scriptStarted && _loadedPath != null;

        public string? LoadedName { get; private set; } = "No instrument";

        /// <summary>True once an instrument has been opened, whether or not it is running.</summary>
        public bool HasInstrument => _loadedPath is not null;

        /// <summary>
        /// True when the instrument was loaded for the VS Code debugger, so the
        /// caption can say the debugger is in charge.
        /// </summary>
        public bool LoadedByVsCode { get; private set; }

        /// <summary>
        /// True while the instrument is loaded but not running: loading it has already drawn
        /// it (see <c>ShowIdleFrame</c>) and press Run is what hands it to the script.
        /// </summary>
        public bool IsPreview => _loadedPath is not null && !_scriptStarted && _host is null;

        /// <summary>
        /// Starts the loaded instrument: the Lua script runs and repaints flow into the window.
        /// </summary>
        public void Run() => Post(() =>
        {
            if (_loadedPath is null || _scriptStarted) return;
            _runRequested = true;
            _debugLaunch = false;
            MaybeRun();
            if (_scriptStarted && _host != null)
            {
                Status = LuaDebugHub.IsClientConnected
                    ? $"Running under the VS Code debugger (port {LuaDebugHub.Port})."
                    : "Running.";
                LuaDebugHub.NotifyRunning();
            }
        });

        /// <summary>
        /// Stops the instrument and returns to the idle preview state.
        /// </summary>
        public void Stop() => Post(() =>
        {
            if (_loadedPath is null) return;
            _runRequested = false;
            _debugLaunch = false;
            _scriptStarted = false;
            StopHost();
            ShowIdleFrame(LoadedRoot());
            Status = "Stopped. Press Run to start it again.";
            LuaDebugHub.NotifyIdle();
        });

        public void Restart()
        {
            Stop();
            Run();
        }

        /// <summary>
        /// The instrument's "nice knob" setting, stored per instrument. Set works live
        /// on a running instrument.
        /// </summary>
        public bool NiceKnobOn
        {
            get => Core.App.NiceKnobSetting.Get(_loadedId);
            set
            {
                Core.App.NiceKnobSetting.Set(_loadedId, value);
                if (_host != null) _host.Api.NiceEnabled = value;
            }
        }

        /// <summary>
        /// Takes the nice-knob channels for the studio while an instrument is running.
        /// </summary>
        public void ClaimNice()
        {
            if (_host != null) NiceChannels.Activate(NiceOwner, "any");
        }

        private void StopHost()
        {
            var host = _host;
            _host = null;
            NiceChannels.Unregister(NiceOwner);
            host?.Dispose();
        }

        /// <summary>
        /// A loaded but unrun instrument shows something without running its script:
        /// the shipped preview/thumbnail when there is one, otherwise a dark plate of
        /// the instrument's preferred size. Snapshot replaces this first frame on its
        /// next repaint.
        /// </summary>
        private void ShowIdleFrame(string root)
        {
            int gen = Interlocked.Increment(ref _idleGen);
            SKBitmap? frame = null;
            foreach (var rel in new[] { "preview.png", Path.Combine("resources", "background.png"), "thumbnail.png" })
            {
                try
                {
                    var path = Path.Combine(root, rel);
                    if (!InstrumentFs.Exists(path)) continue;
                    frame = SKBitmap.Decode(InstrumentFs.ReadAllBytes(path));
                    if (frame != null) break;
                }
                catch { /* unreadable preview file: try the next, then draw the plate */ }
            }
            bool needRender = frame == null;
            if (frame == null)
            {
                frame = new SKBitmap(Math.Max(1, _width), Math.Max(1, _height), false);
                frame.Erase(new SKColor(16, 20, 24));
            }
            Interlocked.Exchange(ref _pending, frame)?.Dispose();

            if (!needRender) return;

            // With no preview image, the logic boots on a throwaway host for one
            // painted frame, so the idle window shows what Run will show.
            new Thread(() =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var frame = ThumbRenderer.RenderFrame(root, cts.Token);
                if (frame is null) return;
                Post(() =>
                {
                    // A Run that already painted, or a newer idle load, owns the
                    // window by now: take the frame out rather than putting it on top.
                    if (gen != Volatile.Read(ref _idleGen) || _scriptStarted) { frame.Dispose(); return; }
                    Interlocked.Exchange(ref _pending, frame)?.Dispose();
                });
            })
            { IsBackground = true, Name = "veltevik-idle-preview", Priority = ThreadPriority.BelowNormal }.Start();
        }

        private void MaybeRun()
        {
            if (_loadedPath is null || LuaDebugHub.IsPaused) return;
            if (!_runRequested && !_debugLaunch && !_scriptStarted) return;
            // A debugger launch waits until the debug session is ready, so the
            // logic does not load with no breakpoints installed.
            if (_debugLaunch && !LuaDebugHub.IsSessionReady) return;
            // Already running: only a session that asks for a restart starts it again.
            if (_scriptStarted && !LuaDebugHub.NeedsRestart) return;

            _scriptStarted = true;
            if (_debugLaunch) Status = $"VS Code debugger attached on port {LuaDebugHub.Port}. Running.";
            _debugLaunch = false;
            var info = PackageLoader.ReadInfo(LoadedRoot());
            RunScript(info, false);
        }

        // The opened folder while it still exists; otherwise the package is opened again.
        private string LoadedRoot()
            => (_loadedRoot != null && InstrumentFs.DirectoryExists(_loadedRoot))
                ? _loadedRoot
                : _loadedRoot = PackageLoader.Open(_loadedPath!);

        // Where the saved property values live (see LocalCache.PropsFile).
        private string PropsFile(string root)
            => LocalCache.PropsFile(_loadedPath ?? root, root, _loadedId, IsPackaged(_loadedPath));

        private void RunScript(InstrumentInfo info, bool announce)
        {
            LuaDebugHub.WaitUntilReady(3000);

            VeltevikSettings.Load();
            var overrides = DatarefOverrides.ReadPathFor(_loadedId, _loadedPath);
            var host = new LuaInstrumentHost(info, _bus, overrides);
            host.Api.NiceEnabled = NiceKnobSetting.Get(info.Uuid);
            _host?.Dispose();
            _host = host;

            // The properties the panel declares take their saved values from the props file.
            host.OpenedFromPackage = IsPackaged(_loadedPath!);
            if (!string.IsNullOrEmpty(info.RootPath))
            {
                host.UsePanelProperties(LocalCache.ReadProps(PropsFile(info.RootPath)));
            }

            try
            {
                host.Load();
                host.Api.ApplyDatarefs();
            }
            catch (Exception ex)
            {
                host.Log.Add(LuaDebugHub.Describe(ex));
                LuaDebugHub.Report(ex);

                // A data notice, when the host has one, is what the status line shows.
                var notice = host.DataNotice;
                if (notice != null) { Status = notice; ShowMapNotice(notice); }
                else Status = ex.Message;
                UserProperties = host.Api.PropertySnapshot();
                InstrumentHelpUrl = host.Api.HelpUrl;
                return;
            }

            host.Log.Insert(0, $"Loaded {info.PrefWidth}×{info.PrefHeight} {info.Type}");
            host.Log.Add(announce ? "Running without a debugger." : "Breakpoints are in. Running the script.");
            this._host = host;

            UserProperties = host.Api.PropertySnapshot();
            InstrumentHelpUrl = host.Api.HelpUrl;
            if (host.DataNotice is { } pinWarning)
            {
                Status = pinWarning;
                ShowMapNotice(pinWarning);
            }
            PublishPosition();
            Snapshot();
        }

        /// <summary>
        /// True when the studio opened a packaged build (.sisx, .siff or .zip) rather
        /// than a bare script (see <see cref="LocalCache.PropsFile"/>).
        /// </summary>
        private static bool IsPackaged(string? path)
        {
            var ext = System.IO.Path.GetExtension(path ?? "");
            return ext.Equals(".sisx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".siff", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the Map data dialog, on the UI thread, to explain what just went wrong.
        /// </summary>
        private void ShowMapNotice(string notice)
        {
            var handler = MapDataRequired;
            if (handler == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => handler(notice));
        }

        /// <summary>
        /// Reads the panel's declared properties on an isolated throwaway host, so the
        /// dialog can offer the declared names and values before anything runs.
        /// </summary>
        private void PreviewProps(InstrumentInfo info)
        {
            LuaInstrumentHost? host = null;
            try
            {
                host = new LuaInstrumentHost(info, new SimBus(), null);
                host.Api.Isolated = true;   // nothing this host says is the studio's business
                if (!string.IsNullOrEmpty(info.RootPath))
                    host.UsePanelProperties(LocalCache.ReadProps(PropsFile(info.RootPath)));
                host.Load();
            }
            catch { /* preview must not disturb the open state */ }
            try
            {
                UserProperties = host?.Api.PropertySnapshot() ?? [];
                InstrumentHelpUrl = host?.Api.HelpUrl;
            }
            catch
            {
                UserProperties = [];
                InstrumentHelpUrl = null;
            }
            try { host?.Dispose(); } catch { }
        }

        /// <summary>
        /// Saves one property into the loaded panel's props file (<see cref="LocalCache"/>),
        /// recording the change for undo unless told not to.
        /// </summary>
        public void WriteUserProp(string name, string value, bool record = true)
        {
            if (string.IsNullOrWhiteSpace(_loadedPath)) return;
            var file = PropsFile(LoadedRoot());
            var current = LocalCache.ReadProps(file);
            if (record)
            {
                current.TryGetValue(name, out var was);
                PropUndo.Record(name, was, value);
            }
            current[name] = value;
            LocalCache.WriteProps(file, current);
        }

        /// <summary>
        /// Re-reads the loaded panel's declared properties and their saved values into
        /// the dialog while the instrument is not running.
        /// </summary>
        public void RefreshPreview()
        {
            Post(() =>
            {
                if (_loadedPath != null && !_scriptStarted)
                    PreviewProps(PackageLoader.ReadInfo(LoadedRoot()));
            });
        }

        /// <summary>
        /// True when an instrument is loaded, running or sitting idle.
        /// </summary>
        public bool IsLoaded => _loadedPath != null;

        // The declared values, read once per loaded path and reused for every reset check:
        // the scan loads the script on a throwaway host.
        private Dictionary<string, string>? _defaults;
        private string? _defaultsFor;

        /// <summary>
        /// The loaded panel's declared values, scanned from the script with nothing
        /// saved applied: what "reset" goes back to. Empty when nothing is loaded.
        /// </summary>
        public IReadOnlyDictionary<string, string> PropertyDefaultValues()
        {
            if (_loadedPath is null) return new Dictionary<string, string>();
            if (_defaults != null && _defaultsFor == _loadedPath) return _defaults;
            var values = new Dictionary<string, string>();
            LuaInstrumentHost? host = null;
            try
            {
                host = new LuaInstrumentHost(PackageLoader.ReadInfo(LoadedRoot()), new SimBus(), null);
                host.Api.Isolated = true;
                host.UsePanelProperties(new Dictionary<string, string>());   // no saved overlay
                host.Load();
                foreach (var pr in host.Api.PropertySnapshot()) values[pr.Name] = pr.Value;
            }
            catch { /* whatever was scanned before the failure stands */ }
            try { host?.Dispose(); } catch { }
            _defaults = values;
            _defaultsFor = _loadedPath;
            return values;
        }

        /// <summary>
        /// Whether Reset would change anything: saved values that differ from what
        /// the panel declares.
        /// </summary>
        public bool CanResetProps()
        {
            if (_loadedPath is null) return false;
            try
            {
                var current = LocalCache.ReadProps(PropsFile(LoadedRoot()));
                return Core.App.PropertyDefaults.DiffersFromDefaults(current, PropertyDefaultValues());
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes every saved property that differs from what the script declares,
        /// and records the removals as one undo batch.
        /// </summary>
        public bool ResetPropsToDefaults()
        {
            if (_loadedPath is null) return false;
            var file = PropsFile(LoadedRoot());
            var current = LocalCache.ReadProps(file);
            var changes = Core.App.PropertyDefaults.ResetChanges(current, PropertyDefaultValues());
            if (changes.Length == 0) return false;
            foreach (var change in changes) current.Remove(change.Name);
            LocalCache.WriteProps(file, current);
            PropUndo.RecordBatch(changes);
            return true;
        }

        /// <summary>
        /// Steps one change backward or forward through the panel's saved properties,
        /// and rewrites the props file with that state. False when there is nothing to
        /// step (<see cref="Core.App.PropertyUndoStack"/>).
        /// </summary>
        public bool StepPropUndo(bool redo)
        {
            if (_loadedPath is null) return false;
            var changes = redo ? PropUndo.Redo() : PropUndo.Undo();
            if (changes is null) return false;
            var file = PropsFile(LoadedRoot());
            var values = LocalCache.ReadProps(file);
            foreach (var (name, value) in changes)
            {
                if (value is null) values.Remove(name);
                else values[name] = value;
            }
            LocalCache.WriteProps(file, values);
            return true;
        }

        /// <summary>
        /// Saves a set of properties in one write and one undo batch, then previews the
        /// panel again, or restarts its script when it is running.
        /// </summary>
        /// <param name="values">Property name to the typed value, in naming order.</param>
        public void ApplyUserProps(IReadOnlyDictionary<string, string> values)
        {
            if (string.IsNullOrWhiteSpace(_loadedPath) || values.Count == 0) return;
            // Values go to the file once, so an import writes one file instead of one per
            // property. A name differing only in case replaces the old entry.
            var file = PropsFile(LoadedRoot());
            var current = LocalCache.ReadProps(file);
            var changes = new List<Core.App.PropertyUndoStack.Change>();
            foreach (var (name, value) in values)
            {
                var was = current.TryGetValue(name, out var w) ? w : null;
                if (was == value && current.ContainsKey(name)) continue;
                changes.Add(new Core.App.PropertyUndoStack.Change(name, was, value));
                string? clash = null;
                foreach (var key in current.Keys)
                    if (key.Equals(name, StringComparison.OrdinalIgnoreCase) && !key.Equals(name, StringComparison.Ordinal))
                    { clash = key; break; }
                if (clash != null) current.Remove(clash);
                current[name] = value;
            }
            if (changes.Count == 0) return;
            LocalCache.WriteProps(file, current);
            PropUndo.RecordBatch(changes);
            Post(() =>
            {
                if (_loadedPath is null) return;
                if (!_scriptStarted) { PreviewProps(PackageLoader.ReadInfo(LoadedRoot())); return; }
                RunScript(PackageLoader.ReadInfo(LoadedRoot()), false);
            });
        }

        /// <summary>
        /// Saves one property, then previews the panel again, or restarts its script
        /// when it is running.
        /// </summary>
        public void SetUserProp(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(_loadedPath)) return;
            WriteUserProp(name, value);
            Post(() =>
            {
                if (_loadedPath is null) return;
                if (!_scriptStarted)
                {
                    PreviewProps(PackageLoader.ReadInfo(LoadedRoot()));
                    return;
                }
                var info = PackageLoader.ReadInfo(LoadedRoot());
                RunScript(info, false);
            });
        }

        /// <summary>
        /// A breakpoint was hit: say so in the log panel (the file and line that
        /// stopped the run), then draw the state the instrument is paused on.
        /// </summary>
        private void OnPaused(string path, int line)
        {
            var file = System.IO.Path.GetFileName(string.IsNullOrWhiteSpace(path) ? "logic.lua" : path);
            _host?.Log.Add($"paused {file}:{line}");
            Snapshot();
        }

        private void Post(System.Action job)
        {
            lock (JobsGate)
            {
                Jobs.Enqueue(new Work(this, job));
                System.Threading.Monitor.Pulse(JobsGate);
            }
        }

        /// <summary>
        /// The one thread that touches the instruments: it dispatches the posted jobs,
        /// pumped by <see cref="Live.Sim"/>, and reports what escapes it.
        /// </summary>
        private void LuaLoop()
        {
            Live.Sim.RunAsPump(DispatchJobs, ex => ReportAppError("lua", ex));
        }

        /// <summary>Dispatches one queued job at a time, blocking on the queue when empty.</summary>
        private static void DispatchJobs()
        {
            while (true)
            {
                // Queue access under the lock, dispatch outside it.
                Work work;
                lock (JobsGate)
                {
                    while (Jobs.Count == 0) System.Threading.Monitor.Wait(JobsGate);
                    work = Jobs.Dequeue();
                }
                try { work.Job(); }
                catch (Exception ex)
                {
                    work.Owner._host?.Log.Add(LuaDebugHub.Describe(ex));
                    ReportAppError("lua", ex);
                    LuaDebugHub.Report(ex);
                }
            }
        }

        private void RenderMap()
        {
            // With sectional charts chosen, make sure those for the area in view are there.
            if (_map.Tiles.UseSectional)
                Sectionals.EnsureFor(_map.CenterLat, _map.CenterLon, _map.Tiles.ReloadSectionals);
            using (var bmp = _map.Render(800, 420))
            {
                var wb = SkiaConvert.ToWriteableBitmap(bmp);
                ShowPicture(_mapPictures, wb, bmp2 => { MapFrame = bmp2; MapReady?.Invoke(bmp2); });
            }
        }


        /// <summary>
        /// Announces a bitmap that another thread will draw from, and keeps the one it
        /// replaces alive until that thread is finished with it.
        /// </summary>
        private void ShowPicture(ShownPicture<WriteableBitmap> pictures,
            WriteableBitmap next, System.Action<WriteableBitmap> show)
        {
            var retire = pictures.Install(next);
            // Shown on the UI thread; a background caller posts instead of blocking.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                show(next);
                if (retire != null) RetireLater(pictures, retire);
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                show(next);
                if (retire != null) RetireLater(pictures, retire);
            });
        }

        private static void RetireLater(ShownPicture<WriteableBitmap> pictures, WriteableBitmap retire)
            => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (pictures.InUse(retire)) return;   // something still holds it
                try { retire.Dispose(); } catch { }
            }, Avalonia.Threading.DispatcherPriority.Background);

        /// <summary>
        /// Sets the altitude the studio publishes for the aircraft.
        /// </summary>
        public void PushAltitude(double value) => Post(() =>
        {
            Altitude = value;
            PublishPosition();
            Snapshot();
        });

        /// <summary>
        /// Loads a flight plan file and shows it on the map.
        /// </summary>
        public void LoadFlightPlan(string path) => ShowFlightPlan(FlightPlan.Load(path));

        /// <summary>
        /// Shows a parsed flight plan on the map and takes the altitude of its first fix.
        /// </summary>
        public void ShowFlightPlan(FlightPlan plan)
        {
            _map.Load(plan);
            if (plan.Fixes[0].AltFt > 0) Altitude = plan.Fixes[0].AltFt;
            SimStatus = _map.Summary;
            RenderMap();
            // The instruments read the published altitude, so publish the new one too.
            QueuePublish();
        }

        /// <summary>
        /// Puts the aircraft where the operator clicked on the map, given as a
        /// normalized point on the map's 800×420 raster.
        /// </summary>
        public void PlaceOnMap(double nx, double ny)
        {
            _map.PlaceNormalized(nx, ny, 1.9047619047619047);
            SimStatus = _map.Summary;
            RenderMap();
            QueuePublish();
        }

        private void QueuePublish()
        {
            if (Interlocked.Exchange(ref _publishQueued, 1) == 1) return;
            Post(() => { Interlocked.Exchange(ref _publishQueued, 0); PublishPosition(); Snapshot(); });
        }

        /// <summary>
        /// Pans the view by a fraction of its own size.
        /// </summary>
        public void PanMap(double dnx, double dny)
        {
            _map.Pan(dnx, dny, 1.9047619047619047);
            RenderMap();
        }

        /// <summary>
        /// Scales the view about its own center.
        /// </summary>
        public void ZoomMap(double factor)
        {
            _map.ZoomBy(factor);
            RenderMap();
        }

        /// <summary>
        /// Zooms while keeping a normalised map point pinned where it is
        /// now in screen space (the wheel zooms toward the cursor).
        /// </summary>
        public void ZoomMapAt(double factor, double nx, double ny)
        {
            _map.ZoomAt(factor, nx, ny, 1.9047619047619047);
            RenderMap();
        }

        /// <summary>
        /// True when the map draws the imported aeronautical charts rather than the
        /// online raster tiles.
        /// </summary>
        public bool MapSectional
        {
            get => _map.Tiles.UseSectional;
            set
            {
                _map.Tiles.UseSectional = value;
                _map.ZoomBy(1);   // reload: the view-zoom clamp differs per chart
                RenderMap();
            }
        }

        /// <summary>The chart shown: 0 to 2 pick a chart set, 3 the online tiles.</summary>
        public int MapChartIndex
        {
            get => _map.Tiles.UseSectional ? (int)Sectionals.Set : 3;
            set
            {
                _map.Tiles.UseSectional = value >= 0 && value <= 2;
                if (_map.Tiles.UseSectional) Sectionals.Set = (ChartSet)value;
                _map.Tiles.ReloadSectionals();
                _map.ZoomBy(1);   // reload: the view-zoom clamp differs per chart
                RenderMap();
            }
        }
        /// <summary>
        /// The chart imports for the chart set in use, for a status line.
        /// </summary>
        public string SectionalStatus => Sectionals.Status;

        /// <summary>
        /// Recenters the view on the aircraft's current position without changing the zoom.
        /// </summary>
        public void CenterOnAircraft() { _map.CenterOn(_map.Lat, _map.Lon); RenderMap(); }

        /// <summary>
        /// Records a problem the studio survives: in the in-memory list shown by
        /// <see cref="Output"/>, in studio-errors.log and, with its stack trace and
        /// thread, in studio-crash.log.
        /// </summary>
        public static void ReportAppError(string where, Exception ex)
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] Studio error ({where}): {ex.GetType().Name}: {ex.Message}";
            lock (AppErrors)
            {
                AppErrors.Add(line);
                if (AppErrors.Count > 50) AppErrors.RemoveAt(0);
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CydeMex", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "studio-errors.log"), line + Environment.NewLine + ex + Environment.NewLine);
            }
            catch
            {
                // A locked or read-only log folder must not turn a caught problem
                // into an uncaught one.
            }
            try
            {
                var logDir = OperatingSystem.IsMacOS()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Library", "Logs", "CydeMex")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CydeMex", "logs");
                Directory.CreateDirectory(logDir);
                using var fs = new FileStream(Path.Combine(logDir, "studio-crash.log"), FileMode.Append,
                    FileAccess.Write, FileShare.ReadWrite);
                using var sw = new StreamWriter(fs);
                sw.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where} (thread {Environment.CurrentManagedThreadId})");
                sw.WriteLine(ex.ToString());
                sw.WriteLine();
                sw.Flush();
                fs.Flush(true);
            }
            catch
            {
                // Same as above: a read-only log tree must not turn a caught problem
                // into an uncaught one.
            }
        }

        public string Output
        {
            get
            {
                string own;
                lock (AppErrors)
                {
                    own = string.Join(Environment.NewLine, AppErrors);
                }
                // The ForeFlight log rides along here rather than in its own pane.
                var log = ForeFlight.LogText;
                if (own.Length > 0) log = log.Length == 0 ? own : own + Environment.NewLine + log;
                var host = _host;
                if (host == null) return log;
                var hostLog = string.Join(Environment.NewLine, host.Log.ToArray());
                return log.Length != 0 ? hostLog + Environment.NewLine + log : hostLog;
            }
        }

        public int RequestedWidth => _width <= 0 ? 400 : _width;
        public int RequestedHeight => _height <= 0 ? 400 : _height;

        /// <summary>
        /// The running scene's size when it has one, otherwise the preferred size;
        /// zero until an instrument is loaded.
        /// </summary>
        public int InstrumentWidth => _host?.Scene.Width > 0 ? _host.Scene.Width : _width;
        public int InstrumentHeight => _host?.Scene.Height > 0 ? _host.Scene.Height : _height;

        /// <summary>The nice-knob listener's status, for the switch.</summary>
        public string NiceStatus => Live.Nice.Status;


        /// <summary>
        /// Whether the normalized viewport point is over an instrument button's
        /// hit area.
        /// </summary>
        public bool OverButton(double nx, double ny)
        {
            if (_host is null) return false;
            return _host.Api.ButtonAt(nx * _host.Scene.Width, ny * _host.Scene.Height) != null;
        }

        /// <summary>
        /// The interactive node under a normalized viewport point, reduced to its tooltip.
        /// </summary>
        public string? NodeTooltip(double nx, double ny)
        {
            if (_host is null) return null;
            return _host.Api.TooltipAt(nx * _host.Scene.Width, ny * _host.Scene.Height);
        }

        /// <summary>
        /// Like OverButton, for the crosshair cursor over rotary nodes.
        /// </summary>
        public bool HoverDial(double nx, double ny, out bool clockwise)
        {
            clockwise = false;
            if (_host is null) return false;
            return _host.Hover(nx * _host.Scene.Width, ny * _host.Scene.Height, out clockwise);
        }

        /// <summary>
        /// Routes a scroll wheel event at a normalized view-area point to the instrument.
        /// </summary>
        public void Wheel(double nx, double ny, int direction)
            => Post(() =>
            {
                if (_host is null) return;
                _host.Wheel(nx * _host.Scene.Width, ny * _host.Scene.Height,
                    direction);
                Snapshot();
            });

        /// <summary>
        /// Forwards left-button state and position at a normalized point in the
        /// studio's panel viewport to the instrument.
        /// </summary>
        public void Pointer(double nx, double ny, bool down)
            => Post(() =>
            {
                if (_host is null) return;
                _host.Pointer(nx * _host.Scene.Width, ny * _host.Scene.Height, down);
                Snapshot();
            });

        // Runs on the Lua thread.
        private void PublishPosition()
        {
            // X-Plane drives the instruments unless the test flight overrides it.
            if (_bus.IsOpen && !_override) return;

            Action<string, object> write = _override ? _bus.WriteOverride : _bus.Write;

            Mock["hdg"] = _map.Heading;
            Mock["trk"] = _map.Track;
            Mock.UpdatePosition(_map.Lat, _map.Lon);
            _map.Publish(write, Altitude, Mock["ias"]);
            Mock.Publish(write);

            // During the test flight the same values also go to the run panels in one batch.
            if (_override && PublishToPanels != null)
            {
                var batch = new List<KeyValuePair<string, object>>(64);
                _map.Publish((k, v) => batch.Add(new KeyValuePair<string, object>(k, v)), Altitude, Mock["ias"]);
                Mock.Publish((k, v) => batch.Add(new KeyValuePair<string, object>(k, v)));
                try { PublishToPanels(batch); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"panel mock feed: {ex.Message}"); }
            }

            SimStatus = _map.Summary;
        }

        private void PublishClock()
        {
            if (!TestFlightActive) return;

            // Under the test flight the map moves the aircraft by the time since the last pass.
            if (_override)
            {
                var now = DateTime.UtcNow;
                if (_lastMove != default) _map.Advance((now - _lastMove).TotalSeconds, Mock["ias"], Mock["trk"]);
                _lastMove = now;
            }

            Action<string, object> write = _override ? _bus.WriteOverride : _bus.Write;

            // Nothing more to do when the local time was not written.
            if (!Mock.WriteLocalTime(write, false)) return;

            if (_override) PublishPosition();

            // The run panels get the clock values too, during the test flight.
            if (_override && PublishToPanels != null)
            {
                var batch = new List<KeyValuePair<string, object>>(2);
                Mock.WriteLocalTime((k, v) => batch.Add(new KeyValuePair<string, object>(k, v)), true);
                try { PublishToPanels(batch); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"panel clock: {ex.Message}"); }
            }
        }

        /// <summary>
        /// True while the keyboard and the map are driving: always without X-Plane,
        /// and with X-Plane only while the override is on.
        /// </summary>
        public bool TestFlightActive => !_bus.IsOpen || _override;

        public void Tick()
        {
            // The pump and the repaint run on the Lua thread, with at most one such
            // job queued at a time.
            if (Interlocked.Exchange(ref _pumpQueued, 1) == 0)
            {
                Post(() =>
                {
                    Interlocked.Exchange(ref _pumpQueued, 0);

                    _bus.Apply();

                    var host = _host;
                    if (host is null) { Live.Sim.Pump(); PublishClock(); return; }
                    // Paused at a breakpoint the instrument is left alone.
                    if (LuaDebugHub.IsPaused) return;

                    if (!NiceChannels.Owners.Contains(NiceOwner)) NiceChannels.Activate(NiceOwner, "any");
                    using (NiceChannels.Pumping(NiceOwner))
                    {
                        Live.Nice.Pump();
                        while (true)
                        {
                            var heard = Live.Nice.TakeHeard();
                            if (heard is null) break;
                            host.Log.Add("nice: " + heard);
                        }
                        host.Pump();
                        PublishClock();
                        Snapshot();
                    }
                });
            }

            PublishFrame();
            if (_map.Tiles.TakeChanged()) RenderMap();
        }

        /// <summary>
        /// Installs a licence file.
        /// </summary>
        public void InstallLicense(string path) => _license.Install(path);

        private SKBitmap? _pending;
        private CydStreamer? _cyd;
        private bool _cydChecked;
        private int _pumpQueued;
        private System.Threading.Thread? _luaThread;
        private volatile bool _override;
        private int _idleGen;
        private int _publishQueued;
        private int _width;
        private int _height;
        private DateTime _lastMove;

        private void Snapshot()
        {
            // Called from the Lua thread, never from the UI.
            if (_host is null) return;
            if (Frame != null && !_host.Scene.TakeChanged()) return;
            var frame = _host.Scene.Render();
            if (!_cydChecked) { _cydChecked = true; _cyd = CydStreamer.FromEnvironment(Live.Hardware, Pointer); }
            _cyd?.Offer(frame);
            Interlocked.Exchange(ref _pending, frame)?.Dispose();
        }

        private void PublishFrame()
        {
            var fresh = Interlocked.Exchange(ref _pending, null);
            if (fresh == null) return;
            var wb = SkiaConvert.ToWriteableBitmap(fresh);
            fresh.Dispose();
            ShowPicture(_framePictures, wb, bmp => { Frame = bmp; FrameReady?.Invoke(bmp); });
        }

        private void Render() { Snapshot(); PublishFrame(); }

        private readonly record struct Work(MainViewModel Owner, Action Job);

    }
}
