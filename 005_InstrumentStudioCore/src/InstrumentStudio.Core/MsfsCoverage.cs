/*
 * Scans instrument Lua scripts for X-Plane dataref and command calls, checks each one against the
 * MsfsXPlaneMap translation table, and renders the result as a Markdown coverage report. Scan
 * walks a folder for logic.lua files and passes each file's text to BindingsIn. BindingsIn strips
 * line comments, finds each xpl_* call, cuts out its balanced argument list and keeps the quoted
 * strings as bindings. Status labels one binding as covered, add-on needed or no mapping and adds
 * a detail line; Rows and Markdown both call it, so the per-instrument list and the unmapped list
 * in the report agree. StoreProductsWithoutSource compares a products JSON file with the scanned
 * folders, and the class keeps no state of its own.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>
/// Turns the scripts that ship with Studio into the MSFS coverage table: which X-Plane datarefs they read,
/// which commands they send, and what MSFS side <c>MsfsXPlaneMap</c> translates each one to.
///
/// Source only. <see cref="MacCatalog"/> points at the store's instrument folders, which are not in this
/// repo. Call <see cref="Scan"/> with that folder and <see cref="Markdown"/> to write the report; the
/// MsfsCoverage test does this when <c>MSFS_COVERAGE_ROOT</c> is set.
/// </summary>
public static class MsfsCoverage
{
    /// <summary>
    /// Where the store instruments live. Those sources are not in this repo.
    /// </summary>
    public const string MacCatalog = "/Users/casey/StoreSources/Instruments";

    /// <summary>Finds logic.lua under <paramref name="root"/> and reports each one's bindings.</summary>
    public static IReadOnlyList<Instrument> Scan(string root)
    {
        // A missing root gives an empty list instead of an exception, and Markdown then prints its
        // "No logic.lua files." line.
        if (!Directory.Exists(root)) return Array.Empty<Instrument>();
        var found = new List<Instrument>();
        // Full paths are sorted case-insensitively so the report order does not depend on the
        // order the file system returns.
        foreach (var file in Directory.EnumerateFiles(root, "logic.lua", SearchOption.AllDirectories)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // rel is the script's folder relative to root, with backslashes turned into slashes so
            // the split below and the printed path look the same on every platform.
            var rel = Path.GetRelativePath(root, Path.GetDirectoryName(file)!).Replace('\\', '/');
            // A script is dropped if any segment of its folder path is bin, obj, dist or .git; for
            // example "Altimeter/bin/Debug" is skipped while "Altimeter" is kept.
            if (rel.Split('/').Any(p => p is "bin" or "obj" or "dist" or ".git")) continue;
            // A logic.lua directly in root gives rel ".", so the root folder's own name is used as
            // the instrument path instead.
            if (rel == ".") rel = Path.GetFileName(Path.GetDirectoryName(file)) ?? file;
            found.Add(new Instrument(rel, BindingsIn(File.ReadAllText(file))));
        }
        return found;
    }

    /// <summary>
    /// Lists the xpl_* datarefs and commands in a script. Dataref calls keep only the "sim/" names.
    /// </summary>
    public static IReadOnlyList<Binding> BindingsIn(string lua)
    {
        // Comments are removed first so that a commented-out xpl_* call is not counted as a
        // binding.
        var src = StripLineComments(lua);
        var list = new List<Binding>();
        // Each call name is searched over the whole text in turn, so bindings come out grouped by
        // call name rather than in source order.
        foreach (var call in new[] { "xpl_dataref_subscribe", "xpl_dataref_write", "xpl_command", "xpl_command_subscribe" })
        {
            var at = 0;
            while ((at = src.IndexOf(call, at, StringComparison.Ordinal)) >= 0)
            {
                // open skips whitespace so that "xpl_command (" is accepted as well as
                // "xpl_command(".
                var open = at + call.Length;
                while (open < src.Length && char.IsWhiteSpace(src[open])) open++;
                // at moves past the name before any continue below, so the search always advances
                // and the loop ends.
                at += call.Length;
                // A name not followed by '(' is ignored; this is what stops the xpl_command search
                // from also counting the front of each xpl_command_subscribe.
                if (open >= src.Length || src[open] != '(') continue;
                // An argument list that never closes gives null, and that match adds nothing.
                var body = Balanced(src, open);
                if (body is null) continue;
                var strings = Strings(body);
                // For commands only the first string literal is the name, and later strings are
                // ignored. A call whose name is not a literal adds no row.
                if (call is "xpl_command" or "xpl_command_subscribe")
                {
                    if (strings.Count > 0)
                        list.Add(new Binding(call == "xpl_command" ? "command" : "command-watch", strings[0]));
                }
                else
                {
                    // For dataref calls, every string starting with "sim/" becomes its own
                    // binding, so a call naming two sim/ datarefs gives two rows and any other
                    // string is dropped.
                    var kind = call == "xpl_dataref_write" ? "write" : "read";
                    foreach (var dref in strings.Where(s => s.StartsWith("sim/", StringComparison.Ordinal)))
                        list.Add(new Binding(kind, dref));
                }
            }
        }
        // Duplicates are kept, so the same dataref subscribed twice appears twice in the report.
        return list;
    }

    /// <summary>What <see cref="MsfsXPlaneMap"/> does with one binding, and the detail behind the row.</summary>
    public static string Status(Binding binding, out string detail)
    {
        // Both command kinds look in the command table, and every other kind (read or write) looks
        // in the read table.
        if (binding.Kind is "command" or "command-watch")
        {
            if (!MsfsXPlaneMap.TryCommand(binding.Name, out var map))
            {
                detail = "No K: event or H: event.";
                return "no mapping";
            }
            // The detail is the event kind, the event name and the table note, with "Add-on " in
            // front when the mapping needs the add-on.
            detail = (map.NeedsAddon ? "Add-on " + map.Kind + ": " : map.Kind + ": ") + map.Event + ". " + map.Note;
            return map.NeedsAddon ? "add-on needed" : "covered";
        }
        if (!MsfsXPlaneMap.TryRead(binding.Name, out var read))
        {
            detail = "No SimVar.";
            return "no mapping";
        }
        // A write is "no mapping" unless the row is Writable, even when reads of the same dataref
        // are covered.
        if (binding.Kind == "write" && !read.Writable)
        {
            detail = "Read is mapped (" + read.SimVar + ") but a write is not.";
            return "no mapping";
        }
        // Offset is shown only when it is nonzero and index only when it is above zero. Scale is
        // always printed through FormatScale so that known constants appear as expressions.
        detail = read.SimVar + " (" + read.Unit + "), scale " + FormatScale(read.Scale) + ", " + read.Confidence +
                 (read.Offset != 0 ? ", offset " + read.Offset.ToString(CultureInfo.InvariantCulture) : "") +
                 (read.Index > 0 ? ", index " + read.Index.ToString() : "") + ". " + read.Note;
        // These status strings are matched literally elsewhere, because Markdown's unmapped list
        // filters on "no mapping".
        return read.NeedsAddon ? "add-on needed" : "covered";
    }

    /// <summary>Instruments unfolded into rows.</summary>
    public static IEnumerable<Row> Rows(IEnumerable<Instrument> instruments)
    {
        // The sequence is lazy, so Status runs only as rows are enumerated and runs again on each
        // enumeration.
        foreach (var inst in instruments)
            foreach (var b in inst.Bindings)
            {
                var status = Status(b, out var detail);
                yield return new Row(inst, b, status, detail);
            }
    }

    /// <summary>Product names in the store's products.json that no scanned logic.lua claims.</summary>
    public static IReadOnlyList<string> StoreProductsWithoutSource(string productsJsonPath, string scannedRoot)
    {
        // A missing products file gives an empty list, and Markdown then leaves out the store
        // section.
        if (!File.Exists(productsJsonPath)) return Array.Empty<string>();
        // The folder is scanned again here, and paths are compared without case.
        var scanned = new HashSet<string>(Scan(scannedRoot).Select(i => i.RelativePath), StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        using var doc = JsonDocument.Parse(File.ReadAllText(productsJsonPath));
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            // Keys starting with an underscore and any values that are not JSON objects are
            // skipped.
            if (p.Name.StartsWith('_')) continue;
            if (p.Value.ValueKind != JsonValueKind.Object) continue;
            var kind = p.Value.TryGetProperty("kind", out var k) ? k.GetString() : null;
            // Products whose kind is data, merch or studio are left out of the comparison.
            if (kind is "data" or "merch" or "studio") continue;
            // The display name is the "name" property when present, and otherwise the JSON key.
            var name = p.Value.TryGetProperty("name", out var n) ? n.GetString() : p.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Bundle folders sometimes share a leading number (Cessna210-A vs Cessna210-D), so match by name.
            if (scanned.Any(s => s.Contains(name, StringComparison.OrdinalIgnoreCase))) continue;
            // Each entry reads "name (key)", so the report shows both the display name and the
            // key.
            missing.Add(name + " (" + p.Name + ")");
        }
        return missing;
    }

    /// <summary>The report written to MSFS_COVERAGE.md.</summary>
    public static string Markdown(IReadOnlyList<Instrument> instruments, IReadOnlyList<string>? storeMissing = null, string? scanned = null)
    {
        // The report has these sections in order: an intro, Instruments, Unmapped, Table, a fixed
        // flight-plan section, and an optional store section.
        var sb = new StringBuilder();
        sb.Append("# MSFS coverage\n\n");
        sb.Append("Generated by `MsfsCoverage` from the logic.lua files it was given. ");
        sb.Append("The translator in Studio (`MsfsXPlaneMap`) applies these rows only while the X-Plane plugin is not connected. ");
        sb.Append("X-Plane subscriptions, writes and commands are unchanged.\n\n");
        sb.Append("A: SimVars and K: events below exist on MSFS 2020 and MSFS 2024 and do not need the add-on. ");
        sb.Append("An L: variable or H: event is marked add-on needed. None of the scripts in this repo need one. ");
        sb.Append("Translation is per dataref. A raw xpl_* call is filled from MSFS unless a sim_bind, sim_action or sim_write names that same dataref or command, ");
        sb.Append("the call is inside sim_active(), or the script calls sim_translate(false). The other direction is the same table: an MSFS-only call is filled from X-Plane ");
        sb.Append("unless the script already has an X-Plane side for that value. Studio writes a suggested row the first time the instrument is opened while that sim is connected. ");
        sb.Append("Changes made in Dataref conversions are kept; a later Studio build updates only the fields that were not changed. ");
        sb.Append("The bundled Altimeter, Attitude indicator, vertical speed, turn coordinator and HSI are X-Plane-only samples in this repo. ");
        sb.Append("They are not Casey's catalog copies, which already declare an MSFS side.\n\n");
        // The Scanned line appears only when the caller passes a non-blank path.
        if (!string.IsNullOrWhiteSpace(scanned)) sb.Append("Scanned: `").Append(scanned).Append("`.\n\n");
        sb.Append("The instrument sources on Casey's Mac (`").Append(MacCatalog).Append("`) are not in this repo. ");
        sb.Append("To scan them, set `MSFS_COVERAGE_ROOT` to that folder and run the MsfsCoverage test ");
        sb.Append("(or call `MsfsCoverage.Scan`). Set `MSFS_COVERAGE_OUT` to choose the report path.\n\n");

        sb.Append("## Instruments\n\n");
        if (instruments.Count == 0) sb.Append("No logic.lua files.\n\n");
        foreach (var inst in instruments)
        {
            sb.Append("### ").Append(inst.RelativePath).Append('\n');
            // An instrument with no bindings gets one explanatory line and no bullet list.
            if (inst.Bindings.Count == 0) { sb.Append("No X-Plane datarefs or commands. Nothing to translate.\n\n"); continue; }
            foreach (var b in inst.Bindings)
            {
                var status = Status(b, out var detail);
                // Each bullet reads: kind, name in code, bold status, then the detail from Status.
                sb.Append("- ").Append(b.Kind).Append(" `").Append(b.Name).Append("` — **").Append(status).Append("**. ");
                sb.Append(detail).Append('\n');
            }
            sb.Append('\n');
        }

        // Rows calls Status again; it reads only the binding and the static map, so the results
        // match the lists above.
        var missing = Rows(instruments).Where(r => r.Status == "no mapping").ToList();
        sb.Append("## Unmapped\n\n");
        if (missing.Count == 0) sb.Append("Every dataref and command in the scanned scripts has a row in the table.\n\n");
        else
        {
            foreach (var r in missing)
                sb.Append("- `").Append(r.Instrument.RelativePath).Append("` ").Append(r.Binding.Kind).Append(" `").Append(r.Binding.Name).Append("`\n");
            sb.Append('\n');
        }

        sb.Append("## Table\n\n");
        sb.Append("| X-Plane | Kind | MSFS | Units | Confidence | Notes |\n");
        sb.Append("| --- | --- | --- | --- | --- | --- |\n");
        // The table lists every row in the map, not only the rows the scanned scripts use.
        foreach (var r in MsfsXPlaneMap.Reads)
        {
            // A write event, when present, is shown after the SimVar as " / K:`event`".
            var sim = "`" + r.SimVar + "`" + (!string.IsNullOrEmpty(r.WriteEvent) ? " / K:`" + r.WriteEvent + "`" : "");
            // A scale of exactly 1 is left out of the Units column; any other scale is added as "
            // × " plus FormatScale.
            sb.Append("| `").Append(r.Dataref).Append("` | ").Append(r.Writable ? "read+write" : "read").Append(" | ").Append(sim).Append(" | ")
              .Append(r.Unit).Append(r.Scale == 1 ? "" : " × " + FormatScale(r.Scale)).Append(" | ").Append(r.Confidence).Append(" | ").Append(r.Note).Append(" |\n");
        }
        // Command rows leave Units empty and put "add-on" or "ok" in the Confidence column.
        foreach (var c in MsfsXPlaneMap.Commands)
            sb.Append("| `").Append(c.Command).Append("` | command | K:`").Append(c.Event).Append("` |  | ").Append(c.NeedsAddon ? "add-on" : "ok").Append(" | ").Append(c.Note).Append(" |\n");

        sb.Append('\n');
        // This section is fixed text and does not depend on what was scanned.
        sb.Append("## Flight plan (veltevik/route)\n\n");
        sb.Append("EX5000C, the GNS 430 and the SN3308s read `veltevik/route/count`, `dest`, `source`, `lat`, `lon` and `names` ");
        sb.Append("(the same arrays the X-Plane plugin fills from the FMS, up to 100 fixes, 8 ASCII bytes per name). ");
        sb.Append("The MSFS 2020 module reads `C:fs9gps:FlightPlanWaypointsNumber`, `FlightPlanActiveWaypoint` and, per fix, `FlightPlanWaypointIndex` then `FlightPlanWaypointLatitude`, `Longitude` and `Ident`. ");
        sb.Append("`FlightPlanActiveWaypoint` is a 0-based index. The stock G1000 keeps a World Map plan in its own flight plan, so that fs9gps count is often 0. ");
        sb.Append("The module then also reads `FlightPlanDepartureAirportIdent`, `FlightPlanDestinationAirportIdent`, `A:GPS FLIGHT PLAN WP COUNT`, `GPS WP NEXT` and `GPS WP PREV`. ");
        sb.Append("A fs9gps waypoint is primed on one request and read on the next, because the sim applies `FlightPlanWaypointIndex` on a later cycle. ");
        sb.Append("On MSFS 2024 the avionics plan is read first: `C:fs9gps:FlightPlanWaypointsNumber` and, per leg, `FlightPlanWaypointIndex` then `FlightPlanWaypointIdent`, `Latitude` and `Longitude`. ");
        sb.Append("`A:GPS FLIGHT PLAN WP COUNT` is that length and `A:GPS FLIGHT PLAN WP INDEX` is the 1-based active leg (0 means none). ");
        sb.Append("A non-empty avionics plan wins over a longer EFB file. The EFB plan (`fsPlannedRouteGetEfbRoute`, the same flight as `CUSTOMFLIGHT.PLN`) is used only when the avionics plan has no fixes. ");
        sb.Append("That import does not load in MSFS 2020, so the build produces two modules: `modules/veltevik-msfs.wasm` (2020, no Planned Route import) and `veltevik-msfs-2024.wasm` (2024). ");
        sb.Append("Studio's installer copies the 2024 module over `modules/veltevik-msfs.wasm` for Community2024 and leaves the 2020 module for Community. ");
        sb.Append("An older module that still answers with the EFB plan is walked from Studio over the calculator, one leg per cycle, and that avionics list replaces the EFB plan when it is not empty. ");
        sb.Append("When that walk finds no legs, Studio keeps the EFB plan only when it agrees with the live ident. ");
        sb.Append("`GPS WP NEXT ID` drops a leading `ATC.` (`ATC.KBIS` is KBIS). `ATC.` alone is not a fix. When the next ident is only `ATC.` and a flight plan or approach is active, `GPS APPROACH AIRPORT ID` is the live name. ");
        sb.Append("When `GPS WP NEXT ID` is an ATC placeholder, the leg is the route fix within 0.1 nm of SimConnect `GPS WP NEXT LAT/LON`. A 0,0 fix is filled from that route's own latitude, then `SimConnect_RequestFacilityData` for the ident, then nav.sqlite. The EFB route supplies the destination. `CUSTOMFLIGHT.PLN` is not used. ");
        sb.Append("If the live ident differs from the EFB list, or `GPS FLIGHT PLAN WP COUNT` is longer than that list, Studio publishes the live plan (`chosen=gps`). ");
        sb.Append("An empty plan or no active waypoint is still -1. ");
        sb.Append("Studio publishes that list on `veltevik/route` and `rxp_route` while the X-Plane plugin is not connected, and refreshes it every couple of seconds ");
        sb.Append("or when `GPS FLIGHT PLAN WP COUNT` changes, including while L: variables are polled. ");
        sb.Append("Blank calculator strings (`0.`), `CUSTD`, `TIME*` markers, and `ATC.` are not fixes. ");
        sb.Append("Studio uses `CUSTOMFLIGHT.PLN` on age alone only when that file was written in the current MSFS session (at or after SimConnect opened, or SimStart / FlightLoaded, with a few seconds of tolerance) and the avionics plan is empty. ");
        sb.Append("A file from before the session is used only when a real GPS ident or the live next/previous latitude and longitude (within 0.02 degrees) matches a fix in it. Otherwise Studio keeps the live plan, which may be a departure only or empty. ");
        sb.Append("The published destination is the last fix on the route, on an EFB plan and on an avionics plan. On KGPI, KBIS, KLJF that index is 2. The fix being flown to stays in the GPS next and previous fields. ");
        sb.Append("An EFB plan is used when it contains that live GPS leg, previous ident then a later next ident. ");
        sb.Append("When the leg is not in the EFB plan, Studio publishes the live GPS leg (previous, then next) instead. ");
        sb.Append("An EFB plan with no live GPS ident to compare is kept until its fix list has sat unchanged for 30 minutes, and then the PLN rules apply. ");
        sb.Append("launch.log records the route when the fixes, the choice, simNext, or the leg change, not on every poll. ");
        sb.Append("Build both modules on Windows with the MSFS SDK: set `MSFS_SDK`, then `cmake -S veltevik/plugin/veltevik-msfs -B veltevik/plugin/veltevik-msfs/build` and `cmake --build` that folder. ");
        sb.Append("Position datarefs in the table above do not replace the route arrays.\n\n");

        // The store section is written only for a non-empty list, so both null and empty leave it
        // out.
        if (storeMissing is { Count: > 0 })
        {
            sb.Append("## Named in the store, source not in this repo\n\n");
            sb.Append("These products have no logic.lua here, so their datarefs are not in the table yet. Scan the Mac catalog to add them.\n\n");
            foreach (var name in storeMissing) sb.Append("- ").Append(name).Append('\n');
            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Compares the scale against a fixed set of constants and returns the matching expression
    /// text, or a nine-digit number when none matches.
    /// </summary>
    public static string FormatScale(double scale)
    {
        // A scale that does not read back as a short decimal goes out as its exact expression.
        if (scale == 2.5 / 127.0) return "2.5/127";
        // The equality tests are exact, so only a value computed with the same expression matches.
        // For example, 180/π ≈ 57.29578 prints "180/pi".
        if (scale == 180.0 / Math.PI * (25.0 / 3.0)) return "(180/pi)*(25/3)";
        if (scale == 180.0 / Math.PI) return "180/pi";
        if (scale == -(180.0 / Math.PI)) return "-180/pi";
        if (scale == 0.3048) return "0.3048";
        if (scale == 1852.0 / 3600.0) return "1852/3600";
        if (scale == 2.72 / 3600.0) return "2.72/3600";
        if (scale == 1) return "1";
        // G9 with the invariant culture always uses a decimal point, so 0.01 prints "0.01" and 1/3
        // prints "0.333333333".
        return scale.ToString("G9", CultureInfo.InvariantCulture);
    }

    // The xpl_* argument scanner: balanced parens, "" strings, no comments here.
    static string? Balanced(string text, int openParen)
    {
        // depth counts '(' and ')' from the opening paren. For "(a, f(b)) x" the result is "a,
        // f(b)", the text between the outer pair.
        var depth = 0;
        for (var at = openParen; at < text.Length; at++)
        {
            if (text[at] == '(') depth++;
            else if (text[at] == ')') { depth--; if (depth == 0) return text.Substring(openParen + 1, at - (openParen + 1)); }
        }
        // null means the closing paren was never reached before the end of the text.
        return null;
    }

    /// <summary>
    /// Collects the contents of double-quoted literals only, without the quotes. For example,
    /// `"sim/a", 1, "b"` gives ["sim/a", "b"].
    /// </summary>
    static List<string> Strings(string body)
    {
        var list = new List<string>();
        for (var i = 0; i < body.Length; i++)
        {
            if (body[i] != '"') continue;
            // start is the first character after the opening quote.
            var start = ++i;
            // A backslash skips the next character, so \" does not end the string. The escape is
            // kept raw in the result, not decoded.
            while (i < body.Length && body[i] != '"') { if (body[i] == '\\') i++; i++; }
            // A string with no closing quote takes the rest of the body.
            if (i <= body.Length) list.Add(body.Substring(start, Math.Min(i, body.Length) - start));
        }
        return list;
    }

    // "--" starts a comment unless it is inside a string.
    static string StripLineComments(string src)
    {
        var sb = new StringBuilder(src.Length);
        // inString tracks only double quotes, so "--" inside a double-quoted literal is kept.
        var inString = false;
        for (var i = 0; i < src.Length; i++)
        {
            // Outside a string, "--" drops everything up to the end of the line. For example, `x =
            // "a--b" -- note` becomes `x = "a--b" `.
            if (!inString && i + 1 < src.Length && src[i] == '-' && src[i + 1] == '-')
            {
                while (i < src.Length && src[i] != '\n') i++;
                // The newline is kept so the text after the comment starts on its own line.
                if (i < src.Length) sb.Append('\n');
                continue;
            }
            // Every double quote flips the state, and the quote itself is copied.
            if (src[i] == '"') inString = !inString;
            sb.Append(src[i]);
        }
        return sb.ToString();
    }

    /// <summary>One reference to an X-Plane dataref or command inside an instrument script.</summary>
    public sealed record Binding(string Kind, string Name);

    /// <summary>One logic.lua and its bindings.</summary>
    public sealed record Instrument(string RelativePath, IReadOnlyList<Binding> Bindings);

    /// <summary>One instrument, one binding.</summary>
    public sealed record Row(Instrument Instrument, Binding Binding, string Status, string Detail);
}
