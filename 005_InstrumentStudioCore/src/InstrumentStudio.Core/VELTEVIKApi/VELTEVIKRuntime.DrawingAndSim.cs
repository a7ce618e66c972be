using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SkiaSharp;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>The VELTEVIK Lua API: drawing on the scene, X-Plane datarefs and commands, sim
/// variables, sim events and script variables.</summary>
public sealed partial class VELTEVIKRuntime
{
    /// <summary>Run a draw callback now, guarded against a disposed runtime or script.</summary>
    private void DrawNow(DynValue cb)
    {
        if (!IsCb(cb) || _disposed || _host.Script.IsDisposed) return;
        _callbackDepth++;
        try { _host.Script.Call(cb); }
        catch (Exception ex) { _host.Log.Add("callback: " + LuaDebugHub.Describe(ex)); LuaDebugHub.Report(ex); }
        finally { _callbackDepth--; }
    }

    /// <summary>True when this node's bitmap is real: present, the node not removed, and the
    /// native handle still valid. Callers gate on this before any draw.</summary>
    private static bool SurfaceReady(SceneNode node)
    {
        var bm = node.CanvasBitmap;
        if (bm is null || node.Removed) return false;
        try { return bm.Handle != IntPtr.Zero; }
        catch { return false; }
    }

    /// <summary>Run a scene transform; any path recorded in current coordinates rides
    /// along into the new coordinates.</summary>
    private DynValue Transform(Action change)
    {
        if (_drawCanvas == null) { change(); return DynValue.Nil; }
        var before = _drawCanvas.TotalMatrix;
        change();
        var after = _drawCanvas.TotalMatrix;
        if (_path != null && !_path.IsEmpty && !before.Equals(after)
            && after.TryInvert(out var inv))
        {
            var delta = SKMatrix.Concat(inv, before); // old current-space → new
            _path.Transform(delta);
            var p = delta.MapPoint(_penX, _penY);
            _penX = p.X; _penY = p.Y;
        }
        return DynValue.Nil;
    }

    private DynValue Draw(Action<object?> act)
    {
        act(null);
        return DynValue.Nil;
    }

    private DynValue StrokePath(CallbackArguments args)
    {
        if (_drawCanvas == null || _path == null) { return DynValue.Nil; }
        if (args.Count > 0 && args.TypeAt(0) == DataType.String) { _stroke.Color = ParseColor(args[0].String); }
        if (args.Count > 1) { _stroke.StrokeWidth = (float)D(args, 1, 1d); }
        _drawCanvas.DrawPath(_path, _stroke);
        _path.Reset();
        return DynValue.Nil;
    }

    private void FlushFill()
    {
        if (_pendFill == null) return;
        var pend = _pendFill;
        _pendFill = null;
        if (_drawCanvas != null)
        {
            var save = _fill.Color;
            _drawCanvas.Save();
            _drawCanvas.SetMatrix(_pendMatrix);
            _fill.Color = _pendColor;
            _drawCanvas.DrawPath(pend, _fill);
            _fill.Color = save;
            _drawCanvas.Restore();
        }
        pend.Dispose();
    }

    private DynValue FillPath(CallbackArguments args)
    {
        if (_drawCanvas == null || _path == null) { return DynValue.Nil; }
        if (args.Count > 0 && args.TypeAt(0) == DataType.String) { _fill.Color = ParseColor(args[0].String); }
        // Opaque, shader-less fills of one colour under one matrix are unioned into a pending
        // path and drawn together; a colour or matrix change flushes it first.
        if (_fill.Color.Alpha == 255 && _fill.Shader == null)
        {
            var m = _drawCanvas.TotalMatrix;
            if (_pendFill != null && (_pendColor != _fill.Color || !_pendMatrix.Equals(m))) FlushFill();
            if (_pendFill == null)
            {
                _pendFill = new SKPath(_path);
                _pendColor = _fill.Color;
                _pendMatrix = m;
            }
            else
            {
                var u = _pendFill.Op(_path, SKPathOp.Union);
                if (u != null) { _pendFill.Dispose(); _pendFill = u; }
                else _pendFill.AddPath(_path);
            }
            _path.Reset();
            return DynValue.Nil;
        }
        FlushFill();
        _drawCanvas.DrawPath(_path, _fill);
        _path.Reset();
        return DynValue.Nil;
    }

