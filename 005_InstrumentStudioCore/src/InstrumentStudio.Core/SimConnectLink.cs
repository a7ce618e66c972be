/*
 * Connects the app to the simulator through the native SimConnect library, which is loaded at run
 * time. It exposes sim variables, client events, input events, L variables and calculator code to
 * callers. Ensure opens the connection on a background task. Once a handle is accepted, it
 * registers events, watches and waiting requests again. Pump must run on the single bound pump
 * thread: it dispatches incoming messages into OnDispatch and sends fixed-size, sequence-numbered
 * packets to an add-on over two client data areas. Pump also polls route pages and steps the
 * avionics walk. Callbacks go back to their registering thread through Bind and DrainCallbacks,
 * and a failed dispatch or quit message resets session state through ApplyConnectionLost.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using InstrumentStudio.Core.FlightPlans;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core;

/// <summary>
/// The locks here guard the local-variable tables, the bound-callback map, the deferred-callback
/// list, the route-ack wait and the handle hand-off; the remaining fields are read and written on
/// the pump path without a lock.
/// </summary>
public sealed class SimConnectLink
{
	/// <summary>
	/// How long the next open waits after a drop while the sim is still loading.
	/// </summary>
	public static readonly TimeSpan LoadRetry = TimeSpan.FromSeconds(10);

	/// <summary>How long after the first open a silent add-on counts as a sim that is still loading.</summary>
	public static readonly TimeSpan LoadWindow = TimeSpan.FromSeconds(45);

	/// <summary>
	/// Used as LoadError when the DLL file is absent or the open task throws DllNotFoundException;
	/// Ensure appends the path it checked in the first case.
	/// </summary>
	public const string DllMissingMessage = "SimConnect.dll was not found next to Studio. Microsoft Flight Simulator cannot connect. Copy SimConnect.dll from the MSFS SDK (SimConnect SDK\\lib) into the Studio folder, or reinstall Studio.";
	public const string DllLoadFailedMessage = "SimConnect.dll failed to load. Microsoft Flight Simulator cannot connect.";

	/// <summary>
	/// Packet layout: magic at 0, sequence at 4, op at 8, status at 12, an 8-byte double at 16,
	/// text at 24 for TextSize bytes, then a 256-byte result, so 24 + 768 + 256 = 1048; Pack,
	/// Unpack, OpenAreas and the size check in OnDispatch all depend on this total.
	/// </summary>
	private const int PacketSize = 1048;
	/// <summary>
	/// Pack copies at most 767 text bytes, so the last byte of the zeroed text field stays a
	/// terminator for CString.
	/// </summary>
	private const int TextSize = 768;
	/// <summary>
	/// Every packet starts with this word; OnDispatch drops any response packet whose first four
	/// bytes differ.
	/// </summary>
	private const uint Magic = 0x5349_5331;
	/// <summary>
	/// Used both as the client data id and as the data definition id of each area.
	/// </summary>
	private const uint AreaReq = 1;
	private const uint AreaRsp = 2;
	/// <summary>
	/// Request id of the response-area subscription; OnDispatch ignores client data whose request
	/// id at offset 12 is anything else.
	/// </summary>
	private const uint ListenRsp = 0x5353_0002;
	/// <summary>
	/// Notification group that SubscribeEvent and RestoreEvents put subscribed client events into.
	/// </summary>
	private const uint EventGroup = 2;
	/// <summary>
	/// Fixed ids for this class's own requests and subscriptions; OnDispatch matches incoming ids
	/// against them, and they lie far above the ids handed out from _next, which start at 10 and
	/// count up.
	/// </summary>
	private const uint EnumInputsRequest = 0x5353_0003;
	private const uint AircraftLoadedEvent = 0x5353_0004;
	private const uint SimStartEvent = 0x5353_0006;
	private const uint FlightLoadedEvent = 0x5353_0007;
	private const uint SimStopEvent = 0x5353_0008;
	private const uint RouteAckEvent = 0x5353_0009;
	private const uint RouteEfbEvent = 0x5353_000A;
	/// <summary>
	/// Passed as the datum id for the four GPS latitude and longitude watches instead of the 0 the
	/// other watches use.
	/// </summary>
	private const uint SimConnectUnused = uint.MaxValue;
	/// <summary>
	/// A single facility definition id, built once per connection by FillLegPositions.
	/// </summary>
	private const uint FacilityDefine = 0x5353_0021;
	/// <summary>
	/// Message id that OnDispatch hands to NoteFacility.
	/// </summary>
	private const int FacilityData = 28;

	/// <summary>
	/// Once-only log guards; ApplyConnectionLost clears most of them so the next session logs
	/// again.
	/// </summary>
	private bool _loggedDll;
	private bool _loggedOpenOk;
	private bool _loggedOpenFail;
	private bool _loggedProduct;
	private bool _loggedWasm;
	private bool _loggedWasmSilent;
	/// <summary>
	/// Time the current handle was accepted; Pump measures add-on silence from it and PublishRoute
	/// uses it to decide whether a PLN file belongs to this session.
	/// </summary>
	private DateTimeOffset _openedAt;
	/// <summary>
	/// Set by the first FlightLoaded or SimStart event and cleared only by a sim quit.
	/// </summary>
	private DateTimeOffset _flightEpoch;
	/// <summary>
	/// Written by the open task and read by Ensure and NoteOpenFailed after the task completes.
	/// </summary>
	private int _openHresult;
	private Exception? _openFault;

	/// <summary>
	/// HasDelivered and Delivered remember the last value handed to this callback, so DeliverLocals
	/// calls it again only when the cached value changes.
	/// </summary>
	private sealed class LocalWatch(string name, Action<double> callback)
	{
		public string Name { get; } = name;
		public Action<double> Callback { get; } = callback;
		public bool HasDelivered;
		public double Delivered;
	}

	/// <summary>
	/// One add-on packet as Unpack decodes it; Text and Result are the zero-terminated UTF-8 fields
	/// at offsets 24 and 792.
	/// </summary>
	private readonly record struct Packet(uint Magic, uint Seq, uint Op, uint Status, double Value, string Text, string Result);

	/// <summary>
	/// Zero means closed; IsOpen reads it and ClaimClose zeroes it.
	/// </summary>
	private nint _handle;
	/// <summary>
	/// Held in a field so the delegate passed to native dispatch stays referenced for as long as
	/// native code may call it.
	/// </summary>
	private DispatchProc? _dispatch;
	/// <summary>
	/// Set by NoteLoadFailure; nothing in this class clears it, so after a load failure Ensure
	/// stops trying for the life of the object.
	/// </summary>
	private bool _noDll;
	/// <summary>
	/// Shared counter for data definition, request and client event ids; each Register, Set or new
	/// event name takes the next value.
	/// </summary>
	private int _next = 10;
	/// <summary>
	/// Request id to delivered callback; cleared on connection loss because RegisterWatches issues
	/// fresh ids after reopening.
	/// </summary>
	private readonly Dictionary<uint, Action<object>> _requests = [];
	/// <summary>
	/// Event name to client event id, kept across reconnects so RestoreEvents can map the same ids
	/// again.
	/// </summary>
	private readonly Dictionary<string, uint> _events = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<uint, List<Action<uint>>> _eventSubs = [];
	private readonly List<LocalWatch> _locals = [];
	/// <summary>
	/// Last known value per L name without its prefix, written by SetLocal and by op 2 replies in
	/// OnDispatch.
	/// </summary>
	private readonly Dictionary<string, double> _localValues = new(StringComparer.OrdinalIgnoreCase);
	private readonly object _localGate = new();
	/// <summary>
	/// True once both client data areas exist on the current handle; reset on every new handle and
	/// on loss.
	/// </summary>
	private bool _areas;
	/// <summary>
	/// Set while Call has a packet out; Call refuses any other request until it clears.
	/// </summary>
	private bool _busy;
	private DateTimeOffset _retryAt = DateTimeOffset.MinValue;
	/// <summary>
	/// While the add-on is judged down, TryCalculator returns at once and Pump does not ping before
	/// this time.
	/// </summary>
	private DateTimeOffset _wasmDownUntil = DateTimeOffset.MinValue;

	private MsfsFlow.Where _where;
	/// <summary>
	/// Only one non-waiting add-on request (op 2 or op 6) is tracked at a time; Pump gives up on it
	/// after 500 ms.
	/// </summary>
	private bool _localInFlight;
	private DateTimeOffset _localSent;
	/// <summary>
	/// _seq numbers each packet; _waitSeq is the one Call expects, and _replyReady turns true only
	/// when a reply with that number arrives.
	/// </summary>
	private uint _seq;
	private uint _waitSeq;
	private Packet _reply;
	private bool _replyReady;
	/// <summary>
	/// Round-robin index into _locals for the L-variable poll; taken modulo the list length each
	/// time.
	/// </summary>
	private int _localCursor;
	/// <summary>
	/// Consecutive calculator failures; two in a row mark the add-on down.
	/// </summary>
	private int _wasmMisses;
	/// <summary>
	/// _localListing collects names across pages; _localNames is replaced with the sorted result
	/// only after the last page. _localListFrom is the next page start, or -1 when no listing runs.
	/// </summary>
	private readonly List<string> _localNames = [];
	private readonly List<string> _localListing = [];
	private int _localListFrom = -1;
	private bool _localListPending;

	private const uint OpRoute = 7;
	/// <summary>
	/// Route page poll: _routePaging while pages are being fetched, _routeWait while one page is
	/// awaited, _routeAt as the earliest time for the next step, _routeFrom as the next page start.
	/// </summary>
	private bool _routePaging;
	private bool _routeWait;
	private DateTimeOffset _routeSent;
	private DateTimeOffset _routeAt = DateTimeOffset.MinValue;
	private int _routeFrom;
	private readonly MsfsRoute.Assembler _routeAsm = new();
	/// <summary>
	/// Last route parsed from an EFB comm bus message; PublishRoute prefers it when the next
	/// waypoint is an ATC waypoint.
	/// </summary>
	private MsfsRoute.Plan? _efbFromJs;

	/// <summary>True once the add-on has answered.</summary>
	public bool WasmReady { get; private set; }

	/// <summary>True when SimConnect.dll was not found.</summary>
	public bool DllMissing { get; private set; }

	/// <summary>Why SimConnect.dll could not be used. Null while it loaded.</summary>
	public string? LoadError { get; private set; }

	/// <summary>Version the add-on reported on its Ping answer. Null while the add-on has not answered.</summary>
	public string? AddonVersion => WasmReady ? _addonVersion : null;

	/// <summary>
	/// The add-on version from a Ping answer. An add-on that answers with no text reads as 1.0.0.
	/// </summary>
	public static string? PingVersion(string? result) =>
		string.IsNullOrWhiteSpace(result) ? "1.0.0" : result.Trim();
	/// <summary>
	/// Set from the Ping answer and cleared on connection loss; AddonVersion hides it while
	/// WasmReady is false.
	/// </summary>
	private string? _addonVersion;

	private bool _gpsWatch;
	private bool _comWatch;
	private bool _c1Rx;
	private bool _c1Tx;
	private bool _c2Rx;
	private bool _c2Tx;
	/// <summary>
	/// PublishComAudio publishes a radio only after its receive, transmit and frequency values have
	/// each arrived at least once.
	/// </summary>
	private bool _c1RxSeen;
	private bool _c1TxSeen;
	private bool _c1FreqSeen;
	private bool _c2RxSeen;
	private bool _c2TxSeen;
	private bool _c2FreqSeen;
	/// <summary>
	/// Start at 4 until the sim reports a type; the matching Seen flags tell MsfsComAudio whether
	/// the value came from the sim.
	/// </summary>
	private double _pilotType = 4;
	private double _copilotType = 4;
	private bool _pilotTx;
	private bool _copilotTx;
	private bool _pilotTxSeen;
	private bool _copilotTxSeen;
	private bool _pilotTypeSeen;
	private bool _copilotTypeSeen;
	private double _c1Freq;
	private double _c2Freq;
	private double? _c1Status;
	private double? _c2Status;
	/// <summary>
	/// int.MinValue cannot equal any computed flag, so the first computed state for each radio is
	/// always published.
	/// </summary>
	private int _c1RxOut = int.MinValue;
	private int _c1TxOut = int.MinValue;
	private int _c2RxOut = int.MinValue;
	private int _c2TxOut = int.MinValue;
	/// <summary>
	/// int.MinValue means no waypoint count has arrived; _gpsCount detects changes and
	/// _hostGpsCount is the value exposed by HostGps.
	/// </summary>
	private int _gpsCount = int.MinValue;
	private int _hostGpsCount = int.MinValue;
	private int _hostGpsIndex;
	private string _hostNextId = "";
	private string _hostPrevId = "";
	private string _hostApproachAirport = "";
	private bool _hostApproachActive;
	private bool _hostFlightPlanActive;
	private double _hostNextLat;
	private double _hostNextLon;
	private double _hostPrevLat;
	private double _hostPrevLon;
	private bool _hostPrevValid;
	/// <summary>
	/// Managed thread id of the pump owner, or 0 when none is bound; changed only through
	/// Interlocked.CompareExchange.
	/// </summary>
	private int _pumpThread;

	private readonly MsfsGpsLegs _gpsLegs = new();
	private MsfsGpsLegs.Result _gpsStep;
	private bool _gpsOn;
	/// <summary>
	/// _gpsNotBefore spaces calculator steps within one walk; _gpsNext is the earliest start of the
	/// next walk after one ends.
	/// </summary>
	private DateTimeOffset _gpsNotBefore = DateTimeOffset.MinValue;
	private DateTimeOffset _gpsNext = DateTimeOffset.MinValue;
	private bool _gpsChecked;
	/// <summary>
	/// True after a walk produced a usable avionics or live GPS route; DriveAvionics returns it so
	/// the route page poll holds off.
	/// </summary>
	private bool _gpsHoldEfb;
	private string _efbDetail = "";
	private string _efbFp = "";
	private DateTimeOffset _efbAt = DateTimeOffset.MinValue;
	private bool _hostWalk;
	private bool _addonReadsAvionics;
	private MsfsRoute.Plan? _efbPending;
	/// <summary>
	/// Input-event read requests: request id to event hash, matched when the value arrives; ids
	/// come from their own range starting at _nextGet.
	/// </summary>
	private readonly Dictionary<uint, ulong> _gets = [];
	private uint _nextGet = 0x5354_0000;
	/// <summary>
	/// Request id for the aircraft system-state query; OnDispatch matches it at offset 12 of the
	/// state reply.
	/// </summary>
	private const uint AircraftStateRequest = 1397948421;

	public string AircraftPath { get; private set; } = "";

	/// <summary>
	/// Request ids registered with a string unit; OnDispatch decodes their data as text instead of
	/// a double.
	/// </summary>
	private readonly HashSet<uint> _stringRequests = [];
	/// <summary>
	/// Every watch ever added, kept across reconnects so RegisterWatches can register it on each
	/// new handle.
	/// </summary>
	private readonly List<(string name, string unit, Action<object> callback, uint datum)> _watches = [];
	/// <summary>
	/// Original callback to its thread-routing wrapper; reusing one wrapper per callback lets
	/// Unwatch find the request entries that hold it.
	/// </summary>
	private readonly Dictionary<Action<object>, Action<object>> _bound = [];
	/// <summary>
	/// Deliveries waiting for their home thread to call DrainCallbacks.
	/// </summary>
	private readonly List<(int home, Action<object> callback, Action run)> _deferred = [];
	/// <summary>
	/// Cleared when a comm bus export is missing; unlike _inputApi, ApplyConnectionLost does not
	/// set it back.
	/// </summary>
	private bool _commApi = true;
	private bool _gpsFailPublished;
	private uint _facilitySeq = 0x5356_0000;
	private readonly Dictionary<uint, string> _facilityAsk = [];
	/// <summary>
	/// Idents already sent to the facility query in this connection; cleared on loss so they are
	/// asked again after reconnecting.
	/// </summary>
	private readonly HashSet<string> _facilityAsked = new(StringComparer.OrdinalIgnoreCase);
	private bool _facilityReady;
	private bool _facilityMissing;
	/// <summary>
	/// Earliest time a new open may start or a finished one may be accepted; read and written under
	/// _conn.
	/// </summary>
	private DateTimeOffset _openRetryAt = DateTimeOffset.MinValue;
	private System.Threading.Tasks.Task<nint>? _opening;
	private readonly object _conn = new();
	/// <summary>
	/// Handle currently being closed, so ClaimClose and CloseSpare do not close one handle twice.
	/// </summary>
	private nint _closing;
	/// <summary>
	/// Requests made while closed; Ensure registers them and empties the list after the next
	/// accepted open.
	/// </summary>
	private readonly List<(string name, string unit, Action<object> callback)> _pending = [];

	public bool IsOpen => _handle != nint.Zero;

	public const int RecvIdQuit = 3;

	/// <summary>SimConnect's 256-byte string data type.</summary>
	private const uint DataTypeString256 = 9;

	/// <summary>Product the sim reported when it opened the connection.</summary>
	public string SimProduct { get; private set; } = "";

	/// <summary>
	/// Where the flow events say the sim is.
	/// </summary>
	public MsfsFlow.Where Where => _where;

	/// <summary>
	/// Camera state the sim last reported. Null until one arrives.
	/// </summary>
	private int _camera = int.MinValue;
	/// <summary>
	/// int.MinValue marks no reading yet, so a camera state of int.MinValue itself could not be
	/// told apart.
	/// </summary>
	public int? Camera => _camera != int.MinValue ? _camera : null;

	/// <summary>
	/// Compares the route the add-on reads back from the EFB with the idents that were expected.
	/// </summary>
	private readonly EfbReadBack _efbRead = new();

	private readonly object _ackGate = new();
	/// <summary>
	/// Armed by ArmRouteAck and completed from OnDispatch when a parsed ack arrives.
	/// </summary>
	private TaskCompletionSource<MsfsRouteMessage.AckBody>? _ackWait;
	/// <summary>
	/// Separate buffers keep multi-part ack and EFB messages from mixing when their parts
	/// interleave.
	/// </summary>
	private readonly StringBuilder _ackBuf = new();
	private readonly StringBuilder _efbBuf = new();

	public void ExpectEfb(IReadOnlyList<string> idents) => _efbRead.Expect(idents, DateTimeOffset.UtcNow);

	/// <summary>Call before VELTEVIK_ROUTE_LOAD.</summary>
	public void ArmRouteAck()
	{
		lock (_ackGate)
		{
			// Completes any earlier wait with null, so a caller still blocked in WaitRouteAck
			// returns false instead of waiting for its full limit.
			_ackWait?.TrySetResult(null!);
			// RunContinuationsAsynchronously keeps continuations off the thread that completes the
			// task inside OnDispatch.
			_ackWait = new TaskCompletionSource<MsfsRouteMessage.AckBody>(TaskCreationOptions.RunContinuationsAsynchronously);
		}
	}

	/// <summary>True with the answer; false on timeout, or when no answer was armed or none came.</summary>
	public bool WaitRouteAck(TimeSpan limit, out MsfsRouteMessage.AckBody? ack)
	{
		Task<MsfsRouteMessage.AckBody>? task;
		// Only the task is taken under the lock; the blocking wait happens outside it so
		// OnDispatch can still take _ackGate to complete it.
		lock (_ackGate)
			task = _ackWait?.Task;
		ack = null;
		// The answer is set in OnDispatch, which runs only while Pump dispatches, so a wait made
		// on the pump thread itself cannot see it arrive within the limit.
		if (task == null || !task.Wait(limit))
			return false;
		ack = task.Result;
		// A null result means a newer ArmRouteAck replaced this wait.
		return ack != null;
	}

	private DateTimeOffset _loadGraceUntil;
	private bool _wasmEver;
	private bool _loggedLoadWait;

	/// <summary>
	/// The wait for a sim that is still starting: no add-on answer yet, and the window has not run
	/// out.
	/// </summary>
	public static bool InLoadGrace(bool addonAnswered, DateTimeOffset now, DateTimeOffset until) =>
		!addonAnswered && until > DateTimeOffset.MinValue && now < until;

	/// <summary>Live host plan: waypoint count and the next and previous waypoint idents.</summary>
	public (int count, string nextId, string prevId) HostGps =>
		(_hostGpsCount, _hostNextId, _hostPrevId);

	/// <summary>
	/// Sends a route as JSON to the add-on over the comm bus. Null while closed.
	/// </summary>
	public int? SendRoute(string json)
	{
		// Closed with the comm API available yields null; once the API is known missing, the
		// E_NOTIMPL HRESULT is returned even while open.
		if (!IsOpen || !_commApi)
			return _commApi ? null : unchecked((int)0x80004001);
		// The UTF-8 bytes are sent with their exact length and no terminator.
		var data = Encoding.UTF8.GetBytes(json);
		try
		{
			return SimConnect_CallCommBusEvent(_handle, "VELTEVIK_ROUTE_LOAD", 1, (uint)data.Length, data);
		}
		catch (EntryPointNotFoundException)
		{
			// A missing export disables the comm bus for the life of this object.
			_commApi = false;
			return unchecked((int)0x80004001);
		}
	}

	public bool TryGpsPlan(string text, double value, out string? result, out double reply)
	{
		result = "";
		reply = 0;
		// Op 8 waits for its answer; a refused or unanswered call returns false with result left
		// as "".
		if (!WasmReady || !Call(8, value, text ?? "", true))
			return false;
		result = _reply.Result ?? "";
		reply = _reply.Value;
		// result and reply are filled from whatever reply arrived even when the status is not 1.
		return _reply.Status == 1;
	}

	private void EnsureGpsWatch()
	{
		// Watches persist in _watches and are registered again on every reconnect, so adding them
		// a second time would double every delivery; the flag is never cleared.
		if (_gpsWatch)
			return;
		_gpsWatch = true;
		Watch("GPS FLIGHT PLAN WP COUNT", "Number", NoteFlightPlanCount);
		Watch("GPS FLIGHT PLAN WP INDEX", "Number", v =>
		{
			if (AsNumber(v, out var n))
				_hostGpsIndex = (int)n;
		});
		Watch("GPS WP NEXT ID", "string", v =>
		{
			_hostNextId = v as string ?? "";
			// The raw next ident goes to MsfsRoute before any stripping.
			MsfsRoute.NoteRawNext(_hostNextId);
		});
		Watch("GPS WP PREV ID", "string", v => _hostPrevId = v as string ?? "");
		Watch("GPS IS ACTIVE FLIGHT PLAN", "Bool", v =>
		{
			if (AsNumber(v, out var n))
				_hostFlightPlanActive = n != 0;
		});
		Watch("GPS IS APPROACH ACTIVE", "Bool", v =>
		{
			if (AsNumber(v, out var n))
				_hostApproachActive = n != 0;
		});
		Watch("GPS APPROACH AIRPORT ID", "string", v => _hostApproachAirport = v as string ?? "");
		Watch("GPS WP NEXT LAT", "degrees", v =>
		{
			if (AsNumber(v, out var n))
				_hostNextLat = n;
		}, SimConnectUnused);
		Watch("GPS WP NEXT LON", "degrees", v =>
		{
			if (AsNumber(v, out var n))
				_hostNextLon = n;
		}, SimConnectUnused);
		Watch("GPS WP PREV LAT", "degrees", v =>
		{
			if (AsNumber(v, out var n))
				_hostPrevLat = n;
		}, SimConnectUnused);
		Watch("GPS WP PREV LON", "degrees", v =>
		{
			if (AsNumber(v, out var n))
				_hostPrevLon = n;
		}, SimConnectUnused);
		Watch("GPS WP PREV VALID", "Bool", v =>
		{
			if (AsNumber(v, out var n))
				_hostPrevValid = n != 0;
		});
		// The camera watch is added with the GPS set, so camera readings start only after
		// EnsureGpsWatch has run.
		Watch("CAMERA STATE", "Number", NoteCamera);
	}

	private void EnsureComWatch()
	{
		if (_comWatch)
			return;
		_comWatch = true;
		// The GPS-fail local is published with 0 once per object, before any COM watch is added.
		if (!_gpsFailPublished)
		{
			_gpsFailPublished = true;
			MsfsComAudio.PublishGpsFail((name, value) => SetLocal(name, value), 0);
		}

		// Each COM watch stores its number and then recomputes the audio flags, so one changed
		// input republishes both radios when their flags change.
		void num(string name, string unit, Action<double> set)
		{
			Watch(name, unit, v =>
			{
				if (!AsNumber(v, out var n))
					return;
				set(n);
				PublishComAudio();
			});
		}

		num("COM RECEIVE:1", "Bool", n => { _c1Rx = n != 0; _c1RxSeen = true; });
		num("COM TRANSMIT:1", "Bool", n => { _c1Tx = n != 0; _c1TxSeen = true; });
		num("COM ACTIVE FREQUENCY:1", "Hz", n => { _c1Freq = n; _c1FreqSeen = true; });
		num("COM STATUS:1", "Enum", n => _c1Status = n);
		num("COM RECEIVE:2", "Bool", n => { _c2Rx = n != 0; _c2RxSeen = true; });
		num("COM TRANSMIT:2", "Bool", n => { _c2Tx = n != 0; _c2TxSeen = true; });
		num("COM ACTIVE FREQUENCY:2", "Hz", n => { _c2Freq = n; _c2FreqSeen = true; });
		num("COM STATUS:2", "Enum", n => _c2Status = n);
		num("PILOT TRANSMITTING", "Bool", n => { _pilotTx = n != 0; _pilotTxSeen = true; });
		num("COPILOT TRANSMITTING", "Bool", n => { _copilotTx = n != 0; _copilotTxSeen = true; });
		num("PILOT TRANSMITTER TYPE", "Enum", n => { _pilotType = n; _pilotTypeSeen = true; });
		num("COPILOT TRANSMITTER TYPE", "Enum", n => { _copilotType = n; _copilotTypeSeen = true; });
	}

	private void PublishComAudio()
	{
		// The transmitter for radio 1 comes from index 0 and the one for radio 2 from index 1,
		// each computed from both seats' readings.
		var pilot = MsfsComAudio.RadioTransmitting(_pilotTx, _pilotTxSeen, _pilotTypeSeen, _pilotType,
			_copilotTx, _copilotTxSeen, _copilotTypeSeen, _copilotType, 0);
		var copilot = MsfsComAudio.RadioTransmitting(_pilotTx, _pilotTxSeen, _pilotTypeSeen, _pilotType,
			_copilotTx, _copilotTxSeen, _copilotTypeSeen, _copilotType, 1);
		if (_c1RxSeen && _c1TxSeen && _c1FreqSeen)
		{
			var flags = MsfsComAudio.FromPublished(_c1Rx, _c1Tx, _c1Freq, _c1Status, pilot);
			// Publishes only on a change from the last output; the first complete reading always
			// differs from the int.MinValue start values.
			if (flags.Rx != _c1RxOut || flags.Tx != _c1TxOut)
			{
				_c1RxOut = flags.Rx;
				_c1TxOut = flags.Tx;
				MsfsComAudio.PublishCom((name, value) => SetLocal(name, value), 1, flags.Rx, flags.Tx);
			}
		}

		if (_c2RxSeen && _c2TxSeen && _c2FreqSeen)
		{
			var flags = MsfsComAudio.FromPublished(_c2Rx, _c2Tx, _c2Freq, _c2Status, copilot);
			if (flags.Rx != _c2RxOut || flags.Tx != _c2TxOut)
			{
				_c2RxOut = flags.Rx;
				_c2TxOut = flags.Tx;
				MsfsComAudio.PublishCom((name, value) => SetLocal(name, value), 2, flags.Rx, flags.Tx);
			}
		}
	}

	private void NoteCamera(object value)
	{
		if (!AsNumber(value, out var n))
			return;
		var camera = (int)n;
		// Logs only when the state changes, so the same camera reported each frame writes one
		// line.
		if (camera == _camera)
			return;
		_camera = camera;
		LaunchTimer.Log("MSFS camera " + camera + (MsfsFlow.IsWorldMap(camera) ? " (World Map)." : "."));
	}

	private void NoteFlow(int recvId, int flow)
	{
		// The new place is derived from the previous one and the flow code, so the order in which
		// flow messages arrive matters.
		var next = MsfsFlow.Apply(_where, flow);
		LaunchTimer.Log("MSFS flow (" + recvId + "): " + MsfsFlow.Name(flow) + " -> " + next + ".");
		_where = next;
	}

	/// <summary>
	/// Loads a .pln into the sim. Null until open; a sim without the call answers E_NOTIMPL.
	/// </summary>
	public int? FlightPlanLoad(string plnPath)
	{
		if (!IsOpen)
			return null;
		// "route1" becomes "route1.pln", while "route1.PLN" is kept because the suffix test
		// ignores case.
		var name = plnPath.EndsWith(".pln", StringComparison.OrdinalIgnoreCase) ? plnPath : plnPath + ".pln";
		try
		{
			return SimConnect_FlightPlanLoad(_handle, name);
		}
		catch (EntryPointNotFoundException)
		{
			// An older library without the export reports E_NOTIMPL here, like SendRoute.
			return unchecked((int)0x80004001);
		}
	}

	/// <summary>Names of the L variables the sim reported, sorted.</summary>
	public IReadOnlyList<string> LocalNames => _localNames;
	public event Action? LocalNamesChanged;

	/// <summary>
	/// Start a fresh listing of the L variables. The add-on answers in pages, so a listing takes
	/// several pump cycles.
	/// </summary>
	public void RequestLocalNames()
	{
		// Only resets the listing; Pump sends the first page request (op 6 from 0) on a later
		// cycle when the add-on is free.
		_localListing.Clear();
		_localListFrom = 0;
		_localListPending = true;
	}

	// ---- interaction events -------------------------------------------------------

	private readonly MsfsInputEvents _inputs = new();
	public MsfsInputEvents Inputs => _inputs;
	private bool _inputApi = true;

	/// <summary>Ask the sim for every input event it knows about.</summary>
	public void RefreshInputs()
	{
		if (!IsOpen || !_inputApi)
			return;
		// The known descriptors are dropped first, so SetInput and ReadInput fail until the
		// enumeration answer refills them.
		_inputs.Reset();
		try
		{
			SimConnect_EnumerateInputEvents(_handle, EnumInputsRequest);
		}
		catch (EntryPointNotFoundException)
		{
			// A missing export disables input events until a connection loss sets the flag back.
			_inputApi = false;
		}
	}

	/// <summary>Watch an input event's state. Events are momentary, so this is not sampled.</summary>
	public void WatchInput(string name, Action<double> callback)
	{
		// The watch is recorded even while closed; after an open, RefreshInputs enumerates again
		// and OnDispatch subscribes anything not yet subscribed.
		_inputs.Watch(Strip(name), callback);
		if (Ensure())
			SubscribeInputs();
	}

	/// <summary>Send an input event's value. Returns false when the sim does not have it.</summary>
	public bool SetInput(string name, object value)
	{
		// String-valued input events are refused here, so only numeric events can be set.
		if (!Ensure() || !_inputs.TryGet(Strip(name), out var descriptor) || descriptor.IsString)
			return false;
		// A non-convertible value or a string is sent as 0.
		double number = value is IConvertible c and not string
			? Convert.ToDouble(c, CultureInfo.InvariantCulture) : 0;
		try
		{
			// The value goes out as one 8-byte double, and only an HRESULT of 0 counts as success
			// and updates the remembered value.
			var ok = SimConnect_SetInputEvent(_handle, descriptor.Hash, 8, ref number) == 0;
			if (ok)
				_inputs.RememberValue(descriptor.Name, number);
			return ok;
		}
		catch (EntryPointNotFoundException)
		{
			_inputApi = false;
			return false;
		}
	}

	/// <summary>Ask for an input event's current value. The answer arrives as an input event value.</summary>
	public void ReadInput(string name)
	{
		if (!Ensure() || !_inputApi || !_inputs.TryGet(Strip(name), out var descriptor) || descriptor.IsString)
			return;
		try
		{
			// The request id is remembered with the hash, so OnDispatch can pair the answer with
			// its event and drop answers it did not ask for.
			var id = _nextGet++;
			_gets[id] = descriptor.Hash;
			SimConnect_GetInputEvent(_handle, id, descriptor.Hash);
			// Also subscribes, so later changes of this event arrive without another read.
			SimConnect_SubscribeInputEvent(_handle, descriptor.Hash);
		}
		catch (EntryPointNotFoundException)
		{
			_inputApi = false;
		}
	}

	private void SubscribeInputs()
	{
		if (!_inputApi)
			return;
		try
		{
			// TakeUnsubscribed yields each hash once, so repeated calls do not subscribe twice.
			foreach (var hash in _inputs.TakeUnsubscribed())
				SimConnect_SubscribeInputEvent(_handle, hash);
		}
		catch (EntryPointNotFoundException)
		{
			_inputApi = false;
		}
	}

	private void StartInputs()
	{
		// Each subscription sits in its own try, so an export missing from an older library skips
		// just that feature.
		try
		{
			SimConnect_SubscribeToSystemEvent(_handle, AircraftLoadedEvent, "AircraftLoaded");
		}
		catch (EntryPointNotFoundException)
		{
		}
		try
		{
			SimConnect_SubscribeToSystemEvent(_handle, SimStartEvent, "SimStart");
		}
		catch (EntryPointNotFoundException)
		{
		}
		try
		{
			SimConnect_SubscribeToSystemEvent(_handle, SimStopEvent, "SimStop");
		}
		catch (EntryPointNotFoundException)
		{
		}
		try
		{
			SimConnect_SubscribeToSystemEvent(_handle, FlightLoadedEvent, "FlightLoaded");
		}
		catch (EntryPointNotFoundException)
		{
		}
		try
		{
			SimConnect_SubscribeToFlowEvent(_handle);
		}
		catch (EntryPointNotFoundException)
		{
			// Without flow events, World Map detection falls back to the camera watch.
			LaunchTimer.Log("SimConnect has no flow events. World Map detection uses the camera.");
		}
		try
		{
			SimConnect_SubscribeToCommBusEvent(_handle, RouteAckEvent, "VELTEVIK_ROUTE_ACK");
		}
		catch (EntryPointNotFoundException)
		{
			_commApi = false;
		}
		try
		{
			SimConnect_SubscribeToCommBusEvent(_handle, RouteEfbEvent, "VELTEVIK_ROUTE_EFB");
		}
		catch (EntryPointNotFoundException)
		{
			_commApi = false;
		}
		// The aircraft query and the input enumeration run last, after every subscription is in
		// place.
		RequestAircraft();
		RefreshInputs();
	}

	/// <summary>Raised when the loaded aircraft changes.</summary>
	public event Action<string>? AircraftChanged;

	private void RequestAircraft()
	{
		try
		{
			// The answer comes back as a system-state message matched by AircraftStateRequest in
			// OnDispatch.
			SimConnect_RequestSystemState(_handle, AircraftStateRequest, "AircraftLoaded");
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	/// <summary>
	/// True when a SimConnect call's HRESULT reports failure (negative).
	/// </summary>
	public static bool DispatchFailed(int hresult) => hresult < 0;

	/// <summary>Names the sim from the AppName and major version it reported on open.</summary>
	public static string ProductFromOpen(string appName, uint major)
	{
		// The name test runs before the version test, so ("KittyHawk", 12) gives "MSFS 2024"; ("",
		// 11) gives "MSFS 2020".
		if (appName.Contains("SunRise", StringComparison.OrdinalIgnoreCase) || major >= 12)
			return "MSFS 2024";

		if (appName.Contains("KittyHawk", StringComparison.OrdinalIgnoreCase) || major == 11)
			return "MSFS 2020";

		// ("", 0) gives "", which Pump's product log treats as nothing to report; ("X", 10) gives
		// "MSFS".
		return major <= 0 && appName.Length <= 0 ? "" : "MSFS";
	}

	// ---- simulation variables -----------------------------------------------------

	public static bool IsStringUnit(string? unit) =>
		string.Equals(unit?.Trim(), "string", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Reads up to 256 bytes from the offset and stops at the first zero byte.
	/// </summary>
	public static string DecodeString(byte[] buf, int offset = 0) => CString(buf, offset, 256);

	/// <summary>Request a variable. Before the sim is open the request waits and 0 is returned.</summary>
	public uint Request(string name, string unit, Action<object> callback)
	{
		// While open, the wrapper is bound now on the caller's thread.
		if (Ensure())
			return Register(name, unit, Bind(callback));
		// A waiting request is bound only when Ensure registers it, so its home thread is the
		// thread that completes the open, not the caller of Request.
		_pending.Add((name, unit, callback));
		// 0 is never a real id because _next starts at 10, and CancelRequest ignores it.
		return 0;
	}

	private uint Register(string name, string unit, Action<object> callback, uint datum = 0)
	{
		// One id serves as both the data definition id and the request id, so replies can be
		// matched by the request id at offset 12.
		var id = (uint)_next++;
		_requests[id] = callback;
		if (IsStringUnit(unit))
		{
			_stringRequests.Add(id);
			// Strings use the 256-byte type with no unit; OnDispatch decodes them through
			// DecodeString.
			SimConnect_AddToDataDefinition(_handle, id, name, null, DataTypeString256, 0, datum);
			SimConnect_RequestDataOnSimObject(_handle, id, id, 0, 3, 1, 0, 0, 0);
		}
		else
		{
			// OnDispatch reads numeric data as an 8-byte double at offset 40, so the data type
			// passed here must match that read.
			SimConnect_AddToDataDefinition(_handle, id, name, unit, 4, 0, datum);
			SimConnect_RequestDataOnSimObject(_handle, id, id, 0, 3, 0, 0, 0, 0);
		}
		return id;
	}

	/// <summary>Watch a variable. The watch is registered again after every reconnect.</summary>
	public void Watch(string name, string unit, Action<object> callback) => Watch(name, unit, callback, 0);

	public void Watch(string name, string unit, Action<object> callback, uint datum)
	{
		// Binding before anything else fixes the home thread as the caller's, even when
		// registration waits for a later open.
		Bind(callback);
		// The watch is kept before opening, so an open that finishes inside Ensure below finds it
		// in RegisterWatches.
		_watches.Add((name, unit, callback, datum));
		if (IsOpen)
		{
			Register(name, unit, Bind(callback), datum);
			return;
		}
		// Ensure may open synchronously; if it does, RegisterWatches has already registered this
		// watch.
		Ensure();
	}

	public void Unwatch(Action<object> callback)
	{
		// Watch and waiting entries hold the raw callback, while request entries hold its wrapper,
		// so both forms are searched.
		_watches.RemoveAll(w => w.callback == callback);
		_pending.RemoveAll(w => w.callback == callback);
		Action<object>? deliver;
		lock (_bound)
		{
			if (_bound.TryGetValue(callback, out deliver))
				_bound.Remove(callback);
			else
				deliver = callback;
		}
		// The ids are collected first because CancelRequest removes entries from _requests.
		foreach (var id in _requests.Where(r => r.Value == deliver || r.Value == callback).Select(r => r.Key).ToList())
			CancelRequest(id);
		lock (_deferred)
			_deferred.RemoveAll(d => d.callback == callback);
	}

	/// <summary>Runs the callbacks that were deferred to the calling thread.</summary>
	public void DrainCallbacks()
	{
		var pump = Volatile.Read(ref _pumpThread);
		var current = Environment.CurrentManagedThreadId;
		// Only the bound pump thread, or any thread when none is bound, may drain.
		if (pump != 0 && pump != current)
			throw new InvalidOperationException("SimConnectLink.DrainCallbacks runs on the Lua worker. Other threads must not enter Lua from a UI timer.");
		var runs = new List<Action>();
		lock (_deferred)
		{
			var i = 0;
			while (i < _deferred.Count)
			{
				// Only deliveries whose home is the current thread run here; the rest wait for
				// their own thread.
				if (_deferred[i].home != current)
				{
					i++;
				}
				else
				{
					runs.Add(_deferred[i].run);
					_deferred.RemoveAt(i);
				}
			}
		}
		// The deliveries run after the lock is released, so a callback that adds or removes
		// deferred entries does not change the list mid-scan.
		foreach (var run in runs)
			run();
	}

	/// <summary>
	/// Wraps a callback so it runs on the thread that registered it: directly, through its
	/// synchronization context, or on the next drain.
	/// </summary>
	private Action<object> Bind(Action<object> callback)
	{
		lock (_bound)
		{
			// One wrapper per callback: a second Bind returns the first wrapper and keeps its
			// original home thread.
			if (_bound.TryGetValue(callback, out var bound))
				return bound;
			var home = Environment.CurrentManagedThreadId;
			var ctx = SynchronizationContext.Current;
			Action<object> deliver = value =>
			{
				var pump = Volatile.Read(ref _pumpThread);
				var current = Environment.CurrentManagedThreadId;
				// Runs at once when no pump is bound or the delivery already happens on the home
				// thread.
				if (pump == 0 || current == home)
				{
					callback(value);
					return;
				}
				// A home thread with a synchronization context, such as a UI thread, gets the call
				// posted; one without a context, or the pump thread itself, waits for
				// DrainCallbacks.
				if (home != pump && ctx != null)
				{
					ctx.Post(_ => callback(value), null);
					return;
				}
				lock (_deferred)
					_deferred.Add((home, callback, () => callback(value)));
			};
			_bound[callback] = deliver;
			return deliver;
		}
	}

	private void RegisterWatches()
	{
		// A snapshot, so the loop is not disturbed if the watch list changes during registration.
		foreach (var (name, unit, callback, datum) in _watches.ToArray())
			Register(name, unit, Bind(callback), datum);
	}

	public void CancelRequest(uint id)
	{
		// Ids 0 and unknown ids do nothing.
		if (id == 0 || !_requests.Remove(id))
			return;
		if (IsOpen)
			SimConnect_RequestDataOnSimObject(_handle, id, id, 0, 0, 0, 0, 0, 0);
	}

	public void Set(string name, string unit, object value)
	{
		// Does nothing while closed or for a value that is not IConvertible.
		if (!IsOpen || value is not IConvertible convertible)
			return;
		// Each Set takes a fresh definition id from the shared counter.
		var id = (uint)_next++;
		SimConnect_AddToDataDefinition(_handle, id, name, unit, 4, 0, 0);
		// A string value is written as 0.
		double number = convertible is string ? 0 : Convert.ToDouble(convertible, CultureInfo.InvariantCulture);
		SimConnect_SetDataOnSimObject(_handle, id, 0, 0, 1, 8, ref number);
	}

	// ---- client events ------------------------------------------------------------

	/// <summary>Called with every event sent through <see cref="Transmit" />.</summary>
	public Action<string, uint>? TransmitTrace { get; set; }

	public void Transmit(string name, uint data)
	{
		// The trace runs even when no connection can be opened.
		TransmitTrace?.Invoke(name, data);
		if (!Ensure())
			return;
		// Names are mapped once and reused; RestoreEvents maps the same ids again after a
		// reconnect.
		if (!_events.TryGetValue(name, out var id))
		{
			id = (uint)_next++;
			_events[name] = id;
			SimConnect_MapClientEventToSimEvent(_handle, id, name);
		}
		SimConnect_TransmitClientEvent(_handle, 0, id, data, 1, 0);
	}

	public void TransmitEx(string name, uint data0, uint data1)
	{
		if (!Ensure())
			return;
		if (!_events.TryGetValue(name, out var id))
		{
			id = (uint)_next++;
			_events[name] = id;
			SimConnect_MapClientEventToSimEvent(_handle, id, name);
		}
		try
		{
			// Sends two data words through the extended call.
			SimConnect_TransmitClientEvent_EX1(_handle, 0, id, 1, 0, data0, data1, 0, 0, 0);
		}
		catch (EntryPointNotFoundException)
		{
			// Without the extended export only data0 is sent.
			SimConnect_TransmitClientEvent(_handle, 0, id, data0, 1, 0);
		}
	}

	public void SubscribeEvent(string name, Action<uint> callback)
	{
		if (!Ensure())
			return;
		if (!_events.TryGetValue(name, out var id))
		{
			id = (uint)_next++;
			_events[name] = id;
			SimConnect_MapClientEventToSimEvent(_handle, id, name);
		}
		// The first subscriber for an event adds it to the notification group; later subscribers
		// only join the list.
		if (!_eventSubs.TryGetValue(id, out var subs))
		{
			_eventSubs[id] = subs = [];
			SimConnect_AddClientEventToNotificationGroup(_handle, EventGroup, id, 0);
			SimConnect_SetNotificationGroupPriority(_handle, EventGroup, 2000000000);
		}
		// OnDispatch calls every callback in the list with the event data from offset 20.
		subs.Add(callback);
	}

	public void Unhook(Action<uint> callback)
	{
		// Only the callbacks are removed; the event stays mapped and in the notification group.
		foreach (var subs in _eventSubs.Values)
			subs.Remove(callback);
	}

	// ---- local variables and calculator code -----------------------------------------

	public void WatchLocal(string name, Action<double> callback)
	{
		double? initial = null;
		lock (_localGate)
		{
			// Stored without its prefix, matching the keys SetLocal and the op 2 replies use.
			var watch = new LocalWatch(Strip(name), callback);
			_locals.Add(watch);
			// A value already known is handed over at once and marked delivered, so DeliverLocals
			// does not send it a second time.
			if (_localValues.TryGetValue(watch.Name, out var known))
			{
				watch.Delivered = known;
				watch.HasDelivered = true;
				initial = known;
			}
		}
		// Called outside the lock, so the callback may watch or set locals itself.
		if (initial is double value)
			callback(value);
	}

	public void UnwatchLocal(Action<double> callback)
	{
		lock (_localGate)
			_locals.RemoveAll(w => w.Callback == callback);
	}

	public void SetLocal(string name, object value)
	{
		double number = value is IConvertible c and not string
			? Convert.ToDouble(c, CultureInfo.InvariantCulture) : 0;
		var key = Strip(name);
		// The cache is updated before sending, so watchers see the new value on the next
		// DeliverLocals even if the add-on call is refused.
		lock (_localGate)
			_localValues[key] = number;
		// Op 3 is sent without waiting for an answer.
		Call(3, number, key, false);
	}

	private void DeliverLocals()
	{
		var due = new List<(Action<double> callback, double value)>();
		lock (_localGate)
		{
			foreach (var watch in _locals)
			{
				if (!_localValues.TryGetValue(watch.Name, out var value))
					continue;
				// Delivers on first sight or on change; double.Equals counts NaN equal to NaN, so
				// a steady NaN is delivered once.
				if (!watch.HasDelivered || !watch.Delivered.Equals(value))
				{
					watch.HasDelivered = true;
					watch.Delivered = value;
					due.Add((watch.Callback, value));
				}
			}
		}
		// Callbacks run after the lock is released.
		foreach (var (callback, value) in due)
			callback(value);
	}

	/// <summary>
	/// Op 4 with the stripped name, sent without waiting.
	/// </summary>
	public void Html(string name, double value) => Call(4, value, Strip(name), false);

	public bool TryRpn(string code, out double value) => TryCalculator(code, out value, out _);

	public bool TryCalculator(string code, out double number, out string text)
	{
		number = 0;
		text = "";
		// While marked down, calls fail at once until the 5 s back-off ends.
		if (!WasmReady && DateTimeOffset.UtcNow < _wasmDownUntil)
			return false;
		if (!Call(1, 0, code, true))
		{
			// First failure: misses = 1 and the add-on stays ready; second in a row: it is marked
			// down until now + 5 s.
			if (++_wasmMisses >= 2)
			{
				WasmReady = false;
				_wasmDownUntil = DateTimeOffset.UtcNow.AddSeconds(5);
			}
			return false;
		}
		// Any answered call resets the miss count and marks the add-on ready, even when its status
		// is not 1.
		_wasmMisses = 0;
		WasmReady = true;
		_wasmEver = true;
		number = _reply.Value;
		text = _reply.Result ?? "";
		return _reply.Status == 1;
	}

	// ---- pump ---------------------------------------------------------------------

	public void BindPumpThread()
	{
		if (!TryBindPumpThread())
			throw new InvalidOperationException("SimConnect is pumped from the Lua worker only.");
	}

	public bool TryBindPumpThread()
	{
		var current = Environment.CurrentManagedThreadId;
		// Binds only when no thread is bound; the current owner binding again also succeeds.
		var owner = Interlocked.CompareExchange(ref _pumpThread, current, 0);
		return owner == 0 || owner == current;
	}

	public void ReleasePumpThread()
	{
		var current = Environment.CurrentManagedThreadId;
		// Clears only if the current thread is the owner, so another thread cannot unbind the
		// pump.
		Interlocked.CompareExchange(ref _pumpThread, 0, current);
	}

	public void RunAsPump(Action loop, Action<Exception> report)
	{
		if (loop == null)
			throw new ArgumentNullException(nameof(loop));
		if (report == null)
			throw new ArgumentNullException(nameof(report));
		// A thread that cannot bind gets the error through report and the loop does not run.
		if (!TryBindPumpThread())
		{
			report(new InvalidOperationException("SimConnect is pumped from the Lua worker only."));
			return;
		}
		try
		{
			loop();
		}
		catch (Exception ex)
		{
			report(ex);
		}
		finally
		{
			// The binding is released even when the loop throws, so another thread may become the
			// pump.
			ReleasePumpThread();
		}
	}

	public bool OnPumpThread
	{
		get
		{
			var pump = Volatile.Read(ref _pumpThread);
			// True when no pump is bound, so any thread may pump until one binds.
			return pump == 0 || pump == Environment.CurrentManagedThreadId;
		}
	}

	public bool TryPump()
	{
		if (!OnPumpThread)
			return false;
		try
		{
			Pump();
			return true;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	public void Pump()
	{
		var pump = Volatile.Read(ref _pumpThread);
		if (pump != 0 && pump != Environment.CurrentManagedThreadId)
			throw new InvalidOperationException("SimConnectLink.Pump runs on the Lua worker. Other threads read the cached connection.");
		// Cached local values reach watchers even when no connection can be opened.
		DeliverLocals();
		if (!IsOpen && !Ensure())
			return;
		// Add-on silence may last 20 s while a loading sim is in grace, else 3 s; the log line is
		// written once per session.
		var silence = InLoadGrace(_wasmEver, DateTimeOffset.UtcNow, _loadGraceUntil)
			? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(3);
		if (!_loggedWasm && !_loggedWasmSilent && !WasmReady && _openedAt > DateTimeOffset.MinValue
			&& DateTimeOffset.UtcNow > _openedAt + silence)
		{
			_loggedWasmSilent = true;
			LaunchTimer.Log("MSFS add-on has not answered (no WasmReady). L: variables, H: events and calculator code stay unavailable.");
		}
		// COM watches are added on the first pump, so they are in _watches before later reconnects
		// register them again.
		if (!_comWatch)
			EnsureComWatch();
		// A failed dispatch has already applied the connection loss, so the rest of the cycle is
		// skipped.
		if (!DispatchOk())
			return;
		// An op 2 or op 6 request unanswered after 500 ms marks the add-on down for 5 s, which
		// also stops polling until a ping answers.
		if (_localInFlight && DateTimeOffset.UtcNow > _localSent.AddMilliseconds(500))
		{
			_localInFlight = false;
			WasmReady = false;
			_wasmDownUntil = DateTimeOffset.UtcNow.AddSeconds(5);
		}
		// EnsureGpsWatch is normally a no-op here because Ensure has already run it.
		if (WasmReady && !_gpsWatch)
			EnsureGpsWatch();
		// Runs before the chain below, whose route branches hold off while it returns true.
		var avionics = DriveAvionics();
		// A route page unanswered after 2 s ends paging and lets the next branch start a fresh
		// poll on this cycle.
		if (_routeWait && DateTimeOffset.UtcNow > _routeSent.AddSeconds(2))
		{
			_routeWait = false;
			_routePaging = false;
			_routeAt = DateTimeOffset.UtcNow;
		}
		// At most one of these branches sends a request per cycle; route polling comes first, so
		// the L-variable poll runs only while a page is awaited, during route back-off, or while
		// the avionics walk holds.
		if (!avionics && !_busy && !_localInFlight && WasmReady && _routePaging && !_routeWait && DateTimeOffset.UtcNow >= _routeAt)
		{
			_routeSent = DateTimeOffset.UtcNow;
			// Asks for the route page starting at _routeFrom; if the send is refused, polling
			// pauses for 2 s.
			_routeWait = Call(OpRoute, _routeFrom, "", false);
			if (!_routeWait)
			{
				_routePaging = false;
				_routeAt = DateTimeOffset.UtcNow.AddSeconds(2);
			}
		}
		else if (!avionics && !_busy && !_localInFlight && WasmReady && !_routePaging && DateTimeOffset.UtcNow >= _routeAt)
		{
			// Starts a fresh poll from page 0; the first page request goes out on a later cycle.
			_routeAsm.Reset();
			_routeFrom = 0;
			_routePaging = true;
			_routeWait = false;
			_routeAt = DateTimeOffset.MinValue;
		}
		else if (!_busy && !_localInFlight && !_localListPending && _locals.Count > 0 && WasmReady)
		{
			// With three watched locals the cursor asks for names 0, 1, 2, 0 and so on, one per
			// cycle.
			var watch = _locals[_localCursor++ % _locals.Count];
			_localSent = DateTimeOffset.UtcNow;
			_localInFlight = Call(2, 0, watch.Name, false);
		}
		else if (!_busy && !_localInFlight && _localListPending && WasmReady && _localListFrom >= 0)
		{
			_localListPending = false;
			_localSent = DateTimeOffset.UtcNow;
			// If the send is refused the listing stays pending and is tried again on a later
			// cycle.
			_localInFlight = Call(6, _localListFrom, "", false);
			if (!_localInFlight)
				_localListPending = true;
		}
		else if (!_busy && !WasmReady && DateTimeOffset.UtcNow >= _wasmDownUntil)
		{
			// Ping (op 5) while the add-on has not answered and no back-off runs; the answer sets
			// WasmReady in OnDispatch.
			Call(5, 0, "", false);
		}
		// A second pass delivers values that replies stored during this cycle's dispatch.
		DeliverLocals();
		// Runs the deliveries that Bind queued for the pump thread.
		DrainCallbacks();
	}

	/// <summary>
	/// Walks the avionics flight plan one calculator step per pump. True while the route page
	/// poll should hold off.
	/// </summary>
	private bool DriveAvionics()
	{
		// With no walk enabled, the return value only reflects whether the last walk found a route
		// to hold on.
		if (!_hostWalk || _addonReadsAvionics || !WasmReady)
			return _gpsHoldEfb;
		// Steps inside a walk are spaced by the pause below, and polling holds meanwhile.
		if (_gpsOn && DateTimeOffset.UtcNow < _gpsNotBefore)
			return true;
		if (!_gpsOn)
		{
			// A new walk starts 2 s after the last one ended.
			if (_gpsChecked && DateTimeOffset.UtcNow < _gpsNext)
				return _gpsHoldEfb;
			_gpsOn = true;
			_gpsStep = _gpsLegs.Start();
		}
		// Polling holds while another request is out, but no step is sent this cycle.
		if (_busy || _localInFlight || _routeWait)
			return true;
		// A failed step ends the walk, stops holding and publishes any pending EFB route instead.
		if (!TryCalculator(_gpsStep.Code, out var number, out var text))
		{
			_gpsOn = false;
			_gpsChecked = true;
			_gpsHoldEfb = false;
			_gpsNext = DateTimeOffset.UtcNow.AddSeconds(2);
			if (_efbPending != null)
				PublishRoute(_efbPending, _efbDetail, false);
			return false;
		}
		_gpsStep = _gpsLegs.Accept(number, text);
		if (_gpsStep.Kind == MsfsGpsLegs.Kind.Plan && _gpsStep.Route is { } route)
		{
			_gpsOn = false;
			_gpsChecked = true;
			_gpsHoldEfb = true;
			_gpsNext = DateTimeOffset.UtcNow.AddSeconds(2);
			// The log detail carries at most the first 8 idents.
			var head = string.Join(" ", route.Fixes.Take(8).Select(f => f.Ident));
			PublishRoute(route, "src=fs9gps avionics n=" + route.Count + (head.Length > 0 ? " " + head : ""), true);
			return true;
		}
		if (_gpsStep.Kind == MsfsGpsLegs.Kind.Empty)
		{
			_gpsOn = false;
			_gpsChecked = true;
			_gpsNext = DateTimeOffset.UtcNow.AddSeconds(2);
			// A missing waypoint count is passed to MsfsGpsLive as 0.
			var count = _hostGpsCount == int.MinValue ? 0 : _hostGpsCount;
			var choice = MsfsGpsLive.Prefer(_efbPending, new MsfsGpsLive.Snapshot(count, _hostGpsIndex,
				_hostFlightPlanActive, _hostNextId, _hostPrevId, _hostPrevValid, _hostApproachAirport, _hostApproachActive));
			_gpsHoldEfb = choice.Source == "gps";
			if (choice.Source == "gps")
			{
				var head = string.Join(" ", choice.Plan.Fixes.Take(8).Select(f => f.Ident));
				MsfsRouteFeed.Receive(choice.Plan, "src=gps fs9=0 gpsCount=" + count + " idx=" + _hostGpsIndex
					+ " next=" + MsfsRoute.StripAtc(_hostNextId) + " approach=" + MsfsRoute.StripAtc(_hostApproachAirport)
					+ (head.Length > 0 ? " " + head : "") + " chosen=gps", "gps", null);
			}
			else if (choice.Source == "efb" && _efbPending != null)
			{
				PublishRoute(_efbPending, _efbDetail + " fs9=0", false);
			}
			// Polling holds only when the live GPS plan was chosen.
			return choice.Source != "gps";
		}
		// The next step waits 150 ms when MsfsGpsLegs asks for a pause.
		if (_gpsStep.Pause)
			_gpsNotBefore = DateTimeOffset.UtcNow.AddMilliseconds(150);
		return true;
	}

	private void FillLegPositions(MsfsRoute.Plan plan)
	{
		// First fills positions from the local nav data; only fixes still at 0,0 go on to the sim
		// query below.
		MsfsLegPositions.Fill(plan, ident =>
			Live.Nav.TryIdent(ident, out var lat, out var lon) ? ((double, double)?)(lat, lon) : null);
		if (!IsOpen || _facilityMissing)
			return;
		foreach (var fix in plan.Fixes)
		{
			// A fix counts as having a position when either coordinate is non-zero; each ident is
			// asked at most once per connection.
			if (fix.Lat != 0 || fix.Lon != 0 || string.IsNullOrWhiteSpace(fix.Ident) || _facilityAsked.Contains(fix.Ident))
				continue;
			try
			{
				// The definition is built once per handle; Ensure and ApplyConnectionLost reset
				// the flag so a new handle gets it again.
				if (!_facilityReady)
				{
					SimConnect_AddToFacilityDefinition(_handle, FacilityDefine, "OPEN AIRPORT");
					SimConnect_AddToFacilityDefinition(_handle, FacilityDefine, "LATITUDE");
					SimConnect_AddToFacilityDefinition(_handle, FacilityDefine, "LONGITUDE");
					SimConnect_AddToFacilityDefinition(_handle, FacilityDefine, "CLOSE AIRPORT");
					_facilityReady = true;
				}
				var id = _facilitySeq++;
				_facilityAsk[id] = fix.Ident;
				_facilityAsked.Add(fix.Ident);
				// The answer arrives as a facility message matched by this id in NoteFacility; the
				// empty string is passed as the region.
				SimConnect_RequestFacilityData(_handle, FacilityDefine, id, fix.Ident, "");
			}
			catch (EntryPointNotFoundException)
			{
				// A missing export stops all facility queries for the life of this object.
				_facilityMissing = true;
				return;
			}
		}
	}

	private void NoteFacility(nint data, uint size)
	{
		// 56 bytes covers the two doubles at offsets 40 and 48.
		if (size < 56)
			return;
		var id = (uint)Marshal.ReadInt32(data, 12);
		// Answers to requests this class did not record are ignored.
		if (!_facilityAsk.TryGetValue(id, out var ident))
			return;
		var lat = BitConverter.ToDouble(Read(data, 40, 8), 0);
		var lon = BitConverter.ToDouble(Read(data, 48, 8), 0);
		MsfsLegPositions.Remember(ident, lat, lon);
	}

	private void PublishRoute(MsfsRoute.Plan plan, string detail, bool avionics)
	{
		var found = MsfsPln.Newest(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DateTimeOffset.UtcNow, out var plnNote);
		// A PLN counts only if it exists and MsfsPln places its write time within this session.
		var inSession = found is { } pln && MsfsPln.InSession(pln.WrittenUtc, _openedAt, _flightEpoch);
		var nextId = _hostNextId;
		// The previous ident is used only while the sim marks it valid.
		var prevId = _hostPrevValid ? MsfsRoute.StripAtc(_hostPrevId) : "";
		var nextLat = _hostNextLat;
		var nextLon = _hostNextLon;
		// Next waypoint named as an ATC waypoint: the route is rebuilt from live position data and
		// this method returns early.
		if (MsfsRoute.IsAtcWaypoint(nextId))
		{
			// A non-empty route from the EFB message is preferred over the plan given here.
			var fromJs = _efbFromJs != null && _efbFromJs.Count > 0;
			var efbHit = !avionics && MsfsRoute.EfbHit(detail) && plan.Count > 0;
			var basis = fromJs ? _efbFromJs! : plan;
			var efb = fromJs | efbHit;
			FillLegPositions(basis);
			string? leg = null;
			// Coordinates of 0,0 count as no position, so no leg name is looked up.
			if (nextLat != 0 || nextLon != 0)
				leg = MsfsFixMatch.OnPlan(basis, nextLat, nextLon, 0.1) ?? Live.Nav.NearestIdent(nextLat, nextLon, 0.1);
			var live = MsfsRoute.ApplyLive(basis, efb, prevId, leg, nextLat, nextLon);
			var inv = CultureInfo.InvariantCulture;
			// With next at 47.12345678, -122.5 and no leg found this gives "simNext=47.1235,-122.5
			// leg=-".
			var simNext = "simNext=" + nextLat.ToString("0.####", inv) + "," + nextLon.ToString("0.####", inv) + " leg=" + (leg ?? "-");
			// dest is "-" when the destination index falls outside the fix list.
			var note = "pln=not-used " + simNext + " dest=" + (live.Dest >= 0 && live.Dest < live.Fixes.Count ? live.Fixes[live.Dest].Ident : "-");
			MsfsRouteFeed.Receive(live, detail + " " + note, efb ? "efb" : "gps", simNext);
			return;
		}
		var hasNext = MsfsRoute.StripAtc(nextId).Length > 0 && (nextLat != 0 || nextLon != 0);
		var hasPrev = prevId.Length > 0 && (_hostPrevLat != 0 || _hostPrevLon != 0);
		var efbRoute = !avionics && MsfsRoute.EfbHit(detail);
		TimeSpan? efbAge = null;
		if (efbRoute)
		{
			// Idents " KSEA", "bangr" give "KSEA|bangr"; case is ignored in the comparison, so a
			// case-only change does not reset the age.
			var fingerprint = string.Join("|", plan.Fixes.Select(f => f.Ident.Trim()));
			var now = DateTimeOffset.UtcNow;
			if (!fingerprint.Equals(_efbFp, StringComparison.OrdinalIgnoreCase))
			{
				_efbFp = fingerprint;
				_efbAt = now;
			}
			// A plan with no fixes gives "", which equals the starting fingerprint, so this sets
			// the first sighting time that the branch above skipped.
			if (_efbAt == DateTimeOffset.MinValue)
				_efbAt = now;
			// Age of this exact EFB route since its idents last changed; MsfsPln.Choose receives
			// it.
			efbAge = now - _efbAt;
		}
		var (chosen, why) = MsfsPln.Choose(plan, null, inSession, nextId, prevId, hasNext, nextLat, nextLon,
			hasPrev, _hostPrevLat, _hostPrevLon, efbRoute, efbAge, avionics);
		plnNote = MsfsPln.RouteNote(plnNote, why);
		var label = MsfsPln.ChosenLabel(why);
		// Host diagnostics use "?" for an unknown count, "-" for blank idents and four decimals
		// for coordinates.
		var host = "host gpsCount=" + (_hostGpsCount == int.MinValue ? "?" : _hostGpsCount.ToString())
			+ " idx=" + _hostGpsIndex
			+ " next=" + (string.IsNullOrWhiteSpace(_hostNextId) ? "-" : _hostNextId.Trim())
			+ " prev=" + (string.IsNullOrWhiteSpace(_hostPrevId) ? "-" : _hostPrevId.Trim())
			+ " nextLat=" + _hostNextLat.ToString("0.####", CultureInfo.InvariantCulture)
			+ " nextLon=" + _hostNextLon.ToString("0.####", CultureInfo.InvariantCulture)
			+ " prevLat=" + _hostPrevLat.ToString("0.####", CultureInfo.InvariantCulture)
			+ " prevLon=" + _hostPrevLon.ToString("0.####", CultureInfo.InvariantCulture)
			+ (_hostPrevValid ? "" : " prevValid=0");
		MsfsRouteFeed.Receive(chosen, detail + " " + plnNote + " chosen=" + label + " " + host, label, null);
		// The read-back is compared against the idents of the plan given here, not against the
		// chosen route.
		var readBack = _efbRead.Note(plan.Fixes.Select(f => f.Ident).ToList(), DateTimeOffset.UtcNow);
		if (readBack != null)
			LaunchTimer.Log(readBack);
	}

	private static bool AsNumber(object value, out double number)
	{
		number = 0;
		// Strings are rejected even when numeric, so "5" gives false; a bool true gives 1.
		if (value is not IConvertible || value is string)
			return false;
		number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
		return true;
	}

	private void NoteFlightPlanCount(object value)
	{
		if (value is not IConvertible convertible || value is string)
			return;
		var count = (int)Convert.ToDouble(convertible, CultureInfo.InvariantCulture);
		// An unchanged count does nothing; a count of 5 becoming 6 restarts the route poll on the
		// next pump by clearing paging and setting _routeAt to now.
		if (count == _gpsCount)
			return;
		_gpsCount = count;
		_hostGpsCount = count;
		_routePaging = false;
		_routeWait = false;
		_routeAt = DateTimeOffset.UtcNow;
	}

	/// <summary>
	/// Sends one request packet to the add-on. With <paramref name="wait" /> the answer is awaited
	/// for up to 250 ms.
	/// </summary>
	private bool Call(uint op, double value, string text, bool wait)
	{
		// OpenAreas makes sure both client data areas exist before the first packet is written.
		if (!Ensure() || !OpenAreas())
			return false;
		// Refuses while another Call is waiting, which also stops a callback run during the wait's
		// dispatch from sending a nested request.
		if (_busy)
			return false;
		var seq = ++_seq;
		var packet = Pack(seq, op, value, text);
		_busy = true;
		_replyReady = false;
		// _waitSeq is set even for calls that do not wait, so their replies also raise
		// _replyReady.
		_waitSeq = seq;
		SimConnect_SetClientData(_handle, AreaReq, AreaReq, 0, 0, PacketSize, packet);
		if (!wait)
		{
			// Without waiting, true only means the packet was written; the answer is handled later
			// in OnDispatch.
			_busy = false;
			return true;
		}
		var until = DateTimeOffset.UtcNow.AddMilliseconds(250);
		// Dispatches repeatedly until the reply arrives or 250 ms pass; the reply sets _replyReady
		// inside OnDispatch.
		while (DateTimeOffset.UtcNow < until && !_replyReady)
		{
			if (!DispatchOk())
			{
				_busy = false;
				return false;
			}
		}
		_busy = false;
		// True only when the reply carries this call's sequence number.
		return _replyReady && _reply.Seq == seq;
	}

	// ---- connection ---------------------------------------------------------------

	/// <summary>Takes the current handle for closing. Zero when there is none or it is already closing.</summary>
	public static nint ClaimClose(ref nint current, ref nint closing)
	{
		// The current handle is zeroed in every case, even when nothing is claimed.
		var handle = current;
		current = nint.Zero;
		// current A with closing 0 returns A and sets closing to A; a second call then sees
		// current 0 and returns 0.
		if (handle == nint.Zero || handle == closing)
			return nint.Zero;
		closing = handle;
		return handle;
	}

	private bool Ensure()
	{
		if (IsOpen)
			return true;
		if (_noDll || !OperatingSystem.IsWindows())
			return false;
		var opening = _opening;
		// Phase one: a finished open task is taken up and either accepted or recorded as a
		// failure.
		if (opening != null && opening.IsCompleted)
		{
			_opening = null;
			// The task body catches its own exceptions, so a faulted or cancelled task only arises
			// outside that body and yields zero.
			var handle = opening.Status == TaskStatus.RanToCompletion ? opening.Result : nint.Zero;
			if (handle == nint.Zero)
			{
				var fault = _openFault;
				if (fault != null)
				{
					// An exception from the open marks the library unusable, so Ensure stops
					// trying until the object is replaced.
					NoteLoadFailure(fault is DllNotFoundException, fault is DllNotFoundException
						? DllMissingMessage
						: DllLoadFailedMessage + " " + fault.GetType().Name + ": " + fault.Message);
					_openFault = null;
					return false;
				}
				lock (_conn)
				{
					// A 2 s retry is set only if no later retry time is pending, so a 10 s
					// load-grace retry is not shortened.
					if (DateTimeOffset.UtcNow >= _openRetryAt)
						_openRetryAt = DateTimeOffset.UtcNow.AddSeconds(2);
				}
				NoteOpenFailed();
				return false;
			}
			// A handle finished after a newer loss set a retry time in the future is closed as a
			// spare.
			if (!TryAcceptHandle(handle))
			{
				CloseSpare(handle);
				return false;
			}
			_openedAt = DateTimeOffset.UtcNow;
			// The grace window starts with the first accepted open and is not moved by reconnects.
			if (_loadGraceUntil == default)
				_loadGraceUntil = _openedAt + LoadWindow;
			// Areas and the facility definition belong to a handle, so they are rebuilt on this
			// one.
			_areas = false;
			_facilityReady = false;
			_loggedOpenFail = false;
			if (!_loggedOpenOk)
			{
				_loggedOpenOk = true;
				LaunchTimer.Log("SimConnect open succeeded.");
			}
			// Order: areas, events, system subscriptions and inputs, stored watches, GPS watches,
			// then waiting requests.
			OpenAreas();
			RestoreEvents();
			StartInputs();
			RegisterWatches();
			EnsureGpsWatch();
			// The list is copied and emptied before registering the requests.
			var pending = _pending.ToArray();
			_pending.Clear();
			foreach (var (name, unit, callback) in pending)
				Register(name, unit, Bind(callback));
			return true;
		}
		lock (_conn)
		{
			// Phase two: no new open starts while one runs or before the retry time.
			if (_opening != null || DateTimeOffset.UtcNow < _openRetryAt)
				return false;
		}
		// The environment path is used only if it names an existing file; otherwise the DLL next
		// to the app is used.
		var path = Environment.GetEnvironmentVariable("VELTEVIK_SIMCONNECT");
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
			path = Path.Combine(AppContext.BaseDirectory, "SimConnect.dll");
		if (!File.Exists(path))
		{
			NoteLoadFailure(true, DllMissingMessage + " Looked at " + path + ".");
			return false;
		}
		try
		{
			// The library is loaded by full path before any SimConnect_ call; the returned module
			// handle is not kept.
			NativeLibrary.Load(path);
		}
		catch (Exception ex)
		{
			NoteLoadFailure(ex is DllNotFoundException,
				DllLoadFailedMessage + " " + path + " (" + ex.GetType().Name + ": " + ex.Message + ")");
			return false;
		}
		// The dispatch delegate is stored before any handle exists, so DispatchOk always has one
		// to pass.
		_dispatch = OnDispatch;
		_openFault = null;
		_openHresult = 0;
		lock (_conn)
		{
			// Checked again under the lock, because another thread may have started an open since
			// the first check.
			if (_opening != null || DateTimeOffset.UtcNow < _openRetryAt)
				return false;
			_opening = Task.Run(() =>
			{
				try
				{
					// An HRESULT other than 0 is kept for the failure log and the task yields
					// zero.
					var hr = SimConnect_Open(out var handle, "Studio", nint.Zero, 0, nint.Zero, 0);
					if (hr == 0)
						return handle;
					_openHresult = hr;
					return nint.Zero;
				}
				catch (Exception ex)
				{
					_openFault = ex;
					return nint.Zero;
				}
			});
		}
		// A fast open finishing within 50 ms is taken up by the recursive call; a slower one is
		// taken up by a later Ensure.
		if (!_opening.Wait(50))
			return false;
		return Ensure();
	}

	private void NoteLoadFailure(bool missing, string message)
	{
		_noDll = true;
		DllMissing = missing;
		LoadError = message;
		// Each failure updates LoadError, but only the first one is logged.
		if (_loggedDll)
			return;
		_loggedDll = true;
		LaunchTimer.Log(message);
	}

	private void NoteOpenFailed()
	{
		// Logged once until a successful open or a connection loss clears the flag.
		if (_loggedOpenFail)
			return;
		_loggedOpenFail = true;
		var hr = _openHresult;
		LaunchTimer.Log(hr == 0
			? "SimConnect open failed. Microsoft Flight Simulator is not running, or it refused the connection."
			: "SimConnect open failed (code " + hr + "). Microsoft Flight Simulator is not running, or it refused the connection.");
	}

	private bool DispatchOk()
	{
		int hr;
		try
		{
			hr = SimConnect_CallDispatch(_handle, _dispatch!, nint.Zero);
		}
		catch
		{
			// Any exception from the native call is treated as the E_FAIL HRESULT.
			hr = unchecked((int)0x80004005);
		}
		// IsOpen is checked after dispatch because a quit message handled inside it may already
		// have closed the handle; in that case no second loss is applied.
		if (!IsOpen || DispatchFailed(hr))
		{
			if (IsOpen)
				ApplyConnectionLost(true, false);
			return false;
		}
		return true;
	}

	private bool TryAcceptHandle(nint handle)
	{
		lock (_conn)
		{
			// A zero handle, or one arriving before the retry time, is refused.
			if (handle == nint.Zero || DateTimeOffset.UtcNow < _openRetryAt)
				return false;
			_handle = handle;
			// A handle value that was being closed and comes back from a new open is no longer
			// marked as closing.
			if (_closing == handle)
				_closing = nint.Zero;
			return true;
		}
	}

	private void CloseSpare(nint handle)
	{
		if (handle == nint.Zero)
			return;
		lock (_conn)
		{
			// The live handle and a handle already being closed are left alone.
			if (handle == _closing || handle == _handle)
				return;
			_closing = handle;
		}
		try
		{
			SimConnect_Close(handle);
		}
		catch (Exception)
		{
		}
	}

	private void ApplyConnectionLost(bool closeNative = true, bool simExited = false)
	{
		nint handle;
		bool loading;
		lock (_conn)
		{
			// The handle is claimed under the lock, so two loss paths cannot both close it.
			handle = ClaimClose(ref _handle, ref _closing);
			// A drop counts as loading only while in load grace and not on a sim quit; only then
			// is the next open delayed by LoadRetry.
			loading = !simExited && InLoadGrace(_wasmEver, DateTimeOffset.UtcNow, _loadGraceUntil);
			_openRetryAt = loading ? DateTimeOffset.UtcNow + LoadRetry : DateTimeOffset.MinValue;
			// Nothing had opened and the add-on never answered, so there is no session state to
			// reset.
			if (handle == nint.Zero && !_loggedOpenOk && !WasmReady)
				return;
		}
		// Session state is reset, while watches, event maps, subscribers and watched locals are
		// kept for the next open.
		_areas = false;
		_facilityReady = false;
		_facilityAsked.Clear();
		WasmReady = false;
		_addonVersion = null;
		_busy = false;
		_localInFlight = false;
		_replyReady = false;
		_routePaging = false;
		_routeWait = false;
		_routeFrom = 0;
		_routeAsm.Reset();
		_routeAt = DateTimeOffset.UtcNow;
		_wasmMisses = 0;
		_wasmDownUntil = DateTimeOffset.MinValue;
		_inputApi = true;
		// During load grace the silence log stays suppressed across repeated drops.
		if (!loading)
			_loggedWasmSilent = false;
		_loggedOpenFail = false;
		_loggedProduct = false;
		_loggedWasm = false;
		// A listing in progress resumes from its current page after reconnecting.
		if (_localListFrom >= 0)
			_localListPending = true;
		SimProduct = "";
		_requests.Clear();
		_stringRequests.Clear();
		_gets.Clear();
		_inputs.Reset();
		MsfsRouteFeed.ResetSession();
		_hostGpsCount = int.MinValue;
		_hostGpsIndex = 0;
		_hostNextId = "";
		_hostPrevId = "";
		_hostNextLat = _hostNextLon = _hostPrevLat = _hostPrevLon = 0;
		_hostPrevValid = false;
		_gpsCount = int.MinValue;
		// Only a sim quit forgets the flow state, flight epoch, camera and grace window.
		if (simExited)
		{
			_where = MsfsFlow.Where.Unknown;
			_flightEpoch = default;
			_camera = int.MinValue;
			_wasmEver = false;
			_loadGraceUntil = default;
			_loggedLoadWait = false;
		}
		// AircraftChanged fires with "" if an aircraft path was set.
		SetAircraft("");
		var wasOpen = _loggedOpenOk;
		_loggedOpenOk = false;
		if (wasOpen)
		{
			LaunchTimer.Log(simExited
				? "SimConnect closed (sim quit)."
				: loading
					? "SimConnect closed (dispatch failed) while MSFS is still loading. The next open waits 10 seconds. The in-flight flag is kept."
					: "SimConnect closed (dispatch failed). The in-flight flag is kept.");
		}
		if (loading && !_loggedLoadWait)
		{
			_loggedLoadWait = true;
			LaunchTimer.Log("MSFS load grace: the add-on warning is not repeated on each drop until the add-on answers or 45 seconds have passed.");
		}
		// The native close runs outside the lock and its exceptions are swallowed.
		if (closeNative && handle != nint.Zero)
		{
			try
			{
				SimConnect_Close(handle);
			}
			catch (Exception)
			{
			}
		}
	}

	private void RestoreEvents()
	{
		foreach (var pair in _events)
		{
			// The same ids are mapped again, so existing SubscribeEvent callbacks and Transmit
			// calls keep working on the new handle.
			SimConnect_MapClientEventToSimEvent(_handle, pair.Value, pair.Key);
			if (_eventSubs.ContainsKey(pair.Value))
			{
				SimConnect_AddClientEventToNotificationGroup(_handle, EventGroup, pair.Value, 0);
				SimConnect_SetNotificationGroupPriority(_handle, EventGroup, 2000000000);
			}
		}
	}

	private bool OpenAreas()
	{
		if (_areas)
			return true;
		// Each area is named, created at PacketSize and given one definition covering the whole
		// packet.
		SimConnect_MapClientDataNameToID(_handle, "VELTEVIK.MSFS.REQ", AreaReq);
		SimConnect_CreateClientData(_handle, AreaReq, PacketSize, 0);
		SimConnect_AddToClientDataDefinition(_handle, AreaReq, 0, PacketSize, 0, 0);
		SimConnect_MapClientDataNameToID(_handle, "VELTEVIK.MSFS.RSP", AreaRsp);
		SimConnect_CreateClientData(_handle, AreaRsp, PacketSize, 0);
		SimConnect_AddToClientDataDefinition(_handle, AreaRsp, 0, PacketSize, 0, 0);
		// Subscribes to changes of the response area with ListenRsp; OnDispatch receives each
		// add-on reply through this.
		SimConnect_RequestClientData(_handle, AreaRsp, ListenRsp, AreaRsp, 3, 1, 0, 0, 0);
		// Marked done without checking the HRESULTs of the calls above.
		_areas = true;
		return true;
	}

	private void SetAircraft(string path)
	{
		path = path.Trim();
		// After trimming, an unchanged path raises no event.
		if (path == AircraftPath)
			return;
		AircraftPath = path;
		AircraftChanged?.Invoke(path);
	}

	private void NoteFlightEpoch(string source)
	{
		// The first FlightLoaded or SimStart sets the epoch; later ones return before logging, and
		// SimStop only logs.
		if (_flightEpoch > DateTimeOffset.MinValue && source != "SimStop")
			return;
		if (source != "SimStop")
			_flightEpoch = DateTimeOffset.UtcNow;
		LaunchTimer.Log("MSFS system event " + source + ".");
	}

	private void OnDispatch(nint data, uint size, nint context)
	{
		// Every message is checked to be long enough for the id at offset 8, and each branch
		// checks its own size before reading further.
		if (data == nint.Zero || size < 12)
			return;
		var recvId = Marshal.ReadInt32(data, 8);
		if ((recvId == 39 || recvId == 40) && size >= 16)
		{
			// Flow messages carry their code at offset 12.
			NoteFlow(recvId, Marshal.ReadInt32(data, 12));
			return;
		}
		if ((recvId == 43 || recvId == 44) && size >= 36)
		{
			var eventId = (uint)Marshal.ReadInt32(data, 28);
			// Only the two comm bus events subscribed in StartInputs are handled.
			if (eventId != RouteAckEvent && eventId != RouteEfbEvent)
				return;
			var part = Marshal.ReadInt32(data, 20);
			var parts = Marshal.ReadInt32(data, 24);
			var chunk = Marshal.PtrToStringAnsi(data + 32) ?? "";
			var buf = eventId == RouteEfbEvent ? _efbBuf : _ackBuf;
			// Part 0 starts a new message; with parts = 3, parts 0 and 1 are buffered and part 2
			// completes it, while parts of 0 or 1 complete at once.
			if (part == 0)
				buf.Clear();
			buf.Append(chunk);
			if (parts > 1 && part + 1 < parts)
				return;
			var message = buf.ToString();
			buf.Clear();
			if (eventId == RouteEfbEvent)
			{
				var route = MsfsRouteMessage.ParseEfb(message);
				if (route == null)
				{
					LaunchTimer.Log("VELTEVIK_ROUTE_EFB recv (not a route): " + message);
					return;
				}
				// Kept for PublishRoute's ATC-waypoint path; nothing is published from here.
				_efbFromJs = route;
				LaunchTimer.Log("MSFS EFB route: " + route.Count + " " + string.Join(" ", route.Fixes.Select(f => f.Ident)) + ".");
				return;
			}
			var ack = MsfsRouteMessage.ParseAck(message);
			LaunchTimer.Log(ack != null
				? "VELTEVIK_ROUTE_ACK recv " + recvId + " step=" + ack.Step + " ok=" + ack.Ok + " " + ack.Detail
				: "VELTEVIK_ROUTE_ACK recv " + recvId + " (not JSON): " + message);
			if (ack != null)
			{
				// Completes the armed wait, if any, so WaitRouteAck returns with this answer.
				lock (_ackGate)
					_ackWait?.TrySetResult(ack);
			}
			return;
		}
		if (recvId == RecvIdQuit)
		{
			ApplyConnectionLost(true, true);
			return;
		}
		if (recvId == 34)
		{
			// When enumeration reveals events that have watchers, they are subscribed now.
			if (_inputs.OnEnumerate(Read(data, 0, (int)size)))
				SubscribeInputs();
			return;
		}
		if (recvId == 35 && size >= 16)
		{
			var requestId = (uint)Marshal.ReadInt32(data, 12);
			// Values for request ids not recorded by ReadInput are dropped.
			if (_gets.Remove(requestId, out var hash))
				_inputs.OnGet(Read(data, 0, (int)size), hash);
			return;
		}
		if (recvId == 36)
		{
			_inputs.OnSubscribe(Read(data, 0, (int)size));
			return;
		}
		if (recvId == 6 && size >= 24)
		{
			// Event id at offset 16; the aircraft path for AircraftLoaded starts at offset 24.
			var eventId = (uint)Marshal.ReadInt32(data, 16);
			if (eventId == FlightLoadedEvent)
			{
				NoteFlightEpoch("FlightLoaded");
				return;
			}
			if (eventId == AircraftLoadedEvent)
			{
				if (size >= 28)
					SetAircraft(Marshal.PtrToStringAnsi(data + 24) ?? "");
				// After an aircraft change the state is queried again and input events are
				// enumerated again.
				RequestAircraft();
				RefreshInputs();
				return;
			}
		}
		if (recvId == 2 && size >= 272)
		{
			// App name at offset 12 and major version at offset 268 go to ProductFromOpen.
			SimProduct = ProductFromOpen(Marshal.PtrToStringAnsi(data + 12) ?? "", (uint)Marshal.ReadInt32(data, 268));
			if (!_loggedProduct && SimProduct.Length > 0)
			{
				_loggedProduct = true;
				LaunchTimer.Log("SimConnect reports " + SimProduct + ".");
			}
			return;
		}
		// Only the answer to RequestAircraft is handled; its text starts at offset 24.
		if (recvId == 15 && size >= 24 && (uint)Marshal.ReadInt32(data, 12) == AircraftStateRequest)
		{
			SetAircraft(Marshal.PtrToStringAnsi(data + 24) ?? "");
			return;
		}
		if (recvId == 4 && size >= 24)
		{
			var eventId = (uint)Marshal.ReadInt32(data, 16);
			if (eventId == SimStartEvent)
			{
				NoteFlightEpoch("SimStart");
				return;
			}
			if (eventId == SimStopEvent)
			{
				NoteFlightEpoch("SimStop");
				return;
			}
			// Event data at offset 20 goes to every subscriber of the event id.
			var eventData = (uint)Marshal.ReadInt32(data, 20);
			if (_eventSubs.TryGetValue(eventId, out var subs))
			{
				foreach (var sub in subs)
					sub(eventData);
			}
			return;
		}
		// The message must hold a whole packet after its 40-byte header.
		if (recvId == 16 && size >= 40 + PacketSize)
		{
			if ((uint)Marshal.ReadInt32(data, 12) != ListenRsp)
				return;
			var packet = Unpack(Read(data, 40, PacketSize));
			if (packet.Magic != Magic)
				return;
			// _reply is replaced by any valid packet; _replyReady is set only for the awaited
			// sequence.
			_reply = packet;
			_replyReady = packet.Seq == _waitSeq;
			// A successful ping marks the add-on ready and records its version; an empty version
			// text reads as 1.0.0.
			if (packet.Op == 5 && packet.Status == 1)
			{
				WasmReady = true;
				_wasmEver = true;
				_addonVersion = PingVersion(packet.Result);
				if (!_loggedWasm)
				{
					_loggedWasm = true;
					LaunchTimer.Log("MSFS add-on answered (WasmReady), version " + _addonVersion + ".");
				}
			}
			if (packet.Op == 6)
			{
				_localInFlight = false;
				if (packet.Status == 1)
					OnLocalPage(packet.Text, packet.Value);
			}
			if (packet.Op == OpRoute)
			{
				// AddPage collects pages; only when done and a route is built is it published.
				if (packet.Status == 1 && _routeAsm.AddPage(packet.Text, packet.Result, packet.Value, out var done, out var route)
					&& done && route != null)
				{
					// A route from the avionics ends the host walk and is published as avionics;
					// once that has happened later routes publish directly.
					if (MsfsRoute.FromAvionics(packet.Result))
					{
						_addonReadsAvionics = true;
						_hostWalk = false;
						_gpsOn = false;
						_gpsHoldEfb = false;
						PublishRoute(route, packet.Result, true);
					}
					else if (_addonReadsAvionics)
					{
						PublishRoute(route, packet.Result, false);
					}
					else
					{
						// Otherwise the route is kept as the pending EFB route, which a later walk
						// may fall back on.
						_efbPending = route;
						_efbDetail = packet.Result;
						_hostWalk = false;
						_gpsOn = false;
						PublishRoute(route, packet.Result, false);
					}
				}
				_routeWait = false;
				// A non-negative Value is the next page start, fetched after 150 ms; a negative
				// value or failure ends paging and the next poll starts after 2 s.
				_routePaging = packet.Status == 1 && packet.Value >= 0;
				if (_routePaging)
				{
					_routeFrom = (int)packet.Value;
					_routeAt = DateTimeOffset.UtcNow.AddMilliseconds(150);
				}
				else
				{
					_routeAt = DateTimeOffset.UtcNow.AddSeconds(2);
				}
			}
			if (packet.Op == 2)
			{
				_localInFlight = false;
				if (packet.Status == 1)
				{
					var callbacks = new List<Action<double>>();
					lock (_localGate)
					{
						// The cache is updated and matching watchers are marked delivered, so
						// DeliverLocals does not repeat the value.
						_localValues[packet.Text] = packet.Value;
						foreach (var watch in _locals)
						{
							if (string.Equals(watch.Name, packet.Text, StringComparison.OrdinalIgnoreCase))
							{
								watch.HasDelivered = true;
								watch.Delivered = packet.Value;
								callbacks.Add(watch.Callback);
							}
						}
					}
					// The watchers are called directly on the dispatching thread, after the lock
					// is released.
					foreach (var callback in callbacks)
						callback(packet.Value);
				}
			}
			return;
		}
		if (recvId == FacilityData)
		{
			NoteFacility(data, size);
			return;
		}
		// Data messages must hold at least one double after the 40-byte header.
		if (recvId != 8 || size < 48)
			return;
		var id = (uint)Marshal.ReadInt32(data, 12);
		if (_stringRequests.Contains(id))
		{
			// The text is capped at 256 bytes and at what the message holds; a message of 200
			// bytes yields at most 160.
			var text = DecodeString(Read(data, 40, (int)Math.Min(256u, size - 40)));
			if (_requests.TryGetValue(id, out var onText))
				onText(text);
			return;
		}
		var value = BitConverter.ToDouble(Read(data, 40, 8), 0);
		if (_requests.TryGetValue(id, out var onValue))
			onValue(value);
	}

	private static byte[] Pack(uint seq, uint op, double value, string text)
	{
		var buf = new byte[PacketSize];
		// The status field at bytes 12 to 15 stays zero in requests.
		BitConverter.GetBytes(Magic).CopyTo(buf, 0);
		BitConverter.GetBytes(seq).CopyTo(buf, 4);
		BitConverter.GetBytes(op).CopyTo(buf, 8);
		BitConverter.GetBytes(value).CopyTo(buf, 16);
		var bytes = Encoding.UTF8.GetBytes(text ?? "");
		// Longer text is cut to 767 bytes.
		Array.Copy(bytes, 0, buf, 24, Math.Min(bytes.Length, TextSize - 1));
		return buf;
	}

	private static Packet Unpack(byte[] buf)
	{
		// The text field is 768 bytes from offset 24; the result field follows it at offset 792.
		var text = CString(buf, 24, TextSize);
		var result = CString(buf, 24 + TextSize, 256);
		return new Packet(BitConverter.ToUInt32(buf, 0), BitConverter.ToUInt32(buf, 4), BitConverter.ToUInt32(buf, 8),
			BitConverter.ToUInt32(buf, 12), BitConverter.ToDouble(buf, 16), text, result);
	}

	private static string CString(byte[] buf, int offset, int length)
	{
		// Stops at the first zero byte or the end of the field, so "AB\0CD" reads as "AB" and a
		// full field without a zero reads to its end.
		var end = Math.Min(buf.Length, offset + length);
		var stop = offset;
		while (stop < end && buf[stop] != 0)
			stop++;
		return Encoding.UTF8.GetString(buf, offset, stop - offset);
	}

	public static bool IsLocal(string name) => name.StartsWith("L:", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Each page's names are appended to the listing.
	/// </summary>
	private void OnLocalPage(string text, double next)
	{
		foreach (var name in SplitNames(text))
			_localListing.Add(name);
		// A non-negative next schedules the following page through Pump.
		if (next >= 0)
		{
			_localListFrom = (int)next;
			_localListPending = true;
			return;
		}
		_localListFrom = -1;
		_localNames.Clear();
		// Names are deduplicated ignoring case, keeping the first spelling, then sorted: "A\nb\na"
		// gives A, b.
		_localNames.AddRange(_localListing.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
		LocalNamesChanged?.Invoke();
	}

	/// <summary>
	/// " x \n\n y" gives "x" and "y"; null gives nothing.
	/// </summary>
	public static IEnumerable<string> SplitNames(string? text) =>
		(text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	public static bool IsInput(string name) => name.StartsWith("B:", StringComparison.OrdinalIgnoreCase);

	public static bool IsHtml(string name) => name.StartsWith("H:", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// "L:FOO", "H:FOO" and "B:FOO" give "FOO"; any other prefix is kept, so "A:FOO" stays whole.
	/// </summary>
	public static string Strip(string name) =>
		IsLocal(name) || IsHtml(name) || IsInput(name) ? name[2..] : name;

	private static byte[] Read(nint data, int offset, int count)
	{
		var buf = new byte[count];
		// Copies exactly count bytes from the message; callers check the message size first.
		Marshal.Copy(data + offset, buf, 0, count);
		return buf;
	}

	/// <summary>
	/// Stdcall, matching the dispatch callback SimConnect_CallDispatch expects.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void DispatchProc(nint data, uint cbData, nint context);

	/// <summary>
	/// Each import binds when first called; an export missing from the loaded library throws
	/// EntryPointNotFoundException at that call, which the callers above catch to turn a feature
	/// off.
	/// </summary>
	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_Open")]
	private static extern int SimConnect_Open(out nint handle, string name, nint window, uint userEvent,
		nint hEvent, uint config);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_Close")]
	private static extern int SimConnect_Close(nint handle);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_CallDispatch")]
	private static extern int SimConnect_CallDispatch(nint handle, DispatchProc proc, nint context);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_AddToDataDefinition")]
	private static extern int SimConnect_AddToDataDefinition(nint handle, uint define, string name,
		string? unit, uint type, float epsilon, uint datum);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_AddToFacilityDefinition")]
	private static extern int SimConnect_AddToFacilityDefinition(nint handle, uint define, string name);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_RequestFacilityData")]
	private static extern int SimConnect_RequestFacilityData(nint handle, uint define, uint request,
		string icao, string region);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_RequestDataOnSimObject")]
	private static extern int SimConnect_RequestDataOnSimObject(nint handle, uint request, uint define,
		uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_SetDataOnSimObject")]
	private static extern int SimConnect_SetDataOnSimObject(nint handle, uint define, uint objectId,
		uint flags, uint count, uint unitSize, ref double data);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_FlightPlanLoad")]
	private static extern int SimConnect_FlightPlanLoad(nint handle, string fileName);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_MapClientEventToSimEvent")]
	private static extern int SimConnect_MapClientEventToSimEvent(nint handle, uint eventId, string name);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_TransmitClientEvent")]
	private static extern int SimConnect_TransmitClientEvent(nint handle, uint objectId, uint eventId,
		uint data, uint group, uint flags);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_TransmitClientEvent_EX1")]
	private static extern int SimConnect_TransmitClientEvent_EX1(nint handle, uint objectId, uint eventId,
		uint group, uint flags, uint data0, uint data1, uint data2, uint data3, uint data4);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_AddClientEventToNotificationGroup")]
	private static extern int SimConnect_AddClientEventToNotificationGroup(nint handle, uint group,
		uint eventId, int maskable);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_SetNotificationGroupPriority")]
	private static extern int SimConnect_SetNotificationGroupPriority(nint handle, uint group, uint priority);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_MapClientDataNameToID")]
	private static extern int SimConnect_MapClientDataNameToID(nint handle, string name, uint id);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_CreateClientData")]
	private static extern int SimConnect_CreateClientData(nint handle, uint id, uint size, uint flags);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_AddToClientDataDefinition")]
	private static extern int SimConnect_AddToClientDataDefinition(nint handle, uint defineId, uint offset,
		uint size, float epsilon, uint datum);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_RequestClientData")]
	private static extern int SimConnect_RequestClientData(nint handle, uint clientId, uint requestId, uint defineId,
		uint period, uint flags, uint origin, uint interval, uint limit);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_RequestSystemState")]
	private static extern int SimConnect_RequestSystemState(nint handle, uint requestId, string state);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_SubscribeToSystemEvent")]
	private static extern int SimConnect_SubscribeToSystemEvent(nint handle, uint eventId, string name);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_EnumerateInputEvents")]
	private static extern int SimConnect_EnumerateInputEvents(nint handle, uint requestId);

	/// <summary>
	/// The value is passed by reference as one double, with unitSize 8 as its byte size.
	/// </summary>
	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_SetInputEvent")]
	private static extern int SimConnect_SetInputEvent(nint handle, ulong hash, uint unitSize, ref double value);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_SubscribeInputEvent")]
	private static extern int SimConnect_SubscribeInputEvent(nint handle, ulong hash);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_GetInputEvent")]
	private static extern int SimConnect_GetInputEvent(nint handle, uint requestId, ulong hash);

	/// <summary>
	/// The whole byte array is sent as the data; Call always passes a PacketSize buffer.
	/// </summary>
	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_SetClientData")]
	private static extern int SimConnect_SetClientData(nint handle, uint clientId, uint defineId, uint flags, uint reserved, uint unitSize, byte[] data);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall,
		ExactSpelling = true, EntryPoint = "SimConnect_SubscribeToFlowEvent")]
	private static extern int SimConnect_SubscribeToFlowEvent(nint handle);

	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_SubscribeToCommBusEvent")]
	private static extern int SimConnect_SubscribeToCommBusEvent(nint handle, uint eventId, string eventName);

	/// <summary>
	/// bufferSize must equal the byte length of data, since the array is passed without a
	/// terminator.
	/// </summary>
	[DllImport("SimConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
		ExactSpelling = true, EntryPoint = "SimConnect_CallCommBusEvent")]
	private static extern int SimConnect_CallCommBusEvent(nint handle, string eventName, uint broadcastTo,
		uint bufferSize, byte[] data);
}
