using System.Globalization;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Finds the <c>hw_*_add('name', …)</c> declarations and direct pin ids in an instrument's logic.lua.
/// </summary>
public static class HwDeclarationScanner
{
    public static List<HwDeclaration> Scan(string lua)
    {
        var result = new List<HwDeclaration>();

        // Strip `--` comments first so a commented-out call is never flagged.
        lua = Regex.Replace(lua, @"--\[\[.*?\]\]|--[^\n]*", "", RegexOptions.Singleline);

        foreach (Match m in Call.Matches(lua))
        {
            string kind = m.Groups[1].Value;
            if (!HwSignals.AddKinds.Contains(kind)) continue;

            string name = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            if (HwSignals.LooksLikePin(name) && kind != "hw_stepper_motor_add" && kind != "hw_chr_display_add") continue;

            // Later arguments: numbers – and, for the big shields, their quoted variant names.
            string tail = m.Groups[5].Success ? m.Groups[5].Value.TrimStart(',') : "";
            var nums = new List<double>();
            string? variant = null;
            foreach (string part in tail.Split(','))
            {
                var nm = Number.Match(part);
                if (nm != null && nm.Success)
                {
                    nums.Add(double.Parse(nm.Groups[1].Value, CultureInfo.InvariantCulture));
                    continue;
                }
                var qm = Quoted.Match(part);
                if (qm != null && qm.Success)
                {
                    variant ??= qm.Groups[1].Success ? qm.Groups[1].Value : qm.Groups[2].Value;
                    continue;
                }
                break;
            }

            // The packaged shields take a variant as a string, and can't work without one.
            if ((kind == "hw_stepper_motor_add" || kind == "hw_chr_display_add") && variant == null) continue;

            if (result.Any(d => d.Name == name)) continue;
            result.Add(new HwDeclaration(name, kind, HwSignals.For(kind, nums, variant)));
        }
        return result;
    }

    /// <summary>
    /// Every string literal in the script that parses as a direct board pin id, once each
    /// (ignoring case), in order of appearance. Comments are stripped first.
    /// </summary>
    public static List<HwDirectId> ScanIds(string lua)
    {
        lua = Regex.Replace(lua, @"--\[\[.*?\]\]|--[^\n]*", "", RegexOptions.Singleline);
        var ids = new List<HwDirectId>();
        foreach (Match m in Literal.Matches(lua))
        {
            string s = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            var r = HwBoards.ParseId(s);
            if (r == null || ids.Any(d => d.Id.Equals(s, StringComparison.OrdinalIgnoreCase))) continue;
            ids.Add(new HwDirectId(s, r));
        }
        return ids;
    }

    /// <summary>Direct pin ids read from the instrument's logic.lua on disk; empty on any error.</summary>
    public static List<HwDirectId> ScanIdsFolder(string instrumentRoot)
    {
        try
        {
            string lua = Path.Combine(instrumentRoot, "logic.lua");
            return InstrumentFs.Exists(lua) ? ScanIds(InstrumentFs.ReadAllText(lua)) : new List<HwDirectId>();
        }
        catch { return new List<HwDirectId>(); }
    }

    public static List<HwDeclaration> ScanFolder(string instrumentRoot)
    {
        try
        {
            string lua = Path.Combine(instrumentRoot, "logic.lua");
            return InstrumentFs.Exists(lua) ? Scan(InstrumentFs.ReadAllText(lua)) : new List<HwDeclaration>();
        }
        catch { return new List<HwDeclaration>(); }
    }

    private static readonly Regex Call = new(
        @"\b(hw_[a-z_]+_add)\s*\(\s*(""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)')\s*(,[^)]*)?",
        RegexOptions.CultureInvariant);
    private static readonly Regex Number = new(
        @"^\s*(-?\d+(?:\.\d+)?)\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex Quoted = new(
        @"^\s*(?:""([^""]*)""|'([^']*)')\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex Literal = new(
        @"""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)'", RegexOptions.CultureInvariant);
}

/// <summary>A direct pin id found as a string literal in logic.lua, with the board pin it parses to.</summary>
public sealed record HwDirectId(string Id, HwPinRef Ref);