    /// <summary>VELTEVIK_graph_draw_text at the current matrix: text, style string, x, y.</summary>
    private DynValue DrawText(CallbackArguments args)
    {
        if (_drawCanvas == null) { return DynValue.Nil; }
        var o = FxStyle.Parse(Str(args, 1, ""));
        if (!CheckFont(o.Family, o.Bold)) return DynValue.Nil;
        using var paint = new SKPaint
        {
            Color = ParseColor(o.Fill),
            TextSize = TextCompat.Scale(o.FontSize, FxStyle.Typeface(o.Family, o.Bold)) * TextScale,
            Typeface = FxStyle.Typeface(o.Family, o.Bold),
            IsAntialias = true,
            TextAlign = o.Align switch { "center" or "middle" => SKTextAlign.Center, "right" => SKTextAlign.Right, _ => SKTextAlign.Left }
        };
        var text = SceneGraph.AlignedText(Str(args, 0, ""), paint.TextAlign);
        var x = (float)D(args, 2);
        var y = PointBaseline(paint, (float)D(args, 3), o.VAlign);

        // With letter spacing the glyphs are drawn one by one, left-aligned; centre/right
        // first shift x left by half/all of the spaced width.
        if (o.LetterSpacing == 0f)
        {
            _drawCanvas.DrawText(text, x, y, paint);
        }
        else
        {
            if (paint.TextAlign == SKTextAlign.Center) x -= MeasureSpaced(paint, text, o.LetterSpacing) / 2f;
            else if (paint.TextAlign == SKTextAlign.Right) x -= MeasureSpaced(paint, text, o.LetterSpacing);
            paint.TextAlign = SKTextAlign.Left;
            foreach (var ch in text)
            {
                var g = ch.ToString();
                _drawCanvas.DrawText(g, x, y, paint);
                x += paint.MeasureText(g) + o.LetterSpacing;
            }
        }
        return DynValue.Nil;
    }

    /// <summary>Baseline y for a top (default), center/middle or bottom anchor, from the
    /// paint's font metrics.</summary>
    private static float PointBaseline(SKPaint paint, float y, string? valign)
    {
        var m = paint.FontMetrics;
        return valign switch
        {
            "center" or "middle" => y - (m.Ascent + m.Descent) / 2f,
            "bottom" => y - m.Descent,
            _ => y - m.Ascent,
        };
    }

    /// <summary>Advance of glyphs laid end to end with letter spacing between them: the
    /// per-glyph widths plus the spacing, without a trailing space.</summary>
    private static float MeasureSpaced(SKPaint paint, string text, float spacing)
    {
        var w = 0f;
        foreach (var ch in text) w += paint.MeasureText(ch.ToString()) + spacing;
        return Math.Max(0f, w - spacing);
    }

    /// <summary>VELTEVIK_sim_xplane_cmnd_once/begin/end — fires an X-Plane command on the plugin
    /// bus, or its mapped MSFS row otherwise.</summary>
    private DynValue XplCommand(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var phase = XplPhase(args.Count > 1 && args[1].Type == DataType.String ? args[1].String : null);
        if (_host.Bus is XPlanePluginBus xb)
        {
            if (phase == "BEGIN") xb.CommandBegin(name);
            else if (phase == "END") xb.CommandEnd(name);
            else xb.CommandOnce(name);
        }
        else if (phase != "END" && _host.TryToMsfs(name, out var mr))
            MsfsXPlaneBridge.CommandRow(mr);
        // One-shot commands are also applied to the offline sim
        if (phase is null) OfflineCommands.TryApply(_host.Bus, name);
        return LogCmd(phase is null ? "CMND" : "CMND " + phase, name);
    }

