/*
 * Lets instrument scripts read, trigger and write simulator values on two sides, X-Plane ("xpl")
 * and MSFS ("fs"), and picks the side from SimActive() each time it is called. sim_bind turns a
 * script table into a SimBinding, applies per-id overrides and subscribes every candidate name on
 * the host bus. Arriving values pass through OnSimValue, which keeps the last value per side and
 * hands it to the script callback only when that side is the one being heard. SimBindTick re-sends
 * the held values when the active side changes. sim_action and sim_write store declarations by id,
 * and sim_action_fire and sim_write_set later send them to the plugin bus or to Live.Sim. The rest
 * covers tooltip hit-testing, a one-shot unload hook that switches off override datarefs, and
 * lookup of shipped lib files.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Xml.Linq;
using System.Xml.Serialization;
using InstrumentStudio.Core.Scripting;
using Microsoft.Win32;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Lua entry for sim_bind, which always returns Nil. The callback is the table's `on` field
    /// when that is callable, and otherwise the last function among the arguments.
    /// </summary>
    DynValue SimBind(CallbackArguments args)
    {
        var t = args.Count > 0 ? TableOf(args[0]) : null;
        if (t == null)
        {
            _host.Log.Add("sim_bind: expects a table {id=, xpl=, fs=, on=}");
            return DynValue.Nil;
        }
        // A missing id becomes the empty string. Scale is stored as given and read later by
        // ScaleSim as a number, a per-side table or a function.
        var b = new SimBinding
        {
            Id = StrOf(t.Get("id")) ?? "",
            Scale = t.Get("scale"),
            On = IsCb(t.Get("on")) ? t.Get("on") : LastFunction(args),
        };
        var i = IntOf(t.Get("index"));  // "put it in this variable's element n"
        b.Xpl = ParseSide(t.Get("xpl"), xpl: true, i);
        b.Fs = ParseFsSide(t.Get("fs"), i);
        // Only the first override with an X-Plane-style name and the first with any other name are
        // used; later ones of the same kind are ignored.
        var ovr = SimOverrides(b.Id);
        var overXpl = ovr.FirstOrDefault(r => SimBindSpec.IsXplName(r.Dataref));
        var overFs = ovr.FirstOrDefault(r => !SimBindSpec.IsXplName(r.Dataref));
        // The binding is listed before the subscriptions below, so SimBindTick and
        // SimBindingStatus already see it when the first value lands.
        _simBinds.Add(b);
        // An X-Plane override replaces every declared xpl candidate with a single one at index 0.
        if (overXpl != null) { b.Overridden = true; b.Xpl = new() { new(overXpl.Dataref, overXpl.WireType, 0) }; }
        if (overFs != null)
        {
            b.Overridden = true;
            // The FS override keeps the type of the first declared fs candidate, or "Number" when
            // none was declared.
            var ft = b.Fs.Count > 0 ? b.Fs[0].Type : "Number";
            b.Fs = new() { new(overFs.Dataref, ft, 0) };
        }
        // `slot` is a copy of k made inside the loop. A C# for-loop variable is shared by all
        // iterations, so a lambda that captured k would see its final value.
        for (var k = 0; k < b.Xpl.Count; k++)
        {
            var c = b.Xpl[k]; int slot = k;
            var wire = SimBindSpec.XplWire(c.Type, c.Index);
            // SubscribedXpl is locked because the set is shared.
            lock (SubscribedXpl) SubscribedXpl.Add(c.Name);
            WatchBus(c.Name, wire, Own(v =>
            {
                // The wanted array element is picked first, then the X-Plane override's transform
                // is applied, and the result goes to OnSimValue under this candidate's slot.
                v = SimBindSpec.PickIndex(v, c.Index);
                if (overXpl != null) v = DatarefTable.Apply(v, overXpl);
                OnSimValue(b, "xpl", slot, v);
            }));
        }
        // FS candidates are keyed by name plus index through FsKey, and the same key is used to
        // subscribe, watch and write.
        for (var j = 0; j < b.Fs.Count; j++)
        {
            var c = b.Fs[j]; int slot = j;
            var key = SimBindSpec.FsKey(c.Name, c.Index);
            lock (SubscribedSim) SubscribedSim.Add(key);
            _host.Bus.Subscribe(key, c.Type, Own(v =>
            {
                // GUI conversion holds what the user dialled — a radio as MHz, not
                // the raw Hz.
                if (overFs != null)
                {
                    // A conversion is applied only when it is set, is neither "none" nor "script",
                    // and the value is a non-string IConvertible. The value is widened to double
                    // with the invariant culture first.
                    var cv = overFs.Conversion;
                    if (cv != null && !string.Equals(cv, "none", System.StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(cv, "script", System.StringComparison.OrdinalIgnoreCase)
                        && v is System.IConvertible cn && v is not string)
                        v = DatarefTable.ConvertOne(System.Convert.ToDouble(cn, CultureInfo.InvariantCulture), cv);
                }
                OnSimValue(b, "fs", slot, v);
            }));
            if (SimBindSpec.IsXplName(key)) continue;   // a plugin name joined SubscribedSim above
            // Local variables are watched through WatchOwnedLocal and never reach the
            // Live.Sim.Watch path below.
            if (SimConnectLink.IsLocal(key)) { WatchOwnedLocal(key); continue; }
            if (SimConnectLink.IsInput(key))
                // an input variable: land each value in the bus, where this binding reads it.
                { Live.Sim.WatchInput(key, v => _host.Bus.Write(key, v)); continue; }
            // Watch the simulator's variable and land each value, as presented, in the bus.
            Action<object> w = v => { if (!_disposed) _host.Bus.Write(key, MsfsGnsGlide.Present(key, v)); };
            // The watcher is kept in _simWatches, and it stops writing once _disposed is set.
            _simWatches.Add(w);
            Live.Sim.Watch(key, c.Type, w);
            // The GNS glide fields: carry each listened value up too.
            if (MsfsGnsGlide.Matches(key))
                MsfsGnsGlide.Listen(key, g => { if (!_disposed) _host.Bus.Write(key, g); });
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// Fallback is given the best slot seen so far and this slot. It returns the updated best and
    /// whether this slot's value counts, and values from slots that lose are dropped without being
    /// stored.
    /// </summary>
    private void OnSimValue(SimBinding b, string side, int k, object v)
    {
        if (side == "xpl")
        {
            var (best, use) = SimBindSpec.Fallback(b.BestXpl, k); b.BestXpl = best;
            if (!use) return;
            b.LastXpl = v; b.HasXpl = true;
        }
        else
        {
            var (best, use) = SimBindSpec.Fallback(b.BestFs, k); b.BestFs = best;
            if (!use) return;
            b.LastFs = v; b.HasFs = true;
        }
        // With no simulator active, an fs value is emitted only until the first xpl value has
        // arrived; after that, only xpl values are emitted.
        var active = SimActive();
        // Whichever side the pilot is running is the one the instrument hears;
        // with nothing connected the X-Plane side wins, so mock flight still works.
        if (active == side || (active == "none" && (side == "xpl" || !b.HasXpl)))
            EmitSim(b, side, v);
    }

    /// <summary>
    /// Delivered is recorded even when there is no callback. The scaled value and the side name run
    /// on the Lua side through OnLua.
    /// </summary>
    private void EmitSim(SimBinding b, string side, object v)
    {
        b.Delivered = side;
        if (!IsCb(b.On)) return;
        var value = v;
        OnLua(() => SubCall(b.On!, ScaleSim(b.Scale, side, value, false), DynValue.NewString(side)));
    }

    /// <summary>
    /// A table scale is first narrowed to the entry for this side. For example, with scale 0.01, a
    /// raw 12000 becomes 120, and inverting turns 120 back into 12000. On inversion a zero scale
    /// returns the value unchanged. Non-numeric values are returned unchanged. A function scale is
    /// only applied forwards, and its errors are logged before the raw value is returned.
    /// </summary>
    private DynValue ScaleSim(DynValue? scale, string side, object v, bool invert)
    {
        var raw = ToDyn(v);
        if (scale == null || scale.IsNil()) return raw;
        var s = scale;
        if (s.Type == DataType.Table) s = s.Table.Get(side);
        if (s.Type == DataType.Number)
        {
            if (raw.Type != DataType.Number) return raw;
            return DynValue.NewNumber(invert ? (s.Number == 0 ? raw.Number : raw.Number / s.Number) : raw.Number * s.Number);
        }
        if (IsCb(s) && !invert)
        {
            try { return _host.Script.Call(s, raw, DynValue.NewString(side)); }
            catch (Exception ex) { _host.Log.Add("sim_bind scale: " + LuaDebugHub.Describe(ex)); return raw; }
        }
        return raw; // inverse of a function scale is unknowable
    }

    /// <summary>
    /// Does nothing unless SimActive() differs from the last side seen. A switch to "none" updates
    /// the seen side but re-sends nothing.
    /// </summary>
    private void SimBindTick()
    {
        // A switch of source re-emits the held values immediately, instead of
        // leaving the instrument blank until the new side happens to move.
        if (_simBinds.Count == 0) return;
        var active = SimActive();
        if (active == _simActiveSeen) return;
        _simActiveSeen = active;
        foreach (var b in _simBinds)
        {
            if (active == "xpl" && b.HasXpl) EmitSim(b, "xpl", b.LastXpl!);
            else if (active == "fs" && b.HasFs) EmitSim(b, "fs", b.LastFs!);
        }
    }

    /// <summary>
    /// Lua entry for sim_action, which needs a table with a non-empty id. `xpl` may be a command
    /// string or a table with cmd/command, a dref with type (default "INT"), index and value.
    /// </summary>
    DynValue SimAction(CallbackArguments args)
    {
        var t = args.Count > 0 ? TableOf(args[0]) : null;
        if (t == null || (StrOf(t.Get("id")) ?? "").Length == 0) 
        {
            _host.Log.Add("sim_action: expects a table {id=, xpl=, fs=}");
            return DynValue.Nil;
        }
        var id = StrOf(t.Get("id"))!;
        var def = new SimActionDef { Id = id };
        var xv = t.Get("xpl");
        if (xv.Type == DataType.String) def.XplCmd = xv.String;
        else if (TableOf(xv) is { } xt)
        {
            // A positional first entry counts as the command only when no dref is given.
            def.XplCmd = StrOf(xt.Get("cmd")) ?? StrOf(xt.Get("command"))
                ?? (xt.Get(1).Type == DataType.String && StrOf(xt.Get("dref")) == null ? xt.Get(1).String : null);
            def.XplDref = StrOf(xt.Get("dref"));
            def.XplType = StrOf(xt.Get("type")) ?? "INT";
            def.XplIndex = IntOf(xt.Get("index"));
            def.XplValue = NumOf(xt.Get("value"));
        }
        // A string for `fs` is a key event. A table is tried as k, then b, then l, then a
        // positional first entry, and "B:" or "L:" is prefixed when missing, in any case.
        var f = t.Get("fs");
        if (f.Type == DataType.String) { def.FsKind = "k"; def.FsName = f.String; }
        else if (TableOf(f) is { } ft)
        {
            if (StrOf(ft.Get("k")) is { } k) { def.FsKind = "k"; def.FsName = k; }
            else if (StrOf(ft.Get("b")) is { } bb) { def.FsKind = "b"; def.FsName = bb.StartsWith("B:", System.StringComparison.OrdinalIgnoreCase) ? bb : "B:" + bb; }
            else if (StrOf(ft.Get("l")) is { } l) { def.FsKind = "l"; def.FsName = l.StartsWith("L:", System.StringComparison.OrdinalIgnoreCase) ? l : "L:" + l; }
            else if (ft.Get(1).Type == DataType.String) { def.FsKind = "k"; def.FsName = ft.Get(1).String; }
            // The unit defaults to "Number". Index and index_first are stored only when their
            // types match, so an index given as a string is ignored.
            def.FsUnit = StrOf(ft.Get("unit")) ?? "Number";
            def.FsValue = NumOf(ft.Get("value"));
            if (ft.Get("index").Type == DataType.Number) def.FsIndex = (int)ft.Get("index").Number;
            if (ft.Get("index_first").Type == DataType.Boolean) def.FsIndexFirst = ft.Get("index_first").Boolean;
        }
        // Each override with a matching id overwrites the earlier ones in turn. An X-Plane name
        // becomes a command and drops any declared dref.
        foreach (var o in SimOverrides(id))
        {
            if (SimBindSpec.IsXplName(o.Dataref)) { def.XplCmd = o.Dataref; def.XplDref = null; }
            else if (SimConnectLink.IsLocal(o.Dataref)) { def.FsKind = "l"; def.FsName = o.Dataref; }
            else if (SimConnectLink.IsInput(o.Dataref)) { def.FsKind = "b"; def.FsName = o.Dataref; }
            else { def.FsKind = "k"; def.FsName = o.Dataref; }
        }
        // The action override is kept for OverrideValue. An X-Plane dataref in it replaces the
        // declared dref when one exists, with its index taken only when above 0. With no declared
        // dref it becomes the command.
        if (_actionOverrides.TryGetValue(id, out var ao))
        {
            def.Override = ao;
            var o = ao;
            if (!string.IsNullOrWhiteSpace(o.Dataref))
            {
                if (SimBindSpec.IsXplName(o.Dataref))
                {
                    if (def.XplDref != null) { def.XplDref = o.Dataref; if (o.Index > 0) def.XplIndex = o.Index; }
                    else def.XplCmd = o.Dataref;
                }
                else if (SimConnectLink.IsLocal(o.Dataref)) { def.FsKind = "l"; def.FsName = o.Dataref; }
                else if (SimConnectLink.IsInput(o.Dataref)) { def.FsKind = "b"; def.FsName = o.Dataref; }
                else { def.FsKind = "k"; def.FsName = o.Dataref; }
            }
        }
        // Blank names are made null so the fire call and the status report treat that side as
        // unbound.
        if (string.IsNullOrWhiteSpace(def.XplCmd)) def.XplCmd = null;
        if (string.IsNullOrWhiteSpace(def.FsName)) { def.FsName = null; def.FsKind = null; }  // empty is unbound, not a blank event
        // Declaring the same id again replaces the earlier definition.
        _simActions[id] = def;
        return DynValue.Nil;
    }

    /// <summary>
    /// Lua entry for sim_action_fire(id, trigger, eventIndex). It returns False for an unknown id
    /// or a side with no path, and True once something is sent or logged.
    /// </summary>
    DynValue SimActionFire(CallbackArguments args)
    {
        var id = Str(args, 0, "");
        if (!_simActions.TryGetValue(id, out var a))
        { _host.Log.Add("sim_action_fire: unknown id " + id); return DynValue.False; }
        var trigger = args.Count > 1 ? args[1] : DynValue.Nil;
        var active = SimActive();
        // No X-Plane path for this action on the active side -> use the FS one.
        if (active == "xpl" || (active == "none" && (a.XplCmd != null || a.XplDref != null)))
        {
            // When both a dref and a command are set, the dref wins.
            if (a.XplDref != null)
            {
                // The value is the numeric trigger, else the declared value, else 1, passed
                // through the override. The declared index is 1-based, so index 3 writes element
                // 2, and 0 writes element 0.
                var v = (double)OverrideValue(a.Override, NumOf(trigger) ?? a.XplValue ?? 1d);
                if (_host.Bus is XPlanePluginBus xp)
                    xp.Set(a.XplDref, a.XplType, v, a.XplIndex > 0 ? a.XplIndex - 1 : 0);
                else _host.Bus.Write(a.XplDref, v);
                LogCmd("WRITE", a.XplDref);
            }
            else if (a.XplCmd != null)
            {
                // A trigger of BEGIN or END holds or releases the command, and anything else fires
                // it once. Without the plugin bus the command is only logged.
                var phase = XplPhase(StrOf(trigger));
                if (_host.Bus is XPlanePluginBus xp)
                {
                    if (phase == "BEGIN") xp.CommandBegin(a.XplCmd);
                    else if (phase == "END") xp.CommandEnd(a.XplCmd);
                    else xp.CommandOnce(a.XplCmd);
                }
                LogCmd(phase == null ? "CMND" : "CMND " + phase, a.XplCmd);
            }
            else return DynValue.False;
            return DynValue.True;
        }
        if (a.FsName == null) return DynValue.False;
        // On the FS side the default value is 0, not the 1 used for X-Plane drefs.
        var val = (double)OverrideValue(a.Override, NumOf(trigger) ?? a.FsValue ?? 0);
        switch (a.FsKind)
        {
            // Input and local writes also go to the bus, so bindings reading the same key see the
            // new value.
            case "b": _host.Bus.Write(a.FsName, val); Live.Sim.SetInput(a.FsName, val); break;
            case "l": _host.Bus.Write(a.FsName, val); Live.Sim.SetLocal(a.FsName, val); break;
            default:
                // A numeric third argument overrides the declared event index. With an index and a
                // non-HTML event, EventPair builds two parameters whose order follows
                // FsIndexFirst.
                var ev = (args.Count > 2 && args[2].Type == DataType.Number ? (int)args[2].Number : a.FsIndex);
                if (ev is { } n && !SimConnectLink.IsHtml(a.FsName))
                {
                    var (first, second) = SimBindSpec.EventPair(n, val, a.FsIndexFirst);
                    Live.Sim.TransmitEx(a.FsName, first, second);
                    LogCmd("EVENT", a.FsName + " " + first.ToString(CultureInfo.InvariantCulture) + "," + second.ToString(CultureInfo.InvariantCulture));
                    return DynValue.True;
                }
                if (SimConnectLink.IsHtml(a.FsName)) Live.Sim.Html(a.FsName, val);
                else Live.Sim.Transmit(a.FsName, MsfsKeyEvent.Data(val));
                break;
        }
        LogCmd("EVENT", a.FsName);
        return DynValue.True;
    }

    /// <summary>
    /// Lua entry for sim_write. It is parsed like sim_action, but the X-Plane side comes from
    /// ParseSide and only its first candidate is kept. An `fs` table without k, b or l becomes a
    /// "var" keyed by FsKey, with its type as the unit.
    /// </summary>
    DynValue SimWrite(CallbackArguments args)
    {
        var t = args.Count > 0 ? TableOf(args[0]) : null;
        if (t == null || (StrOf(t.Get("id")) ?? "").Length == 0)
        { _host.Log.Add("sim_write: expects a table {id=, xpl=, fs=}"); return DynValue.Nil; }
        var i = IntOf(t.Get("index"));  // "put it in this variable's element n"
        var id = StrOf(t.Get("id"))!;
        var def = new SimWriteDef { Id = id, Scale = t.Get("scale") };
        var xp = ParseSide(t.Get("xpl"), xpl: true, i);
        if (xp.Count > 0) def.Xpl = xp[0];
        var f = t.Get("fs");
        if (TableOf(f) is { } k && StrOf(k.Get("k")) is { } ev) { def.FsKind = "k"; def.FsName = ev; }
        else if (TableOf(f) is { } b2 && StrOf(b2.Get("b")) is { } b3) { def.FsKind = "b"; def.FsName = b3.StartsWith("B:", System.StringComparison.OrdinalIgnoreCase) ? b3 : "B:" + b3; }
        else if (TableOf(f) is { } l2 && StrOf(l2.Get("l")) is { } l3) { def.FsKind = "l"; def.FsName = l3.StartsWith("L:", System.StringComparison.OrdinalIgnoreCase) ? l3 : "L:" + l3; def.FsUnit = StrOf(l2.Get("unit")) ?? "Number"; }
        else
        {
            var vv = ParseSide(f, xpl: false, i);
            if (vv.Count > 0) { def.FsKind = "var"; def.FsName = SimBindSpec.FsKey(vv[0].Name, vv[0].Index); def.FsUnit = vv[0].Type; }
        }
        // X-Plane override indices are stored plus one because sim_write_set subtracts one. An
        // override index of 3 becomes 4 and writes element 3, while 0 stays 0. A non-X-Plane name
        // renames an existing k event and otherwise becomes a "var".
        foreach (var o in SimOverrides(id))
        {
            if (SimBindSpec.IsXplName(o.Dataref))
                def.Xpl = new SimBindSpec.Cand(o.Dataref, o.Type, o.Index > 0 ? o.Index + 1 : 0);
            else if (SimConnectLink.IsLocal(o.Dataref)) { def.FsKind = "l"; def.FsName = o.Dataref; }
            else if (SimConnectLink.IsInput(o.Dataref)) { def.FsKind = "b"; def.FsName = o.Dataref; }
            else if (def.FsKind == "k") def.FsName = o.Dataref;
            else { def.FsKind = "var"; def.FsName = o.Dataref; }
        }
        if (_writeOverrides.TryGetValue(id, out var wo))
        {
            def.Override = wo;
            var o = wo;
            if (!string.IsNullOrWhiteSpace(o.Dataref))
            {
                // The type defaults to "FLOAT" when the override leaves it blank.
                if (SimBindSpec.IsXplName(o.Dataref))
                    def.Xpl = new SimBindSpec.Cand(o.Dataref, string.IsNullOrWhiteSpace(o.Type) ? "FLOAT" : o.Type, o.Index > 0 ? o.Index + 1 : 0);
                else if (SimConnectLink.IsLocal(o.Dataref)) { def.FsKind = "l"; def.FsName = o.Dataref; }
                else if (SimConnectLink.IsInput(o.Dataref)) { def.FsKind = "b"; def.FsName = o.Dataref; }
                else if (def.FsKind == "k") def.FsName = o.Dataref;
                else { def.FsKind = "var"; def.FsName = o.Dataref; }
            }
        }
        _simWrites[id] = def;
        return DynValue.Nil;
    }

    /// <summary>sim_write_set(id, value): write a value through a sim_write declaration to the
    /// active side, the declared scale undone and any override applied.</summary>
    DynValue SimWriteSet(CallbackArguments args)
    {
        // The value is un-scaled with ScaleSim's inverse before the override applies. With scale
        // 100, a value of 250 is sent as 2.5. A non-numeric result returns False.
        var id = Str(args, 0, "");
        if (!_simWrites.TryGetValue(id, out var w))
        { _host.Log.Add("sim_write_set: unknown id " + id); return DynValue.False; }
        var value = args.Count > 1 ? args[1] : DynValue.Nil;
        var active = SimActive();
        if (active == "xpl" || (active == "none" && w.Xpl != null))
        {
            // If the X-Plane side is chosen but has no dataref name, the call fails instead of
            // falling back to FS.
            if (w.Xpl is not { Name: { } dref } x) return DynValue.False;
            if (NumOf(ScaleSim(w.Scale, "xpl", value.ToObject()!, true)) is not { } n) return DynValue.False;
            var v = (double)OverrideValue(w.Override, n);
            if (_host.Bus is XPlanePluginBus xp)
                xp.Set(dref, string.IsNullOrWhiteSpace(x.Type) ? "FLOAT" : x.Type, v, x.Index > 0 ? x.Index - 1 : 0);
            else _host.Bus.Write(dref, v);
            LogCmd("WRITE", dref);
            return DynValue.True;
        }
        if (w.FsName == null) return DynValue.False;
        if (NumOf(ScaleSim(w.Scale, "fs", value.ToObject()!, true)) is not { } f) return DynValue.False;
        var val = (double)OverrideValue(w.Override, f);
        switch (w.FsKind)
        {
            case "b": _host.Bus.Write(w.FsName, val); Live.Sim.SetInput(w.FsName, val); break;
            case "l": _host.Bus.Write(w.FsName, val); Live.Sim.SetLocal(w.FsName, val); break;
            case "k":
                if (SimConnectLink.IsHtml(w.FsName)) Live.Sim.Html(w.FsName, val);
                else Live.Sim.Transmit(w.FsName, MsfsKeyEvent.Data(val));
                break;
            // The "var" kind writes the bus and sets the simulator variable with its declared
            // unit.
            default: _host.Bus.Write(w.FsName, val); Live.Sim.Set(w.FsName, w.FsUnit, val); break;
        }
        LogCmd("WRITE", w.FsName);
        return DynValue.True;
    }

    /// <summary>Which bound actions will not reach the display, and why.
    /// Each row carries kind = action | bind | write.</summary>
    DynValue SimBindingStatus()
    {
        // Rows list only entries that cannot deliver on the active side. With no simulator, only
        // binds that hold no value on either side are reported, and actions and writes never are.
        var active = SimActive();
        var list = new Table(_host.Script);
        var n = 0;
        // Rows fill a 1-based Lua array through the pre-incremented counter.
        void Add(string id, string kind, string reason)
        {
            var row = new Table(_host.Script);
            row["id"] = DynValue.NewString(id);
            row["kind"] = DynValue.NewString(kind);
            row["sim"] = DynValue.NewString(active);
            row["reason"] = DynValue.NewString(reason);
            list[++n] = DynValue.NewTable(row);
        }
        foreach (var b in _simBinds)
        {
            if (active == "xpl")
            {
                if (b.Xpl.Count == 0) Add(b.Id, "bind", "no X-Plane name");
                else if (!b.HasXpl) Add(b.Id, "bind", "no value yet from " + string.Join(", ", b.Xpl.Select(c => c.Name)));
            }
            else if (active == "fs")
            {
                if (b.Fs.Count == 0) Add(b.Id, "bind", "no MSFS name");
                else if (!b.HasFs) Add(b.Id, "bind", "no value yet from " + string.Join(", ", b.Fs.Select(c => SimBindSpec.FsKey(c.Name, c.Index))));
            }
            else if (!b.HasXpl && !b.HasFs) Add(b.Id, "bind", "no simulator connected and no Mock Flight value");
        }
        foreach (var a in _simActions.Values)
        {
            if (active == "xpl" && a.XplCmd == null && a.XplDref == null) Add(a.Id, "action", "no X-Plane command");
            else if (active == "fs" && a.FsName == null) Add(a.Id, "action", "no MSFS event");
        }
        foreach (var w in _simWrites.Values)
        {
            if (active == "xpl" && w.Xpl == null) Add(w.Id, "write", "no X-Plane dataref");
            else if (active == "fs" && w.FsName == null) Add(w.Id, "write", "no MSFS variable or event");
        }
        return DynValue.NewTable(list);
    }

    DynValue NodeSetTooltip(CallbackArguments args)
    {
        // Only img, dial and button nodes take tooltips. A missing, non-string or blank text
        // clears the tooltip, and any other text is trimmed.
        var id = (int)D(args, 0, 0);
        if (!_host.Scene.TryGet(id, out var n) || (n.Kind is not ("img" or "dial" or "button"))) return DynValue.False;
        string? text = null;
        if (args.Count > 1 && args.TypeAt(1) == DataType.String) text = args[1].String;
        n.Tooltip = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        return DynValue.True;
    }

    /// <summary>The tooltip for the widget topmost at (x,y) — the same z-then-list
    /// rule hit-testing uses, so what hovers is what the pointer actually lands on.</summary>
    public string? TooltipAt(double x, double y)
    {
        // Starting at int.MinValue lets any Z win. When two nodes share a Z, the later one in the
        // list wins because of the `i > bestI` test.
        string? best = null;
        var bestZ = int.MinValue;
        var bestI = -1;
        for (var i = 0; i < _host.Scene.Nodes.Count; i++)
        {
            var n = _host.Scene.Nodes[i];
            if (n.Removed || !n.Visible || string.IsNullOrEmpty(n.Tooltip)) continue;
            if (n.Kind is not ("img" or "dial" or "button")) continue;
            if (!TipHit(n, x, y)) continue;
            if (n.Z > bestZ || (n.Z == bestZ && i > bestI)) { bestZ = n.Z; bestI = i; best = n.Tooltip; }
        }
        return best;
    }

    /// <summary>
    /// A dial hits inside its ellipse, with each radius at least 1 and then grown by 8. A 40×20
    /// dial gives radii 28 and 18. Buttons hit on their box grown by 12 on every side, and images
    /// on their exact box, edges included.
    /// </summary>
    static bool TipHit(SceneNode n, double x, double y)
    {
        if (n.Kind == "dial")
        {
            // A dial hits on its ellipse, grown by a margin.
            float rx = Math.Max(1f, n.W / 2f) + 8f, ry = Math.Max(1f, n.H / 2f) + 8f;
            double dx = x - (n.X + n.W / 2f), dy = y - (n.Y + n.H / 2f);
            return dx * dx / (rx * rx) + dy * dy / (ry * ry) <= 1;
        }
        return n.Kind == "button"
            ? x >= n.X - 12f && y >= n.Y - 12f && x <= n.X + n.W + 12f && y <= n.Y + n.H + 12f
            : x >= n.X && y >= n.Y && x <= n.X + n.W && y <= n.Y + n.H;
    }

    DynValue InstrumentOnUnload(CallbackArguments args)
    {
        // A missing or non-callable argument clears the hook.
        _onUnload = args.Count > 0 && IsCbAt(args, 0) ? args[0] : null;
        return DynValue.True;
    }

    /// <summary>Fires the registered unload callback once.</summary>
    public void FireUnload()
    {
        // The flag is set before the callback runs, so the body runs only once even if the
        // callback throws.
        if (_unloadFired)
            return;
        _unloadFired = true;
        var cb = _onUnload;
        // A disposed script skips the callback, but the override datarefs are still reset below.
        if (cb != null && IsCb(cb) && !_host.Script.IsDisposed)
        {
            try { _host.Script.Call(cb); }
            catch (Exception ex) { _host.Log.Add("unload: " + LuaDebugHub.Describe(ex)); }
        }
        // Switch off every override dataref we switched on, or the instrument
        // leaves flight control overridden.
        foreach (var dref in _overridesOn.ToArray())
            WriteDataref(dref, "INT", 0, 0);
        _overridesOn.Clear();
    }

    /// <summary>Keep the set of override datarefs we have switched on, so FireUnload
    /// can switch them off. Quiet for every other dataref.</summary>
    private void NoteOverride(string dref, object value)
    {
        // Only datarefs under this prefix are tracked, matched by case-sensitive ordinal
        // comparison. Values other than exactly 1 or 0 leave the set unchanged.
        if (!dref.StartsWith("sim/operation/override/", StringComparison.Ordinal)) return;
        if (IsOne(value)) _overridesOn.Add(dref);
        else if (IsZero(value)) _overridesOn.Remove(dref);
    }

    /// <summary>
    /// Only boxed int, long, double and float are recognised, so a string "1" counts as neither one
    /// nor zero.
    /// </summary>
    private static bool IsOne(object value) => value is int i ? i == 1 : value is long l ? l == 1 : value is double d ? d == 1 : value is float f && f == 1;
    private static bool IsZero(object value) => value is int i ? i == 0 : value is long l ? l == 0 : value is double d ? d == 0 : value is float f && f == 0;
    private static readonly HashSet<string> NavTypes = new(StringComparer.OrdinalIgnoreCase)
        { "AIRPORT", "RUNWAY", "COMMUNICATION", "WAYPOINT", "VHF_NAVAID", "NDB", "AIRP", "VOR", "FIX" };

    /// <summary>
    /// These fields are static, so they are shared by every runtime in the process. Keys match
    /// without regard to case.
    /// </summary>
    static readonly Dictionary<string, object> SiVars = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<(string[] keys, Action cb)> SiSubs = new();


    static readonly HashSet<string> KeepsPendingFill = new(StringComparer.Ordinal)
    {
        "_move_to", "_line_to", "_rect", "_circle", "_ellipse", "_triangle", "_arc", "_arc_to", "_fill",
    };
    /// <summary>Finds a shipped lib file: beside the data, inside the data's
    /// payload folder, or under the instrument's root.</summary>
    private string? Lib(string fileName)
    {
        // The candidates are checked in order: data/lib, data/payload/lib, then root/lib. The
        // first that exists wins, and null is returned when none does.
        var data = _host.DataRoot;
        var root = _host.Info.RootPath;
        var candidates = new[]
        {
            data == null ? null : Path.Combine(data, "lib", fileName),
            data == null ? null : Path.Combine(data, "payload", "lib", fileName),
            string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "lib", fileName),
        };
        foreach (var p in candidates)
            if (p != null && InstrumentFs.Exists(p)) return p;
        return null;
    }

    /// <summary>
    /// Being static, this is read from Instance once per process.
    /// </summary>
    private static VELTEVIKRuntime.PersistRuntimeRegistration _persistRegistration = VELTEVIKRuntime.PersistRuntimeRegistration.Instance;

    /// <summary>
    /// Groups scene node ids with a shared position and a visibility that may be left unset as
    /// null.
    /// </summary>
    sealed class NodeGroup
    {
        public List<int> Ids { get; } = new();
        public float X, Y;
        public bool? Visible;
    }
}