    /// <summary>sim_translate(bool): false switches off XPL-dataref → MSFS-variable
    /// translation for this host; true or no argument leaves it as it is.</summary>
    private DynValue SimTranslate(CallbackArguments args)
    {
        if (args.Count == 0 || args[0].CastToBool())
        { /* leave as-is */ }
        else { _host.TranslateToMsfs = false; _host.TranslateReason = "off (sim_translate(false))"; }
        return DynValue.Nil;
    }

    /// <summary>Command phase argument, case-insensitive: "BEGIN" or "END"; anything else
    /// (null, "once", empty) means one-shot and gives null.</summary>
    public static string? XplPhase(string? arg) => arg?.Trim().ToUpperInvariant() switch
    {
        "BEGIN" or "END" => arg.Trim().ToUpperInvariant(),
        _ => null,
    };

    /// <summary>VELTEVIK_sim_xplane_cmnd_sub(name, function(phase)) — a command subscription on
    /// the X-Plane plugin bus.</summary>
    private DynValue XplCommandSub(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var cb = LastFunction(args);
        if (_host.Bus is XPlanePluginBus xb) xb.WatchCommand(name, phase => SafeCall(cb, Num(phase)));
        return DynValue.Nil;
    }

    /// <summary>VELTEVIK_sim_xplane_vars_sub — pairs of (dataref, type) up to the callback;
    /// <c>function(v1..vN)</c> fires once all values have arrived, then on every update.</summary>
    private DynValue SubscribeXpl(CallbackArguments args)
    {
        var pairs = new List<(string Name, string Type)>();
        var i = 0;
        while (i < args.Count && !IsCbAt(args, i))
        {
            var nm = Str(args, i, "");
            var hasType = i + 1 < args.Count && !IsCbAt(args, i + 1);
            var type = hasType ? Str(args, i + 1, "FLOAT") : "FLOAT";
            pairs.Add((nm, type));
            i += hasType ? 2 : 1;
        }
        var cb = i < args.Count ? args[i] : LastFunction(args);
        if (pairs.Count == 0) return DynValue.Nil;
        lock (SubscribedXpl)
            foreach (var (n2, _) in pairs)
                if (!string.IsNullOrWhiteSpace(n2)) SubscribedXpl.Add(n2);
        if (pairs.Count == 1 && _datarefs.HostOwnsScript(pairs[0].Name)) return DynValue.Nil;
        var values = pairs.Select(_ => DynValue.Nil).ToArray();
        var arrived = new bool[pairs.Count];
        for (var n = 0; n < pairs.Count; n++)
        {
            var (dref, type) = pairs[n];
            if (string.IsNullOrWhiteSpace(dref) || _datarefs.HostOwnsScript(dref)) { arrived[n] = true; continue; }
            // A mapped row replaces the dataref and its wire type
            var simrows = _datarefs.RowsFor(dref).ToList();
            if (simrows.Count > 0) { dref = simrows[0].Dataref; type = simrows[0].WireType; }
            var row = simrows.Count > 0 ? simrows[0] : null;
            var slot = n;
            var declared = pairs[n].Type;
            // An array type delivers one table, updated in place
            var count = ArrayCount(declared);
            if (count <= 0) count = ArrayCount(type);
            Table? arrayTable = null;
            WatchBus(dref, type, Own(v => OnLua(() =>
            {
                // the row's conversion, as the DataRefs window shows it
                var got = row == null ? v : DatarefTable.Apply(v, row);
                if (count > 0)
                {
                    if (got is not Array av) return;
                    arrayTable ??= new Table(_host.Script);
                    for (var k = Math.Min(count, av.Length); k > 0; k--)
                        arrayTable[k] = DynValue.NewNumber(Convert.ToDouble(av.GetValue(k - 1), CultureInfo.InvariantCulture));
                    values[slot] = DynValue.NewTable(arrayTable);
                }
                else
                {
                    // Only values of the declared kind (integer or floating point) are delivered
                    var dt = (declared ?? "").Trim().ToUpperInvariant();
                    var isNum = v is int or long or short or byte;
                    var isFP = v is double or float;
                    if ((dt is "INT" or "INTEGER") && isFP) return;
                    if (dt is "FLOAT" or "DOUBLE" or "NUMBER" or "" && isNum) return;
                    values[slot] = ToDyn(got);
                }
                arrived[slot] = true;
                if (Array.TrueForAll(arrived, a => a)) SubCall(cb, (DynValue[])values.Clone());
            })));
        }
        return DynValue.Nil;
    }

    /// <summary>Pushes every host-owned dataref binding into <c>EX.sim[name]</c> as its
    /// value arrives.</summary>
    public void ApplyDatarefs()
    {
        var fn = _host.Script.DoString("return function(name, value) if type(EX)=='table' and type(EX.sim)=='table' then EX.sim[name]=value end end");
        foreach (var g in _datarefs.Bindings
                     .Where(b => b.HostOwns && !string.IsNullOrWhiteSpace(b.Dataref))
                     .GroupBy(b => b.Dataref + "\n" + b.WireType))
        {
            // Several bindings can share one dataref — each binding's key receives the value
            var rows = g.ToList();
            var first = rows[0];
            WatchBus(first.Dataref, first.WireType, Own(v => OnLua(() =>
            {
                foreach (var row in rows)
                    if (!string.IsNullOrWhiteSpace(row.Value))
                        SafeCall(fn, DynValue.NewString(row.Value!), ToLua(DatarefTable.Apply(v, row)));
            })));
            // Local and input sim variables are fed from the live sim
            var sim = first.Dataref;
            if (SimConnectLink.IsLocal(sim)) WatchOwnedLocal(sim);
            else if (SimConnectLink.IsInput(sim)) Live.Sim.WatchInput(sim, v => _host.Bus.Write(sim, v));
        }
    }

    /// <summary>Turn a wire value into the Lua side's value: double[]/int[] become tables,
    /// double/float/int numbers, strings strings; anything else is nil.</summary>
    private DynValue ToLua(object? v)
    {
        _host.Script.CheckThread();
        if (v is double[] d)
        {
            var t = new Table(_host.Script);
            for (var i = 0; i < d.Length; i++) t[i + 1] = DynValue.NewNumber(d[i]);
            return DynValue.NewTable(t);
        }
        if (v is int[] ia)
        {
            var t = new Table(_host.Script);
            for (var i = 0; i < ia.Length; i++) t[i + 1] = DynValue.NewNumber(ia[i]);
            return DynValue.NewTable(t);
        }
        if (v is double x) return DynValue.NewNumber(x);
        if (v is float f) return DynValue.NewNumber(f);
        if (v is int i32) return DynValue.NewNumber(i32);
        if (v is string s) return DynValue.NewString(s);
        return DynValue.Nil;
    }

    /// <summary>VELTEVIK_sim_xplane write(name, type, data, offset) — converts the Lua value for the
    /// dataref type and writes it.</summary>
    private DynValue WriteXpl(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var type = Str(args, 1, "FLOAT");
        var value = WriteValue(type, args.Count > 2 ? args[2].ToObject() : null);
        WriteDataref(name, type, value, (int)D(args, 3));
        NoteOverride(name, value);
        return DynValue.Nil;
    }

    /// <summary>The one commit path for dataref writes: the X-Plane plugin bus when present;
    /// otherwise the bus write plus the mapped MSFS row, if any.</summary>
    private void WriteDataref(string dref, string type, object? value, int offset)
    {
        if (_host.Bus is XPlanePluginBus xp) { xp.Set(dref, type, value, offset); return; }
        _host.Bus.Write(dref, value);
        if (_host.TryToMsfs(dref, out var m)) MsfsXPlaneBridge.WriteRow(m, value);
    }

    /// <summary>Lua value → what the dataref type expects: bool→1/0; a table of numbers or
    /// booleans → a Latin-1 byte string for BYTE*/DATA/STRING, int[] for INT*, else double[].
    /// Any other value passes through.</summary>
    public static object? WriteValue(string type, object? value)
    {
        if (value is bool b) return b ? 1 : 0;
        if (value is not Table t) return value;
        var list = new List<double>();
        for (var i = 1; ; i++)
        {
            var item = t.Get(i);
            if (item.Type == DataType.Number) list.Add(item.Number);
            else if (item.Type == DataType.Boolean) list.Add(item.Boolean ? 1 : 0);
            else break;
        }
        var kind = (type ?? "").Trim().ToUpperInvariant();
        if (kind.StartsWith("BYTE") || kind is "DATA" or "STRING")
            return Encoding.Latin1.GetString(list.Select(x => (byte)((int)x & 0xFF)).ToArray());
        if (kind.StartsWith("INT")) return list.Select(x => (int)x).ToArray();
        return list.ToArray();
    }

    /// <summary>A "bool"/"boolean" unit turns a numeric value into a truth value (non-zero);
    /// strings, booleans and other units pass through.</summary>
    public static object? ReadValue(string? unit, object? v)
    {
        var b = (unit ?? "").Trim();
        if (b.Equals("bool", StringComparison.OrdinalIgnoreCase) ||
            b.Equals("boolean", StringComparison.OrdinalIgnoreCase))
        {
            if (v is IConvertible && v is not string && v is not bool)
                return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
        }
        return v;
    }

    /// <summary>Named sim-variable subscribe: pairs of (name, unit) up to the callback;
    /// <c>function(v1..vN)</c> fires once all values have arrived. Each name is also fed
    /// from its source: the mapped X-Plane dataref, a local/input variable, or a live sim
    /// request.</summary>
    private DynValue SubscribeNamed(CallbackArguments args)
    {
        var pairs = new List<(string Name, string Unit)>();
        var i = 0;
        while (i < args.Count && !IsCbAt(args, i))
        {
            var hasUnit = i + 1 < args.Count && !IsCbAt(args, i + 1);
            pairs.Add((Str(args, i, ""), hasUnit ? Str(args, i + 1, "Number") : "Number"));
            i += hasUnit ? 2 : 1;
        }
        var cb = LastFunction(args);
        if (pairs.Count == 0) return DynValue.Nil;
        lock (SubscribedSim)
            foreach (var (n2, _) in pairs)
                if (!string.IsNullOrWhiteSpace(n2)) SubscribedSim.Add(n2);
        var values = pairs.Select(_ => DynValue.Nil).ToArray();
        var arrived = new bool[pairs.Count];
        for (var n = 0; n < pairs.Count; n++)
        {
            var (key, unit) = pairs[n];
            var slot = n;
            if (string.IsNullOrWhiteSpace(key)) { arrived[slot] = true; continue; }
            _host.Bus.Subscribe(key, unit, Own(v => OnLua(() =>
            {
                values[slot] = ToDyn(ReadValue(unit, v));
                arrived[slot] = true;
                if (Array.TrueForAll(arrived, a => a)) SubCall(cb, (DynValue[])values.Clone());
            })));
            if (_host.TryFromXPlane(key, out var xpl))
            {
                if (_host.Bus is XPlanePluginBus xb)
                    xb.SubscribeRaw(xpl.Other, "FLOAT", v => _host.Bus.Write(key, FromXPlaneValue(xpl, unit, v)));
            }
            else if (SimConnectLink.IsLocal(key)) WatchOwnedLocal(key);
            else if (SimConnectLink.IsInput(key)) Live.Sim.WatchInput(key, v => _host.Bus.Write(key, v));
            else Live.Sim.Request(key, unit, v => { if (!_disposed) _host.Bus.Write(key, MsfsGnsGlide.Present(key, v)); });
            if (MsfsGnsGlide.Matches(key))
                MsfsGnsGlide.Listen(key, v => { if (!_disposed) _host.Bus.Write(key, v); });
        }
        return DynValue.Nil;
    }

    /// <summary>Sim event (name, data[, data2]): a mapped X-Plane row is written or commanded
    /// on the plugin bus; otherwise an HTML event, an input variable, or a transmitted event.</summary>
    private DynValue SimEvent(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var value = Math.Truncate(D(args, 1));
        var data = unchecked((uint)(long)value);
        if (_host.TryFromXPlane(name, out var row) && _host.Bus is XPlanePluginBus xb)
        {
            if (row.Action == "write") xb.Set(row.Other, "FLOAT", MsfsRows.ApplyToXPlane(row, value), 0);
            else xb.CommandOnce(row.Other);
            return LogCmd("CMND", row.Other);
        }
        if (SimConnectLink.IsHtml(name)) Live.Sim.Html(name, value);
        else if (SimConnectLink.IsInput(name))
        {
            _host.Bus.Write(name, value);
            Live.Sim.SetInput(name, value);
        }
        else
        {
            if (args.Count > 2 && args[2].Type == DataType.Number)
            {
                var data2 = (uint)(long)args[2].Number;
                Live.Sim.TransmitEx(name, data, data2);
                return LogCmd("EVENT", name + " " + data + "," + data2);
            }
            Live.Sim.Transmit(name, data);
        }
        return LogCmd("EVENT", name);
    }

    /// <summary>Named sim-variable write (name, unit, value): bool→1/0, written to the bus,
    /// then to the mapped X-Plane dataref or the matching live sim variable.</summary>
    private DynValue WriteNamed(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var unit = Str(args, 1, "Number");
        var value = args.Count > 2 ? args[2].ToObject() : null;
        if (value is bool b) value = b ? 1d : 0d;
        _host.Bus.Write(name, value);
        if (_host.TryFromXPlane(name, out var row) && _host.Bus is XPlanePluginBus xb
            && value is IConvertible c && value is not string)
        {
            xb.Set(row.Other, "FLOAT", MsfsRows.ApplyToXPlane(row, Convert.ToDouble(c, CultureInfo.InvariantCulture)), 0);
            return DynValue.Nil;
        }
        if (SimConnectLink.IsLocal(name)) Live.Sim.SetLocal(name, value);
        else if (SimConnectLink.IsInput(name)) Live.Sim.SetInput(name, value);
        else if (SimConnectLink.IsHtml(name))
            Live.Sim.Html(name, value is IConvertible h && value is not string ? Convert.ToDouble(h) : 0d);
        else Live.Sim.Set(name, unit, value);
        return DynValue.Nil;
    }

    /// <summary>Evaluate RPN code on the live sim, falling back to the local evaluator.</summary>
    private DynValue MsfsRpn(CallbackArguments args)
    {
        var code = Str(args, 0, "");
        if (Live.Sim.TryRpn(code, out var result)) return Num(result);
        return Num(Rpn.Eval(code, _host.Bus));
    }

    /// <summary>Subscribe a callback to a (non-HTML) sim event; it receives the event data.</summary>
    private DynValue MsfsEventSub(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        var cb = LastFunction(args);
        if (!SimConnectLink.IsHtml(name))
        {
            Action<uint> handler = data => SafeCall(cb, Num(data));
            _eventSubs.Add(handler);
            Live.Sim.SubscribeEvent(name, handler);
        }
        return DynValue.Nil;
    }

    /// <summary>Generic subscribe (kind, key, type/unit, fn): X-Plane kinds watch the bus by
    /// dataref type, any other kind subscribes by unit.</summary>
    private DynValue SubscribeGeneric(CallbackArguments args)
    {
        var kind = Str(args, 0, "").ToLowerInvariant();
        var key = Str(args, 1, "");
        var cb = LastFunction(args);
        if (kind.Contains("xpl") || kind.Contains("x-plane"))
        {
            Action<object?> handler = v => OnLua(() => SafeCall(cb, ToDyn(v)));
            WatchBus(key, Str(args, 2, "FLOAT"), Own(handler));
        }
        else
        {
            _host.Bus.Subscribe(key, Str(args, 2, "Number"), Own(v => OnLua(() => SafeCall(cb, ToDyn(v)))));
        }
        return DynValue.Nil;
    }

    private DynValue SiCreate(CallbackArguments args)
    {
        var name = Str(args, 0, "");
        Vars[name] = args.Count > 2 ? args[2].ToObject() : 0;
        return DynValue.NewString(name);
    }
}
